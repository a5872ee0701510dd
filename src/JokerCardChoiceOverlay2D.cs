/*
 * Displays one joker replacement option as a 2D scene button with a number and an element icon.
 * Clicking forwards the option's element and value to the battle manager. Setup copies the
 * option's fields and wires up the click. Each frame, the icon's colour is copied from the button
 * sprite so hover and pressed tints carry over to it. Missing references are filled in from this
 * object's own components and its children, and SetSortingOrder stacks button, icon and text in
 * steps of 10.
 */
using UnityEngine;
using TMPro;

public class JokerCardChoiceOverlay2D : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private SceneButton2D sceneButton;
    [SerializeField] private SpriteRenderer buttonSpriteRenderer;
    [SerializeField] private SpriteRenderer elementSpriteRenderer;
    [SerializeField] private TMP_Text numberTmp;

    [Header("Icon Hover Color")]
    [Tooltip("Иконка элемента берёт цвет с основной кнопки, поэтому hover/pressed цвет меняется вместе с кнопкой.")]
    [SerializeField] private bool syncElementColorFromButton = true;
    [Tooltip("Если true, альфа иконки тоже берётся с кнопки.")]
    [SerializeField] private bool syncElementAlphaFromButton = true;

    /// <summary>
    /// The base colour is captured only once. Only its alpha is used, and only when alpha syncing
    /// is off.
    /// </summary>
    private Color elementBaseColor = Color.white;
    private bool elementBaseColorCaptured;

    [Header("Element Sprites")]
    [SerializeField] private Sprite bloodSprite;
    [SerializeField] private Sprite boneSprite;
    [SerializeField] private Sprite spiritSprite;
    [SerializeField] private Sprite ashSprite;
    [SerializeField] private Sprite shadowSprite;

    [Header("Debug")]
    [SerializeField] private string targetBattleUid;
    [SerializeField] private string elementId;
    [SerializeField] private int value;

    private OccultBattleManager battleManager;

    private void Reset()
    {
        // Runs when the component is reset in the editor, and fills in references from this object
        // and its children.
        sceneButton = GetComponent<SceneButton2D>();
        buttonSpriteRenderer = GetComponent<SpriteRenderer>();
        numberTmp = GetComponentInChildren<TMP_Text>(true);
        CacheSpriteRenderers();
    }

    private void Awake()
    {
        CacheRefs();
        CaptureElementBaseColor();
    }

    private void OnEnable()
    {
        CacheRefs();
        CaptureElementBaseColor();
        SyncElementColor();
    }

    private void Update()
    {
        SyncElementColor();
    }

    private void OnValidate()
    {
        CacheRefs();
    }

    private void CacheRefs()
    {
        if (sceneButton == null)
            sceneButton = GetComponent<SceneButton2D>();

        if (buttonSpriteRenderer == null)
            buttonSpriteRenderer = GetComponent<SpriteRenderer>();

        if (numberTmp == null)
            numberTmp = GetComponentInChildren<TMP_Text>(true);

        CacheSpriteRenderers();
    }

    private void CacheSpriteRenderers()
    {
        // Inactive children and this object's own renderer are included. An unset button renderer
        // takes the first one found, and an unset icon takes the first renderer that is not the
        // button. With a single renderer, the icon stays null and colour syncing is skipped.
        SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>(true);

        if (buttonSpriteRenderer == null && renderers.Length > 0)
            buttonSpriteRenderer = renderers[0];

        if (elementSpriteRenderer == null)
        {
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == buttonSpriteRenderer)
                    continue;

                elementSpriteRenderer = renderers[i];
                break;
            }
        }
    }

    private void CaptureElementBaseColor()
    {
        // Capturing only once stops a colour written by SyncElementColor from later being mistaken
        // for the base colour.
        if (elementBaseColorCaptured)
            return;

        if (elementSpriteRenderer == null)
            return;

        elementBaseColor = elementSpriteRenderer.color;
        elementBaseColorCaptured = true;
    }

    public void Setup(JokerReplacementOption option, OccultBattleManager manager)
    {
        // A null option hides the overlay and leaves its previous data in place.
        if (option == null)
        {
            gameObject.SetActive(false);
            return;
        }

        CacheRefs();
        CaptureElementBaseColor();

        // The manager may be null here; HandleClick then falls back to the singleton.
        battleManager = manager;

        targetBattleUid = option.targetBattleUid;
        elementId = option.elementId;
        value = option.value;

        ApplyVisual();

        if (sceneButton != null)
        {
            sceneButton.SetTitle(value.ToString());
            // Replaces any listener left from an earlier option before enabling the button.
            sceneButton.SetClickAction(HandleClick, true);
            sceneButton.SetInteractable(true);
        }

        SyncElementColor();
        gameObject.SetActive(true);
    }

    private void ApplyVisual()
    {
        if (numberTmp != null)
            numberTmp.text = value.ToString();

        if (elementSpriteRenderer != null)
            elementSpriteRenderer.sprite = GetElementSprite(elementId);
    }

    private void SyncElementColor()
    {
        if (!syncElementColorFromButton)
            return;

        if (buttonSpriteRenderer == null || elementSpriteRenderer == null)
            return;

        Color buttonColor = buttonSpriteRenderer.color;

        // RGB always comes from the button, and alpha from the button or from the captured base.
        // For example, button (0.8,0.8,0.8,1) with base alpha 0.5 and alpha syncing off gives
        // (0.8,0.8,0.8,0.5).
        elementSpriteRenderer.color = new Color(
            buttonColor.r,
            buttonColor.g,
            buttonColor.b,
            syncElementAlphaFromButton ? buttonColor.a : elementBaseColor.a
        );
    }

    private void HandleClick()
    {
        if (battleManager == null)
            battleManager = OccultBattleManager.Instance;

        if (battleManager == null)
            return;

        // A non-blank uid sends the option as a targeted selection; otherwise the untargeted
        // choose call is used.
        if (!string.IsNullOrWhiteSpace(targetBattleUid))
        {
            battleManager.SelectJokerReplacement(targetBattleUid, elementId, value);
            return;
        }

        battleManager.ChooseJokerReplacement(elementId, value);
    }

    private Sprite GetElementSprite(string id)
    {
        // Ids must match exactly, including case. Any other id returns null and leaves the icon
        // without a sprite.
        switch (id)
        {
            case "blood":
                return bloodSprite;

            case "bone":
                return boneSprite;

            case "spirit":
                return spiritSprite;

            case "ash":
                return ashSprite;

            case "shadow":
                return shadowSprite;

            default:
                return null;
        }
    }

    public void SetSortingOrder(int sortingOrder)
    {
        // For example, 100 gives button 100, icon 110 and text 120.
        SetSortingOrders(sortingOrder, sortingOrder + 10, sortingOrder + 20);
    }

    public void SetSortingOrders(int buttonSortingOrder, int elementSortingOrder, int textSortingOrder)
    {
        CacheRefs();

        if (buttonSpriteRenderer != null)
            buttonSpriteRenderer.sortingOrder = buttonSortingOrder;

        if (elementSpriteRenderer != null)
            elementSpriteRenderer.sortingOrder = elementSortingOrder;

        Renderer textRenderer = null;

        // A TextMeshPro text draws through its own Renderer component, so that renderer gets the
        // text order.
        if (numberTmp != null)
            textRenderer = numberTmp.GetComponent<Renderer>();

        if (textRenderer != null)
            textRenderer.sortingOrder = textSortingOrder;

        // На всякий случай: если внутри оверлея есть другие renderer'ы,
        // они будут сидеть в том же диапазоне, а не ломать слои.
        Renderer[] renderers = GetComponentsInChildren<Renderer>(true);

        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer r = renderers[i];

            if (r == null)
                continue;

            if (r == buttonSpriteRenderer || r == elementSpriteRenderer || r == textRenderer)
                continue;

            // Any other renderer is placed on the button's order.
            r.sortingOrder = buttonSortingOrder;
        }
    }
}
