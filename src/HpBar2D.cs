/*
 * Drives a 2D health bar built from sprite renderers and one sprite mask, turning an hp/max pair
 * into a visible fill fraction and animating the bar toward it. SetHp computes the target
 * fraction. On damage it keeps the displayed fraction for a hold time, starts timers for the
 * lost-segment preview, hit glow, shake and frame flash, and spawns rune sprites. Each play-mode
 * Update counts those timers down, moves the shown fraction toward the target and re-applies
 * scale, position and color. All resizing is computed from full-size transforms cached once, so
 * that cache must be taken while the pieces sit at 100%.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Makes Update, OnEnable and OnValidate run outside play mode too, which is what lets the
/// edit-mode branch in Update redraw the bar from the preview slider.
/// </summary>
[ExecuteAlways]
public class HpBar2D : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private SpriteRenderer bgRenderer;
    [SerializeField] private SpriteRenderer fillRenderer;
    [SerializeField] private SpriteRenderer damagePreviewRenderer;
    [SerializeField] private SpriteRenderer hitGlowRenderer;
    [SerializeField] private SpriteRenderer frameRenderer;
    [SerializeField] private TMP_Text valueTmp;

    [Header("Mask")]
    [SerializeField] private SpriteMask fillMask;

    [Tooltip("Если true, скрипт сам ставит Fill в VisibleInsideMask.")]
    [SerializeField] private bool autoApplyMaskInteraction = true;

    [Tooltip("Для обычного Unity Square оставь true. Маска и сегменты будут уменьшаться от правого края.")]
    [SerializeField] private bool geometryHasCenterPivot = true;

    [Tooltip("Минимальная видимая доля, если HP > 0.")]
    [SerializeField] private float minVisible01 = 0.01f;

    [Header("Blood Palette")]
    [SerializeField] private bool applyBloodPaletteToFill = true;

    [Tooltip("Основной цвет HP: #E71919.")]
    [SerializeField] private Color hpFillColor = new Color(0.9059f, 0.098f, 0.098f, 1f);

    [Tooltip("Цвет HP при низком здоровье: #6B0505.")]
    [SerializeField] private Color hpFillLowColor = new Color(0.4196f, 0.0196f, 0.0196f, 1f);

    [Tooltip("Ниже этой доли HP fill начинает темнеть к hpFillLowColor.")]
    [SerializeField] private float lowHpDarkenThreshold01 = 0.35f;

    [Header("Damage Preview")]
    [SerializeField] private bool showDamagePreview = true;

    [Tooltip("Сколько секунд сначала показывать алый кусок урона, прежде чем красная полоса начнёт уменьшаться.")]
    [SerializeField] private float damagePreviewHoldDuration = 0.42f;

    [Tooltip("Скорость уменьшения красной полосы после задержки.")]
    [SerializeField] private float fillDropSpeed = 1.8f;

    [Tooltip("Скорость роста полосы при лечении.")]
    [SerializeField] private float healGrowSpeed = 5f;

    [Header("Occult Damage Style")]
    [Tooltip("Сегмент снимаемого HP. База: #E71919.")]
    [SerializeField] private Color damagePreviewColor = new Color(0.9059f, 0.098f, 0.098f, 1f);

    [Tooltip("Горячий огненный пик пульса. База: #FF7529.")]
    [SerializeField] private Color damagePreviewHotColor = new Color(1f, 0.4588f, 0.1608f, 1f);

    [Tooltip("Вертикальная пульсация сегмента урона.")]
    [SerializeField] private float damagePreviewPulseY = 0.18f;

    [Tooltip("Скорость пульсации сегмента урона.")]
    [SerializeField] private float damagePreviewPulseSpeed = 18f;

    [Tooltip("Дрожание сегмента урона по X.")]
    [SerializeField] private float damagePreviewJitterX = 0.035f;

    [Tooltip("Дрожание сегмента урона по Y.")]
    [SerializeField] private float damagePreviewJitterY = 0.018f;

    [Header("Hit Glow")]
    [SerializeField] private bool useHitGlow = true;

    [Tooltip("Огненно-красная вспышка. База: #FF1F0A.")]
    [SerializeField] private Color hitGlowColor = new Color(1f, 0.1216f, 0.0392f, 0.68f);

    [SerializeField] private float hitGlowDuration = 0.22f;
    [SerializeField] private float hitGlowPulseScaleY = 1.35f;

    [SerializeField] private bool shakeOnDamage = true;
    [SerializeField] private float shakeDuration = 0.24f;
    [SerializeField] private float shakeAmplitude = 0.055f;
    [SerializeField] private float shakeFrequency = 36f;

    [Header("Rune Burst")]
    [SerializeField] private bool spawnRunesOnDamage = true;
    /// <summary>
    /// This is the number of spawn attempts per damage event. A null entry picked from runeSprites
    /// skips its attempt, so fewer runes can appear.
    /// </summary>
    [SerializeField] private int runeCount = 7;

    [Tooltip("Цвет рун/искр. База: #FF380D.")]
    [SerializeField] private Color runeColor = new Color(1f, 0.2196f, 0.051f, 1f);

    [SerializeField] private float runeLifetime = 0.55f;
    [SerializeField] private float runeStartScale = 0.18f;
    [SerializeField] private float runeEndScale = 0.04f;
    [SerializeField] private float runeHorizontalSpread = 0.35f;
    [SerializeField] private float runeVerticalSpeedMin = 0.55f;
    [SerializeField] private float runeVerticalSpeedMax = 1.15f;
    [SerializeField] private float runeSideSpeed = 0.45f;
    [SerializeField] private float runeRotationSpeed = 220f;
    [SerializeField] private int runeSortingOrder = 1600;

    [Tooltip("Если пусто — руны не спавнятся. Сюда можно положить маленькие спрайты сигилов.")]
    [SerializeField] private Sprite[] runeSprites;

    [SerializeField] private Transform runeRoot;
    [Header("Shake")]
    [SerializeField] private Transform animatedRoot;

    [Header("Text")]
    [SerializeField] private bool showValueText = true;
    [SerializeField] private bool hideValueTextWhenMaxIsZero = false;
    /// <summary>
    /// Passed to string.Format with current hp as argument 0 and max as argument 1. A placeholder
    /// index above 1 makes string.Format throw a FormatException.
    /// </summary>
    [SerializeField] private string valueFormat = "{0} / {1}";

    [Header("Frame Flash")]
    [SerializeField] private bool flashFrameOnDamage = true;

    [Tooltip("Оккультная вспышка рамки. База: #FF9E47.")]
    [SerializeField] private Color damageFlashColor = new Color(1f, 0.6196f, 0.2784f, 1f);

    [SerializeField] private float damageFlashDuration = 0.12f;
    [SerializeField] private float damageFlashLerpSpeed = 20f;

    [Header("Editor Preview")]
    [SerializeField] private bool useEditorPreview = true;
    /// <summary>
    /// Read only outside play mode and only while useEditorPreview is set. It then overwrites both
    /// the target and shown fractions on every editor Update.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float editorPreview01 = 1f;

    [Tooltip("Включи после того, как руками выставил FillMask / DamagePreview / HitGlow на полный размер 100%.")]
    [SerializeField] private bool recacheGeometryAsFullNow = false;

    /// <summary>
    /// Holds every live rune spawned by SpawnRuneBurst. UpdateRuneFx advances and removes them, and
    /// ClearRuneFx destroys all of them on disable.
    /// </summary>
    private readonly List<RuneFx> runeFxList = new List<RuneFx>();

    private int currentHp = 100;
    private int maxHp = 100;

    /// <summary>
    /// targetFill01 is hp/max. shownFill01 is what the mask currently displays; it lags behind
    /// during the damage hold and the drop. Whenever shown exceeds target, the gap between them is
    /// drawn as the damage preview segment.
    /// </summary>
    private float targetFill01 = 1f;
    private float shownFill01 = 1f;

    /// <summary>
    /// While positive, shownFill01 stays frozen, so the whole lost segment stays visible before the
    /// bar starts shrinking.
    /// </summary>
    private float damageHoldTimer;
    /// <summary>
    /// damageEffectTimer gates the pulse, jitter and hot color of the preview segment.
    /// damageEffectDuration holds the length that SetHp computed for it.
    /// </summary>
    private float damageEffectTimer;
    private float damageEffectDuration;
    private float hitGlowTimer;
    private float shakeTimer;

    /// <summary>
    /// Local position of the shaken root, captured once. Shake offsets are added to it, and
    /// restores write it back.
    /// </summary>
    private Vector3 animatedRootBaseLocalPosition;
    private bool animatedRootBaseCached;

    // Serialized, so a reload keeps the full size instead of reading the mask as an editor preview
    // below one left it.
    [SerializeField, HideInInspector] private Vector3 fillMaskFullScale = Vector3.one;
    [SerializeField, HideInInspector] private Vector3 fillMaskFullPosition;
    [SerializeField, HideInInspector] private bool fillMaskCached;

    /// <summary>
    /// The damage preview and hit glow caches are not serialized, unlike the mask's, so after a
    /// reload they are re-read from the current transforms.
    /// </summary>
    private Vector3 damageFullScale = Vector3.one;
    private Vector3 damageFullPosition;
    private bool damageCached;

    private Vector3 hitGlowFullScale = Vector3.one;
    private Vector3 hitGlowFullPosition;
    private bool hitGlowCached;

    private Color hitGlowBaseColor = Color.white;
    private Color damagePreviewBaseColor = Color.white;

    private bool damagePreviewColorCached;
    private Color frameBaseColor = Color.white;
    private bool frameBaseColorCached;

    private float damageFlashTimer;

    public int CurrentHp => currentHp;
    public int MaxHp => maxHp;

    /// <summary>
    /// Per-rune animation state. Position is recomputed from startLocalPosition every frame instead
    /// of being accumulated, so velocity is the total displacement reached at the end of life, not
    /// a per-second speed.
    /// </summary>
    private class RuneFx
    {
        public GameObject gameObject;
        public SpriteRenderer renderer;
        public float age;
        public float lifetime;
        public Vector3 startLocalPosition;
        public Vector3 velocity;
        public float rotationSpeed;
        public Vector3 baseScale;
        public Color baseColor;
    }

    /// <summary>
    /// Passes force = true, so the transforms as they stand when the component is reset are taken
    /// as full size. Awake and OnEnable pass false and keep an existing cache.
    /// </summary>
    private void Reset()
    {
        AutoFindRefs();
        CacheGeometry(true);
        ApplyVisualsImmediate();
    }

    /// <summary>
    /// Awake and OnEnable run the same steps. Because of the cached flags, the second call re-reads
    /// no geometry.
    /// </summary>
    private void Awake()
    {
        AutoFindRefs();
        CacheGeometry(false);
        ApplyVisualsImmediate();
    }

    private void OnEnable()
    {
        AutoFindRefs();
        CacheGeometry(false);
        ApplyVisualsImmediate();
    }

    /// <summary>
    /// Destroys any leftover runes and, in play mode, puts the root back at its base position so a
    /// disabled bar is not left at a shake offset.
    /// </summary>
    private void OnDisable()
    {
        ClearRuneFx();
        RestoreAnimatedRootPosition();
    }

    private void OnValidate()
    {
        // Speeds and durations get a floor of 0.01 because SetHp divides by fillDropSpeed, and the
        // glow, shake and rune updates divide by hitGlowDuration, shakeDuration and lifetime.
        minVisible01 = Mathf.Clamp01(minVisible01);
        lowHpDarkenThreshold01 = Mathf.Clamp01(lowHpDarkenThreshold01);
        damagePreviewHoldDuration = Mathf.Max(0f, damagePreviewHoldDuration);
        fillDropSpeed = Mathf.Max(0.01f, fillDropSpeed);
        healGrowSpeed = Mathf.Max(0.01f, healGrowSpeed);
        damagePreviewPulseY = Mathf.Max(0f, damagePreviewPulseY);
        damagePreviewPulseSpeed = Mathf.Max(0.01f, damagePreviewPulseSpeed);
        damagePreviewJitterX = Mathf.Max(0f, damagePreviewJitterX);
        damagePreviewJitterY = Mathf.Max(0f, damagePreviewJitterY);
        hitGlowDuration = Mathf.Max(0.01f, hitGlowDuration);
        hitGlowPulseScaleY = Mathf.Max(1f, hitGlowPulseScaleY);
        shakeDuration = Mathf.Max(0.01f, shakeDuration);
        shakeAmplitude = Mathf.Max(0f, shakeAmplitude);
        shakeFrequency = Mathf.Max(0.01f, shakeFrequency);
        runeCount = Mathf.Max(0, runeCount);
        runeLifetime = Mathf.Max(0.01f, runeLifetime);
        runeStartScale = Mathf.Max(0.001f, runeStartScale);
        runeEndScale = Mathf.Max(0.001f, runeEndScale);
        runeHorizontalSpread = Mathf.Max(0f, runeHorizontalSpread);
        runeVerticalSpeedMin = Mathf.Max(0f, runeVerticalSpeedMin);
        // Raised to at least the minimum so Random.Range in SpawnRuneBurst receives an ordered
        // range.
        runeVerticalSpeedMax = Mathf.Max(runeVerticalSpeedMin, runeVerticalSpeedMax);
        runeSideSpeed = Mathf.Max(0f, runeSideSpeed);
        runeRotationSpeed = Mathf.Max(0f, runeRotationSpeed);
        damageFlashDuration = Mathf.Max(0.01f, damageFlashDuration);
        damageFlashLerpSpeed = Mathf.Max(0.01f, damageFlashLerpSpeed);

        AutoFindRefs();

        if (recacheGeometryAsFullNow)
        {
            recacheGeometryAsFullNow = false;
            CacheGeometry(true);
        }
        else
        {
            CacheGeometry(false);
        }

        // With the preview on in edit mode, the fill is snapped to the slider and the animation
        // timers are zeroed, so the bar is drawn static.
        if (!Application.isPlaying && useEditorPreview)
        {
            targetFill01 = Mathf.Clamp01(editorPreview01);
            shownFill01 = targetFill01;
            damageHoldTimer = 0f;
            damageEffectTimer = 0f;
            hitGlowTimer = 0f;
            shakeTimer = 0f;
        }

        ApplyVisualsImmediate();
    }

    private void Update()
    {
        // In edit mode no timer advances and no rune updates run, so every frame draws the current
        // fractions as a static bar.
        if (!Application.isPlaying)
        {
            if (useEditorPreview)
            {
                targetFill01 = Mathf.Clamp01(editorPreview01);
                shownFill01 = targetFill01;
            }

            ApplyVisualsImmediate();
            return;
        }

        AnimateVisuals();
        UpdateRuneFx();
    }

    /// <summary>
    /// Max is floored at 0, and hp is clamped into 0..max, or forced to 0 when max is 0. For
    /// example, SetHp(150, 100) gives hp 100 and target 1, and SetHp(5, 0) gives hp 0 and target 0.
    /// </summary>
    public void SetHp(int hp, int max, bool immediate = false)
    {
        max = Mathf.Max(0, max);
        hp = max > 0 ? Mathf.Clamp(hp, 0, max) : 0;

        int oldHp = currentHp;
        int oldMax = maxHp;
        float oldShownFill01 = shownFill01;

        currentHp = hp;
        maxHp = max;
        targetFill01 = maxHp > 0 ? (float)currentHp / maxHp : 0f;

        // Compares against the displayed fraction, not the old target, so a new hit during an
        // unfinished drop restarts from where the bar is shown. It needs oldMax > 0 and falling
        // hp. For example, 50/100 to 50/200 is not damage: no hold or effects start, and
        // AnimateVisuals simply drops the bar toward 0.25.
        bool tookDamage =
            oldMax > 0 &&
            currentHp < oldHp &&
            targetFill01 < oldShownFill01;

        // Any rise above the displayed fraction counts as healing, including one caused only by a
        // smaller max.
        bool healed =
            targetFill01 > oldShownFill01;

        // Snap path, taken when immediate is requested or outside play mode. It zeroes every
        // timer, including the frame flash, and redraws at once.
        if (immediate || !Application.isPlaying)
        {
            shownFill01 = targetFill01;
            damageHoldTimer = 0f;
            damageEffectTimer = 0f;
            hitGlowTimer = 0f;
            shakeTimer = 0f;
            damageFlashTimer = 0f;

            ApplyVisualsImmediate();
            return;
        }

        if (tookDamage)
        {
            // Keeps the bar at the displayed fraction, so the span from the new target up to it
            // becomes the preview segment.
            shownFill01 = oldShownFill01;

            damageHoldTimer = damagePreviewHoldDuration;
            // For example, with a 0.42 s hold and a drop from 0.8 to 0.5 at speed 1.8, this is
            // 0.42 + 0.3 / 1.8 + 0.18 ≈ 0.77 s of pulse and jitter, which lasts past the end of
            // the drop.
            damageEffectDuration =
                damagePreviewHoldDuration +
                Mathf.Abs(oldShownFill01 - targetFill01) / fillDropSpeed +
                0.18f;

            damageEffectTimer = damageEffectDuration;

            if (useHitGlow)
                hitGlowTimer = hitGlowDuration;

            if (shakeOnDamage)
                shakeTimer = shakeDuration;

            if (flashFrameOnDamage)
                damageFlashTimer = damageFlashDuration;

            // Runes are scattered across the lost span, between the new target and the old
            // displayed fraction.
            SpawnRuneBurst(targetFill01, oldShownFill01);
        }
        else if (healed)
        {
            // Healing cancels the hold, the preview effects and the glow. Any running shake and
            // frame flash are left to run out.
            damageHoldTimer = 0f;
            damageEffectTimer = 0f;
            hitGlowTimer = 0f;
        }

        UpdateValueText();
    }

    public void SetHpImmediate(int hp, int max)
    {
        SetHp(hp, max, true);
    }

    /// <summary>
    /// Sets both fractions directly and derives currentHp from the unchanged max. For example, fill
    /// 0.37 with max 200 gives hp 74. With max 0, the Max(1, …) makes hp either 0 or 1.
    /// </summary>
    public void SetNormalizedPreview(float fill01)
    {
        fill01 = Mathf.Clamp01(fill01);

        currentHp = Mathf.RoundToInt(fill01 * Mathf.Max(1, maxHp));
        targetFill01 = fill01;
        shownFill01 = fill01;

        damageHoldTimer = 0f;
        damageEffectTimer = 0f;
        hitGlowTimer = 0f;
        shakeTimer = 0f;

        ApplyVisualsImmediate();
    }

    [ContextMenu("Cache Current Geometry As Full")]
    public void CacheCurrentGeometryAsFull()
    {
        CacheGeometry(true);
        ApplyVisualsImmediate();
    }

    /// <summary>
    /// Runs every play-mode frame. While the hold timer is positive it only counts down. After
    /// that, the shown fraction moves toward the target by at most speed × deltaTime, so it never
    /// overshoots.
    /// </summary>
    private void AnimateVisuals()
    {
        if (damageHoldTimer > 0f)
        {
            damageHoldTimer -= Time.deltaTime;
        }
        else
        {
            // For example, healing from 0.3 to 0.8 at 5 per second takes 0.1 s, while dropping
            // from 0.8 to 0.3 at 1.8 per second takes about 0.28 s after the hold.
            float speed =
                targetFill01 < shownFill01
                    ? fillDropSpeed
                    : healGrowSpeed;

            shownFill01 = Mathf.MoveTowards(
                shownFill01,
                targetFill01,
                speed * Time.deltaTime
            );
        }

        if (damageEffectTimer > 0f)
            damageEffectTimer -= Time.deltaTime;

        if (hitGlowTimer > 0f)
            hitGlowTimer -= Time.deltaTime;

        if (shakeTimer > 0f)
            shakeTimer -= Time.deltaTime;

        UpdateFrameFlash();
        UpdateShake();

        ApplyVisuals(shownFill01, targetFill01);
        UpdateValueText();
    }

    /// <summary>
    /// Resets the frame color and the root position, then draws the current fractions with no
    /// timers advanced. The lifecycle callbacks, the edit-mode Update and the snap paths all use
    /// it, so no flash or shake offset survives them.
    /// </summary>
    private void ApplyVisualsImmediate()
    {
        CacheGeometry(false);
        CacheFrameBaseColor();

        ApplyMaskInteraction();

        if (frameRenderer != null && frameBaseColorCached)
            frameRenderer.color = frameBaseColor;

        RestoreAnimatedRootPosition();
        ApplyVisuals(shownFill01, targetFill01);
        UpdateValueText();
    }

    private void ApplyVisuals(float visibleFill01, float target01)
    {
        visibleFill01 = Mathf.Clamp01(visibleFill01);
        target01 = Mathf.Clamp01(target01);

        ApplyLeftToRightMask(
            fillMask,
            fillMaskFullScale,
            fillMaskFullPosition,
            visibleFill01
        );

        // The small epsilon keeps tiny float gaps between shown and target from drawing a hairline
        // segment.
        bool hasLostPortion =
            showDamagePreview &&
            damagePreviewRenderer != null &&
            visibleFill01 > target01 + 0.0001f;

        if (damagePreviewRenderer != null)
        {
            if (hasLostPortion)
            {
                damagePreviewRenderer.enabled = true;

                ApplyDamagePreviewRenderer(
                    damagePreviewRenderer,
                    damageFullScale,
                    damageFullPosition,
                    target01,
                    visibleFill01
                );
            }
            else
            {
                damagePreviewRenderer.enabled = false;
            }
        }

        UpdateHitGlow();

        if (bgRenderer != null)
            bgRenderer.enabled = true;

        if (fillRenderer != null)
        {
            // Hidden at effectively zero fill. ApplyLeftToRightMask deactivates the mask object at
            // the same threshold.
            fillRenderer.enabled = visibleFill01 > 0.0001f;
            ApplyFillPalette(visibleFill01);
        }

        if (frameRenderer != null)
            frameRenderer.enabled = true;
    }

    private void ApplyFillPalette(float visibleFill01)
    {
        if (!applyBloodPaletteToFill)
            return;

        if (fillRenderer == null)
            return;

        // The 0.0001 floor avoids dividing by zero when the threshold is set to 0. For example,
        // with threshold 0.35 and fill 0.175, darken01 is 0.5, halfway to the low color; any fill
        // at or above 0.35 gives darken01 0 and the full color.
        float threshold = Mathf.Max(0.0001f, lowHpDarkenThreshold01);
        float darken01 = 1f - Mathf.Clamp01(visibleFill01 / threshold);

        fillRenderer.color = Color.Lerp(
            hpFillColor,
            hpFillLowColor,
            darken01
        );
    }

    /// <summary>
    /// Scales only x by the fraction, relative to the cached full scale. The y and z values are
    /// copied from full scale each call.
    /// </summary>
    private void ApplyLeftToRightMask(
        SpriteMask mask,
        Vector3 fullScale,
        Vector3 fullPosition,
        float normalized)
    {
        if (mask == null)
            return;

        normalized = Mathf.Clamp01(normalized);

        if (normalized <= 0.0001f)
        {
            mask.gameObject.SetActive(false);
            return;
        }

        mask.gameObject.SetActive(true);

        float visible01 = Mathf.Max(minVisible01, normalized);

        Vector3 scale = fullScale;
        scale.x = fullScale.x * visible01;
        mask.transform.localScale = scale;

        // Для Square sprite pivot в Center:
        // фиксируем ЛЕВЫЙ край и уменьшаем вправо.
        if (geometryHasCenterPivot)
        {
            Vector3 position = fullPosition;
            // For example, with full x scale 2 at position 0 and a fraction of 0.25, the scale
            // becomes 0.5, widthDelta is 1.5 and the position is -0.75, so the left edge stays at
            // -1.
            float widthDelta = fullScale.x - scale.x;
            position.x = fullPosition.x - widthDelta * 0.5f;
            mask.transform.localPosition = position;
        }
        else
        {
            // Pivot у левого края:
            // позиция и левый край остаются на месте.
            mask.transform.localPosition = fullPosition;
        }
    }

    /// <summary>
    /// Draws the segment from start01 (the target) to end01 (the shown fraction) in full-bar
    /// coordinates. localScale.x is treated as the width in parent units, as with a one-unit square
    /// sprite at scale 1.
    /// </summary>
    private void ApplyDamagePreviewRenderer(
        SpriteRenderer renderer,
        Vector3 fullScale,
        Vector3 fullPosition,
        float start01,
        float end01)
    {
        if (renderer == null)
            return;

        start01 = Mathf.Clamp01(start01);
        end01 = Mathf.Clamp01(end01);

        if (end01 <= start01 + 0.0001f)
        {
            renderer.enabled = false;
            return;
        }

        renderer.enabled = true;

        float length01 = end01 - start01;
        float yPulse = 1f;

        if (damageEffectTimer > 0f)
        {
            // With PulseY at 0.18, the height swings between 0.82 and 1.18 of full. The 0.01 floor
            // below keeps the scale positive if PulseY reaches 1 or more.
            yPulse =
                1f +
                Mathf.Sin(Time.time * damagePreviewPulseSpeed) *
                damagePreviewPulseY;
        }

        Vector3 scale = fullScale;
        scale.x = fullScale.x * length01;
        scale.y = fullScale.y * Mathf.Max(0.01f, yPulse);

        renderer.transform.localScale = scale;

        Vector3 position;

        if (geometryHasCenterPivot)
        {
            // For example, with full position 0, scale 2, start 0.25 and end 0.75: the length is
            // 0.5, the scale x is 1, left is -1 and centerX is 0, so the segment spans -0.5 to
            // 0.5, which is 25% to 75% of the bar.
            float left = fullPosition.x - fullScale.x * 0.5f;

            float centerNormalized =
                start01 + length01 * 0.5f;

            float centerX =
                left +
                fullScale.x * centerNormalized;

            position = fullPosition;
            position.x = centerX;
        }
        else
        {
            position = fullPosition;
            // With a left-edge pivot, the position itself is the segment's left edge.
            position.x = fullPosition.x + fullScale.x * start01;
        }

        if (damageEffectTimer > 0f)
        {
            float jitterX =
                Mathf.Sin(Time.time * 91.7f) *
                damagePreviewJitterX;

            float jitterY =
                Mathf.Cos(Time.time * 77.1f) *
                damagePreviewJitterY;

            position.x += jitterX;
            position.y += jitterY;
        }

        renderer.transform.localPosition = position;

        // Blends toward the hot color by at most 55%, and only while the damage effect timer runs.
        float hot01 = damageEffectTimer > 0f
            ? Mathf.Abs(Mathf.Sin(Time.time * damagePreviewPulseSpeed * 0.7f))
            : 0f;

        renderer.color = Color.Lerp(
            damagePreviewColor,
            damagePreviewHotColor,
            hot01 * 0.55f
        );
    }

    /// <summary>
    /// normalized goes from 0 to 1 as the timer runs out. For example, with duration 0.22 and timer
    /// 0.11, normalized is 0.5, alpha is 0.34 of 0.68 and the y scale is 1.175 at the default pulse
    /// of 1.35.
    /// </summary>
    private void UpdateHitGlow()
    {
        if (hitGlowRenderer == null)
            return;

        if (!useHitGlow || hitGlowTimer <= 0f)
        {
            hitGlowRenderer.enabled = false;
            return;
        }

        hitGlowRenderer.enabled = true;

        float normalized =
            Mathf.Clamp01(1f - hitGlowTimer / hitGlowDuration);

        float fade =
            1f - normalized;

        float scaleY =
            Mathf.Lerp(
                hitGlowPulseScaleY,
                1f,
                normalized
            );

        hitGlowRenderer.transform.localPosition = hitGlowFullPosition;

        Vector3 scale = hitGlowFullScale;
        scale.y *= scaleY;
        hitGlowRenderer.transform.localScale = scale;

        Color color = hitGlowColor;
        color.a *= fade;
        hitGlowRenderer.color = color;
    }

    /// <summary>
    /// Strength is the square of the remaining time fraction, so with half the time left the
    /// amplitude is a quarter. Once the timer ends, each frame moves the root by a 24 × deltaTime
    /// share of the way back to its base.
    /// </summary>
    private void UpdateShake()
    {
        Transform root = ResolveAnimatedRoot();

        if (root == null)
            return;

        // The base is also captured here, in case CacheGeometry ran before the root could be
        // resolved.
        CacheAnimatedRootBase();

        if (!animatedRootBaseCached)
            return;

        if (shakeTimer <= 0f)
        {
            root.localPosition = Vector3.Lerp(
                root.localPosition,
                animatedRootBaseLocalPosition,
                24f * Time.deltaTime
            );
            return;
        }

        float baseNormalized =
            Mathf.Clamp01(shakeTimer / shakeDuration);

        float strength =
            baseNormalized * baseNormalized;

        float offsetX =
            Mathf.Sin(Time.time * shakeFrequency) *
            shakeAmplitude *
            strength;

        float offsetY =
            Mathf.Cos(Time.time * shakeFrequency * 1.37f) *
            shakeAmplitude *
            0.55f *
            strength;

        root.localPosition =
            animatedRootBaseLocalPosition +
            new Vector3(offsetX, offsetY, 0f);
    }

    private Transform ResolveAnimatedRoot()
    {
        return animatedRoot != null
            ? animatedRoot
            : transform;
    }

    /// <summary>
    /// Captured once per component instance. Every later shake and restore uses this first value.
    /// </summary>
    private void CacheAnimatedRootBase()
    {
        if (animatedRootBaseCached)
            return;

        Transform root = ResolveAnimatedRoot();

        if (root == null)
            return;

        animatedRootBaseLocalPosition =
            root.localPosition;

        animatedRootBaseCached =
            true;
    }

    private void RestoreAnimatedRootPosition()
    {
        // Only play mode shakes the root. In edit mode it is left where the designer puts it,
        // which may be this object itself.
        if (!Application.isPlaying)
            return;

        Transform root = ResolveAnimatedRoot();

        if (root == null)
            return;

        if (!animatedRootBaseCached)
            return;

        root.localPosition =
            animatedRootBaseLocalPosition;
    }

    /// <summary>
    /// Returns early when spawning is off, no sprites are set or nothing was lost. Positions are
    /// computed from the damage preview's cached frame and applied as local positions under
    /// runeRoot or this transform.
    /// </summary>
    private void SpawnRuneBurst(float target01, float previous01)
    {
        if (!spawnRunesOnDamage)
            return;

        if (runeSprites == null || runeSprites.Length == 0)
            return;

        Transform parent =
            runeRoot != null
                ? runeRoot
                : transform;

        float target =
            Mathf.Clamp01(target01);

        float previous =
            Mathf.Clamp01(previous01);

        if (previous <= target)
            return;

        float left =
            geometryHasCenterPivot
                ? damageFullPosition.x -
                  damageFullScale.x * 0.5f
                : damageFullPosition.x;

        for (int i = 0; i < runeCount; i++)
        {
            Sprite sprite =
                runeSprites[Random.Range(0, runeSprites.Length)];

            if (sprite == null)
                continue;

            GameObject go =
                new GameObject("HP_RuneFx");

            go.transform.SetParent(parent, false);

            SpriteRenderer renderer =
                go.AddComponent<SpriteRenderer>();

            renderer.sprite =
                sprite;

            renderer.color =
                runeColor;

            renderer.sortingOrder =
                runeSortingOrder;

            // For example, a lost span of 0.5 to 0.8 with left -1 and width 2 gives x between 0
            // and 0.6.
            float normalized =
                Random.Range(target, previous);

            float x =
                left +
                damageFullScale.x * normalized;

            // Vertical scatter is 20% of the horizontal spread setting, so a value of 0.35 gives
            // ±0.07.
            float y =
                damageFullPosition.y +
                Random.Range(
                    -runeHorizontalSpread * 0.2f,
                    runeHorizontalSpread * 0.2f
                );

            Vector3 startPosition =
                new Vector3(
                    x,
                    y,
                    damageFullPosition.z - 0.03f
                );

            go.transform.localPosition =
                startPosition;

            go.transform.localRotation =
                Quaternion.Euler(
                    0f,
                    0f,
                    Random.Range(0f, 360f)
                );

            go.transform.localScale =
                Vector3.one * runeStartScale;

            RuneFx fx =
                new RuneFx
                {
                    gameObject = go,
                    renderer = renderer,
                    age = 0f,
                    lifetime = runeLifetime,
                    startLocalPosition = startPosition,

                    velocity = new Vector3(
                        Random.Range(
                            -runeSideSpeed,
                            runeSideSpeed
                        ),
                        Random.Range(
                            runeVerticalSpeedMin,
                            runeVerticalSpeedMax
                        ),
                        0f
                    ),

                    rotationSpeed =
                        Random.Range(
                            -runeRotationSpeed,
                            runeRotationSpeed
                        ),

                    baseScale =
                        Vector3.one *
                        runeStartScale,

                    baseColor =
                        runeColor
                };

            runeFxList.Add(fx);
        }
    }

    /// <summary>
    /// Iterates backwards so RemoveAt does not skip entries. Entries whose objects were destroyed
    /// elsewhere are dropped. pop is a cubic ease-out: at half life it is 0.875, so a rune has
    /// covered 87.5% of its travel and scale change, while alpha falls linearly to 0.5.
    /// </summary>
    private void UpdateRuneFx()
    {
        for (int i = runeFxList.Count - 1; i >= 0; i--)
        {
            RuneFx fx = runeFxList[i];

            if (fx == null ||
                fx.gameObject == null ||
                fx.renderer == null)
            {
                runeFxList.RemoveAt(i);
                continue;
            }

            fx.age += Time.deltaTime;

            float normalized =
                Mathf.Clamp01(fx.age / fx.lifetime);

            float pop =
                1f -
                Mathf.Pow(1f - normalized, 3f);

            fx.gameObject.transform.localPosition =
                fx.startLocalPosition +
                fx.velocity * pop;

            fx.gameObject.transform.Rotate(
                0f,
                0f,
                fx.rotationSpeed * Time.deltaTime
            );

            // Uses the current inspector start and end scales, not fx.baseScale.
            float scale =
                Mathf.Lerp(
                    runeStartScale,
                    runeEndScale,
                    pop
                );

            fx.gameObject.transform.localScale =
                Vector3.one * scale;

            Color color =
                fx.baseColor;

            color.a *= 1f - normalized;

            fx.renderer.color =
                color;

            if (fx.age >= fx.lifetime)
            {
                DestroyRuneFx(fx);
                runeFxList.RemoveAt(i);
            }
        }
    }

    private void ClearRuneFx()
    {
        for (int i = runeFxList.Count - 1; i >= 0; i--)
        {
            DestroyRuneFx(runeFxList[i]);
        }

        runeFxList.Clear();
    }

    /// <summary>
    /// Destroy is deferred and is meant for play mode. In edit mode the code uses DestroyImmediate,
    /// since Unity does not allow Destroy there.
    /// </summary>
    private void DestroyRuneFx(RuneFx fx)
    {
        if (fx == null ||
            fx.gameObject == null)
            return;

        if (Application.isPlaying)
        {
            Destroy(fx.gameObject);
            return;
        }

        DestroyImmediate(fx.gameObject);
    }

    /// <summary>
    /// The fill is clipped only when both the fill renderer and the mask exist. The preview and
    /// glow ignore masks, so they can draw over the part of the bar that the mask cuts off.
    /// </summary>
    private void ApplyMaskInteraction()
    {
        if (!autoApplyMaskInteraction)
            return;

        if (fillRenderer != null && fillMask != null)
        {
            fillRenderer.maskInteraction =
                SpriteMaskInteraction.VisibleInsideMask;
        }

        if (damagePreviewRenderer != null)
        {
            damagePreviewRenderer.maskInteraction =
                SpriteMaskInteraction.None;
        }

        if (hitGlowRenderer != null)
        {
            hitGlowRenderer.maskInteraction =
                SpriteMaskInteraction.None;
        }
    }

    /// <summary>
    /// While the timer runs, the frame is held at 75% of the way to the flash color. Afterwards it
    /// eases back by a 20 × deltaTime share per frame, about 0.33 at 60 fps. Lerp clamps that share
    /// at 1, so a long frame snaps it back.
    /// </summary>
    private void UpdateFrameFlash()
    {
        if (frameRenderer == null)
            return;

        CacheFrameBaseColor();

        if (!frameBaseColorCached)
            return;

        if (damageFlashTimer > 0f)
        {
            damageFlashTimer -= Time.deltaTime;

            frameRenderer.color =
                Color.Lerp(
                    frameBaseColor,
                    damageFlashColor,
                    0.75f
                );
        }
        else
        {
            frameRenderer.color =
                Color.Lerp(
                    frameRenderer.color,
                    frameBaseColor,
                    damageFlashLerpSpeed *
                    Time.deltaTime
                );
        }
    }

    /// <summary>
    /// The text object is toggled active on every call. It shows the integer hp and max, not the
    /// animated fraction, so the numbers change at once while the bar is still animating.
    /// </summary>
    private void UpdateValueText()
    {
        if (valueTmp == null)
            return;

        bool shouldShow = showValueText;

        if (hideValueTextWhenMaxIsZero &&
            maxHp <= 0)
        {
            shouldShow = false;
        }

        valueTmp.gameObject.SetActive(
            shouldShow
        );

        if (!shouldShow)
            return;

        valueTmp.text =
            string.Format(
                valueFormat,
                currentHp,
                maxHp
            );
    }

    /// <summary>
    /// Called from the lifecycle callbacks and from ApplyVisualsImmediate on every edit-mode frame.
    /// Geometry is re-read only when forced or not yet cached, and colors and the root base are
    /// read once regardless of force.
    /// </summary>
    private void CacheGeometry(bool force)
    {
        CacheMaskGeometry(
            fillMask,
            ref fillMaskFullScale,
            ref fillMaskFullPosition,
            ref fillMaskCached,
            force
        );

        CacheRendererGeometry(
            damagePreviewRenderer,
            ref damageFullScale,
            ref damageFullPosition,
            ref damageCached,
            force
        );

        CacheHitGlowGeometry(force);

        CacheFrameBaseColor();
        CacheDamagePreviewColor();
        CacheAnimatedRootBase();

        ApplyMaskInteraction();
    }

    private void CacheMaskGeometry(
        SpriteMask mask,
        ref Vector3 fullScale,
        ref Vector3 fullPosition,
        ref bool cached,
        bool force)
    {
        if (mask == null)
            return;

        // The mask's cached flag is serialized, so after a reload the stored full size takes
        // precedence over the mask's current, possibly shrunken, scale.
        if (cached && !force)
            return;

        fullScale =
            mask.transform.localScale;

        fullPosition =
            mask.transform.localPosition;

        cached =
            true;
    }

    private void CacheRendererGeometry(
        SpriteRenderer renderer,
        ref Vector3 fullScale,
        ref Vector3 fullPosition,
        ref bool cached,
        bool force)
    {
        if (renderer == null)
            return;

        if (cached && !force)
            return;

        fullScale =
            renderer.transform.localScale;

        fullPosition =
            renderer.transform.localPosition;

        cached =
            true;
    }

    private void CacheHitGlowGeometry(bool force)
    {
        if (hitGlowRenderer == null)
            return;

        if (hitGlowCached && !force)
            return;

        hitGlowFullScale =
            hitGlowRenderer.transform.localScale;

        hitGlowFullPosition =
            hitGlowRenderer.transform.localPosition;

        hitGlowBaseColor =
            hitGlowRenderer.color;

        hitGlowCached =
            true;
    }

    private void CacheDamagePreviewColor()
    {
        if (damagePreviewColorCached)
            return;

        if (damagePreviewRenderer == null)
            return;

        damagePreviewBaseColor =
            damagePreviewRenderer.color;

        damagePreviewColorCached =
            true;
    }

    private void CacheFrameBaseColor()
    {
        if (frameBaseColorCached)
            return;

        if (frameRenderer == null)
            return;

        frameBaseColor =
            frameRenderer.color;

        frameBaseColorCached =
            true;
    }

    /// <summary>
    /// Only the text reference is searched for automatically. Inactive children are included
    /// because UpdateValueText may have deactivated the text object.
    /// </summary>
    private void AutoFindRefs()
    {
        if (valueTmp == null)
        {
            valueTmp =
                GetComponentInChildren<TMP_Text>(
                    true
                );
        }
    }
}
