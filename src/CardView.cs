/*
 * Draws one card's face or back and animates its hover, tilt and drag feedback. CaptureLayoutState
 * takes a snapshot of the resting local position, scale, rotation and per-renderer sorting orders.
 * Hover and drag poses are expressed relative to that snapshot. SetHovered, SetHoverPointerWorld
 * and SetDragging mostly change target values and sorting orders. Update eases the transform
 * toward those targets each frame, except while dragging, when the caller places the card through
 * SetDragWorldPosition. Render, RenderFace and RenderBack choose the sprite and number text
 * independently of the motion state.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Card visual with 3D-like hover motion.
/// </summary>
public class CardView : MonoBehaviour
{
    [Header("Card References")]
    [SerializeField] private SpriteRenderer spriteRenderer;
    [SerializeField] private TMP_Text cardNumTmp;
    [SerializeField] private Collider2D cardCollider;

    [Header("Card Back")]
    [SerializeField] private Sprite cardBackSprite;

    [Header("Card Face Sprites")]
    [SerializeField] private Sprite noneSprite;
    [SerializeField] private Sprite bloodSprite;
    [SerializeField] private Sprite boneSprite;
    [SerializeField] private Sprite spiritSprite;
    [SerializeField] private Sprite ashSprite;
    [SerializeField] private Sprite shadowSprite;
    [SerializeField] private Sprite jokerSprite;

    [Header("Invalid Card Visual")]
    [Tooltip("Цвет карты, если её нельзя положить в текущую комбинацию. Alpha = 0.95 = только 5% прозрачности.")]
    [SerializeField] private Color invalidSpriteColor = new Color(0.18f, 0.18f, 0.18f, 0.95f);

    [Tooltip("Цвет числа на невалидной карте. Alpha = 0.95 = только 5% прозрачности.")]
    [SerializeField] private Color invalidNumberColor = new Color(0.65f, 0.65f, 0.65f, 0.95f);

    [Header("Hover Animation")]
    [SerializeField] private float hoverYOffset = 0.45f;
    /// <summary>
    /// Multiplies the resting scale both on hover and at the start of a drag, so a picked-up card
    /// keeps its hovered size.
    /// </summary>
    [SerializeField] private float hoverScaleMultiplier = 1.12f;
    [SerializeField] private float maxTiltDegrees = 18f;
    [SerializeField] private bool tiltTowardCursor = true;

    /// <summary>
    /// Adds a roll around the view axis proportional to the horizontal pointer offset, on top of
    /// the pitch and yaw tilt.
    /// </summary>
    [SerializeField] private bool useScreenCornerRocking = true;
    [SerializeField] private float screenRockingDegrees = 7f;

    /// <summary>
    /// Rates of exponential smoothing per second used in Update; OnValidate keeps them above zero
    /// so the card always converges.
    /// </summary>
    [SerializeField] private float moveSpeed = 18f;
    [SerializeField] private float scaleSpeed = 18f;
    [SerializeField] private float tiltSpeed = 30f;
    /// <summary>
    /// Both bonuses are added to the resting sorting orders and replace each other. With the
    /// defaults, a dragged card sits 200 orders above a hovered card that has the same resting
    /// order.
    /// </summary>
    [SerializeField] private int hoverSortingOrderBonus = 100;
    [SerializeField] private int dragSortingOrderBonus = 300;

    /// <summary>
    /// Serialized so the current state can be watched in the inspector; the code overwrites these
    /// values at run time.
    /// </summary>
    [Header("Debug")]
    [SerializeField] private bool isFaceUp = true;
    [SerializeField] private bool isHovered;
    [SerializeField] private bool isDragging;

    /// <summary>
    /// The last face drawn by RenderFace; SetFaceUp(true) redraws from these, so flipping a card
    /// down and up again restores the same face.
    /// </summary>
    [SerializeField] private string currentElementId;
    [SerializeField] private int currentValue;
    [SerializeField] private bool currentIsJoker;

    /// <summary>
    /// Colours read once from the renderer and text, restored by SetPlayableVisual(true).
    /// </summary>
    private Color baseSpriteColor = Color.white;
    private Color baseNumberColor = Color.white;

    /// <summary>
    /// The resting pose from CaptureLayoutState; every hover, drag and restore target is derived
    /// from these.
    /// </summary>
    private Vector3 normalLocalPosition;
    private Vector3 normalLocalScale;
    private Quaternion normalLocalRotation;

    /// <summary>
    /// The pose Update eases toward; hover, tilt and restore only change these, never the transform
    /// directly.
    /// </summary>
    private Vector3 targetLocalPosition;
    private Vector3 targetLocalScale;
    private Quaternion targetLocalRotation;

    /// <summary>
    /// False until CaptureLayoutState runs. Until then Update, RestoreNormal and
    /// ForceNormalVisualState do nothing.
    /// </summary>
    private bool hasLayoutState;
    /// <summary>
    /// Makes sure the base colours are read only once. A later call after the card was greyed out
    /// would otherwise record the invalid tint as the base.
    /// </summary>
    private bool baseColorsCached;

    /// <summary>
    /// Parallel lists: index i of normalSortingOrders is the resting order of the renderer at index
    /// i.
    /// </summary>
    private readonly List<Renderer> cachedRenderers = new List<Renderer>();
    private readonly List<int> normalSortingOrders = new List<int>();

    /// <summary>
    /// Resolves the collider lazily, so callers that run before Awake still get it.
    /// </summary>
    public Collider2D CardCollider
    {
        get
        {
            CacheReferences();
            return cardCollider;
        }
    }

    private void Awake()
    {
        CacheReferences();
        CacheBaseColors();
    }

    private void OnEnable()
    {
        // Repeats the lookups for re-enabled objects; CacheBaseColors returns at once after its
        // first run.
        CacheReferences();
        CacheBaseColors();
    }

    private void Update()
    {
        if (!hasLayoutState)
            return;

        // While dragging, the caller writes the world position directly, and easing toward the old
        // targets would fight it.
        if (isDragging)
            return;

        // Frame-rate independent smoothing. With moveSpeed 18 and a 1/60 s frame, the amount is 1
        // - e^-0.3 ≈ 0.26, so about a quarter of the remaining distance is covered each frame.
        float positionLerpAmount = 1f - Mathf.Exp(-moveSpeed * Time.deltaTime);
        float scaleLerpAmount = 1f - Mathf.Exp(-scaleSpeed * Time.deltaTime);
        float tiltLerpAmount = 1f - Mathf.Exp(-tiltSpeed * Time.deltaTime);

        transform.localPosition = Vector3.Lerp(transform.localPosition, targetLocalPosition, positionLerpAmount);
        transform.localScale = Vector3.Lerp(transform.localScale, targetLocalScale, scaleLerpAmount);
        transform.localRotation = Quaternion.Slerp(transform.localRotation, targetLocalRotation, tiltLerpAmount);
    }

    private void OnDisable()
    {
        // Snaps back to rest so a card disabled mid-hover or mid-drag reappears in its resting
        // pose and order.
        ForceNormalVisualState();
    }

    private void OnValidate()
    {
        CacheReferences();

        invalidSpriteColor.a = Mathf.Clamp01(invalidSpriteColor.a);
        invalidNumberColor.a = Mathf.Clamp01(invalidNumberColor.a);

        hoverYOffset = Mathf.Max(0f, hoverYOffset);
        hoverScaleMultiplier = Mathf.Max(0.01f, hoverScaleMultiplier);
        maxTiltDegrees = Mathf.Max(0f, maxTiltDegrees);
        screenRockingDegrees = Mathf.Max(0f, screenRockingDegrees);
        moveSpeed = Mathf.Max(0.01f, moveSpeed);
        scaleSpeed = Mathf.Max(0.01f, scaleSpeed);
        tiltSpeed = Mathf.Max(0.01f, tiltSpeed);
        hoverSortingOrderBonus = Mathf.Max(0, hoverSortingOrderBonus);
        dragSortingOrderBonus = Mathf.Max(0, dragSortingOrderBonus);
    }

    private void CacheReferences()
    {
        // Only fills references that are still null, so inspector assignments are kept. The text
        // is searched in inactive children too, because RenderBack deactivates the number object.
        if (spriteRenderer == null)
            spriteRenderer = GetComponent<SpriteRenderer>();

        if (cardNumTmp == null)
            cardNumTmp = GetComponentInChildren<TMP_Text>(true);

        if (cardCollider == null)
            cardCollider = GetComponent<Collider2D>();
    }

    private void CacheBaseColors()
    {
        if (baseColorsCached)
            return;

        if (spriteRenderer != null)
            baseSpriteColor = spriteRenderer.color;

        if (cardNumTmp != null)
            baseNumberColor = cardNumTmp.color;

        baseColorsCached = true;
    }

    /// <summary>
    /// Takes the current transform as the rest pose, so it should run while the card is not hovered
    /// or dragged. It clears both flags but leaves sorting orders as they are.
    /// </summary>
    public void CaptureLayoutState()
    {
        CacheReferences();
        CacheBaseColors();

        normalLocalPosition = transform.localPosition;
        normalLocalScale = transform.localScale;
        normalLocalRotation = transform.localRotation;

        targetLocalPosition = normalLocalPosition;
        targetLocalScale = normalLocalScale;
        targetLocalRotation = normalLocalRotation;

        cachedRenderers.Clear();
        normalSortingOrders.Clear();

        // Inactive children are included, so renderers hidden by RenderBack still get sorting
        // bonuses.
        Renderer[] renderers = GetComponentsInChildren<Renderer>(true);

        for (int i = 0; i < renderers.Length; i++)
        {
            cachedRenderers.Add(renderers[i]);
            normalSortingOrders.Add(renderers[i].sortingOrder);
        }

        hasLayoutState = true;

        isHovered = false;
        isDragging = false;
    }

    /// <summary>
    /// Shifts the stored resting orders as well as the live ones, so offsets accumulate: two calls
    /// of +5 raise a resting order of 10 to 20. Any active hover or drag bonus is overwritten until
    /// the next bonus is applied.
    /// </summary>
    public void ApplySortingOrderOffset(int offset)
    {
        for (int i = 0; i < cachedRenderers.Count; i++)
        {
            if (cachedRenderers[i] == null)
                continue;

            normalSortingOrders[i] += offset;
            cachedRenderers[i].sortingOrder = normalSortingOrders[i];
        }
    }

    public bool ContainsWorldPoint(Vector2 worldPoint)
    {
        CacheReferences();

        if (cardCollider == null)
            return false;

        return cardCollider.OverlapPoint(worldPoint);
    }

    /// <summary>
    /// Only changes colours, never the sprite or text.
    /// </summary>
    public void SetPlayableVisual(bool playable)
    {
        CacheReferences();
        CacheBaseColors();

        if (spriteRenderer != null)
        {
            spriteRenderer.color = playable ? baseSpriteColor : invalidSpriteColor;
        }

        if (cardNumTmp != null)
        {
            cardNumTmp.color = playable ? baseNumberColor : invalidNumberColor;
        }
    }

    public void SetHovered(bool hovered)
    {
        // Hover events during a drag are ignored, so they cannot change targets or sorting under
        // the dragged card.
        if (isDragging)
            return;

        if (hovered)
        {
            ApplyHover();
        }
        else
        {
            RestoreNormal();
        }
    }

    public void SetHoverPointerWorld(Vector2 worldPoint)
    {
        // Tilt follows the pointer only while the card is hovered and not dragged.
        if (!isHovered || isDragging)
            return;

        if (cardCollider == null)
            return;

        Bounds bounds = cardCollider.bounds;
        // The floor prevents division by zero for a collider with zero width or height.
        float halfWidth = Mathf.Max(0.0001f, bounds.extents.x);
        float halfHeight = Mathf.Max(0.0001f, bounds.extents.y);
        // pointerX and pointerY are the pointer offset from the centre normalised to -1..1; a
        // pointer at the right edge gives pointerX = 1 and a yaw of maxTiltDegrees (18 by default).
        float pointerX = Mathf.Clamp((worldPoint.x - bounds.center.x) / halfWidth, -1f, 1f);
        float pointerY = Mathf.Clamp((worldPoint.y - bounds.center.y) / halfHeight, -1f, 1f);

        // With tiltTowardCursor on, a pointer at the top edge (pointerY = 1) gives pitch -18; at
        // the right edge with corner rocking, roll is 1 × 7 × -1 = -7 degrees.
        float tiltSign = tiltTowardCursor ? 1f : -1f;
        float pitch = -pointerY * maxTiltDegrees * tiltSign;
        float yaw = pointerX * maxTiltDegrees * tiltSign;
        float roll = 0f;

        if (useScreenCornerRocking)
        {
            float rollSign = tiltTowardCursor ? -1f : 1f;
            roll = pointerX * screenRockingDegrees * rollSign;
        }

        // The tilt is composed onto the resting rotation, so it keeps whatever rotation the card
        // had at rest.
        targetLocalRotation = normalLocalRotation * Quaternion.Euler(pitch, yaw, roll);
    }

    public void SetDragging(bool dragging)
    {
        if (dragging)
        {
            // Captures the rest pose on demand, so dragging works even if no layout was recorded.
            if (!hasLayoutState)
                CaptureLayoutState();

            isDragging = true;
            isHovered = false;

            // Scale and rotation are snapped rather than eased, because Update stops while
            // isDragging is true.
            transform.localScale = normalLocalScale * hoverScaleMultiplier;
            transform.localRotation = normalLocalRotation;

            ApplySortingBonus(dragSortingOrderBonus);
        }
        else
        {
            isDragging = false;
            // On release only the targets are reset, so Update eases the card back from where it
            // was dropped.
            RestoreNormal();
        }
    }

    public void SetDragWorldPosition(Vector2 worldPoint, float worldZ)
    {
        // Writes the world position, not the local one; the caller supplies z.
        transform.position = new Vector3(worldPoint.x, worldPoint.y, worldZ);
    }

    private void ApplyHover()
    {
        if (!hasLayoutState)
            CaptureLayoutState();

        // Repeated hover calls return here, so targets, including any pointer tilt, and sorting
        // are not reset each time.
        if (isHovered)
            return;

        isHovered = true;

        targetLocalPosition = normalLocalPosition + new Vector3(0f, hoverYOffset, 0f);
        targetLocalScale = normalLocalScale * hoverScaleMultiplier;
        targetLocalRotation = normalLocalRotation;

        ApplySortingBonus(hoverSortingOrderBonus);
    }

    /// <summary>
    /// Sets targets only, so the card eases back, unlike ForceNormalVisualState, which snaps the
    /// transform.
    /// </summary>
    private void RestoreNormal()
    {
        if (!hasLayoutState)
            return;

        isHovered = false;

        targetLocalPosition = normalLocalPosition;
        targetLocalScale = normalLocalScale;
        targetLocalRotation = normalLocalRotation;

        RestoreNormalSorting();
    }

    private void ForceNormalVisualState()
    {
        if (!hasLayoutState)
            return;

        isHovered = false;
        isDragging = false;

        transform.localPosition = normalLocalPosition;
        transform.localScale = normalLocalScale;
        transform.localRotation = normalLocalRotation;

        targetLocalPosition = normalLocalPosition;
        targetLocalScale = normalLocalScale;
        targetLocalRotation = normalLocalRotation;

        RestoreNormalSorting();
    }

    private void ApplySortingBonus(int bonus)
    {
        for (int i = 0; i < cachedRenderers.Count; i++)
        {
            if (cachedRenderers[i] == null)
                continue;

            // Computed from the resting order, so hover then drag gives base + 300, not base +
            // 400.
            cachedRenderers[i].sortingOrder = normalSortingOrders[i] + bonus;
        }
    }

    private void RestoreNormalSorting()
    {
        for (int i = 0; i < cachedRenderers.Count; i++)
        {
            if (cachedRenderers[i] == null)
                continue;

            cachedRenderers[i].sortingOrder = normalSortingOrders[i];
        }
    }

    public void Render(RuntimeCardInstance card)
    {
        if (card == null)
        {
            Debug.LogError("[CardView] RuntimeCardInstance is null.");
            return;
        }

        RenderFace(card.elementId, card.value, card.isJoker);
    }

    public void Render(BattleCardInstance card)
    {
        if (card == null)
        {
            Debug.LogError("[CardView] BattleCardInstance is null.");
            return;
        }

        // The battle overload draws the card's Effective* values.
        RenderFace(card.EffectiveElementId, card.EffectiveValue, card.EffectiveIsJoker);
    }

    public void RenderFace(string elementId, int value, bool isJoker)
    {
        CacheReferences();
        CacheBaseColors();

        // A missing renderer or text logs an error and leaves the card unchanged, including the
        // remembered face.
        if (spriteRenderer == null)
        {
            Debug.LogError("[CardView] SpriteRenderer is missing on " + gameObject.name + ".");
            return;
        }

        if (cardNumTmp == null)
        {
            Debug.LogError("[CardView] card_NUM_TMP is missing on " + gameObject.name + ".");
            return;
        }

        isFaceUp = true;

        currentElementId = elementId;
        currentValue = value;
        currentIsJoker = isJoker;

        spriteRenderer.sprite = GetFaceSprite(elementId, isJoker);

        // Reactivates the number object that RenderBack hides.
        cardNumTmp.gameObject.SetActive(true);
        cardNumTmp.text = GetNumberText(elementId, value, isJoker);
    }

    public void RenderBack()
    {
        CacheReferences();
        CacheBaseColors();

        if (spriteRenderer == null)
        {
            Debug.LogError("[CardView] SpriteRenderer is missing on " + gameObject.name + ".");
            return;
        }

        isFaceUp = false;

        if (cardBackSprite == null)
        {
            Debug.LogError("[CardView] Card Back Sprite is not assigned on " + gameObject.name + ".");
            return;
        }

        spriteRenderer.sprite = cardBackSprite;

        if (cardNumTmp != null)
        {
            cardNumTmp.text = "";
            cardNumTmp.gameObject.SetActive(false);
        }
    }

    public void SetFaceUp(bool faceUp)
    {
        if (faceUp)
        {
            RenderFace(currentElementId, currentValue, currentIsJoker);
        }
        else
        {
            RenderBack();
        }
    }

    private Sprite GetFaceSprite(string elementId, bool isJoker)
    {
        // The joker flag or the "joker" id wins over any element. Unknown or null ids reach the
        // default case, log a warning and fall back to noneSprite.
        if (isJoker || elementId == "joker")
        {
            return jokerSprite;
        }

        switch (elementId)
        {
            case "none":
                return noneSprite;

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
                Debug.LogWarning("[CardView] Unknown elementId: " + elementId + ". Using noneSprite.");
                return noneSprite;
        }
    }

    private string GetNumberText(string elementId, int value, bool isJoker)
    {
        // Jokers show "J"; every other card shows its value as digits, including zero or negative
        // values.
        if (isJoker || elementId == "joker")
        {
            return "J";
        }

        return value.ToString();
    }
}
