/*
 * Shows a randomly chosen enemy sprite while an OccultBattleManager battle is live, plays an idle
 * breathing squash and stretch every frame, and plays a knockback, tilt and blink when the enemy's
 * HP drops between battle-change events. Battle events decide when the visual is set up, shown or
 * hidden, and Update also polls for a battle that was already running before the handlers were
 * attached. SetupForBattle captures the rest pose and colour of the visual root, and breathing,
 * the hit animation and every reset are written relative to those captured values. While a hit is
 * animating, breathing stops writing the transform so the two never overwrite each other.
 */
using UnityEngine;

public class BattleEnemySpriteView : MonoBehaviour
{
    [Header("Enemy Sprites")]
    [SerializeField] private Sprite[] enemySprites = new Sprite[2];

    [Header("Refs")]
    [SerializeField] private OccultBattleManager battleManager;

    [Tooltip("Если не задан, скрипт попробует взять SpriteRenderer с этого же объекта или дочерних объектов.")]
    [SerializeField] private SpriteRenderer enemySpriteRenderer;

    [Tooltip("Опциональный визуальный root врага. Лучше указывать дочерний объект, а не объект со скриптом.")]
    [SerializeField] private GameObject enemyVisualRoot;

    [Header("Visibility")]
    [SerializeField] private bool showOnlyDuringBattle = true;
    [SerializeField] private bool hideOnBattleEnd = true;

    [Header("Random")]
    [SerializeField] private bool randomizeOnEveryBattleStart = true;
    [SerializeField] private bool randomizeBreathPhase = true;
    [SerializeField] private bool randomizeMirror = false;

    [Header("Breathing Idle")]
    [SerializeField] private bool enableBreathing = true;

    [Tooltip("Скорость дыхания.")]
    [SerializeField] private float breathSpeed = 1.05f;

    [Tooltip("Насколько сжимается/растягивается по X.")]
    [SerializeField] private float breathAmountX = 0.012f;

    [Tooltip("Насколько сжимается/растягивается по Y.")]
    [SerializeField] private float breathAmountY = 0.018f;

    [Tooltip("Небольшое смещение по Y, если keepFeetOnGround выключен.")]
    [SerializeField] private float breathYOffset = 0f;

    [Tooltip("Компенсировать Y, чтобы нижняя граница спрайта оставалась на земле.")]
    [SerializeField] private bool keepFeetOnGround = true;

    [Tooltip("Если низ всё ещё плавает, подстрой вручную. Обычно 0.")]
    [SerializeField] private float feetGroundYOffset = 0f;

    [Header("Hit Reaction")]
    [SerializeField] private bool enableHitReaction = true;

    [Tooltip("Отклонение спрайта при получении урона.")]
    [SerializeField] private float hitTiltDegrees = 9f;

    [Tooltip("Смещение в сторону при получении урона.")]
    [SerializeField] private float hitKnockbackX = 0.16f;

    [Tooltip("Небольшой подъём при ударе.")]
    [SerializeField] private float hitKnockbackY = 0.025f;

    [Tooltip("Время отклонения в сторону.")]
    [SerializeField] private float hitOutDuration = 0.08f;

    [Tooltip("Время возврата в исходное положение.")]
    [SerializeField] private float hitReturnDuration = 0.18f;

    [Tooltip("Пауза дыхания после удара.")]
    [SerializeField] private float hitFreezeAfterReturn = 0.04f;

    [Tooltip("Сколько раз моргнуть.")]
    [SerializeField] private int hitBlinkCount = 3;

    [Tooltip("Длительность одного полумигания.")]
    [SerializeField] private float hitBlinkInterval = 0.045f;

    [Tooltip("Цвет вспышки при уроне.")]
    [SerializeField] private Color hitFlashColor = Color.white;

    [Tooltip("Прозрачность во время мигания.")]
    [Range(0f, 1f)]
    [SerializeField] private float hitBlinkAlpha = 0.25f;

    [Tooltip("Если true, враг отлетает в случайную сторону. Если false — всегда вправо.")]
    [SerializeField] private bool randomizeHitDirection = true;

