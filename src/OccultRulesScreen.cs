/*
 * Builds a rules overlay out of plain scene objects, centred on the camera: a tinted one-pixel
 * sprite stretched past the view, two TextMeshPro labels and an instance of the button prefab, all
 * under one child root. The hierarchy is built once, by Awake or by whichever later call first
 * finds it missing, and after that it is only shown and hidden. Each public Show method sets
 * whether a run starts on close, then opens at page 0. The button's click runs NextPage, which
 * re-renders until the last page and then calls Close. While the overlay is visible, Update moves
 * the root to the orthographic camera's position every frame.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Отдельный полноэкранный экран правил.
///
/// Экран чёрный, без карт на фоне.
/// Одна кнопка «Далее» листает страницы правил, на последней странице она закрывает экран.
/// После закрытия при необходимости стартует новый Run для выбранного героя.
/// </summary>
public class OccultRulesScreen : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private OccultRunManager runManager;
    [SerializeField] private Camera targetCamera;

    [Header("Prefab")]
    [SerializeField] private GameObject passButtonPrefab;

    [Header("Font")]
    [SerializeField] private TMP_FontAsset customFont;

    [Header("Events")]
    public UnityEvent OnRulesClosed;

    [Header("Run Start")]
    [SerializeField] private string characterId = "base";

    [Header("Visual")]
    [SerializeField] private Color backgroundColor = Color.black;
    [SerializeField] private Color textColor = Color.white;
    [SerializeField] private int sortingOrder = 31500;
    [SerializeField] private float titleFontSize = 6.2f;
    [SerializeField] private float bodyFontSize = 3.1f;

    [Header("Layout")]
    [SerializeField] private float titleY = 2.3f;
    [SerializeField] private float bodyY = 0.25f;
    [SerializeField] private Vector3 buttonPosition = new Vector3(2.1453197f, -3.1f, 0f);

    /// <summary>
    /// Titles and bodies are matched by index, and the number of titles decides how many pages
    /// there are.
    /// </summary>
    private readonly string[] pageTitles = new string[]
    {
        "Правила",
        "Комбинации",
        "Попытки"
    };

    private readonly string[] pageBodies = new string[]
    {
        "Порядок хода:\n1) Добери карту из колоды или сброса.\n2) Сбрось одну карту.\n3) Собери комбинацию или пасуй.\n4) Затем ходит враг.",

        "Комбинации:\n2 карты — пара одного значения.\n3–5 карт — один номинал, одна стихия или порядок.\nСильные сочетания лечат, оглушают и дают Джокеров.",

        "Попытки:\nВ начале у героя 2 попытки.\nЕсли HP упадёт до 0, попытка тратится и бой переигрывается.\nКомната Жертвы может увеличить запас попыток."
    };

    private GameObject root;
    private SpriteRenderer backgroundRenderer;
    private TextMeshPro titleTmp;
    private TextMeshPro bodyTmp;
    private SceneButton2D button;
    private int pageIndex;
    /// <summary>
    /// Set by whichever Show method was called last, and read only in Close.
    /// </summary>
    private bool startRunAfterClose;

    private void Awake()
    {
        CacheRefs();
        EnsureRoot();
        // The hierarchy is built up front and hidden, so opening the screen later only has to
        // reactivate it and fill in the text.
        root.SetActive(false);
    }

    private void Update()
    {
        if (root != null && root.activeSelf)
            UpdateRootTransform();
    }

    /// <summary>
    /// Only fills references that are still null. Open calls it again so that a manager instance or
    /// main camera missing at Awake is looked up once more.
    /// </summary>
    private void CacheRefs()
    {
        if (runManager == null)
            runManager = OccultRunManager.Instance;

        if (targetCamera == null)
            targetCamera = Camera.main;
    }

    public void ShowRulesOnly()
    {
        startRunAfterClose = false;
        Open();
    }

    public void ShowRulesThenStartRun()
    {
        startRunAfterClose = true;
        Open();
    }

    public void ShowRulesThenStartRunWithCharacter(string newCharacterId)
    {
        // The id is kept in the field, so a later ShowRulesThenStartRun call reuses the last id
        // passed here.
        characterId = newCharacterId;
        startRunAfterClose = true;
        Open();
    }

    private void Open()
    {
        CacheRefs();
        EnsureRoot();
        pageIndex = 0;
        root.SetActive(true);
        RenderPage();
    }

    private void Close()
    {
        if (root != null)
            root.SetActive(false);

        // Listeners run before BeginNewRun. If runManager is still null, the event fires anyway
        // but no run starts.
        OnRulesClosed?.Invoke();

        if (startRunAfterClose && runManager != null)
            runManager.BeginNewRun(characterId);
    }

    private void NextPage()
    {
        // With three titles, pages 0 and 1 advance. A click on page 2 closes the screen instead of
        // moving on.
        if (pageIndex < pageTitles.Length - 1)
        {
            pageIndex++;
            RenderPage();
            return;
        }

        Close();
    }

    private void RenderPage()
    {
        EnsureRoot();

        if (titleTmp != null)
            titleTmp.text = pageTitles[Mathf.Clamp(pageIndex, 0, pageTitles.Length - 1)];

        if (bodyTmp != null)
            bodyTmp.text = pageBodies[Mathf.Clamp(pageIndex, 0, pageBodies.Length - 1)];

        if (button != null)
            button.SetTitle(pageIndex < pageTitles.Length - 1 ? "Далее" : "окей");
    }

    private void EnsureRoot()
    {
        // A guard that lets Awake, Open and RenderPage all call this method while the hierarchy is
        // built only once.
        if (root != null)
            return;

        if (targetCamera == null)
            targetCamera = Camera.main;

        root = new GameObject("RulesScreen_AUTO");
        root.transform.SetParent(transform, false);

        GameObject background = new GameObject("BlackBackground");
        background.transform.SetParent(root.transform, false);

        backgroundRenderer = background.AddComponent<SpriteRenderer>();
        backgroundRenderer.sprite = CreateOnePixelSprite();
        backgroundRenderer.color = backgroundColor;
        backgroundRenderer.sortingOrder = sortingOrder;

        titleTmp = CreateText("RulesTitle", titleY, titleFontSize);
        bodyTmp = CreateText("RulesBody", bodyY, bodyFontSize);

        // Without a prefab, no button is created and nothing in this class calls NextPage.
        if (passButtonPrefab != null)
        {
            GameObject buttonObject = Object.Instantiate(passButtonPrefab, root.transform);
            buttonObject.name = "BTN_Rules_Next";
            buttonObject.transform.localPosition = buttonPosition;
            buttonObject.transform.localRotation = Quaternion.identity;

            button = buttonObject.GetComponent<SceneButton2D>();
            if (button != null)
            {
                button.SetTitle("Далее");
                button.SetClickAction(NextPage, true);
                button.SetInteractable(true);
            }

            ApplyFont(buttonObject);
            // Layering is background at sortingOrder, text at +2 and button at +3, so the button
            // draws above the labels and both draw above the backdrop.
            SetSortingOrder(buttonObject, sortingOrder + 3);
        }

        UpdateRootTransform();
    }

    private TextMeshPro CreateText(string objectName, float y, float fontSize)
    {
        GameObject go = new GameObject(objectName);
        go.transform.SetParent(root.transform, false);
        go.transform.localPosition = new Vector3(0f, y, 0f);
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;

        TextMeshPro tmp = go.AddComponent<TextMeshPro>();
        tmp.fontSize = fontSize;
        tmp.color = textColor;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.enableWordWrapping = true;
        // The wrap box is 13 by 4.5 world units, centred on each label's local position.
        tmp.rectTransform.sizeDelta = new Vector2(13.0f, 4.5f);

        if (customFont != null)
            tmp.font = customFont;

        // TextMeshPro draws through a MeshRenderer, so SetSortingOrder finds it and lifts the text
        // above the background.
        SetSortingOrder(go, sortingOrder + 2);
        return tmp;
    }

    private void UpdateRootTransform()
    {
        if (root == null || targetCamera == null)
            return;

        // With a perspective camera, the root is neither moved nor resized and stays wherever it
        // was last placed.
        if (!targetCamera.orthographic)
            return;

        Vector3 cameraPosition = targetCamera.transform.position;
        // The root keeps this object's depth and takes only x and y from the camera, so it stays
        // on its own plane.
        float z = transform.position.z;

        root.transform.position = new Vector3(cameraPosition.x, cameraPosition.y, z);
        root.transform.rotation = Quaternion.identity;

        if (backgroundRenderer != null)
        {
            float height = targetCamera.orthographicSize * 2f;
            float width = height * targetCamera.aspect;

            backgroundRenderer.transform.localPosition = Vector3.zero;
            // The sprite is 1 pixel at 1 pixel per unit, so its scale equals its size in world
            // units. Example: orthographicSize 5 and aspect 16/9 give 10 by 17.78, which becomes
            // 12 by 21.33 with the 20% margin.
            backgroundRenderer.transform.localScale = new Vector3(width * 1.20f, height * 1.20f, 1f);
        }
    }

    private void ApplyFont(GameObject target)
    {
        if (target == null)
            return;

        if (customFont == null)
            return;

        TMP_Text[] texts = target.GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < texts.Length; i++)
        {
            if (texts[i] != null)
                texts[i].font = customFont;
        }
    }

    private void SetSortingOrder(GameObject target, int order)
    {
        if (target == null)
            return;

        Renderer[] renderers = target.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            renderers[i].sortingOrder = order;
        }
    }

    private Sprite CreateOnePixelSprite()
    {
        Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        texture.name = "RulesBlackTexture";
        // The pixel is white so the renderer's color tint alone decides the shown colour, which is
        // backgroundColor.
        texture.SetPixel(0, 0, Color.white);
        texture.Apply();

        return Sprite.Create(
            texture,
            new Rect(0f, 0f, 1f, 1f),
            new Vector2(0.5f, 0.5f),
            1f
        );
    }
}
