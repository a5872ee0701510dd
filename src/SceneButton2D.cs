/*
 * A world-space 2D button that polls a shared Cursor2D instance every frame instead of relying on
 * Unity's event system. Each Update refreshes the cursor, hit-tests its world position against the
 * collider, and sets the SpriteRenderer's sprite and color from one of the idle, hover or pressed
 * visuals. A pointer click fires onClick only when the left button went down inside the collider
 * and is released inside it. Code can also change the title, visuals, interactability and click
 * listener, or fire the click directly.
 */
using UnityEngine;
using UnityEngine.Events;
using TMPro;

[RequireComponent(typeof(Collider2D))]
public class SceneButton2D : MonoBehaviour
{
    /// <summary>
    /// One visual state: a null sprite leaves the renderer's current sprite in place, while the
    /// color is always applied.
    /// </summary>
    [System.Serializable]
    public class ButtonStateVisual
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    [Header("Text")]
    [SerializeField] private string buttonTitle = "Button";

    [Header("Refs")]
    [SerializeField] private SpriteRenderer spriteRenderer;
    [SerializeField] private Collider2D buttonCollider;
    [SerializeField] private TMP_Text labelTmp;

    [Header("States")]
    [SerializeField] private ButtonStateVisual idle = new ButtonStateVisual();
    [SerializeField] private ButtonStateVisual hover = new ButtonStateVisual();
    [SerializeField] private ButtonStateVisual pressed = new ButtonStateVisual();

    [Header("Behaviour")]
    [SerializeField] private bool interactable = true;

    /// <summary>
    /// When set, the label object is deactivated and the title is only exposed through ButtonTitle.
    /// </summary>
    [SerializeField] private bool titleAsTooltipOnly = false;

    [Header("Events")]
    [SerializeField] private UnityEvent onClick;

    private bool isHover;
    /// <summary>
    /// True from a left press that began inside the collider until the next release, so the press
    /// stays tracked while the pointer is dragged out and back in.
    /// </summary>
    private bool isPressedInside;

    public string ButtonTitle => buttonTitle;
    public bool TitleAsTooltipOnly => titleAsTooltipOnly;
    public bool IsHovered => isHover;
    public bool Interactable => interactable;

    /// <summary>
    /// Editor-only callback that fills the references from this object and its children, including
    /// inactive ones.
    /// </summary>
    private void Reset()
    {
        spriteRenderer = GetComponent<SpriteRenderer>();
        buttonCollider = GetComponent<Collider2D>();
        labelTmp = GetComponentInChildren<TMP_Text>(true);
    }

    private void Awake()
    {
        CacheRefs();
        ApplyText();
        ApplyIdle();
    }

    /// <summary>
    /// On first activation both Awake and OnEnable run this setup; repeating it is harmless because
    /// each step only assigns values.
    /// </summary>
    private void OnEnable()
    {
        CacheRefs();
        ApplyText();
        ApplyIdle();
    }

    private void Update()
    {
        HandleCursor();
    }

    private void OnValidate()
    {
        CacheRefs();
        ApplyText();

        // In play mode HandleCursor owns the visual state, so inspector edits don't reset it to
        // idle.
        if (!Application.isPlaying)
            ApplyIdle();
    }

    private void CacheRefs()
    {
        if (spriteRenderer == null)
            spriteRenderer = GetComponent<SpriteRenderer>();

        if (buttonCollider == null)
            buttonCollider = GetComponent<Collider2D>();

        if (labelTmp == null)
            labelTmp = GetComponentInChildren<TMP_Text>(true);
    }

    private void ApplyText()
    {
        if (labelTmp == null)
            return;

        if (titleAsTooltipOnly)
        {
            labelTmp.gameObject.SetActive(false);
            return;
        }

        labelTmp.gameObject.SetActive(true);
        labelTmp.text = buttonTitle;
    }