    [Header("Debug")]
    [SerializeField] private bool logDebug = false;

    /// <summary>
    /// Rest pose of the breathing transform; breathing multiplies these and hit reactions and
    /// resets return to them.
    /// </summary>
    private Vector3 baseLocalScale;
    private Vector3 baseLocalPosition;
    private Quaternion baseLocalRotation;

    private Color baseSpriteColor = Color.white;

    /// <summary>
    /// Offset in radians added to the sine argument so each battle can start at a different point
    /// of the breath cycle.
    /// </summary>
    private float breathPhase;
    /// <summary>
    /// True once SetupForBattle ran for the current battle; it enables breathing and stops the
    /// Update poll, and HandleBattleEnded clears it.
    /// </summary>
    private bool hasBattleVisual;
    /// <summary>
    /// OnEnable and Start both call Subscribe, so this flag keeps the handlers from being attached
    /// twice.
    /// </summary>
    private bool subscribed;

    /// <summary>
    /// While hasKnownEnemyHp is false this value means nothing; the next change event only records
    /// the HP and plays no hit.
    /// </summary>
    private int lastEnemyHp = -1;
    private bool hasKnownEnemyHp;

    private Coroutine hitRoutine;
    private Coroutine blinkRoutine;
    /// <summary>
    /// Set for the whole hit, including the freeze pause, so UpdateBreathing leaves the transform
    /// alone.
    /// </summary>
    private bool isHitAnimating;

    private void Awake()
    {
        CacheRefs();
        CaptureBaseTransform();
        CaptureBaseColor();
        // Starts hidden; OnEnable, which runs right after, shows it again if a live battle already
        // exists.
        SetVisualVisible(false);
    }

    private void OnEnable()
    {
        CacheRefs();
        CaptureBaseTransform();
        CaptureBaseColor();
        Subscribe();
        RefreshFromCurrentBattle();
    }

    /// <summary>
    /// Subscribe returns early while no manager is found, so Start retries once every Awake and
    /// OnEnable has run.
    /// </summary>
    private void Start()
    {
        CacheRefs();
        Subscribe();
        RefreshFromCurrentBattle();
    }

    private void OnDisable()
    {
        Unsubscribe();
        // Disabling stops the hit coroutines, so the hit is ended and the rest pose and colour
        // put back; OnEnable then captures them again, not an animated pose.
        StopHitReaction();
        ResetVisualPose();
    }

    private void Update()
    {
        EnsureVisibleIfBattleAlreadyStarted();
        UpdateBreathing();
    }

    /// <summary>
    /// Outside play mode the current transform and colour become the rest pose; in play mode they
    /// may be mid-animation, so they are not captured.
    /// </summary>
    private void OnValidate()
    {
        CacheRefs();

        if (!Application.isPlaying)
        {
            CaptureBaseTransform();
            CaptureBaseColor();
        }
    }

    /// <summary>
    /// Only fills references still null, so inspector assignments take priority; the renderer is
    /// looked up on this object, then in children including inactive ones.
    /// </summary>
    private void CacheRefs()
    {
        if (battleManager == null)
            battleManager = OccultBattleManager.Instance;

        if (enemySpriteRenderer == null)
        {
            enemySpriteRenderer = GetComponent<SpriteRenderer>();

            if (enemySpriteRenderer == null)
                enemySpriteRenderer = GetComponentInChildren<SpriteRenderer>(true);
        }

        if (enemyVisualRoot == null && enemySpriteRenderer != null)
            enemyVisualRoot = enemySpriteRenderer.gameObject;
    }

    private void Subscribe()
    {
        if (subscribed)
            return;

        CacheRefs();

        if (battleManager == null)
            return;

        // Removing before adding keeps a handler from being attached twice even if the same
        // delegates are already registered.
        battleManager.OnBattleStarted -= HandleBattleStarted;
        battleManager.OnBattleChanged -= HandleBattleChanged;
        battleManager.OnBattleWon -= HandleBattleEnded;
        battleManager.OnBattleLost -= HandleBattleEnded;

        battleManager.OnBattleStarted += HandleBattleStarted;
        battleManager.OnBattleChanged += HandleBattleChanged;
        battleManager.OnBattleWon += HandleBattleEnded;
        battleManager.OnBattleLost += HandleBattleEnded;

        subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!subscribed)
            return;

        if (battleManager != null)
        {
            battleManager.OnBattleStarted -= HandleBattleStarted;
            battleManager.OnBattleChanged -= HandleBattleChanged;
            battleManager.OnBattleWon -= HandleBattleEnded;
            battleManager.OnBattleLost -= HandleBattleEnded;
        }

        // Cleared even when the manager is gone, so a later Subscribe tries again.
        subscribed = false;
    }

    private void RefreshFromCurrentBattle()
    {
        CacheRefs();

        // Brings the visual in line with whatever battle exists at the moment the component is
        // enabled or started.
        if (battleManager == null || !battleManager.HasBattle || battleManager.CurrentBattle == null)
        {
            if (showOnlyDuringBattle)
                SetVisualVisible(false);

            return;
        }

        OccultBattleState state = battleManager.CurrentBattle;

        if (IsFinishedOrInactive(state))
        {
            if (showOnlyDuringBattle)
                SetVisualVisible(false);

            return;
        }

        SetupForBattle(state);
        SetVisualVisible(true);
    }

    private void EnsureVisibleIfBattleAlreadyStarted()
    {
        if (hasBattleVisual)
            return;

        // Without a manager it only retries the lookup and waits for the next frame.
        if (battleManager == null)
        {
            CacheRefs();
            return;
        }

        if (!battleManager.HasBattle || battleManager.CurrentBattle == null)
            return;

        OccultBattleState state = battleManager.CurrentBattle;

        if (IsFinishedOrInactive(state))
            return;

        SetupForBattle(state);
        SetVisualVisible(true);
    }

    private void HandleBattleStarted(OccultBattleState battle)
    {
        Log("Battle started event received.");

        // A hit still running, as after a restart, is ended first, so its pose and blink colour
        // are not captured as the new rest pose.
        StopHitReaction();
        ResetVisualPose();
        SetupForBattle(battle);
        SetVisualVisible(true);
    }

    private void HandleBattleChanged(OccultBattleState battle)
    {
        // A missing battle follows showOnlyDuringBattle, while a finished one follows
        // hideOnBattleEnd.
        if (battle == null)
        {
            if (showOnlyDuringBattle)
                SetVisualVisible(false);

            return;
        }

        if (IsFinishedOrInactive(battle))
        {
            if (hideOnBattleEnd)
                SetVisualVisible(false);

            return;
        }

        // SetupForBattle records the current HP, so when setup happens on this same event the
        // check below sees no drop and plays no hit.
        if (!hasBattleVisual)
            SetupForBattle(battle);

        DetectEnemyDamage(battle);

        SetVisualVisible(true);
    }

    private void HandleBattleEnded(OccultBattleState battle)
    {
        Log("Battle ended event received.");

        // Clearing these lets the Update poll or the next start event set up a fresh battle and
        // keeps the old HP from being compared with it.
        hasBattleVisual = false;
        hasKnownEnemyHp = false;
        lastEnemyHp = -1;

        StopHitReaction();
        ResetVisualPose();

        if (hideOnBattleEnd)
            SetVisualVisible(false);
    }

    private bool IsFinishedOrInactive(OccultBattleState battle)
    {
        if (battle == null)
            return true;

        // None, Won and Lost count as inactive; every other phase is treated as a live battle.
        return battle.phase == BattlePhase.None
               || battle.phase == BattlePhase.Won
               || battle.phase == BattlePhase.Lost;
    }

    private void SetupForBattle(OccultBattleState battle)
    {
        CacheRefs();
        // The rest pose is captured before mirroring, because ApplyRandomMirror flips the captured
        // scale and writes it back as the new rest scale.
        CaptureBaseTransform();
        CaptureBaseColor();

        hasBattleVisual = true;

        if (randomizeOnEveryBattleStart)
            PickRandomEnemySprite();

        if (randomizeBreathPhase)
            breathPhase = Random.Range(0f, Mathf.PI * 2f);
        else
            breathPhase = 0f;

        if (randomizeMirror)
            ApplyRandomMirror();

        // Applies the rest pose and colour, including any new mirror, before breathing starts from
        // it.
        ResetVisualPose();

        if (battle != null)
        {
            lastEnemyHp = battle.enemyHp;
            hasKnownEnemyHp = true;
        }
        else
        {
            lastEnemyHp = -1;
            hasKnownEnemyHp = false;
        }

        Log("Enemy visual setup complete.");
    }

    private void DetectEnemyDamage(OccultBattleState battle)
    {
        if (!enableHitReaction)
            return;

        if (battle == null)
            return;

        if (!hasKnownEnemyHp)
        {
            lastEnemyHp = battle.enemyHp;
            hasKnownEnemyHp = true;
            return;
        }

        // Example: last 20, now 14 gives damage 6 and a hit reaction; a rise from 14 to 18 is only
        // recorded.
        if (battle.enemyHp < lastEnemyHp)
        {
            int damage = lastEnemyHp - battle.enemyHp;
            lastEnemyHp = battle.enemyHp;

            PlayHitReaction(damage);
        }
        else
        {
            lastEnemyHp = battle.enemyHp;
        }
    }

    private void PlayHitReaction(int damage)
    {
        if (!enableHitReaction)
            return;

        if (enemySpriteRenderer == null)
            return;

        // A new hit restarts the animation and its blink instead of stacking another one.
        StopHitReaction();
        hitRoutine = StartCoroutine(HitReactionRoutine(damage));
    }

    private System.Collections.IEnumerator HitReactionRoutine(int damage)
    {
        isHitAnimating = true;

        Transform target = GetBreathTransform();

        if (target == null)
        {
            isHitAnimating = false;
            yield break;
        }

        ResetVisualPose();

        // Side is -1 or 1 and mirrors both the sideways offset and the tilt; with side -1 and the
        // defaults the sprite moves 0.16 left and tilts 9 degrees the other way.
        float side = randomizeHitDirection
            ? (Random.value < 0.5f ? -1f : 1f)
            : 1f;

        Vector3 startPosition = baseLocalPosition;
        Quaternion startRotation = baseLocalRotation;

        Vector3 hitPosition = baseLocalPosition + new Vector3(
            hitKnockbackX * side,
            hitKnockbackY,
            0f
        );

        Quaternion hitRotation = baseLocalRotation * Quaternion.Euler(
            0f,
            0f,
            -hitTiltDegrees * side
        );

        // The blink runs as its own coroutine in parallel and is stored so StopHitReaction can
        // stop it as well.
        blinkRoutine = StartCoroutine(BlinkRoutine());

        float elapsed = 0f;

        // With a zero duration this loop does not run at all; otherwise t is clamped so the last
        // frame lands exactly on the hit pose.
        while (elapsed < hitOutDuration)
        {
            elapsed += Time.deltaTime;

            float t = Mathf.Clamp01(elapsed / Mathf.Max(0.0001f, hitOutDuration));
            float eased = EaseOutCubic(t);

            target.localPosition = Vector3.Lerp(startPosition, hitPosition, eased);
            target.localRotation = Quaternion.Slerp(startRotation, hitRotation, eased);

            yield return null;
        }

        elapsed = 0f;

        // EaseOutBack overshoots past the rest pose before settling, which gives the return a
        // small bounce.
        while (elapsed < hitReturnDuration)
        {
            elapsed += Time.deltaTime;

            float t = Mathf.Clamp01(elapsed / Mathf.Max(0.0001f, hitReturnDuration));
            float eased = EaseOutBack(t);

            target.localPosition = Vector3.Lerp(hitPosition, baseLocalPosition, eased);
            target.localRotation = Quaternion.Slerp(hitRotation, baseLocalRotation, eased);

            yield return null;
        }

        // Snaps exactly to the rest pose, since the last frame of the loop may leave a tiny
        // difference.
        ResetVisualPose();

        // isHitAnimating stays true during this wait, so breathing resumes only after the pause.
        if (hitFreezeAfterReturn > 0f)
            yield return new WaitForSeconds(hitFreezeAfterReturn);

        isHitAnimating = false;
        hitRoutine = null;
    }

    private System.Collections.IEnumerator BlinkRoutine()
    {
        if (enemySpriteRenderer == null)
            yield break;

        Color originalColor = baseSpriteColor;
        Color flashColor = hitFlashColor;
        flashColor.a = 1f;

        // Each blink is a full-alpha flash then the base colour at hitBlinkAlpha, each held for
        // the interval; with defaults that is 3 × 2 × 0.045 = 0.27 seconds. At least one blink and
        // 0.01 seconds are enforced.
        int safeBlinkCount = Mathf.Max(1, hitBlinkCount);
        float safeInterval = Mathf.Max(0.01f, hitBlinkInterval);

        for (int i = 0; i < safeBlinkCount; i++)
        {
            // The renderer is checked again after each wait because it can be destroyed while the
            // coroutine is suspended.
            if (enemySpriteRenderer == null)
                yield break;

            enemySpriteRenderer.color = flashColor;
            yield return new WaitForSeconds(safeInterval);

            if (enemySpriteRenderer == null)
                yield break;

            Color dim = originalColor;
            dim.a = hitBlinkAlpha;
            enemySpriteRenderer.color = dim;
            yield return new WaitForSeconds(safeInterval);
        }

        if (enemySpriteRenderer != null)
            enemySpriteRenderer.color = originalColor;
    }

    /// <summary>
    /// Only stops the coroutines and restores the colour; the transform is put back by the
    /// ResetVisualPose that callers run next.
    /// </summary>
    private void StopHitReaction()
    {
        if (hitRoutine != null)
        {
            StopCoroutine(hitRoutine);
            hitRoutine = null;
        }

        if (blinkRoutine != null)
        {
            StopCoroutine(blinkRoutine);
            blinkRoutine = null;
        }

        isHitAnimating = false;

        if (enemySpriteRenderer != null)
            enemySpriteRenderer.color = baseSpriteColor;
    }

    private void PickRandomEnemySprite()
    {
        if (enemySpriteRenderer == null)
        {
            Log("No SpriteRenderer assigned.");
            return;
        }

        Sprite sprite = PickValidSprite();

        if (sprite == null)
        {
            Log("No valid enemy sprite found.");
            return;
        }

        enemySpriteRenderer.sprite = sprite;
    }

    /// <summary>
    /// Picks uniformly among non-null slots in two passes. Example: [A, null, B] gives validCount
    /// 2; if targetIndex is 1, A raises currentIndex to 1, null is skipped and B is returned.
    /// </summary>
    private Sprite PickValidSprite()
    {
        if (enemySprites == null || enemySprites.Length == 0)
            return null;

        int validCount = 0;

        for (int i = 0; i < enemySprites.Length; i++)
        {
            if (enemySprites[i] != null)
                validCount++;
        }

        if (validCount <= 0)
            return null;

        // The integer overload of Random.Range excludes the upper bound, so the index runs from 0
        // to validCount - 1.
        int targetIndex = Random.Range(0, validCount);
        int currentIndex = 0;

        for (int i = 0; i < enemySprites.Length; i++)
        {
            if (enemySprites[i] == null)
                continue;

            if (currentIndex == targetIndex)
                return enemySprites[i];

            currentIndex++;
        }

        return null;
    }

    /// <summary>
    /// Flips relative to the scale captured just before, so a flip left over from a previous battle
    /// can be kept or undone with equal chance.
    /// </summary>
    private void ApplyRandomMirror()
    {
        Transform target = GetBreathTransform();

        if (target == null)
            return;

        Vector3 mirrorScale = baseLocalScale;

        if (Random.value < 0.5f)
            mirrorScale.x *= -1f;

        target.localScale = mirrorScale;
        baseLocalScale = mirrorScale;
    }

    private void UpdateBreathing()
    {
        if (!enableBreathing)
            return;

        if (!hasBattleVisual)
            return;

        if (isHitAnimating)
            return;

        // A hidden renderer is not animated, so its transform stays at the last written pose.
        if (enemySpriteRenderer == null || !enemySpriteRenderer.enabled)
            return;

        Transform target = GetBreathTransform();

        if (target == null)
            return;

        // Sine from -1 to 1; X and Y move in opposite directions. At phase 1 with the defaults
        // scaleX is 1.012 and scaleY 0.982.
        float phase = Mathf.Sin(Time.time * breathSpeed + breathPhase);

        float scaleX = 1f + phase * breathAmountX;
        float scaleY = 1f - phase * breathAmountY;

        Vector3 animatedScale = baseLocalScale;
        animatedScale.x *= scaleX;
        animatedScale.y *= scaleY;

        target.localScale = animatedScale;

        Vector3 animatedPosition = baseLocalPosition;

        // Moves the transform so the sprite's lowest point stays where it was at rest. Example:
        // bounds bottom -0.5, rest y 0 and scale y 1 give oldBottomY -0.5; at scale y 0.982
        // newBottomY is -0.491, so y becomes -0.009.
        if (keepFeetOnGround && enemySpriteRenderer.sprite != null)
        {
            float spriteBottom = enemySpriteRenderer.sprite.bounds.min.y;
            float oldBottomY = baseLocalPosition.y + spriteBottom * baseLocalScale.y;
            float newBottomY = spriteBottom * animatedScale.y;

            animatedPosition.y = oldBottomY - newBottomY + feetGroundYOffset;
        }
        else
        {
            animatedPosition.y += phase * breathYOffset;
        }

        target.localPosition = animatedPosition;
        // Rotation is forced back to rest every frame, which clears any tilt left from an
        // interrupted hit.
        target.localRotation = baseLocalRotation;
    }

    private void CaptureBaseTransform()
    {
        Transform target = GetBreathTransform();

        if (target == null)
            return;

        baseLocalScale = target.localScale;
        baseLocalPosition = target.localPosition;
        baseLocalRotation = target.localRotation;
    }

    private void CaptureBaseColor()
    {
        if (enemySpriteRenderer != null)
            baseSpriteColor = enemySpriteRenderer.color;
    }

    private void ResetVisualPose()
    {
        Transform target = GetBreathTransform();

        if (target == null)
            return;

        target.localScale = baseLocalScale;
        target.localPosition = baseLocalPosition;
        target.localRotation = baseLocalRotation;

        if (enemySpriteRenderer != null)
            enemySpriteRenderer.color = baseSpriteColor;
    }

    /// <summary>
    /// Falls back from the visual root to the renderer's transform and then to this object, so it
    /// never returns null while this component exists.
    /// </summary>
    private Transform GetBreathTransform()
    {
        if (enemyVisualRoot != null)
            return enemyVisualRoot.transform;

        if (enemySpriteRenderer != null)
            return enemySpriteRenderer.transform;

        return transform;
    }

    private void SetVisualVisible(bool visible)
    {
        CacheRefs();

        if (enemySpriteRenderer != null)
            enemySpriteRenderer.enabled = visible;

        // Deactivating this script's own object would disable it and stop Update and its
        // coroutines, so only a separate root is toggled.
        if (enemyVisualRoot != null && enemyVisualRoot != gameObject)
            enemyVisualRoot.SetActive(visible);
    }

    private float EaseOutCubic(float t)
    {
        t = Mathf.Clamp01(t);
        // Example: t 0.5 gives 1 - 0.125 = 0.875, fast at first and slowing toward 1.
        return 1f - Mathf.Pow(1f - t, 3f);
    }

    private float EaseOutBack(float t)
    {
        t = Mathf.Clamp01(t);
        float s = 1.70158f;
        float c3 = s + 1f;

        // Starts at 0 and ends at 1 but rises above 1 before the end; at t 0.8 it is about 1.0465,
        // so the return overshoots the rest pose by about 4.6 percent.
        return 1f + c3 * Mathf.Pow(t - 1f, 3f) + s * Mathf.Pow(t - 1f, 2f);
    }

    private void Log(string message)
    {
        if (!logDebug)
            return;

        Debug.Log("[BattleEnemySpriteView] " + message);
    }
}