    private void HandleCursor()
    {
        if (!interactable)
        {
            isHover = false;
            isPressedInside = false;
            ApplyIdle();
            return;
        }

        Cursor2D cursor = Cursor2D.Instance;
        if (cursor == null)
        {
            isHover = false;
            isPressedInside = false;
            ApplyIdle();
            return;
        }

        // The cursor is refreshed before its position and button flags are read this frame.
        cursor.Refresh();

        if (!cursor.HasMouse || !cursor.TryGetWorldPosition(out Vector2 worldPos))
        {
            isHover = false;
            isPressedInside = false;
            ApplyIdle();
            return;
        }

        bool inside = IsInside(worldPos);
        isHover = inside;

        if (cursor.LeftPressedThisFrame)
        {
            isPressedInside = inside;
            if (isPressedInside)
                ApplyPressed();
        }

        // While a press is held, dragging out shows idle and dragging back in shows pressed;
        // leaving doesn't cancel the press.
        if (cursor.LeftHeld && isPressedInside)
        {
            if (inside)
                ApplyPressed();
            else
                ApplyIdle();
        }

        if (cursor.LeftReleasedThisFrame)
        {
            // Example: press inside, drag out, release outside gives isPressedInside true but
            // inside false, so no click and the idle visual.
            bool shouldClick = isPressedInside && inside;
            isPressedInside = false;

            if (shouldClick)
                onClick?.Invoke();

            if (inside)
                ApplyHover();
            else
                ApplyIdle();

            // Returning here keeps the hover/idle step below from running again on the release
            // frame.
            return;
        }

        // With no press in progress, including one that began outside, the visual simply follows
        // the pointer.
        if (!isPressedInside)
        {
            if (inside)
                ApplyHover();
            else
                ApplyIdle();
        }
    }

    private bool IsInside(Vector2 worldPos)
    {
        if (buttonCollider == null)
            return false;

        if (!buttonCollider.enabled)
            return false;

        return buttonCollider.OverlapPoint(worldPos);
    }

    private void ApplyIdle()
    {
        ApplyVisual(idle);
    }

    private void ApplyHover()
    {
        ApplyVisual(hover);
    }

    private void ApplyPressed()
    {
        ApplyVisual(pressed);
    }

    private void ApplyVisual(ButtonStateVisual visual)
    {
        if (spriteRenderer == null || visual == null)
            return;

        if (visual.sprite != null)
            spriteRenderer.sprite = visual.sprite;

        spriteRenderer.color = visual.color;
    }

    public void SetInteractable(bool value)
    {
        interactable = value;
        if (!interactable)
        {
            isHover = false;
            isPressedInside = false;
            ApplyIdle();
        }
    }

    public void SetTitle(string title)
    {
        buttonTitle = title;
        ApplyText();
    }

    public void SetSprites(Sprite idleSprite, Sprite hoverSprite, Sprite pressedSprite)
    {
        idle.sprite = idleSprite;
        // Missing hover or pressed sprites fall back to the idle sprite, so a state never keeps a
        // stale sprite from before.
        hover.sprite = hoverSprite != null ? hoverSprite : idleSprite;
        pressed.sprite = pressedSprite != null ? pressedSprite : idleSprite;
        ApplyIdle();
    }

    public void SetColors(Color idleColor, Color hoverColor, Color pressedColor)
    {
        idle.color = idleColor;
        hover.color = hoverColor;
        pressed.color = pressedColor;
        ApplyIdle();
    }

    public void SetClickAction(UnityAction action, bool clearPrevious = true)
    {
        if (onClick == null)
            onClick = new UnityEvent();

        // RemoveAllListeners clears only listeners added from code; listeners set in the inspector
        // stay.
        if (clearPrevious)
            onClick.RemoveAllListeners();

        if (action != null)
            onClick.AddListener(action);
    }

    /// <summary>
    /// Skips the cursor and collider checks but still respects interactable.
    /// </summary>
    public void ClickFromCode()
    {
        if (!interactable)
            return;

        onClick?.Invoke();
    }
}
