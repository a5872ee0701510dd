/*
 * Renders the current battle's hand and play-area cards as prefab instances, turns pointer input
 * on them into battle commands, and plays the visual sequences that OccultBattleManager requests.
 * Every battle change destroys and rebuilds all card objects; positions carried over by battle uid
 * let each new object start where its predecessor or an animation source was. Combo-resolve,
 * enemy-discard and reshuffle requests each store a completion callback that is fired and cleared
 * when the coroutine ends, is replaced, or the component is disabled. The same renders drive the
 * combo power text, element-coloured fire particles, joker-choice buttons with a screen dim, and
 * the play-area panel. In edit mode a preview hand is built from inspector values, deferred to
 * Update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

[ExecuteAlways]
public class BattleHandView : MonoBehaviour
{
    /// <summary>
    /// Generated children carry these names so the cleanup routines can find them by name even when
    /// no list still references them; an object spawned without a matching name or prefix is not
    /// removed by Clear.
    /// </summary>
    private const string SpawnedCardPrefix = "BHV_CARD_";
    private const string SpawnedJokerButtonPrefix = "BHV_JOKER_BTN_";
    private const string DiscardHoverCrossName = "BHV_DISCARD_HOVER_CROSS";
    private const string EnemyDiscardFlyObjectName = "BHV_ENEMY_DISCARD_FLY";
    private const string ReshuffleFlyObjectPrefix = "BHV_RESHUFFLE_FLY_";
    private const string JokerDimObjectName = "BHV_JOKER_DIM";

    /// <summary>
    /// Row a rendered card belongs to; FinishDrag uses it to choose between staging, reordering,
    /// discarding and returning to hand, and hover highlighting and the discard cross only apply to
    /// the Hand row.
    /// </summary>
    private enum CardZone
    {
        Hand,
        PlayArea
    }

    /// <summary>
    /// Chosen by ResolveFireColor and applied by ApplyFireColor: Original restores the particle
    /// start colour cached at startup, SingleColor uses one element colour, Rainbow uses the
    /// generated gradient.
    /// </summary>
    private enum FireColorMode
    {
        Original,
        SingleColor,
        Rainbow
    }

    [Header("Prefab")]
    [SerializeField] private GameObject cardPrefab;

    [Header("Hand Layout")]
    [SerializeField] private float spacingForFiveCards = 2.44f;
    [SerializeField] private float cardScale = 1f;
    [SerializeField] private int handCountForMaxWidth = 5;

    [Header("Play Area")]
    [SerializeField] private Transform playAreaRoot;
    [SerializeField] private Collider2D playAreaCollider;
    /// <summary>
    /// Used only when playAreaCollider is null: a drop counts as inside the play area when its
    /// world y is at least this transform's y plus this offset.
    /// </summary>
    [SerializeField] private float fallbackPlayAreaMinYOffset = 1.2f;
    [Header("Play Area Visibility")]
    [Tooltip("Опционально: отдельный объект фона/рамки панели розыгрыша. Не назначай сюда playAreaRoot с картами, если хочешь гасить только панель.")]
    [SerializeField] private GameObject playAreaPanelObject;
    /// <summary>
    /// When false, ShouldShowPlayAreaPanel returns true in every state, including with no battle.
    /// </summary>
    [SerializeField] private bool hidePlayAreaPanelOutsidePlayerAction = true;
    [Tooltip("Если включено, панель считается видимой весь ход игрока: DrawChoice, DiscardChoice, Action и resolve-анимация. Выключается только на ходе врага/конце боя.")]
    [SerializeField] private bool keepPlayAreaPanelDuringPlayerTurn = true;
    [Tooltip("Устаревшее поле. Оставлено для совместимости со старыми инспекторами. Панель больше не скрывается во время resolve, если включён keepPlayAreaPanelDuringPlayerTurn.")]
    [SerializeField] private bool showPlayAreaPanelDuringResolve = false;
    /// <summary>
    /// When true, UpdatePlayAreaPanelState enables playAreaCollider only during an unblocked
    /// PlayerAction phase.
    /// </summary>
    [SerializeField] private bool disablePlayAreaColliderOutsidePlayerAction = true;
    [Tooltip("Анимировать появление/скрытие панели через лёгкое масштабирование. Цвета SpriteRenderer не меняются.")]
    [SerializeField] private bool animatePlayAreaPanelToggle = true;
    [SerializeField] private float playAreaPanelFadeDuration = 0.18f;
    [Tooltip("Устаревшее поле: больше не используется. Панель больше не меняет прозрачность спрайтов.")]
    [SerializeField] private bool fadePlayAreaPanel = false;
    /// <summary>
    /// Scale factor, relative to the cached base scale, that the panel grows from when shown and
    /// shrinks to before it is deactivated.
    /// </summary>
    [SerializeField] private float playAreaPanelHiddenScaleMultiplier = 0.96f;

    [Header("Hand Reorder")]
    [SerializeField] private bool allowHandReorder = true;

    /// <summary>
    /// Only the RGB of this tint replaces each sprite colour on the hovered card during discard
    /// choice; each sprite keeps its own alpha.
    /// </summary>
    [SerializeField] private Color discardHoverCardTint = new Color(0.02f, 0.015f, 0.015f, 1f);
    [SerializeField] private Color discardHoverCrossColor = new Color(1f, 0.05f, 0.02f, 1f);
    [SerializeField] private Vector3 discardHoverCrossLocalOffset = new Vector3(0f, 0f, -0.04f);
    [SerializeField] private Vector3 discardHoverCrossLocalScale = new Vector3(0.9f, 0.9f, 0.9f);
    /// <summary>
    /// Y scale of each generated cross bar; the bar uses a one-unit pixel sprite, so this is its
    /// thickness in the cross's local units.
    /// </summary>
    [SerializeField] private float discardHoverGeneratedCrossThickness = 0.16f;
    /// <summary>
    /// Sorting order given to the cross renderers, whether built from discardHoverCrossSprite or
    /// from generated bars.
    /// </summary>
    [SerializeField] private int discardHoverCrossSortingOrder = 1800;
    [Header("Discard Hover Visual")]
    [Tooltip("Спрайт красного креста. Если пусто — крест будет собран из двух прямоугольников.")]
    [SerializeField] private Sprite discardHoverCrossSprite;

    [Header("Discard Fly Animation")]
    [Tooltip("Назначь сюда объект верхней карты сброса / стопки сброса.")]
    [SerializeField] private Transform discardFlyTarget;
    /// <summary>
    /// Fallback used when discardFlyTarget is unassigned; the same point is the start for cards
    /// drawn back from the discard pile and the source of the reshuffle flight.
    /// </summary>
    [SerializeField] private Vector3 discardFlyFallbackWorldOffset = new Vector3(-3.2f, 1.15f, 0f);
    [SerializeField] private float discardFlyDuration = 0.32f;
    [SerializeField] private float discardFlyArcHeight = 0.55f;
    [SerializeField] private float discardFlyEndScaleMultiplier = 0.72f;
    [SerializeField] private int discardFlySortingOffset = 1400;

    [Header("Enemy Discard Fly Animation")]
    [Tooltip("Точка, откуда летит карта врага. Обычно центр/рука возле спрайта врага.")]
    [SerializeField] private Transform enemyDiscardFlySource;
    /// <summary>
    /// Added to this transform's position when enemyDiscardFlySource is unassigned.
    /// </summary>
    [SerializeField] private Vector3 enemyDiscardFlyFallbackWorldOffset = new Vector3(0f, 3.1f, 0f);
    [Tooltip("Опциональная точка в центре экрана, где карта врага ненадолго показывается лицом. Если пусто — используется центр основной камеры.")]
    [SerializeField] private Transform enemyDiscardFlyCenter;
    [SerializeField] private Vector3 enemyDiscardFlyCenterFallbackWorldOffset = new Vector3(0f, 0f, 0f);
    /// <summary>
    /// The enemy card's flight is three timed stages: source to centre, a hold at the centre,
    /// centre to discard pile.
    /// </summary>
    [SerializeField] private float enemyDiscardFlyToCenterDuration = 0.28f;
    [SerializeField] private float enemyDiscardFlyCenterHoldDuration = 0.36f;
    [SerializeField] private float enemyDiscardFlyToDiscardDuration = 0.34f;
    [SerializeField] private float enemyDiscardFlyArcHeight = 0.45f;
    /// <summary>
    /// The card grows to this multiple of its start scale at the centre stop and shrinks to the end
    /// multiplier at the pile.
    /// </summary>
    [SerializeField] private float enemyDiscardFlyCenterScaleMultiplier = 1.08f;
    [SerializeField] private float enemyDiscardFlyEndScaleMultiplier = 0.72f;
    /// <summary>
    /// Time the enemy card stays on top of the pile after the completion callback has fired; a
    /// value of zero still keeps it for one frame before it is destroyed.
    /// </summary>
    [SerializeField] private float enemyDiscardFlyBlendIntoPileDelay = 0.06f;
    [Tooltip("Устаревшее поле. Оставлено для совместимости; новая анимация использует ToCenter/CenterHold/ToDiscard.")]
    [SerializeField] private float enemyDiscardFlyDuration = 0.42f;
    /// <summary>
    /// Sorting offset handed to the flying enemy card's CardView so it draws above the cards in
    /// hand.
    /// </summary>
    [SerializeField] private int enemyDiscardFlySortingOffset = 1600;

    [Header("Draw Fly Animation")]
    [Tooltip("Назначь сюда объект обложки колоды. Новые карты будут вылетать из этой точки.")]
    [SerializeField] private Transform drawFlySource;
    /// <summary>
    /// Added to this transform's position when drawFlySource is unassigned; new hand cards and
    /// reshuffled cards fly to or from this point.
    /// </summary>
    [SerializeField] private Vector3 drawFlyFallbackWorldOffset = new Vector3(-4.2f, 1.15f, 0f);

    [Header("Discard To Draw Reshuffle Animation")]
    [Tooltip("Сколько визуальных карт показывать при замешивании сброса в колоду. Реальное количество карт не меняет, это только VFX.")]
    [SerializeField] private int reshuffleFlyVisualCardCount = 6;
    [SerializeField] private float reshuffleFlyDuration = 0.48f;
    /// <summary>
    /// Each successive copy starts this many seconds after the previous one, so the effect lasts
    /// reshuffleFlyDuration plus stagger times (copies minus one): six copies take 0.48 + 0.055 × 5
    /// = 0.755 s.
    /// </summary>
    [SerializeField] private float reshuffleFlyStagger = 0.055f;
    [SerializeField] private float reshuffleFlyArcHeight = 0.75f;
    [SerializeField] private float reshuffleFlyStartSpread = 0.18f;
    [SerializeField] private float reshuffleFlyEndSpread = 0.10f;
    [SerializeField] private float reshuffleFlyEndScaleMultiplier = 0.78f;
    [SerializeField] private int reshuffleFlySortingOffset = 1350;

    /// <summary>
    /// When false, RenderJokerChoiceButtons returns immediately and no buttons are created even
    /// while the battle waits for a joker choice.
    /// </summary>
    [SerializeField] private bool showJokerChoiceButtons = true;
    [Header("Joker Choice Layout")]
    [SerializeField] private GameObject jokerChoiceButtonPrefab;
    [SerializeField] private Transform jokerChoiceLayoutCenter;
    /// <summary>
    /// Added to the layout centre chosen by GetJokerChoiceLayoutCenterWorld; every button row is
    /// centred on the resulting point.
    /// </summary>
    [SerializeField] private Vector3 jokerChoiceWorldOffset = new Vector3(0f, 1.05f, -0.01f);
    [SerializeField] private float jokerChoiceXSpacing = 0.08f;
    [SerializeField] private float jokerChoiceYSpacing = 0.08f;
    /// <summary>
    /// World-space size the buttons are scaled to through ApplyWorldScale, independent of the
    /// parent's scale; also the fallback cell size when a button has no colliders or renderers.
    /// </summary>
    [SerializeField] private float jokerChoiceButtonWorldScale = 0.32f;
    [SerializeField] private bool jokerChoiceUseHandWidth = true;
    /// <summary>
    /// Row width used when jokerChoiceUseHandWidth is off or the hand width comes out at 0.1 or
    /// less.
    /// </summary>
    [SerializeField] private float jokerChoiceFallbackWidth = 7.5f;

    [Header("Joker Choice Sorting")]
    [SerializeField] private int jokerChoiceDimSortingOrder = 900;
    [SerializeField] private int jokerChoiceFocusedCardSortingOffset = 950;
    /// <summary>
    /// Base, element and text orders for the first button; each later button adds 10 to all three,
    /// so buttons never interleave with each other.
    /// </summary>
    [SerializeField] private int jokerChoiceButtonBaseSortingOrder = 1200;
    [SerializeField] private int jokerChoiceElementSortingOrder = 1210;
    [SerializeField] private int jokerChoiceTextSortingOrder = 1220;

    [Header("Joker Choice Dim")]
    [SerializeField] private bool dimScreenDuringJokerChoice = true;
    [SerializeField] private Color jokerChoiceDimColor = new Color(0f, 0f, 0f, 0.68f);
    /// <summary>
    /// The dim centre is placed this far along the camera's forward axis, after which its z is
    /// replaced by this transform's z.
    /// </summary>
    [SerializeField] private float dimPlaneDistanceFromCamera = 2.0f;
    /// <summary>
    /// Square size of the dim when the main camera is missing or not orthographic.
    /// </summary>
    [SerializeField] private float dimFallbackWorldSize = 40f;

    [Header("Resolve Animation")]
    [SerializeField] private Transform attackTarget;
    [Tooltip("true = удар всегда вверх, даже если attackTarget чуть сбоку.")]
    [SerializeField] private bool forceAttackDirectionUp = true;
    [SerializeField] private Vector3 fallbackAttackWorldOffset = new Vector3(0f, 1.35f, 0f);
    /// <summary>
    /// Pause before the strike when the resolve follows a joker choice, so the render that shows
    /// the chosen value is on screen first.
    /// </summary>
    [SerializeField] private float jokerReplacementRevealDelay = 0.28f;
    [SerializeField] private float attackWindupDuration = 0.14f;
    [SerializeField] private float attackTravelDuration = 0.22f;
    [SerializeField] private float attackStrikeHoldDuration = 0.08f;
    [SerializeField] private float attackWindupDistance = 0.22f;
    [SerializeField] private float attackScaleMultiplier = 1.08f;

    [Header("Combo TMP")]
    [SerializeField] private TMP_Text comboPowerTmp;
    [SerializeField] private TMP_Text comboTypeTmp;
    [SerializeField] private TMP_Text comboHintTmp;

    [Header("Input")]
    [SerializeField] private bool inputEnabled = true;
    /// <summary>
    /// A release within this world distance of the press counts as a click rather than a drag.
    /// </summary>
    [SerializeField] private float clickMaxWorldDistance = 0.15f;

    [Header("Combo Pop Animation")]
    [SerializeField] private bool enableComboPopAnimation = true;
    /// <summary>
    /// The pop scale is base × (1 + amplitude × sin(π × oscillations × t) × e^(−damping × t)) over
    /// the normalised time t of comboPopDuration.
    /// </summary>
    [SerializeField] private float comboPopAmplitude = 0.35f;
    [SerializeField] private float comboPopOscillations = 2.2f;
    [SerializeField] private float comboPopDamping = 4.6f;
    [SerializeField] private float comboPopDuration = 0.34f;

    [Header("Combo Zero Animation")]
    [SerializeField] private bool enableComboZeroAnimation = true;
    /// <summary>
    /// The zero animation grows to this factor, squashes to comboZeroSquashScale, then settles back
    /// to the base scale.
    /// </summary>
    [SerializeField] private float comboZeroPopScale = 1.14f;
    [SerializeField] private float comboZeroSquashScale = 0.86f;
    [SerializeField] private float comboZeroDuration = 0.28f;

    [Header("Fire VFX")]
    [SerializeField] private ParticleSystem vfxFire;
    /// <summary>
    /// When true, EnsureFirePlaying restarts a system that still counts as playing but has stopped
    /// emitting.
    /// </summary>
    [SerializeField] private bool keepFireAliveWhileComboIsActive = true;
    [SerializeField] private float fireFadeOutDuration = 0.55f;
    [SerializeField] private bool shrinkFireDuringFade = true;
    [SerializeField] private float fireFadeTargetScaleMultiplier = 0.82f;
    [SerializeField] private Vector3 fireWorldOffset = Vector3.zero;
    /// <summary>
    /// When true the fire object is deactivated after a fade or an immediate stop, and again in
    /// Awake, and reactivated by EnsureFirePlaying.
    /// </summary>
    [SerializeField] private bool hideFireObjectWhenInactive = false;

    [Header("Fire Element Colors")]
    [SerializeField] private Color bloodFireColor = new Color(0.95f, 0.20f, 0.20f, 1f);
    [SerializeField] private Color ashFireColor = new Color(1f, 0.86f, 0.18f, 1f);
    [SerializeField] private Color boneFireColor = new Color(0.48f, 0.90f, 0.34f, 1f);
    [SerializeField] private Color spiritFireColor = new Color(0.35f, 0.86f, 1f, 1f);
    [SerializeField] private Color shadowFireColor = new Color(0.70f, 0.35f, 1f, 1f);
    [SerializeField] private Color rainbowOutlineColor = new Color(1f, 0.82f, 0.25f, 1f);

    [Header("Combo Outline")]
    [SerializeField] private bool enableComboOutline = true;
    /// <summary>
    /// Outline width written to the copied font material while the fire shows; OnValidate clamps it
    /// to 0..1.
    /// </summary>
    [SerializeField] private float comboOutlineWidthWhenFireActive = 0.22f;
    /// <summary>
    /// Each element colour's RGB is multiplied by this to get the outline colour; alpha is kept.
    /// </summary>
    [SerializeField] private float elementalOutlineDarkenMultiplier = 0.70f;

    [Header("Editor Preview")]
    [SerializeField] private bool previewInEditor = true;
    /// <summary>
    /// Number of cards built by RenderEditorPreview; values cycle 1 to 5 unless previewAsJokers is
    /// set.
    /// </summary>
    [SerializeField, Range(0, 20)] private int previewHandCount = 5;
    [SerializeField] private string previewElementId = "none";
    [SerializeField] private bool previewAsJokers = false;

    /// <summary>
    /// Every card object created by a render or by the edit-mode preview; ClearListObjects destroys
    /// them all.
    /// </summary>
    private readonly List<GameObject> spawnedCards = new List<GameObject>();
    private readonly List<GameObject> spawnedJokerButtons = new List<GameObject>();
    /// <summary>
    /// Bindings in creation order: play-area cards first, then hand cards. FindTopBindingAt scans
    /// from the end, so where a hand card overlaps a play-area card the hand card wins.
    /// </summary>
    private readonly List<CardBinding> bindings = new List<CardBinding>();
    /// <summary>
    /// Card uid to the world point its next freshly created object should start from. Filled by
    /// QueueNewHandCardAnimations and FinishDrag, it overrides captured positions and is cleared by
    /// every full or enemy-turn render.
    /// </summary>
    private readonly Dictionary<string, Vector3> pendingAnimationStartWorldByCardUid = new Dictionary<string, Vector3>();
    /// <summary>
    /// Original colour of each sprite tinted by the discard hover, restored and cleared by
    /// ClearDiscardHoverVisual.
    /// </summary>
    private readonly Dictionary<SpriteRenderer, Color> discardHoverOriginalSpriteColors = new Dictionary<SpriteRenderer, Color>();
    private readonly Dictionary<SpriteRenderer, Color> playAreaPanelOriginalSpriteColors = new Dictionary<SpriteRenderer, Color>();
    private Vector3 playAreaPanelBaseScale = Vector3.one;
    /// <summary>
    /// Panel reference the cached base scale was taken from; a different assigned object makes
    /// CachePlayAreaPanelBaseScale capture a fresh base scale.
    /// </summary>
    private GameObject cachedPlayAreaPanelObject;
    private bool playAreaPanelBaseScaleCached;
    private bool lastPlayAreaPanelVisible;
    /// <summary>
    /// Uid sets from the previous render; QueueNewHandCardAnimations compares against them to find
    /// cards that newly entered the hand and whether they came from the discard pile.
    /// </summary>
    private readonly HashSet<string> lastRenderedHandUids = new HashSet<string>();
    private readonly HashSet<string> lastRenderedDiscardUids = new HashSet<string>();
    /// <summary>
    /// Face-down copies spawned by the current reshuffle effect, destroyed by
    /// DestroyReshuffleFlyObjects.
    /// </summary>
    private readonly List<GameObject> reshuffleFlyObjects = new List<GameObject>();

    /// <summary>
    /// These point into bindings, whose objects Clear destroys; Clear resets all three before
    /// destroying anything.
    /// </summary>
    private CardBinding hoveredBinding;
    private CardBinding draggedBinding;
    private CardBinding discardHoverBinding;
    private GameObject discardHoverCrossObject;
    /// <summary>
    /// Press point used on release for the click test.
    /// </summary>
    private Vector2 dragStartWorld;
    /// <summary>
    /// Card centre minus press point, so the card keeps the grip point under the cursor instead of
    /// jumping its centre to it.
    /// </summary>
    private Vector2 dragOffset;
    /// <summary>
    /// World z the dragged card keeps while following the pointer.
    /// </summary>
    private float dragWorldZ;
    /// <summary>
    /// While true HandleInput ignores the pointer and clears hover.
    /// </summary>
    private bool isDiscardFlyAnimating;
    /// <summary>
    /// These two flags keep ShouldPreserveExistingCardsDuringEnemyTurn returning true for as long
    /// as the local animations run, even if the battle's own flags are already cleared.
    /// </summary>
    private bool isEnemyDiscardFlyAnimating;
    private bool isReshuffleFlyAnimating;
    private GameObject enemyDiscardFlyObject;
    /// <summary>
    /// False until the first render of a battle; while false, neither entry animations are queued
    /// nor existing cards preserved.
    /// </summary>
    private bool hasRenderedBattleSnapshot;

    /// <summary>
    /// Connects one spawned card object with its view, the battle card it shows and its row;
    /// bindings are rebuilt on every full render.
    /// </summary>
    private class CardBinding
    {
        public GameObject gameObject;
        public CardView view;
        public BattleCardInstance card;
        public CardZone zone;
    }

    /// <summary>
    /// Each handle is cleared when its routine ends; starting a routine of the same kind stops the
    /// running one first, and OnDisable stops all of them.
    /// </summary>
    private Coroutine comboPopRoutine;
    private Coroutine resolveAnimationRoutine;
    private Coroutine discardFlyRoutine;
    private Coroutine enemyDiscardFlyRoutine;
    private Coroutine reshuffleFlyRoutine;
    private Coroutine fireFadeRoutine;
    private Coroutine playAreaPanelFadeRoutine;
    private Vector3 comboPowerBaseScale = Vector3.one;
    private Vector3 comboPowerBasePosition;
    /// <summary>
    /// Starts at int.MinValue so the first ApplyComboFeedback always counts as a value change;
    /// because the zero animation needs a positive previous value, it never plays on the first
    /// render.
    /// </summary>
    private int lastRenderedComboPower = int.MinValue;
    private bool comboPowerBaseCached;
    private bool lastFireActiveState;
    /// <summary>
    /// Per-text copy of the font material, so outline changes do not alter the shared font
    /// material; OnDestroy destroys it.
    /// </summary>
    private Material comboPowerMaterialInstance;
    private bool comboPowerMaterialPrepared;
    private ParticleSystem.MinMaxGradient originalFireStartColor;
    private bool fireOriginalColorCached;
    private Gradient rainbowGradient;
    private bool fireBaseScaleCached;
    private Vector3 fireBaseScale = Vector3.one;
    private GameObject dimObject;
    private SpriteRenderer dimRenderer;
    private Sprite runtimePixelSprite;
    /// <summary>
    /// Set by OnValidate and OnEnable in edit mode; the next edit-mode Update clears it and
    /// rebuilds the preview.
    /// </summary>
    private bool editorPreviewRefreshQueued;
    /// <summary>
    /// Completion callbacks from the manager's animation requests; each is fired and cleared by its
    /// Finish method, which sets the field to null before invoking.
    /// </summary>
    private Action pendingResolveAnimationCallback;
    private Action pendingEnemyDiscardAnimationCallback;
    private Action pendingReshuffleAnimationCallback;

    /// <summary>
    /// Captures base scale, position, colour and material before anything modifies them.
    /// ExecuteAlways makes this run in edit mode as well, and each cache method guards itself, so
    /// repeating the calls in OnEnable is harmless.
    /// </summary>
    private void Awake()
    {
        CacheComboPowerBaseTransform();
        PrepareComboPowerMaterial();
        CacheOriginalFireColor();
        CacheFireBaseScale();
        EnsureRainbowGradient();
        CachePlayAreaPanelOriginalColors();
        CachePlayAreaPanelBaseScale();
        RemoveComboPowerOutline();

        // Starts with the fire hidden; EnsureFirePlaying reactivates it when a combo needs it.
        if (vfxFire != null && hideFireObjectWhenInactive)
        {
            vfxFire.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// In play mode subscribes and renders immediately; Start repeats both, which covers an
    /// OccultBattleManager instance that was still null here. TrySubscribeToBattle removes before
    /// adding, so the second call does not double-subscribe.
    /// </summary>
    private void OnEnable()
    {
        CacheComboPowerBaseTransform();
        PrepareComboPowerMaterial();
        CacheOriginalFireColor();
        CacheFireBaseScale();
        EnsureRainbowGradient();
        CachePlayAreaPanelOriginalColors();
        CachePlayAreaPanelBaseScale();
        RemoveComboPowerOutline();

        if (Application.isPlaying)
        {
            TrySubscribeToBattle();
            TryRenderCurrentBattle();
        }
        else
        {
            // Object creation is deferred to Update because it is not done from this callback in
            // edit mode.
            QueueEditorPreviewRefresh();
        }
    }

    private void Start()
    {
        if (!Application.isPlaying)
        {
            return;
        }

        TrySubscribeToBattle();
        TryRenderCurrentBattle();
    }

    /// <summary>
    /// Edit mode only builds a queued preview. Play mode handles the pointer, then keeps the fire
    /// on the combo text and the dim fitted to the camera every frame.
    /// </summary>
    private void Update()
    {
        if (!Application.isPlaying)
        {
            if (editorPreviewRefreshQueued)
            {
                editorPreviewRefreshQueued = false;
                RenderEditorPreview();
            }

            return;
        }

        HandleInput();
        UpdateActiveFirePosition();
        UpdateDimObject();
    }

    /// <summary>
    /// Order matters: interaction state is cleared while views exist, all coroutines are stopped,
    /// temporary objects destroyed, visuals restored, events unsubscribed, then every pending
    /// callback fires so the manager is not left waiting on a stopped animation. Because
    /// unsubscribing comes first, battle changes raised by those callbacks do not re-render this
    /// view before Clear.
    /// </summary>
    private void OnDisable()
    {
        ClearHover();
        ClearDrag();
        ClearDiscardHoverVisual();

        if (comboPopRoutine != null)
        {
            StopCoroutine(comboPopRoutine);
            comboPopRoutine = null;
        }

        if (resolveAnimationRoutine != null)
        {
            StopCoroutine(resolveAnimationRoutine);
            resolveAnimationRoutine = null;
        }

        if (discardFlyRoutine != null)
        {
            StopCoroutine(discardFlyRoutine);
            discardFlyRoutine = null;
        }

        if (enemyDiscardFlyRoutine != null)
        {
            StopCoroutine(enemyDiscardFlyRoutine);
            enemyDiscardFlyRoutine = null;
        }

        if (reshuffleFlyRoutine != null)
        {
            StopCoroutine(reshuffleFlyRoutine);
            reshuffleFlyRoutine = null;
        }

        isEnemyDiscardFlyAnimating = false;
        isReshuffleFlyAnimating = false;
        DestroyEnemyDiscardFlyObject();
        DestroyReshuffleFlyObjects();

        if (fireFadeRoutine != null)
        {
            StopCoroutine(fireFadeRoutine);
            fireFadeRoutine = null;
        }

        if (playAreaPanelFadeRoutine != null)
        {
            StopCoroutine(playAreaPanelFadeRoutine);
            playAreaPanelFadeRoutine = null;
        }

        isDiscardFlyAnimating = false;
        RestoreComboPowerVisualsToBase();
        StopFireImmediate();
        DestroyDimObject();
        RestorePlayAreaPanelVisuals();

        if (Application.isPlaying && OccultBattleManager.Instance != null)
        {
            OccultBattleManager.Instance.OnBattleStarted -= HandleBattleStarted;
            OccultBattleManager.Instance.OnBattleChanged -= HandleBattleChanged;
            OccultBattleManager.Instance.OnComboResolveAnimationRequested -= HandleComboResolveAnimationRequested;
            OccultBattleManager.Instance.OnEnemyDiscardAnimationRequested -= HandleEnemyDiscardAnimationRequested;
            OccultBattleManager.Instance.OnDiscardToDrawReshuffleAnimationRequested -= HandleDiscardToDrawReshuffleAnimationRequested;
        }

        FinishPendingResolveAnimationCallback();
        FinishPendingEnemyDiscardAnimationCallback();
        FinishPendingReshuffleAnimationCallback();
        Clear();
    }

    /// <summary>
    /// The material copy is destroyed with DestroyImmediate in edit mode, where deferred Destroy is
    /// not used.
    /// </summary>
    private void OnDestroy()
    {
        isEnemyDiscardFlyAnimating = false;
        isReshuffleFlyAnimating = false;
        DestroyEnemyDiscardFlyObject();
        DestroyReshuffleFlyObjects();

        if (comboPowerMaterialInstance != null)
        {
            if (Application.isPlaying)
            {
                Destroy(comboPowerMaterialInstance);
            }
            else
            {
                DestroyImmediate(comboPowerMaterialInstance);
            }
        }

        DestroyDimObject();
    }

    /// <summary>
    /// Clamps inspector values to ranges the animations can divide by or scale with; durations stay
    /// at least 0.01 s. It also re-caches the panel base scale in case a different panel object was
    /// assigned.
    /// </summary>
    private void OnValidate()
    {
        spacingForFiveCards = Mathf.Max(0f, spacingForFiveCards);
        cardScale = Mathf.Max(0.01f, cardScale);
        handCountForMaxWidth = Mathf.Max(1, handCountForMaxWidth);
        discardHoverGeneratedCrossThickness = Mathf.Clamp(discardHoverGeneratedCrossThickness, 0.01f, 1f);
        discardFlyDuration = Mathf.Max(0.01f, discardFlyDuration);
        discardFlyArcHeight = Mathf.Max(0f, discardFlyArcHeight);
        discardFlyEndScaleMultiplier = Mathf.Clamp(discardFlyEndScaleMultiplier, 0.01f, 2f);
        enemyDiscardFlyDuration = Mathf.Max(0.01f, enemyDiscardFlyDuration);
        enemyDiscardFlyToCenterDuration = Mathf.Max(0.01f, enemyDiscardFlyToCenterDuration);
        enemyDiscardFlyCenterHoldDuration = Mathf.Max(0f, enemyDiscardFlyCenterHoldDuration);
        enemyDiscardFlyToDiscardDuration = Mathf.Max(0.01f, enemyDiscardFlyToDiscardDuration);
        enemyDiscardFlyArcHeight = Mathf.Max(0f, enemyDiscardFlyArcHeight);
        enemyDiscardFlyCenterScaleMultiplier = Mathf.Clamp(enemyDiscardFlyCenterScaleMultiplier, 0.01f, 3f);
        enemyDiscardFlyEndScaleMultiplier = Mathf.Clamp(enemyDiscardFlyEndScaleMultiplier, 0.01f, 2f);
        enemyDiscardFlyBlendIntoPileDelay = Mathf.Max(0f, enemyDiscardFlyBlendIntoPileDelay);
        playAreaPanelFadeDuration = Mathf.Max(0.01f, playAreaPanelFadeDuration);
        playAreaPanelHiddenScaleMultiplier = Mathf.Clamp(playAreaPanelHiddenScaleMultiplier, 0.01f, 1f);
        CachePlayAreaPanelBaseScale();
        jokerChoiceButtonWorldScale = Mathf.Max(0.01f, jokerChoiceButtonWorldScale);
        jokerChoiceXSpacing = Mathf.Max(0f, jokerChoiceXSpacing);
        jokerChoiceYSpacing = Mathf.Max(0f, jokerChoiceYSpacing);
        jokerChoiceFallbackWidth = Mathf.Max(0.1f, jokerChoiceFallbackWidth);
        clickMaxWorldDistance = Mathf.Max(0f, clickMaxWorldDistance);
        comboPopAmplitude = Mathf.Max(0f, comboPopAmplitude);
        comboPopOscillations = Mathf.Max(0.1f, comboPopOscillations);
        comboPopDamping = Mathf.Max(0.01f, comboPopDamping);
        comboPopDuration = Mathf.Max(0.01f, comboPopDuration);
        comboZeroPopScale = Mathf.Max(1f, comboZeroPopScale);
        comboZeroSquashScale = Mathf.Clamp(comboZeroSquashScale, 0.01f, 1f);
        comboZeroDuration = Mathf.Max(0.01f, comboZeroDuration);
        fireFadeOutDuration = Mathf.Max(0.01f, fireFadeOutDuration);
        fireFadeTargetScaleMultiplier = Mathf.Clamp(fireFadeTargetScaleMultiplier, 0.01f, 1f);
        comboOutlineWidthWhenFireActive = Mathf.Clamp01(comboOutlineWidthWhenFireActive);
        elementalOutlineDarkenMultiplier = Mathf.Clamp01(elementalOutlineDarkenMultiplier);
        attackWindupDuration = Mathf.Max(0.01f, attackWindupDuration);
        attackTravelDuration = Mathf.Max(0.01f, attackTravelDuration);
        attackStrikeHoldDuration = Mathf.Max(0f, attackStrikeHoldDuration);
        attackWindupDistance = Mathf.Max(0f, attackWindupDistance);
        attackScaleMultiplier = Mathf.Max(0.01f, attackScaleMultiplier);

        if (!Application.isPlaying)
        {
            QueueEditorPreviewRefresh();
        }
    }

    /// <summary>
    /// Removing each handler before adding it makes repeated calls from OnEnable and Start leave
    /// exactly one subscription per event.
    /// </summary>
    private void TrySubscribeToBattle()
    {
        OccultBattleManager manager = OccultBattleManager.Instance;
        if (manager == null)
        {
            return;
        }

        manager.OnBattleStarted -= HandleBattleStarted;
        manager.OnBattleChanged -= HandleBattleChanged;
        manager.OnComboResolveAnimationRequested -= HandleComboResolveAnimationRequested;
        manager.OnEnemyDiscardAnimationRequested -= HandleEnemyDiscardAnimationRequested;
        manager.OnDiscardToDrawReshuffleAnimationRequested -= HandleDiscardToDrawReshuffleAnimationRequested;

        manager.OnBattleStarted += HandleBattleStarted;
        manager.OnBattleChanged += HandleBattleChanged;
        manager.OnComboResolveAnimationRequested += HandleComboResolveAnimationRequested;
        manager.OnEnemyDiscardAnimationRequested += HandleEnemyDiscardAnimationRequested;
        manager.OnDiscardToDrawReshuffleAnimationRequested += HandleDiscardToDrawReshuffleAnimationRequested;
    }

    private void TryRenderCurrentBattle()
    {
        OccultBattleManager manager = OccultBattleManager.Instance;
        if (manager == null)
        {
            return;
        }

        if (manager.HasBattle)
        {
            RenderBattleCards(manager.CurrentBattle);
        }
    }

    /// <summary>
    /// Resetting the flag makes the first render of the new battle a full rebuild with no entry
    /// animations.
    /// </summary>
    private void HandleBattleStarted(OccultBattleState battle)
    {
        hasRenderedBattleSnapshot = false;
        RenderBattleCards(battle);
    }

    /// <summary>
    /// Entry starts must be queued before rendering, because RenderBattleCards consumes
    /// pendingAnimationStartWorldByCardUid and overwrites the uid snapshot used for the comparison.
    /// </summary>
    private void HandleBattleChanged(OccultBattleState battle)
    {
        QueueNewHandCardAnimations(battle);
        RenderBattleCards(battle);
    }

    /// <summary>
    /// For each hand card whose uid was not in the previous hand and has no start queued yet,
    /// records where it should appear from: the discard pile or the deck cover. Cards already in
    /// the previous hand get no entry and start from their old positions.
    /// </summary>
    private void QueueNewHandCardAnimations(OccultBattleState battle)
    {
        if (!Application.isPlaying)
        {
            return;
        }

        // Первый рендер боя не должен проигрывать «вход в руку».
        if (!hasRenderedBattleSnapshot)
        {
            return;
        }

        if (battle == null || battle.hand == null)
        {
            return;
        }

        for (int i = 0; i < battle.hand.Count; i++)
        {
            BattleCardInstance card = battle.hand[i];
            if (card == null || string.IsNullOrWhiteSpace(card.battleUid))
            {
                continue;
            }

            if (lastRenderedHandUids.Contains(card.battleUid))
            {
                continue;
            }

            // A start already recorded, for example by FinishDrag, takes precedence over the draw
            // source.
            if (pendingAnimationStartWorldByCardUid.ContainsKey(card.battleUid))
            {
                continue;
            }

            if (battle != null && card.battleUid == battle.lastDrawnCardUid)
            {
                // Обычная карта в руку приходит из обложки колоды.
                // Если карта досталась из сброса, она вылетает из discard-pile.
                if (string.Equals(battle.lastDrawSource, "discard", StringComparison.OrdinalIgnoreCase))
                {
                    pendingAnimationStartWorldByCardUid[card.battleUid] = GetDiscardFlyTargetWorldPosition(transform.position);
                }
                else
                {
                    pendingAnimationStartWorldByCardUid[card.battleUid] = GetDrawFlySourceWorldPosition();
                }
            }
            else if (lastRenderedDiscardUids.Contains(card.battleUid))
            {
                // Карта была в discard-pile, а в прошлом рендере не была в руке.
                pendingAnimationStartWorldByCardUid[card.battleUid] = GetDiscardFlyTargetWorldPosition(transform.position);
            }
            else
            {
                // Обычный draw visual.
                pendingAnimationStartWorldByCardUid[card.battleUid] = GetDrawFlySourceWorldPosition();
            }
        }
    }

    /// <summary>
    /// Runs at the end of every RenderBattleCards path, including the null-battle one, so after any
    /// render the flag is true and the sets hold only non-blank uids.
    /// </summary>
    private void StoreRenderedBattleSnapshot(OccultBattleState battle)
    {
        lastRenderedHandUids.Clear();
        lastRenderedDiscardUids.Clear();

        if (battle != null && battle.hand != null)
        {
            for (int i = 0; i < battle.hand.Count; i++)
            {
                BattleCardInstance card = battle.hand[i];
                if (card != null && !string.IsNullOrWhiteSpace(card.battleUid))
                {
                    lastRenderedHandUids.Add(card.battleUid);
                }
            }
        }

        if (battle != null && battle.discardPile != null)
        {
            for (int i = 0; i < battle.discardPile.Count; i++)
            {
                BattleCardInstance card = battle.discardPile[i];
                if (card != null && !string.IsNullOrWhiteSpace(card.battleUid))
                {
                    lastRenderedDiscardUids.Add(card.battleUid);
                }
            }
        }

        hasRenderedBattleSnapshot = true;
    }

    private Vector3 GetDrawFlySourceWorldPosition()
    {
        if (drawFlySource != null)
        {
            return drawFlySource.position;
        }

        return transform.position + drawFlyFallbackWorldOffset;
    }

    /// <summary>
    /// In edit mode the callback fires at once so the manager is never blocked. In play mode any
    /// running resolve is stopped and its callback fired before this one is stored.
    /// </summary>
    private void HandleComboResolveAnimationRequested(OccultBattleState battle, List<string> cardUids, bool fromJokerChoice, Action onFinished)
    {
        if (!Application.isPlaying)
        {
            onFinished?.Invoke();
            return;
        }

        while (resolveAnimationRoutine != null)
        {
            StopCoroutine(resolveAnimationRoutine);
            resolveAnimationRoutine = null;
            // This callback may start a new request synchronously. That request is replaced by
            // this one in turn, so its routine is stopped and its callback fired on the next pass.
            FinishPendingResolveAnimationCallback();
        }

        pendingResolveAnimationCallback = onFinished;
        resolveAnimationRoutine = StartCoroutine(ResolveComboAnimationRoutine(cardUids, fromJokerChoice));
    }

    /// <summary>
    /// Cards are looked up after the optional delay, so a render made during the delay supplies the
    /// objects to animate. When no uid matches a binding the callback fires without animation.
    /// Cards stay at their strike position; only a later render restores the layout.
    /// </summary>
    private IEnumerator ResolveComboAnimationRoutine(List<string> cardUids, bool fromJokerChoice)
    {
        // Во время показа комбинации не даём:
        // - навестись на карты;
        // - взять карту в drag;
        // - открыть выбор джокера.
        ClearHover();
        ClearDrag();
        ClearDiscardHoverVisual();
        ClearJokerButtons();
        SetDimVisible(false);

        if (fromJokerChoice && jokerReplacementRevealDelay > 0f)
        {
            yield return new WaitForSeconds(jokerReplacementRevealDelay);
        }

        List<Transform> targets = FindCardTransformsByUids(cardUids);
        if (targets.Count > 0)
        {
            yield return AnimateCardsAttack(targets);
        }

        // The handle is cleared before the callback, so a callback that starts a new resolve
        // request does not stop or finish this already-completed routine.
        resolveAnimationRoutine = null;
        FinishPendingResolveAnimationCallback();
    }

    /// <summary>
    /// Clearing the field before invoking guarantees each stored callback runs at most once, even
    /// if the callback itself re-enters one of the Finish paths.
    /// </summary>
    private void FinishPendingResolveAnimationCallback()
    {
        Action callback = pendingResolveAnimationCallback;
        pendingResolveAnimationCallback = null;
        callback?.Invoke();
    }

    /// <summary>
    /// Edit mode or a missing prefab completes at once because no copies can be shown. A running
    /// reshuffle is stopped, its copies destroyed and its callback fired before the new one starts.
    /// </summary>
    private void HandleDiscardToDrawReshuffleAnimationRequested(OccultBattleState battle, List<BattleCardInstance> cards, Action onFinished)
    {
        if (!Application.isPlaying)
        {
            onFinished?.Invoke();
            return;
        }

        if (cardPrefab == null)
        {
            onFinished?.Invoke();
            return;
        }

        if (reshuffleFlyRoutine != null)
        {
            StopCoroutine(reshuffleFlyRoutine);
            reshuffleFlyRoutine = null;
            isReshuffleFlyAnimating = false;
            DestroyReshuffleFlyObjects();
            FinishPendingReshuffleAnimationCallback();
        }

        pendingReshuffleAnimationCallback = onFinished;
        reshuffleFlyRoutine = StartCoroutine(DiscardToDrawReshuffleFlyRoutine(cards));
    }

    /// <summary>
    /// Purely visual: spawns up to reshuffleFlyVisualCardCount face-down copies at the discard
    /// pile, flies them with stagger to the deck cover, fires the callback, then destroys them one
    /// frame later. The cards passed in only set how many copies appear.
    /// </summary>
    private IEnumerator DiscardToDrawReshuffleFlyRoutine(List<BattleCardInstance> cards)
    {
        isReshuffleFlyAnimating = true;

        ClearHover();
        ClearDrag();
        ClearDiscardHoverVisual();
        DestroyReshuffleFlyObjects();

        // A null or empty list finishes immediately with no copies.
        int realCardCount = cards != null ? cards.Count : 0;
        if (realCardCount <= 0)
        {
            isReshuffleFlyAnimating = false;
            reshuffleFlyRoutine = null;
            FinishPendingReshuffleAnimationCallback();
            yield break;
        }

        // Example: 3 real cards with the setting at 6 give 3 copies; 20 give 6; a setting of 0
        // still gives 1.
        int visualCount = Mathf.Clamp(Mathf.Min(realCardCount, reshuffleFlyVisualCardCount), 1, Mathf.Max(1, reshuffleFlyVisualCardCount));
        Vector3 sourceCenter = GetDiscardFlyTargetWorldPosition(transform.position);
        Vector3 targetCenter = GetDrawFlySourceWorldPosition();

        for (int i = 0; i < visualCount; i++)
        {
            // Copies are parented here and named with the reshuffle prefix so
            // DestroyReshuffleFlyObjects also removes any left behind by an interrupted run.
            GameObject flyObject = Instantiate(cardPrefab, transform);
            flyObject.name = ReshuffleFlyObjectPrefix + i.ToString("00");
            reshuffleFlyObjects.Add(flyObject);

            CardView cardView = flyObject.GetComponent<CardView>();
            if (cardView != null)
            {
                // RenderBack shows the card face-down; no card data is bound to these copies.
                cardView.RenderBack();
                cardView.CaptureLayoutState();
                cardView.ApplySortingOrderOffset(reshuffleFlySortingOffset + i);
                cardView.SetDragging(true);
                cardView.SetPlayableVisual(true);
            }

            // Copies start fanned out in x and rotated symmetrically about the pile centre.
            flyObject.transform.position = sourceCenter + GetReshuffleSpreadOffset(i, visualCount, reshuffleFlyStartSpread);
            flyObject.transform.rotation = Quaternion.Euler(0f, 0f, GetReshuffleRotation(i, visualCount));
            ApplyWorldScale(flyObject.transform, transform, cardScale);
        }

        // Total time lets the last staggered copy finish its own full reshuffleFlyDuration.
        float totalDuration = Mathf.Max(0.01f, reshuffleFlyDuration + reshuffleFlyStagger * Mathf.Max(0, visualCount - 1));
        float elapsed = 0f;

        Vector3[] startPositions = new Vector3[reshuffleFlyObjects.Count];
        Vector3[] targetPositions = new Vector3[reshuffleFlyObjects.Count];
        Vector3[] startScales = new Vector3[reshuffleFlyObjects.Count];
        Vector3[] targetScales = new Vector3[reshuffleFlyObjects.Count];
        Quaternion[] startRotations = new Quaternion[reshuffleFlyObjects.Count];
        Quaternion[] targetRotations = new Quaternion[reshuffleFlyObjects.Count];

        for (int i = 0; i < reshuffleFlyObjects.Count; i++)
        {
            GameObject flyObject = reshuffleFlyObjects[i];
            if (flyObject == null)
            {
                continue;
            }

            startPositions[i] = flyObject.transform.position;
            // Targets use the tighter end spread and identity rotation, so the copies close up and
            // straighten as they reach the deck.
            targetPositions[i] = targetCenter + GetReshuffleSpreadOffset(i, reshuffleFlyObjects.Count, reshuffleFlyEndSpread);
            startScales[i] = flyObject.transform.localScale;
            targetScales[i] = startScales[i] * reshuffleFlyEndScaleMultiplier;
            startRotations[i] = flyObject.transform.rotation;
            targetRotations[i] = Quaternion.identity;
        }

        while (elapsed < totalDuration)
        {
            elapsed += Time.deltaTime;

            for (int i = 0; i < reshuffleFlyObjects.Count; i++)
            {
                GameObject flyObject = reshuffleFlyObjects[i];
                if (flyObject == null)
                {
                    continue;
                }

                // Each copy runs on its own clock shifted by its stagger; copies whose turn has
                // not come stay at t = 0 at their start point.
                float localElapsed = elapsed - reshuffleFlyStagger * i;
                float rawT = Mathf.Clamp01(localElapsed / Mathf.Max(0.01f, reshuffleFlyDuration));
                if (localElapsed < 0f)
                {
                    rawT = 0f;
                }

                float moveT = EaseInOutCubic(rawT);

                Vector3 linearPosition = Vector3.Lerp(startPositions[i], targetPositions[i], moveT);
                // The arc uses the un-eased time, so the lift is zero at both ends and peaks at
                // exactly half of each copy's flight.
                float arcOffset = Mathf.Sin(rawT * Mathf.PI) * Mathf.Max(0f, reshuffleFlyArcHeight);
                flyObject.transform.position = linearPosition + new Vector3(0f, arcOffset, 0f);
                flyObject.transform.localScale = Vector3.Lerp(startScales[i], targetScales[i], moveT);
                flyObject.transform.rotation = Quaternion.Slerp(startRotations[i], targetRotations[i], moveT);
            }

            yield return null;
        }

        // Snaps every copy onto its target, since the last frame can end slightly short of t = 1.
        for (int i = 0; i < reshuffleFlyObjects.Count; i++)
        {
            GameObject flyObject = reshuffleFlyObjects[i];
            if (flyObject == null)
            {
                continue;
            }

            flyObject.transform.position = targetPositions[i];
            flyObject.transform.localScale = targetScales[i];
            flyObject.transform.rotation = targetRotations[i];
        }

        // Callback вызывается до удаления карт: следующая анимация может стартовать,
        // пока карты замешивания ещё видны один кадр.
        FinishPendingReshuffleAnimationCallback();

        yield return null;

        DestroyReshuffleFlyObjects();
        isReshuffleFlyAnimating = false;
        reshuffleFlyRoutine = null;
    }

    /// <summary>
    /// Spreads copies symmetrically in x and zig-zags them in y by 35% of the spread. Example with
    /// 4 copies and spread 0.18: centre index 1.5, so copy 0 gets (−0.27, +0.063) and copy 1 gets
    /// (−0.09, −0.063).
    /// </summary>
    private Vector3 GetReshuffleSpreadOffset(int index, int total, float spread)
    {
        if (total <= 1 || spread <= 0f)
        {
            return Vector3.zero;
        }

        float center = (total - 1) * 0.5f;
        float horizontal = (index - center) * spread;
        float vertical = ((index % 2 == 0) ? 1f : -1f) * spread * 0.35f;
        return new Vector3(horizontal, vertical, 0f);
    }

    /// <summary>
    /// Five degrees per step from the middle: six copies get −12.5, −7.5, −2.5, 2.5, 7.5 and 12.5
    /// degrees.
    /// </summary>
    private float GetReshuffleRotation(int index, int total)
    {
        if (total <= 1)
        {
            return 0f;
        }

        float center = (total - 1) * 0.5f;
        return (index - center) * 5f;
    }

    /// <summary>
    /// Destroys the tracked copies, then also any child still bearing the reshuffle prefix, which
    /// catches copies from a routine that was stopped before finishing.
    /// </summary>
    private void DestroyReshuffleFlyObjects()
    {
        for (int i = reshuffleFlyObjects.Count - 1; i >= 0; i--)
        {
            if (reshuffleFlyObjects[i] != null)
            {
                DestroySpawnedObject(reshuffleFlyObjects[i]);
            }
        }

        reshuffleFlyObjects.Clear();

        if (transform == null)
        {
            return;
        }

        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            Transform child = transform.GetChild(i);
            if (child == null)
            {
                continue;
            }

            if (child.name.StartsWith(ReshuffleFlyObjectPrefix))
            {
                DestroySpawnedObject(child.gameObject);
            }
        }
    }

    private void FinishPendingReshuffleAnimationCallback()
    {
        Action callback = pendingReshuffleAnimationCallback;
        pendingReshuffleAnimationCallback = null;
        callback?.Invoke();
    }

    /// <summary>
    /// Edit mode, a null card or a missing prefab complete at once. A running enemy flight is
    /// stopped, its object destroyed and its callback fired before the new flight starts.
    /// </summary>
    private void HandleEnemyDiscardAnimationRequested(OccultBattleState battle, BattleCardInstance card, Action onFinished)
    {
        if (!Application.isPlaying)
        {
            onFinished?.Invoke();
            return;
        }

        if (card == null || cardPrefab == null)
        {
            onFinished?.Invoke();
            return;
        }

        if (enemyDiscardFlyRoutine != null)
        {
            StopCoroutine(enemyDiscardFlyRoutine);
            enemyDiscardFlyRoutine = null;
            isEnemyDiscardFlyAnimating = false;
            DestroyEnemyDiscardFlyObject();
            FinishPendingEnemyDiscardAnimationCallback();
        }

        pendingEnemyDiscardAnimationCallback = onFinished;
        enemyDiscardFlyRoutine = StartCoroutine(EnemyDiscardFlyRoutine(card));
    }

    /// <summary>
    /// The card flies face-up from the enemy source to a centre point growing, holds, then flies to
    /// the discard pile shrinking. The callback fires once the card is on the pile; the object then
    /// stays for the blend delay before it is destroyed.
    /// </summary>
    private IEnumerator EnemyDiscardFlyRoutine(BattleCardInstance card)
    {
        isEnemyDiscardFlyAnimating = true;
        DestroyEnemyDiscardFlyObject();

        GameObject cardObject = null;

        if (cardPrefab != null && card != null)
        {
            cardObject = Instantiate(cardPrefab, transform);
            cardObject.name = EnemyDiscardFlyObjectName;
            enemyDiscardFlyObject = cardObject;

            CardView cardView = cardObject.GetComponent<CardView>();
            if (cardView != null)
            {
                // Render(card) shows this card's face, unlike the face-down reshuffle copies.
                cardView.Render(card);
                cardView.CaptureLayoutState();
                cardView.ApplySortingOrderOffset(enemyDiscardFlySortingOffset);
                cardView.SetDragging(true);
                cardView.SetPlayableVisual(true);
            }

            Vector3 startPosition = GetEnemyDiscardFlySourceWorldPosition();
            Vector3 centerPosition = GetEnemyDiscardFlyCenterWorldPosition();
            Vector3 targetPosition = GetDiscardFlyTargetWorldPosition(startPosition);
            cardObject.transform.position = startPosition;
            cardObject.transform.rotation = Quaternion.identity;

            // Sets the card's world scale to cardScale whatever this transform's scale is; both
            // later scales are derived from this start.
            ApplyWorldScale(cardObject.transform, transform, cardScale);
            Vector3 startScale = cardObject.transform.localScale;
            Vector3 centerScale = startScale * enemyDiscardFlyCenterScaleMultiplier;
            Vector3 endScale = startScale * enemyDiscardFlyEndScaleMultiplier;

            yield return AnimateWorldCardMove(cardObject, startPosition, centerPosition, startScale, centerScale, enemyDiscardFlyToCenterDuration, enemyDiscardFlyArcHeight);

            // Snap to the exact stop, since AnimateWorldCardMove is null-tolerant and the object
            // may be gone.
            if (cardObject != null)
            {
                cardObject.transform.position = centerPosition;
                cardObject.transform.localScale = centerScale;
            }

            if (enemyDiscardFlyCenterHoldDuration > 0f)
            {
                yield return new WaitForSeconds(enemyDiscardFlyCenterHoldDuration);
            }

            yield return AnimateWorldCardMove(cardObject, centerPosition, targetPosition, centerScale, endScale, enemyDiscardFlyToDiscardDuration, enemyDiscardFlyArcHeight);

            if (cardObject != null)
            {
                cardObject.transform.position = targetPosition;
                cardObject.transform.localScale = endScale;
            }
        }

        FinishPendingEnemyDiscardAnimationCallback();

        if (enemyDiscardFlyBlendIntoPileDelay > 0f)
        {
            yield return new WaitForSeconds(enemyDiscardFlyBlendIntoPileDelay);
        }
        else
        {
            yield return null;
        }

        // If the object is still the tracked one it goes through DestroyEnemyDiscardFlyObject,
        // which also sweeps stray copies; otherwise only this object is destroyed so a newer
        // tracked flight is left alone.
        if (cardObject != null && enemyDiscardFlyObject == cardObject)
        {
            DestroyEnemyDiscardFlyObject();
        }
        else if (cardObject != null)
        {
            DestroySpawnedObject(cardObject);
        }

        isEnemyDiscardFlyAnimating = false;
        enemyDiscardFlyRoutine = null;
    }

    /// <summary>
    /// Clears the field before destroying, then removes every other child with the enemy-fly name.
    /// </summary>
    private void DestroyEnemyDiscardFlyObject()
    {
        GameObject keepObject = enemyDiscardFlyObject;
        enemyDiscardFlyObject = null;

        if (keepObject != null)
        {
            DestroySpawnedObject(keepObject);
        }

        if (transform == null)
        {
            return;
        }

        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            Transform child = transform.GetChild(i);
            if (child == null)
            {
                continue;
            }

            if (child.name != EnemyDiscardFlyObjectName)
            {
                continue;
            }

            if (keepObject != null && child.gameObject == keepObject)
            {
                continue;
            }

            // Enemy-fly карт может остаться несколько, если предыдущая анимация была оборвана.
            DestroySpawnedObject(child.gameObject);
        }
    }

    /// <summary>
    /// Moves along a straight eased path with a vertical sine arc that is zero at both ends and
    /// peaks at mid-time. If the object is destroyed mid-flight, timing still runs to the end
    /// without touching it.
    /// </summary>
    private IEnumerator AnimateWorldCardMove(GameObject cardObject, Vector3 fromPosition, Vector3 toPosition, Vector3 fromScale, Vector3 toScale, float duration, float arcHeight)
    {
        float elapsed = 0f;
        float safeDuration = Mathf.Max(0.01f, duration);

        while (elapsed < safeDuration)
        {
            elapsed += Time.deltaTime;
            float rawT = Mathf.Clamp01(elapsed / safeDuration);
            float t = EaseInOutCubic(rawT);

            Vector3 linearPosition = Vector3.Lerp(fromPosition, toPosition, t);
            float arcOffset = Mathf.Sin(rawT * Mathf.PI) * Mathf.Max(0f, arcHeight);

            if (cardObject != null)
            {
                cardObject.transform.position = linearPosition + new Vector3(0f, arcOffset, 0f);
                cardObject.transform.localScale = Vector3.Lerp(fromScale, toScale, t);
            }

            yield return null;
        }

        if (cardObject != null)
        {
            cardObject.transform.position = toPosition;
            cardObject.transform.localScale = toScale;
        }
    }

    private Vector3 GetEnemyDiscardFlySourceWorldPosition()
    {
        if (enemyDiscardFlySource != null)
        {
            return enemyDiscardFlySource.position;
        }

        return transform.position + enemyDiscardFlyFallbackWorldOffset;
    }

    /// <summary>
    /// Without an assigned centre the card stops at the main camera's x and y, at this transform's
    /// z, plus the fallback offset; with no main camera it uses this transform's position.
    /// </summary>
    private Vector3 GetEnemyDiscardFlyCenterWorldPosition()
    {
        if (enemyDiscardFlyCenter != null)
        {
            return enemyDiscardFlyCenter.position;
        }

        Camera mainCamera = Camera.main;
        if (mainCamera != null)
        {
            Vector3 cameraCenter = mainCamera.transform.position;
            cameraCenter.z = transform.position.z;
            return cameraCenter + enemyDiscardFlyCenterFallbackWorldOffset;
        }

        return transform.position + enemyDiscardFlyCenterFallbackWorldOffset;
    }

    private void FinishPendingEnemyDiscardAnimationCallback()
    {
        Action callback = pendingEnemyDiscardAnimationCallback;
        pendingEnemyDiscardAnimationCallback = null;
        callback?.Invoke();
    }

    /// <summary>
    /// Result order follows the uid list; uids with no live binding are skipped, and for each uid
    /// only the first matching binding is taken.
    /// </summary>
    private List<Transform> FindCardTransformsByUids(List<string> cardUids)
    {
        List<Transform> result = new List<Transform>();
        if (cardUids == null || cardUids.Count == 0)
        {
            return result;
        }

        for (int i = 0; i < cardUids.Count; i++)
        {
            string uid = cardUids[i];

            for (int j = 0; j < bindings.Count; j++)
            {
                CardBinding binding = bindings[j];
                if (binding == null || binding.card == null || binding.gameObject == null)
                {
                    continue;
                }

                if (binding.card.battleUid == uid)
                {
                    result.Add(binding.gameObject.transform);
                    break;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Three phases, all cards sharing one movement: a wind-up opposite to the strike by
    /// attackWindupDistance while growing by attackScaleMultiplier, a strike eased in to start plus
    /// delta while shrinking to 0.92 of the start scale, then a hold. Example: cards averaging y =
    /// −2 with the target at y = 1.5 and forced-up: delta (0, 3.5, 0), wind-up to y = −2.22, strike
    /// at y = 1.5.
    /// </summary>
    private IEnumerator AnimateCardsAttack(List<Transform> cards)
    {
        Vector3 center = GetAveragePosition(cards);
        Vector3 delta = GetAttackDelta(center);
        Vector3 direction = delta.normalized;

        // A zero delta gives no usable direction, so the wind-up backs away from an upward strike.
        if (direction.sqrMagnitude < 0.0001f)
        {
            direction = Vector3.up;
        }

        Vector3 windupDelta = -direction * attackWindupDistance;

        Vector3[] startPositions = new Vector3[cards.Count];
        Vector3[] windupPositions = new Vector3[cards.Count];
        Vector3[] strikePositions = new Vector3[cards.Count];
        Vector3[] startScales = new Vector3[cards.Count];

        for (int i = 0; i < cards.Count; i++)
        {
            startPositions[i] = cards[i].position;
            windupPositions[i] = cards[i].position + windupDelta;
            strikePositions[i] = cards[i].position + delta;
            startScales[i] = cards[i].localScale;
        }

        // Фаза 1: подготовка к удару.
        float elapsed = 0f;
        while (elapsed < attackWindupDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / attackWindupDuration);
            float eased = EaseOutCubic(t);

            for (int i = 0; i < cards.Count; i++)
            {
                if (cards[i] == null)
                {
                    continue;
                }

                cards[i].position = Vector3.Lerp(startPositions[i], windupPositions[i], eased);
                cards[i].localScale = Vector3.Lerp(startScales[i], startScales[i] * attackScaleMultiplier, eased);
            }

            yield return null;
        }

        // Фаза 2: удар.
        elapsed = 0f;
        while (elapsed < attackTravelDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / attackTravelDuration);
            float eased = EaseInCubic(t);

            for (int i = 0; i < cards.Count; i++)
            {
                if (cards[i] == null)
                {
                    continue;
                }

                cards[i].position = Vector3.Lerp(windupPositions[i], strikePositions[i], eased);
                cards[i].localScale = Vector3.Lerp(startScales[i] * attackScaleMultiplier, startScales[i] * 0.92f, eased);
            }

            yield return null;
        }

        if (attackStrikeHoldDuration > 0f)
        {
            yield return new WaitForSeconds(attackStrikeHoldDuration);
        }
    }

    /// <summary>
    /// Forced-up mode strikes straight up by |target.y − centre.y|, or by |fallback.y| without a
    /// target, and at least 0.35; a target only 0.2 above still gives a 0.35 strike. Otherwise it
    /// returns the full vector to the target, or the fallback offset itself.
    /// </summary>
    private Vector3 GetAttackDelta(Vector3 center)
    {
        if (forceAttackDirectionUp)
        {
            float distance = Mathf.Abs(fallbackAttackWorldOffset.y);

            if (attackTarget != null)
            {
                distance = Mathf.Abs(attackTarget.position.y - center.y);
            }

            distance = Mathf.Max(0.35f, distance);
            return Vector3.up * distance;
        }

        if (attackTarget != null)
        {
            return attackTarget.position - center;
        }

        return fallbackAttackWorldOffset;
    }

    /// <summary>
    /// Averages only non-null transforms; with none left it returns this transform's position.
    /// </summary>
    private Vector3 GetAveragePosition(List<Transform> transforms)
    {
        if (transforms == null || transforms.Count == 0)
        {
            return transform.position;
        }

        Vector3 sum = Vector3.zero;
        int count = 0;

        for (int i = 0; i < transforms.Count; i++)
        {
            if (transforms[i] == null)
            {
                continue;
            }

            sum += transforms[i].position;
            count++;
        }

        if (count <= 0)
        {
            return transform.position;
        }

        return sum / count;
    }

    /// <summary>
    /// Edit mode rebuilds the preview. Play mode renders the manager's current battle; a null
    /// battle clears the view.
    /// </summary>
    [ContextMenu("Refresh Battle Cards")]
    public void Refresh()
    {
        if (!Application.isPlaying)
        {
            RenderEditorPreview();
            return;
        }

        OccultBattleManager manager = OccultBattleManager.Instance;
        if (manager == null)
        {
            Debug.LogError("[BattleHandView] OccultBattleManager.Instance is null.");
            return;
        }

        RenderBattleCards(manager.CurrentBattle);
    }

    [ContextMenu("Clear View")]
    public void ClearFromContext()
    {
        Clear();
    }

    /// <summary>
    /// Three paths: a null battle clears everything; an enemy turn with animations running updates
    /// texts, panel and dim but leaves card objects untouched; otherwise every card object is
    /// destroyed and recreated, play area first, then hand.
    /// </summary>
    public void RenderBattleCards(OccultBattleState battle)
    {
        if (battle == null)
        {
            Clear();
            RenderComboInfo(null);
            SetDimVisible(false);
            UpdatePlayAreaPanelState(null, false);
            StoreRenderedBattleSnapshot(null);
            return;
        }

        if (ShouldPreserveExistingCardsDuringEnemyTurn(battle))
        {
            // Во время хода врага не пересоздаём руку: существующие карты остаются на месте.
            pendingAnimationStartWorldByCardUid.Clear();
            ClearHover();
            ClearDrag();
            ClearDiscardHoverVisual();
            UpdatePlayAreaPanelState(battle, false);
            RenderComboInfo(battle);
            UpdateJokerChoiceDimState(battle);
            StoreRenderedBattleSnapshot(battle);
            return;
        }

        // Each recreated card is moved to its old object's world position, keyed by battle uid, so
        // surviving cards start where they were.
        Dictionary<string, Vector3> existingPositions = CaptureCurrentCardWorldPositions();

        // Стартовые точки анимации (колода, сброс, drag) перекрывают текущие позиции карт.
        foreach (KeyValuePair<string, Vector3> pair in pendingAnimationStartWorldByCardUid)
        {
            existingPositions[pair.Key] = pair.Value;
        }

        // The pending starts are cleared before Clear destroys the objects; the merged copy is
        // what the new objects read.
        pendingAnimationStartWorldByCardUid.Clear();
        Clear();

        if (cardPrefab == null)
        {
            Debug.LogError("[BattleHandView] CardPrefab is not assigned.");
            RenderComboInfo(battle);
            SetDimVisible(false);
            UpdatePlayAreaPanelState(battle, false);
            StoreRenderedBattleSnapshot(battle);
            return;
        }

        // The play area is rendered before the hand, which puts hand cards last in bindings and
        // makes them win hit tests.
        UpdatePlayAreaPanelState(battle, false);
        RenderPlayArea(battle, existingPositions);
        RenderHand(battle, existingPositions);
        RenderComboInfo(battle);
        UpdateJokerChoiceDimState(battle);
        StoreRenderedBattleSnapshot(battle);
    }

    /// <summary>
    /// True only in play mode, after a first render, in an undecided battle with no joker wait or
    /// combo resolving, during EnemyTurn, with no play-area cards shown, and while the battle or
    /// this view reports an enemy-turn animation. Once all those flags clear, the next render
    /// rebuilds the hand normally.
    /// </summary>
    private bool ShouldPreserveExistingCardsDuringEnemyTurn(OccultBattleState battle)
    {
        if (!Application.isPlaying)
        {
            return false;
        }

        // Первый рендер обязан создать руку.
        if (!hasRenderedBattleSnapshot)
        {
            return false;
        }

        if (battle == null)
        {
            return false;
        }

        if (battle.isBattleWon || battle.isBattleLost)
        {
            return false;
        }

        if (battle.waitingForJokerChoice)
        {
            return false;
        }

        if (battle.isResolvingCombo)
        {
            return false;
        }

        if (battle.phase != BattlePhase.EnemyTurn)
        {
            return false;
        }

        // Play-area cards still on screen force a rebuild so they are removed.
        if (HasRenderedPlayAreaCards())
        {
            return false;
        }

        return battle.isEnemyTurnResolving ||
               battle.isEnemyCardFlying ||
               battle.isReshufflingDiscardToDraw ||
               isEnemyDiscardFlyAnimating ||
               isReshuffleFlyAnimating;
    }

    private bool HasRenderedPlayAreaCards()
    {
        for (int i = 0; i < bindings.Count; i++)
        {
            CardBinding binding = bindings[i];
            if (binding != null && binding.zone == CardZone.PlayArea)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Keyed by battle uid; if two bindings share a uid, the later one's position wins.
    /// </summary>
    private Dictionary<string, Vector3> CaptureCurrentCardWorldPositions()
    {
        Dictionary<string, Vector3> result = new Dictionary<string, Vector3>();

        for (int i = 0; i < bindings.Count; i++)
        {
            CardBinding binding = bindings[i];
            if (binding == null || binding.gameObject == null || binding.card == null)
            {
                continue;
            }

            result[binding.card.battleUid] = binding.gameObject.transform.position;
        }

        return result;
    }

    /// <summary>
    /// During PlayerAction each hand card shows whether the manager would let it be staged; in
    /// every other phase, or without a manager, all hand cards look playable.
    /// </summary>
    private void RenderHand(OccultBattleState battle, Dictionary<string, Vector3> animationStarts)
    {
        OccultBattleManager manager = OccultBattleManager.Instance;
        int count = battle.hand != null ? battle.hand.Count : 0;
        float spacing = GetActualHandSpacing(count);

        for (int index = 0; index < count; index++)
        {
            BattleCardInstance card = battle.hand[index];
            GameObject cardObject = CreateCardObject(transform, index, count, spacing, SpawnedCardPrefix + "HAND_" + (index + 1).ToString("00"));
            CardView cardView = cardObject.GetComponent<CardView>();

            // A prefab without CardView is logged and the object destroyed; no binding is added,
            // so that card is simply missing from the row.
            if (cardView == null)
            {
                Debug.LogError("[BattleHandView] CardPrefab " + cardPrefab.name + " has no CardView component.");
                DestroySpawnedObject(cardObject);
                continue;
            }

            cardView.Render(card);
            // Layout state is captured while the object is still at its layout slot, before
            // ApplyAnimationStartIfExists moves it to its start point.
            cardView.CaptureLayoutState();
            cardView.ApplySortingOrderOffset(0);
            ApplyAnimationStartIfExists(cardObject, card, animationStarts);

            bool playable = true;
            if (battle.phase == BattlePhase.PlayerAction && manager != null)
            {
                playable = manager.CanStageCard(card);
            }

            cardView.SetPlayableVisual(playable);
            AddBinding(cardObject, cardView, card, CardZone.Hand);
        }
    }

    /// <summary>
    /// Play-area cards use the same centred row and spacing rules as the hand, under playAreaRoot
    /// if assigned. The joker awaiting a choice gets a larger sorting offset, and buttons are built
    /// per card.
    /// </summary>
    private void RenderPlayArea(OccultBattleState battle, Dictionary<string, Vector3> animationStarts)
    {
        int count = battle.playAreaCards != null ? battle.playAreaCards.Count : 0;
        Transform parent = playAreaRoot != null ? playAreaRoot : transform;
        float spacing = GetActualHandSpacing(count);

        for (int index = 0; index < count; index++)
        {
            BattleCardInstance card = battle.playAreaCards[index];
            GameObject cardObject = CreateCardObject(parent, index, count, spacing, SpawnedCardPrefix + "PLAY_" + (index + 1).ToString("00"));
            CardView cardView = cardObject.GetComponent<CardView>();

            if (cardView == null)
            {
                Debug.LogError("[BattleHandView] CardPrefab " + cardPrefab.name + " has no CardView component.");
                DestroySpawnedObject(cardObject);
                continue;
            }

            cardView.Render(card);
            cardView.CaptureLayoutState();
            bool focusedJoker = battle.waitingForJokerChoice &&
                                !string.IsNullOrWhiteSpace(battle.waitingJokerBattleUid) &&
                                battle.waitingJokerBattleUid == card.battleUid;
            cardView.ApplySortingOrderOffset(focusedJoker ? jokerChoiceFocusedCardSortingOffset : 0);
            ApplyAnimationStartIfExists(cardObject, card, animationStarts);
            cardView.SetPlayableVisual(true);
            AddBinding(cardObject, cardView, card, CardZone.PlayArea);

            RenderJokerChoiceButtons(cardObject.transform, card, battle);
        }
    }

    /// <summary>
    /// Buttons appear only for an unreplaced joker while the battle waits for a choice and, when a
    /// waiting uid is set, only for that joker; with a blank waiting uid every unreplaced joker
    /// gets buttons.
    /// </summary>
    private void RenderJokerChoiceButtons(Transform cardTransform, BattleCardInstance card, OccultBattleState battle)
    {
        if (!showJokerChoiceButtons)
        {
            return;
        }

        if (cardTransform == null || card == null || battle == null)
        {
            return;
        }

        // Кнопки выбора значения есть только у Джокера.
        if (!card.IsJoker)
        {
            return;
        }

        // Замена уже выбрана — кнопки не нужны.
        if (card.hasJokerReplacement)
        {
            return;
        }

        if (jokerChoiceButtonPrefab == null)
        {
            Debug.LogError("[BattleHandView] JokerChoiceButtonPrefab is not assigned.");
            return;
        }

        if (!battle.waitingForJokerChoice)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(battle.waitingJokerBattleUid) &&
            battle.waitingJokerBattleUid != card.battleUid)
        {
            return;
        }

        OccultBattleManager manager = OccultBattleManager.Instance;
        if (manager == null)
        {
            return;
        }

        // Options come from the manager first; if it returns none, they are filtered from the
        // current analysis by target uid.
        List<JokerReplacementOption> options = manager.GetJokerOptionsForCard(card.battleUid);

        // Если менеджер не вернул опции, берём их из текущего анализа комбинации.
        if (options == null || options.Count == 0)
        {
            if (battle.currentComboAnalysis != null && battle.currentComboAnalysis.jokerOptions != null)
            {
                options = new List<JokerReplacementOption>();

                for (int i = 0; i < battle.currentComboAnalysis.jokerOptions.Count; i++)
                {
                    JokerReplacementOption option = battle.currentComboAnalysis.jokerOptions[i];
                    if (option != null && option.targetBattleUid == card.battleUid)
                    {
                        options.Add(option);
                    }
                }
            }
        }

        if (options == null || options.Count == 0)
        {
            Debug.LogWarning("[BattleHandView] No joker options for card " + card.battleUid + ".");
            return;
        }

        Transform overlayParent = playAreaRoot != null ? playAreaRoot : transform;
        List<GameObject> createdButtons = new List<GameObject>();

        for (int i = 0; i < options.Count; i++)
        {
            JokerReplacementOption option = options[i];
            if (option == null)
            {
                continue;
            }

            // In the fallback path these are the analysis list's own option objects, so this
            // assignment changes them as well.
            option.targetBattleUid = card.battleUid;

            GameObject buttonObject = Instantiate(jokerChoiceButtonPrefab, overlayParent);
            // The button prefix in the name lets ClearSpawnedChildrenByPrefix remove the button
            // even if spawnedJokerButtons loses track of it.
            buttonObject.name = SpawnedJokerButtonPrefix + card.battleUid + "_" + option.elementId + "_" + option.value;
            buttonObject.transform.rotation = Quaternion.identity;
            ApplyWorldScale(buttonObject.transform, overlayParent, jokerChoiceButtonWorldScale);

            // A prefab without the overlay component gets one added at runtime before Setup.
            JokerCardChoiceOverlay2D overlay = buttonObject.GetComponent<JokerCardChoiceOverlay2D>();
            if (overlay == null)
            {
                overlay = buttonObject.AddComponent<JokerCardChoiceOverlay2D>();
            }

            overlay.Setup(option, manager);
            // Steps of 10 per button keep each button's element and text above its own base and
            // every later button above the earlier ones.
            overlay.SetSortingOrders(
                jokerChoiceButtonBaseSortingOrder + i * 10,
                jokerChoiceElementSortingOrder + i * 10,
                jokerChoiceTextSortingOrder + i * 10);

            spawnedJokerButtons.Add(buttonObject);
            createdButtons.Add(buttonObject);
        }

        // The final positions come from the layout; the parent placement above is only temporary.
        LayoutJokerButtonsCentered(createdButtons);
    }

    /// <summary>
    /// Lays buttons out in rows centred on the layout centre, using the first button's world size
    /// as the cell. Example: hand width 2.44 × 4 = 9.76, cell 0.32 and spacing 0.08 give a step of
    /// 0.4 and floor(9.84 / 0.4) = 24 columns; 30 buttons become 24 on row 0 and 6 centred on row
    /// 1.
    /// </summary>
    private void LayoutJokerButtonsCentered(List<GameObject> buttons)
    {
        if (buttons == null || buttons.Count == 0)
        {
            return;
        }

        Transform parent = playAreaRoot != null ? playAreaRoot : transform;

        Vector2 size = GetObjectWorldSize(buttons[0]);
        float cellWidth = Mathf.Max(0.01f, size.x);
        float cellHeight = Mathf.Max(0.01f, size.y);

        float stepX = cellWidth + jokerChoiceXSpacing;
        float stepY = cellHeight + jokerChoiceYSpacing;

        float layoutWidth = GetJokerChoiceLayoutWidth();
        int maxCols = Mathf.Max(
            1,
            Mathf.FloorToInt((layoutWidth + jokerChoiceXSpacing) / stepX));

        Vector3 center = GetJokerChoiceLayoutCenterWorld();

        int index = 0;
        int row = 0;

        while (index < buttons.Count)
        {
            int remain = buttons.Count - index;
            int cols = Mathf.Min(maxCols, remain);

            float rowWidth = (cols - 1) * stepX;
            float rowY = GetAlternatingRowYOffset(row, stepY);

            for (int col = 0; col < cols; col++)
            {
                int currentIndex = index + col;

                if (buttons[currentIndex] == null)
                {
                    continue;
                }

                float x = -rowWidth * 0.5f + col * stepX;

                buttons[currentIndex].transform.position = center + new Vector3(x, rowY, 0f);
                buttons[currentIndex].transform.rotation = Quaternion.identity;
                // World scale is applied again because the button keeps its parent but only its
                // world position changed.
                ApplyWorldScale(buttons[currentIndex].transform, parent, jokerChoiceButtonWorldScale);
            }

            index += cols;
            row++;
        }
    }

    /// <summary>
    /// Priority: the assigned layout centre, then the play-area root, then this transform, each
    /// plus jokerChoiceWorldOffset.
    /// </summary>
    private Vector3 GetJokerChoiceLayoutCenterWorld()
    {
        Vector3 baseCenter;

        if (jokerChoiceLayoutCenter != null)
        {
            baseCenter = jokerChoiceLayoutCenter.position;
        }
        else if (playAreaRoot != null)
        {
            baseCenter = playAreaRoot.position;
        }
        else
        {
            baseCenter = transform.position;
        }

        return baseCenter + jokerChoiceWorldOffset;
    }

    private float GetJokerChoiceLayoutWidth()
    {
        if (jokerChoiceUseHandWidth)
        {
            // Ширину берем по всей ширине руки,
            // а не по фактическому числу кнопок опций.
            float handWidth = spacingForFiveCards * Mathf.Max(1, handCountForMaxWidth - 1);

            if (handWidth > 0.1f)
            {
                return handWidth;
            }
        }

        return Mathf.Max(0.1f, jokerChoiceFallbackWidth);
    }

    /// <summary>
    /// Row 0 sits at the centre and later rows alternate above and below: rows 1, 2, 3, 4 get +1,
    /// −1, +2, −2 steps.
    /// </summary>
    private float GetAlternatingRowYOffset(int row, float stepY)
    {
        if (row <= 0)
        {
            return 0f;
        }

        int magnitude = (row + 1) / 2;

        return (row % 2 == 1 ? 1f : -1f) * magnitude * stepY;
    }

    /// <summary>
    /// Divides the desired world scale by the parent's lossy scale per axis; a parent axis near
    /// zero counts as 1. Example: parent scale 0.5 and world scale 0.32 give a local scale of 0.64.
    /// </summary>
    private void ApplyWorldScale(Transform target, Transform parent, float worldScale)
    {
        if (target == null)
        {
            return;
        }

        Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;

        float x = Mathf.Abs(parentScale.x) > 0.0001f ? parentScale.x : 1f;
        float y = Mathf.Abs(parentScale.y) > 0.0001f ? parentScale.y : 1f;
        float z = Mathf.Abs(parentScale.z) > 0.0001f ? parentScale.z : 1f;

        target.localScale = new Vector3(
            worldScale / x,
            worldScale / y,
            worldScale / z);
    }

    /// <summary>
    /// Measures from colliders first (including inactive ones), then from renderers, and falls back
    /// to a square of jokerChoiceButtonWorldScale when neither exists; each axis is at least 0.01.
    /// </summary>
    private Vector2 GetObjectWorldSize(GameObject obj)
    {
        if (obj == null)
        {
            return new Vector2(jokerChoiceButtonWorldScale, jokerChoiceButtonWorldScale);
        }

        bool found = false;
        Bounds bounds = new Bounds(obj.transform.position, Vector3.zero);

        Collider2D[] colliders = obj.GetComponentsInChildren<Collider2D>(true);

        for (int i = 0; i < colliders.Length; i++)
        {
            if (colliders[i] == null)
            {
                continue;
            }

            if (!found)
            {
                bounds = colliders[i].bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(colliders[i].bounds);
            }
        }

        if (!found)
        {
            Renderer[] renderers = obj.GetComponentsInChildren<Renderer>(true);

            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null)
                {
                    continue;
                }

                if (!found)
                {
                    bounds = renderers[i].bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(renderers[i].bounds);
                }
            }
        }

        if (!found)
        {
            return new Vector2(jokerChoiceButtonWorldScale, jokerChoiceButtonWorldScale);
        }

        return new Vector2(
            Mathf.Max(0.01f, bounds.size.x),
            Mathf.Max(0.01f, bounds.size.y));
    }

    /// <summary>
    /// Only cards with a recorded uid are moved; the rest stay at their layout slot.
    /// </summary>
    private void ApplyAnimationStartIfExists(GameObject cardObject, BattleCardInstance card, Dictionary<string, Vector3> animationStarts)
    {
        if (cardObject == null || card == null || animationStarts == null)
        {
            return;
        }

        Vector3 startWorldPosition;
        if (!animationStarts.TryGetValue(card.battleUid, out startWorldPosition))
        {
            return;
        }

        // Ставим карту в стартовую точку анимации.
        cardObject.transform.position = startWorldPosition;
    }

    /// <summary>
    /// Places the new card at its centred slot under the parent. In edit mode DontSave keeps
    /// preview cards out of the saved scene.
    /// </summary>
    private GameObject CreateCardObject(Transform parent, int index, int totalCount, float spacing, string objectName)
    {
        GameObject cardObject = Instantiate(cardPrefab, parent);
        cardObject.name = objectName;
        cardObject.transform.localPosition = GetCenteredLocalPosition(index, totalCount, spacing);
        cardObject.transform.localRotation = Quaternion.identity;
        cardObject.transform.localScale = Vector3.one * cardScale;

        if (!Application.isPlaying)
        {
            cardObject.hideFlags = HideFlags.DontSave;
        }

        return cardObject;
    }

    private void AddBinding(GameObject cardObject, CardView cardView, BattleCardInstance card, CardZone zone)
    {
        spawnedCards.Add(cardObject);
        bindings.Add(new CardBinding
        {
            gameObject = cardObject,
            view = cardView,
            card = card,
            zone = zone
        });
    }

    /// <summary>
    /// Centres the row on the parent's origin. Example: 5 cards at spacing 2.44 get x = −4.88,
    /// −2.44, 0, 2.44, 4.88.
    /// </summary>
    private Vector3 GetCenteredLocalPosition(int index, int totalCount, float spacing)
    {
        if (totalCount <= 0)
        {
            return Vector3.zero;
        }

        if (totalCount == 1)
        {
            return Vector3.zero;
        }

        float center = (totalCount - 1) * 0.5f;
        return new Vector3((index - center) * spacing, 0f, 0f);
    }

    /// <summary>
    /// Fixed spacing up to handCountForMaxWidth cards, then spacing shrinks so the outer cards stay
    /// at the same distance. Example: 7 cards with the default 2.44 and 5 give 2.44 × 4 / 6 ≈ 1.63.
    /// </summary>
    private float GetActualHandSpacing(int totalCount)
    {
        if (totalCount <= 1)
        {
            return 0f;
        }

        if (totalCount <= handCountForMaxWidth)
        {
            return spacingForFiveCards;
        }

        return spacingForFiveCards * (handCountForMaxWidth - 1) / (totalCount - 1);
    }

    /// <summary>
    /// Gates in order: input disabled or discard flight, battle busy flags, missing cursor or world
    /// point. An active drag is updated before the button and joker-choice checks, so a drag
    /// already in progress keeps following the pointer over buttons.
    /// </summary>
    private void HandleInput()
    {
        if (!inputEnabled || isDiscardFlyAnimating)
        {
            ClearHover();
            return;
        }

        OccultBattleManager manager = OccultBattleManager.Instance;
        if (manager != null && manager.CurrentBattle != null)
        {
            bool blockInteraction =
                manager.CurrentBattle.isResolvingCombo ||
                manager.CurrentBattle.isEndingPlayerTurn ||
                manager.CurrentBattle.isEnemyTurnResolving ||
                manager.CurrentBattle.isEnemyCardFlying ||
                manager.CurrentBattle.isReshufflingDiscardToDraw;

            if (blockInteraction)
            {
                ClearHover();
                return;
            }
        }

        Cursor2D cursor = Cursor2D.Instance;
        if (cursor == null)
        {
            ClearHover();
            return;
        }

        cursor.Refresh();

        if (!cursor.HasMouse)
        {
            ClearHover();
            return;
        }

        Vector2 mouseWorld;
        if (!cursor.TryGetWorldPosition(out mouseWorld))
        {
            ClearHover();
            return;
        }

        if (draggedBinding != null)
        {
            UpdateDrag(mouseWorld, cursor.LeftReleasedThisFrame);
            return;
        }

        // Кнопки — независимые 2D-объекты.
        // Если курсор над SceneButton2D, карты под ним не подсвечиваем и не перетаскиваем.
        if (IsPointerOverSceneButton(mouseWorld))
        {
            ClearHover();
            return;
        }

        // Джокерный выбор блокирует взаимодействие с картами.
        if (manager != null && manager.CurrentBattle != null && manager.CurrentBattle.waitingForJokerChoice)
        {
            ClearHover();
            return;
        }

        CardBinding topBinding = FindTopBindingAt(mouseWorld);
        UpdateHover(topBinding, mouseWorld);

        // Every press on a card starts a drag; whether it was a click is decided on release.
        if (cursor.LeftPressedThisFrame && topBinding != null)
        {
            BeginDragOrClick(topBinding, mouseWorld);
        }
    }

    /// <summary>
    /// True when any collider under the point has a SceneButton2D on itself or a parent.
    /// </summary>
    private bool IsPointerOverSceneButton(Vector2 mouseWorld)
    {
        Collider2D[] hits = Physics2D.OverlapPointAll(mouseWorld);

        for (int i = 0; i < hits.Length; i++)
        {
            if (hits[i] == null)
            {
                continue;
            }

            if (hits[i].GetComponentInParent<SceneButton2D>() != null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Records the press point, the grip offset and the card's z, and drops hover so the dragged
    /// card shows no hover state.
    /// </summary>
    private void BeginDragOrClick(CardBinding binding, Vector2 mouseWorld)
    {
        if (binding == null || binding.view == null)
        {
            return;
        }

        draggedBinding = binding;
        dragStartWorld = mouseWorld;
        dragWorldZ = binding.gameObject.transform.position.z;
        Vector2 cardWorldPosition = binding.gameObject.transform.position;
        dragOffset = cardWorldPosition - mouseWorld;

        ClearHover();
        binding.view.SetDragging(true);
    }

    /// <summary>
    /// The card follows the pointer every frame; the drop is handled on the frame the button is
    /// released.
    /// </summary>
    private void UpdateDrag(Vector2 mouseWorld, bool leftReleasedThisFrame)
    {
        if (draggedBinding == null || draggedBinding.view == null)
        {
            ClearDrag();
            return;
        }

        draggedBinding.view.SetDragWorldPosition(mouseWorld + dragOffset, dragWorldZ);

        if (!leftReleasedThisFrame)
        {
            return;
        }

        FinishDrag(mouseWorld);
    }

    /// <summary>
    /// The card's final world position is recorded as its next start, so whatever render follows
    /// recreates it where it was dropped. The outcome then depends on row, phase, click versus drag
    /// and whether the drop point is inside the play area.
    /// </summary>
    private void FinishDrag(Vector2 mouseWorld)
    {
        CardBinding binding = draggedBinding;
        if (binding == null || binding.card == null)
        {
            ClearDrag();
            return;
        }

        Vector3 finalDragPosition = binding.gameObject != null
            ? binding.gameObject.transform.position
            : new Vector3(mouseWorld.x, mouseWorld.y, dragWorldZ);

        pendingAnimationStartWorldByCardUid[binding.card.battleUid] = finalDragPosition;

        ClearDrag();

        // Example: pressed at (0, 0), released at (0.1, 0.05), distance ≈ 0.11, within the default
        // 0.15, so it counts as a click.
        bool wasClick = Vector2.Distance(dragStartWorld, mouseWorld) <= clickMaxWorldDistance;
        bool isInsidePlayArea = IsPointInsidePlayArea(mouseWorld);

        OccultBattleManager manager = OccultBattleManager.Instance;
        if (manager == null)
        {
            Refresh();
            return;
        }

        OccultBattleState battle = manager.CurrentBattle;
        if (battle == null)
        {
            Refresh();
            return;
        }

        if (binding.zone == CardZone.Hand)
        {
            if (battle.phase == BattlePhase.PlayerDiscardChoice)
            {
                // Сброс в начале хода: клик по карте сбрасывает её.
                if (wasClick)
                {
                    // The card flies to the pile first; the manager is only asked to discard it
                    // when the flight ends.
                    StartDiscardFlyThenCommit(binding);
                    return;
                }

                // Переставление карт в руке допускается и в DiscardChoice,
                // но не запускает discard-fly.
                TryReorderHandCard(binding.card, mouseWorld);
                // Re-rendering moves every card to its new slot, starting from its current
                // position.
                RenderBattleCards(manager.CurrentBattle);
            }
            else if (battle.phase == BattlePhase.PlayerAction)
            {
                if (wasClick || isInsidePlayArea)
                {
                    // No local render here; the start recorded above is kept for the next render.
                    manager.StageCard(binding.card);
                    return;
                }

                TryReorderHandCard(binding.card, mouseWorld);
                RenderBattleCards(manager.CurrentBattle);
            }
            else if (battle.phase == BattlePhase.PlayerDrawChoice)
            {
                // На выборе источника добора руку можно просматривать и менять порядок.
                // Карты из руки никуда не улетают и визуально остаются на месте.
                if (wasClick)
                {
                    RenderBattleCards(manager.CurrentBattle);
                    return;
                }

                TryReorderHandCard(binding.card, mouseWorld);
                RenderBattleCards(manager.CurrentBattle);
            }
            else
            {
                if (!wasClick)
                {
                    TryReorderHandCard(binding.card, mouseWorld);
                    RenderBattleCards(manager.CurrentBattle);
                    return;
                }

                RenderBattleCards(manager.CurrentBattle);
            }
        }
        else if (binding.zone == CardZone.PlayArea)
        {
            if (battle.phase == BattlePhase.PlayerAction)
            {
                // In PlayerAction a play-area card goes back to hand on a click or when dropped
                // outside the area; a drag kept inside the area only re-renders it into its slot.
                if (wasClick || !isInsidePlayArea)
                {
                    manager.ReturnCardToHand(binding.card);
                    return;
                }
            }

            RenderBattleCards(manager.CurrentBattle);
        }
    }

    private void StartDiscardFlyThenCommit(CardBinding binding)
    {
        if (binding == null || binding.card == null || binding.gameObject == null)
        {
            return;
        }

        if (discardFlyRoutine != null)
        {
            StopCoroutine(discardFlyRoutine);
        }

        discardFlyRoutine = StartCoroutine(DiscardFlyThenCommitRoutine(binding));
    }

    /// <summary>
    /// Blocks input for the flight, raises the card above its neighbours and flies it in an arc to
    /// the pile while shrinking. Only then does it ask the manager to discard; if the manager
    /// reports the card was not removed, a render restores the hand.
    /// </summary>
    private IEnumerator DiscardFlyThenCommitRoutine(CardBinding binding)
    {
        isDiscardFlyAnimating = true;
        ClearHover();
        ClearDiscardHoverVisual();

        OccultBattleManager manager = OccultBattleManager.Instance;
        if (manager == null || manager.CurrentBattle == null)
        {
            isDiscardFlyAnimating = false;
            yield break;
        }

        BattleCardInstance card = binding.card;
        GameObject cardObject = binding.gameObject;
        CardView cardView = binding.view;

        if (cardObject == null || card == null)
        {
            isDiscardFlyAnimating = false;
            yield break;
        }

        if (cardView != null)
        {
            cardView.ApplySortingOrderOffset(discardFlySortingOffset);
            cardView.SetDragging(true);
        }

        Vector3 startPosition = cardObject.transform.position;
        Vector3 targetPosition = GetDiscardFlyTargetWorldPosition(startPosition);
        Vector3 startScale = cardObject.transform.localScale;
        Vector3 endScale = startScale * discardFlyEndScaleMultiplier;

        float elapsed = 0f;
        float duration = Mathf.Max(0.01f, discardFlyDuration);

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float rawT = Mathf.Clamp01(elapsed / duration);
            float t = EaseInOutCubic(rawT);

            Vector3 linearPosition = Vector3.Lerp(startPosition, targetPosition, t);
            float arcOffset = Mathf.Sin(rawT * Mathf.PI) * discardFlyArcHeight;

            cardObject.transform.position = linearPosition + new Vector3(0f, arcOffset, 0f);
            cardObject.transform.localScale = Vector3.Lerp(startScale, endScale, t);

            yield return null;
        }

        cardObject.transform.position = targetPosition;
        cardObject.transform.localScale = endScale;

        isDiscardFlyAnimating = false;
        discardFlyRoutine = null;

        // Если сброс не прошёл, перерисовываем руку.
        if (manager != null && manager.CurrentBattle != null)
        {
            bool removed = manager.DiscardCardFromHand(card);
            if (!removed)
            {
                RenderBattleCards(manager.CurrentBattle);
            }
        }
    }

    private Vector3 GetDiscardFlyTargetWorldPosition(Vector3 startPosition)
    {
        if (discardFlyTarget != null)
        {
            return discardFlyTarget.position;
        }

        return transform.position + discardFlyFallbackWorldOffset;
    }

    /// <summary>
    /// Moves the card within the manager's own hand list, not a copy; the caller re-renders
    /// afterwards. Example: 5 cards at spacing 2.44, dropped at local x = 2.0, give round(0.82 + 2)
    /// = 3, so a card from slot 0 is removed and inserted at index 3.
    /// </summary>
    private bool TryReorderHandCard(BattleCardInstance card, Vector2 mouseWorld)
    {
        if (!allowHandReorder)
        {
            return false;
        }

        OccultBattleManager manager = OccultBattleManager.Instance;
        if (manager == null || manager.CurrentBattle == null || manager.CurrentBattle.hand == null)
        {
            return false;
        }

        List<BattleCardInstance> hand = manager.CurrentBattle.hand;
        int oldIndex = hand.IndexOf(card);
        if (oldIndex < 0)
        {
            return false;
        }

        int newIndex = GetHandIndexFromWorldPoint(mouseWorld, hand.Count);
        newIndex = Mathf.Clamp(newIndex, 0, hand.Count - 1);

        if (newIndex == oldIndex)
        {
            return false;
        }

        hand.RemoveAt(oldIndex);

        // После RemoveAt список стал короче: не даём индексу выйти за конец.
        if (newIndex > hand.Count)
        {
            newIndex = hand.Count;
        }

        hand.Insert(newIndex, card);
        return true;
    }

    /// <summary>
    /// Inverts GetCenteredLocalPosition in this transform's local x; the result can fall outside
    /// 0..count−1 and is clamped by the caller.
    /// </summary>
    private int GetHandIndexFromWorldPoint(Vector2 worldPoint, int handCount)
    {
        if (handCount <= 1)
        {
            return 0;
        }

        float spacing = GetActualHandSpacing(handCount);
        if (spacing <= 0.0001f)
        {
            return 0;
        }

        Vector3 local = transform.InverseTransformPoint(new Vector3(worldPoint.x, worldPoint.y, transform.position.z));
        float center = (handCount - 1) * 0.5f;

        return Mathf.RoundToInt((local.x / spacing) + center);
    }

    private void ClearDrag()
    {
        if (draggedBinding != null && draggedBinding.view != null)
        {
            draggedBinding.view.SetDragging(false);
        }

        draggedBinding = null;
    }

    /// <summary>
    /// Hand cards that cannot be staged during PlayerAction are treated as not hovered. The hover
    /// flag only toggles when the hovered card changes, while the pointer position is sent every
    /// frame.
    /// </summary>
    private void UpdateHover(CardBinding newBinding, Vector2 mouseWorld)
    {
        OccultBattleManager manager = OccultBattleManager.Instance;
        OccultBattleState battle = manager != null ? manager.CurrentBattle : null;
        bool discardChoiceActive = battle != null && battle.phase == BattlePhase.PlayerDiscardChoice;
        bool cardActionActive = battle != null && battle.phase == BattlePhase.PlayerAction;

        // В фазе действий карту руки, которую нельзя разыграть, не подсвечиваем.
        if (newBinding != null && newBinding.zone == CardZone.Hand && cardActionActive && manager != null)
        {
            if (!manager.CanStageCard(newBinding.card))
            {
                newBinding = null;
            }
        }

        if (newBinding != hoveredBinding)
        {
            if (hoveredBinding != null && hoveredBinding.view != null)
            {
                hoveredBinding.view.SetHovered(false);
            }

            hoveredBinding = newBinding;

            if (hoveredBinding != null && hoveredBinding.view != null)
            {
                hoveredBinding.view.SetHovered(true);
            }
        }

        if (hoveredBinding != null && hoveredBinding.view != null)
        {
            hoveredBinding.view.SetHoverPointerWorld(mouseWorld);
        }

        // The darkened tint and cross apply only to hand cards during discard choice; in any other
        // case they are removed.
        if (discardChoiceActive && hoveredBinding != null && hoveredBinding.zone == CardZone.Hand)
        {
            ApplyDiscardHoverVisual(hoveredBinding);
        }
        else
        {
            ClearDiscardHoverVisual();
        }
    }

    /// <summary>
    /// Repeat calls for the same card do nothing. A different card first has the previous card's
    /// colours restored, then every sprite of the new card, including inactive ones, is tinted and
    /// a cross is added.
    /// </summary>
    private void ApplyDiscardHoverVisual(CardBinding binding)
    {
        if (binding == null || binding.gameObject == null)
        {
            ClearDiscardHoverVisual();
            return;
        }

        if (discardHoverBinding == binding)
        {
            return;
        }

        ClearDiscardHoverVisual();
        discardHoverBinding = binding;

        SpriteRenderer[] renderers = binding.gameObject
            .GetComponentsInChildren<SpriteRenderer>(true);

        for (int i = 0; i < renderers.Length; i++)
        {
            SpriteRenderer renderer = renderers[i];
            if (renderer == null)
            {
                continue;
            }

            // Only the first colour seen per renderer is stored, so the true original survives if
            // the same renderer is tinted twice before a restore.
            if (!discardHoverOriginalSpriteColors.ContainsKey(renderer))
            {
                discardHoverOriginalSpriteColors.Add(renderer, renderer.color);
            }

            Color original = renderer.color;

            // Сохраняем прозрачность спрайтов карты, меняем только цвет.
            renderer.color = new Color(
                discardHoverCardTint.r,
                discardHoverCardTint.g,
                discardHoverCardTint.b,
                original.a);
        }

        CreateDiscardHoverCross(binding.gameObject.transform);
    }

    /// <summary>
    /// The cross is parented to the card, so it moves with it and is destroyed with it; without an
    /// assigned sprite it is built from two bars at ±45 degrees.
    /// </summary>
    private void CreateDiscardHoverCross(Transform cardTransform)
    {
        if (cardTransform == null)
        {
            return;
        }

        discardHoverCrossObject = new GameObject(DiscardHoverCrossName);
        discardHoverCrossObject.transform.SetParent(cardTransform, false);
        discardHoverCrossObject.transform.localPosition = discardHoverCrossLocalOffset;
        discardHoverCrossObject.transform.localRotation = Quaternion.identity;
        discardHoverCrossObject.transform.localScale = discardHoverCrossLocalScale;

        if (discardHoverCrossSprite != null)
        {
            SpriteRenderer renderer = discardHoverCrossObject.AddComponent<SpriteRenderer>();
            renderer.sprite = discardHoverCrossSprite;
            renderer.color = discardHoverCrossColor;
            renderer.sortingOrder = discardHoverCrossSortingOrder;
            return;
        }

        CreateGeneratedCrossBar(discardHoverCrossObject.transform, 45f);
        CreateGeneratedCrossBar(discardHoverCrossObject.transform, -45f);
    }

    /// <summary>
    /// The pixel sprite is one unit square, so a bar is 1 by thickness in the cross's local units
    /// before the cross's own scale.
    /// </summary>
    private void CreateGeneratedCrossBar(Transform parent, float zRotation)
    {
        GameObject bar = new GameObject("CrossBar");
        bar.transform.SetParent(parent, false);
        bar.transform.localPosition = Vector3.zero;
        bar.transform.localRotation = Quaternion.Euler(0f, 0f, zRotation);
        bar.transform.localScale = new Vector3(1f, discardHoverGeneratedCrossThickness, 1f);

        SpriteRenderer renderer = bar.AddComponent<SpriteRenderer>();
        renderer.sprite = GetRuntimePixelSprite();
        renderer.color = discardHoverCrossColor;
        renderer.sortingOrder = discardHoverCrossSortingOrder;
    }

    /// <summary>
    /// Restores colours only on renderers that still exist, then destroys the cross. It is safe to
    /// call repeatedly, and Clear and OnDisable rely on that.
    /// </summary>
    private void ClearDiscardHoverVisual()
    {
        foreach (KeyValuePair<SpriteRenderer, Color> pair in discardHoverOriginalSpriteColors)
        {
            if (pair.Key != null)
            {
                pair.Key.color = pair.Value;
            }
        }

        discardHoverOriginalSpriteColors.Clear();

        if (discardHoverCrossObject != null)
        {
            if (Application.isPlaying)
            {
                Destroy(discardHoverCrossObject);
            }
            else
            {
                DestroyImmediate(discardHoverCrossObject);
            }
        }

        discardHoverCrossObject = null;
        discardHoverBinding = null;
    }

    private void ClearHover()
    {
        ClearDiscardHoverVisual();

        if (hoveredBinding != null && hoveredBinding.view != null)
        {
            hoveredBinding.view.SetHovered(false);
        }

        hoveredBinding = null;
    }

    /// <summary>
    /// Walks bindings from last to first, so the most recently created card at the point wins.
    /// </summary>
    private CardBinding FindTopBindingAt(Vector2 worldPoint)
    {
        for (int i = bindings.Count - 1; i >= 0; i--)
        {
            CardBinding binding = bindings[i];
            if (binding == null || binding.view == null)
            {
                continue;
            }

            if (binding.view.ContainsWorldPoint(worldPoint))
            {
                return binding;
            }
        }

        return null;
    }

    private bool IsPointInsidePlayArea(Vector2 worldPoint)
    {
        if (playAreaCollider != null)
        {
            return playAreaCollider.OverlapPoint(worldPoint);
        }

        return worldPoint.y >= transform.position.y + fallbackPlayAreaMinYOffset;
    }

    /// <summary>
    /// Picks the three texts by state in priority order: no battle, end of player turn, enemy turn,
    /// discard choice, draw choice, then the combo analysis. Scale pop animations are allowed only
    /// in PlayerAction.
    /// </summary>
    private void RenderComboInfo(OccultBattleState battle)
    {
        CacheComboPowerBaseTransform();
        PrepareComboPowerMaterial();
        CacheOriginalFireColor();
        CacheFireBaseScale();
        EnsureRainbowGradient();

        if (battle == null)
        {
            SetComboTextsToEmptyState();
            ApplyComboFeedback(0, false, null, false);
            return;
        }

        if (battle.isEndingPlayerTurn)
        {
            if (comboPowerTmp != null)
            {
                comboPowerTmp.text = "0";
            }

            if (comboTypeTmp != null)
            {
                comboTypeTmp.text = "Добор";
            }

            if (comboHintTmp != null)
            {
                comboHintTmp.text = "Игрок добирает карты в конце хода.";
            }

            ApplyComboFeedback(0, false, battle, false);
            return;
        }

        if (battle.phase == BattlePhase.EnemyTurn)
        {
            if (comboPowerTmp != null)
            {
                comboPowerTmp.text = "0";
            }

            if (comboTypeTmp != null)
            {
                comboTypeTmp.text = "Ход врага";
            }

            if (comboHintTmp != null)
            {
                comboHintTmp.text = battle.isEnemyCardFlying
                    ? "Враг разыгрывает карту."
                    : "Враг завершает ход.";
            }

            ApplyComboFeedback(0, false, battle, false);
            return;
        }


        if (battle.phase == BattlePhase.PlayerDiscardChoice)
        {
            if (comboPowerTmp != null)
            {
                comboPowerTmp.text = "0";
            }

            if (comboTypeTmp != null)
            {
                comboTypeTmp.text = "Сброс";
            }

            if (comboHintTmp != null)
            {
                comboHintTmp.text = "Наведи на карту: она почернеет и получит красный крест. Клик — карта улетит в сброс.";
            }

            ApplyComboFeedback(0, false, battle, false);
            return;
        }

        if (battle.phase == BattlePhase.PlayerDrawChoice)
        {
            if (comboPowerTmp != null)
            {
                comboPowerTmp.text = "0";
            }

            if (comboTypeTmp != null)
            {
                comboTypeTmp.text = "Добор";
            }

            if (comboHintTmp != null)
            {
                comboHintTmp.text = "Выберите источник добора. Карты в руке можно просматривать и переставлять.";
            }

            ApplyComboFeedback(0, false, battle, false);
            return;
        }

        ComboAnalysis analysis = battle.currentComboAnalysis;

        if (analysis == null || battle.playAreaCards == null || battle.playAreaCards.Count == 0)
        {
            SetComboTextsToEmptyState();
            ApplyComboFeedback(0, false, battle, battle.phase == BattlePhase.PlayerAction);
            return;
        }

        // A combo that needs a joker choice shows its damage; an invalid one shows 0.
        int shownPower = analysis.valid || analysis.requiresJokerChoice
            ? analysis.damage
            : 0;

        if (comboPowerTmp != null)
        {
            comboPowerTmp.text = shownPower.ToString();
        }

        if (comboTypeTmp != null)
        {
            if (analysis.requiresJokerChoice)
            {
                comboTypeTmp.text = "Джокер";
            }
            else
            {
                comboTypeTmp.text = analysis.valid ? analysis.comboType : "—";
            }
        }

        if (comboHintTmp != null)
        {
            if (analysis.requiresJokerChoice)
            {
                if (battle.waitingForJokerChoice)
                {
                    comboHintTmp.text = string.Format("Выберите значение Джокера. Вариантов: {0}", analysis.jokerOptionsCount);
                }
                else
                {
                    comboHintTmp.text = string.Format("Джокер может закрыть комбинацию. Минимум: {0}. Нажмите «Разыграть».", analysis.damage);
                }
            }
            else if (analysis.valid)
            {
                comboHintTmp.text = analysis.formula;
            }
            else
            {
                comboHintTmp.text = analysis.reason;
            }
        }

        // Joker-pending combos show their number but no fire, because the fire needs a valid combo
        // with positive power.
        bool shouldShowFire = analysis.valid && shownPower > 0;
        ApplyComboFeedback(shownPower, shouldShowFire, battle, battle.phase == BattlePhase.PlayerAction);
    }

    private void SetComboTextsToEmptyState()
    {
        if (comboPowerTmp != null)
        {
            comboPowerTmp.text = "0";
        }

        if (comboTypeTmp != null)
        {
            comboTypeTmp.text = "";
        }

        if (comboHintTmp != null)
        {
            comboHintTmp.text = "Выберите 2–5 карт.";
        }
    }

    /// <summary>
    /// Tracks the last shown power so the pop plays only on a change and the zero animation only on
    /// a drop from a positive value. Example: 12 to 0 in PlayerAction plays the zero animation; the
    /// same drop outside PlayerAction snaps the text back to its base scale and position.
    /// </summary>
    private void ApplyComboFeedback(int shownPower, bool shouldShowFire, OccultBattleState battle, bool allowComboAnimations = true)
    {
        int previousPower = lastRenderedComboPower;
        bool valueChanged = shownPower != previousPower;
        bool jumpedToZero = shownPower == 0 && valueChanged && previousPower > 0;

        lastRenderedComboPower = shownPower;

        if (shouldShowFire)
        {
            FireColorMode mode;
            Color fireColor;
            Color outlineColor;
            ResolveFireColor(battle, out mode, out fireColor, out outlineColor);

            ApplyFireColor(mode, fireColor);
            UpdateActiveFirePosition();

            // Outside PlayerAction the text is reset to base instead of popping, even when the
            // value changed.
            if (valueChanged && enableComboPopAnimation && allowComboAnimations)
            {
                PlayComboPowerPop();
            }
            else if (!allowComboAnimations)
            {
                RestoreComboPowerVisualsToBase();
            }

            EnsureFirePlaying();
            SetComboPowerOutline(true, outlineColor, comboOutlineWidthWhenFireActive);
            lastFireActiveState = true;
        }
        else
        {
            // The fade runs alongside the zero animation; both only read the text's centre, so
            // they do not conflict.
            StartFireFadeOut();
            RemoveComboPowerOutline();
            lastFireActiveState = false;

            if (jumpedToZero && enableComboZeroAnimation && allowComboAnimations)
            {
                PlayComboPowerZeroAnimation();
            }
            else
            {
                if (comboPopRoutine != null)
                {
                    StopCoroutine(comboPopRoutine);
                    comboPopRoutine = null;
                }

                if (comboPowerTmp != null && comboPowerBaseCached)
                {
                    comboPowerTmp.transform.localScale = comboPowerBaseScale;
                    comboPowerTmp.transform.position = comboPowerBasePosition;
                }
            }
        }
    }

    /// <summary>
    /// Restarts the pop from the base scale; the base must be cached first, otherwise nothing
    /// plays.
    /// </summary>
    private void PlayComboPowerPop()
    {
        if (comboPowerTmp == null)
        {
            return;
        }

        CacheComboPowerBaseTransform();

        if (!comboPowerBaseCached)
        {
            return;
        }

        if (comboPopRoutine != null)
        {
            StopCoroutine(comboPopRoutine);
        }

        comboPopRoutine = StartCoroutine(ComboPowerPopRoutine());
    }

    private void PlayComboPowerZeroAnimation()
    {
        if (comboPowerTmp == null)
        {
            return;
        }

        CacheComboPowerBaseTransform();

        if (!comboPowerBaseCached)
        {
            return;
        }

        if (comboPopRoutine != null)
        {
            StopCoroutine(comboPopRoutine);
        }

        comboPopRoutine = StartCoroutine(ComboPowerZeroRoutine());
    }

    /// <summary>
    /// Example with defaults at t = 0.25: sin(π × 2.2 × 0.25) ≈ 0.988 and e^(−1.15) ≈ 0.317, giving
    /// a scale of about 1.11. At the end the damping leaves about 0.002, and the final line snaps
    /// to the base.
    /// </summary>
    private IEnumerator ComboPowerPopRoutine()
    {
        if (comboPowerTmp == null)
        {
            yield break;
        }

        float duration = Mathf.Max(0.01f, comboPopDuration);
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);

            float wave = Mathf.Sin(t * Mathf.PI * comboPopOscillations);
            float damping = Mathf.Exp(-comboPopDamping * t);
            float scaleOffset = comboPopAmplitude * wave * damping;
            float currentMultiplier = Mathf.Max(0.01f, 1f + scaleOffset);

            SetComboPowerScaleKeepingTextCenter(comboPowerBaseScale * currentMultiplier);
            UpdateActiveFirePosition();
            yield return null;
        }

        SetComboPowerScaleKeepingTextCenter(comboPowerBaseScale);
        comboPopRoutine = null;
    }

    /// <summary>
    /// Three phases of 32%, 34% and 34% of the duration: base to pop with overshoot, pop to squash,
    /// squash back to base with a softer overshoot. With the default 0.28 s they last about 0.090,
    /// 0.095 and 0.095 s.
    /// </summary>
    private IEnumerator ComboPowerZeroRoutine()
    {
        if (comboPowerTmp == null)
        {
            yield break;
        }

        float totalDuration = Mathf.Max(0.01f, comboZeroDuration);
        float phaseOne = totalDuration * 0.32f;
        float phaseTwo = totalDuration * 0.34f;
        float phaseThree = totalDuration * 0.34f;

        Vector3 baseScale = comboPowerBaseScale;
        Vector3 popScale = comboPowerBaseScale * comboZeroPopScale;
        Vector3 squashScale = comboPowerBaseScale * comboZeroSquashScale;

        float elapsed = 0f;

        while (elapsed < phaseOne)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / phaseOne);
            float eased = EaseOutBack(t);
            SetComboPowerScaleKeepingTextCenter(Vector3.LerpUnclamped(baseScale, popScale, eased));
            UpdateActiveFirePosition();
            yield return null;
        }

        elapsed = 0f;

        while (elapsed < phaseTwo)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / phaseTwo);
            float eased = EaseOutCubic(t);
            SetComboPowerScaleKeepingTextCenter(Vector3.Lerp(popScale, squashScale, eased));
            UpdateActiveFirePosition();
            yield return null;
        }

        elapsed = 0f;

        while (elapsed < phaseThree)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / phaseThree);
            float eased = EaseOutBackSoft(t);
            SetComboPowerScaleKeepingTextCenter(Vector3.LerpUnclamped(squashScale, baseScale, eased));
            UpdateActiveFirePosition();
            yield return null;
        }

        SetComboPowerScaleKeepingTextCenter(baseScale);
        comboPopRoutine = null;
    }

    /// <summary>
    /// Returns 0 at x = 0 and 1 at x = 1 and rises above 1 in between, which gives the overshoot.
    /// </summary>
    private float EaseOutBack(float x)
    {
        return 1f + 2.70158f * Mathf.Pow(x - 1f, 3f) + 1.70158f * Mathf.Pow(x - 1f, 2f);
    }

    private float EaseOutBackSoft(float x)
    {
        return 1f + 1.85f * Mathf.Pow(x - 1f, 3f) + 0.85f * Mathf.Pow(x - 1f, 2f);
    }

    private float EaseOutCubic(float x)
    {
        return 1f - Mathf.Pow(1f - x, 3f);
    }

    private float EaseInCubic(float x)
    {
        return x * x * x;
    }

    /// <summary>
    /// Cubic ease-in for the first half and ease-out for the second: x = 0.25 gives 0.0625 and x =
    /// 0.75 gives 0.9375.
    /// </summary>
    private float EaseInOutCubic(float x)
    {
        if (x < 0.5f)
        {
            return 4f * x * x * x;
        }

        return 1f - Mathf.Pow(-2f * x + 2f, 3f) * 0.5f;
    }

    /// <summary>
    /// Scales about the text's visible centre instead of its pivot: it measures the centre, scales,
    /// rebuilds the mesh, measures again and shifts the transform by the difference.
    /// </summary>
    private void SetComboPowerScaleKeepingTextCenter(Vector3 newScale)
    {
        if (comboPowerTmp == null)
        {
            return;
        }

        Vector3 previousCenter = GetComboPowerWorldCenter();

        comboPowerTmp.transform.localScale = newScale;
        comboPowerTmp.ForceMeshUpdate();

        Vector3 newCenter = GetComboPowerWorldCenter();
        Vector3 centerCorrection = previousCenter - newCenter;
        comboPowerTmp.transform.position += centerCorrection;
    }

    /// <summary>
    /// Captured only once, from the first non-null text, so later pops and resets always return to
    /// this scale and position.
    /// </summary>
    private void CacheComboPowerBaseTransform()
    {
        if (comboPowerBaseCached)
        {
            return;
        }

        if (comboPowerTmp == null)
        {
            return;
        }

        comboPowerBaseScale = comboPowerTmp.transform.localScale;
        comboPowerBasePosition = comboPowerTmp.transform.position;
        comboPowerBaseCached = true;
    }

    /// <summary>
    /// Prepared once; the copy becomes the text's font material, and an outline left over from the
    /// shared material is removed.
    /// </summary>
    private void PrepareComboPowerMaterial()
    {
        if (comboPowerMaterialPrepared)
        {
            return;
        }

        if (comboPowerTmp == null)
        {
            return;
        }

        Material sharedMaterial = comboPowerTmp.fontSharedMaterial;
        if (sharedMaterial == null)
        {
            return;
        }

        comboPowerMaterialInstance = new Material(sharedMaterial);
        comboPowerTmp.fontMaterial = comboPowerMaterialInstance;
        comboPowerMaterialPrepared = true;
        RemoveComboPowerOutline();
    }

    private void RestoreComboPowerVisualsToBase()
    {
        if (comboPowerTmp != null && comboPowerBaseCached)
        {
            comboPowerTmp.transform.localScale = comboPowerBaseScale;
            comboPowerTmp.transform.position = comboPowerBasePosition;
        }

        RemoveComboPowerOutline();
    }

    private void RemoveComboPowerOutline()
    {
        SetComboPowerOutline(false, Color.clear, 0f);
    }

    /// <summary>
    /// Does nothing when outlines are disabled. Otherwise it writes only the properties the shader
    /// has, then recomputes the text's padding and marks its material dirty so the new width takes
    /// effect.
    /// </summary>
    private void SetComboPowerOutline(bool enabled, Color outlineColor, float outlineWidth)
    {
        if (!enableComboOutline)
        {
            return;
        }

        PrepareComboPowerMaterial();

        if (comboPowerMaterialInstance == null)
        {
            return;
        }

        if (comboPowerMaterialInstance.HasProperty(ShaderUtilities.ID_OutlineWidth))
        {
            comboPowerMaterialInstance.SetFloat(ShaderUtilities.ID_OutlineWidth, enabled ? outlineWidth : 0f);
        }

        if (comboPowerMaterialInstance.HasProperty(ShaderUtilities.ID_OutlineColor))
        {
            comboPowerMaterialInstance.SetColor(ShaderUtilities.ID_OutlineColor, enabled ? outlineColor : Color.clear);
        }

        if (comboPowerTmp != null)
        {
            comboPowerTmp.UpdateMeshPadding();
            comboPowerTmp.SetMaterialDirty();
        }
    }

    /// <summary>
    /// Cached once so Original mode can restore the start colour after single-colour or rainbow
    /// modes replaced it.
    /// </summary>
    private void CacheOriginalFireColor()
    {
        if (fireOriginalColorCached)
        {
            return;
        }

        if (vfxFire == null)
        {
            return;
        }

        ParticleSystem.MainModule main = vfxFire.main;
        originalFireStartColor = main.startColor;
        fireOriginalColorCached = true;
    }

    private void CacheFireBaseScale()
    {
        if (fireBaseScaleCached)
        {
            return;
        }

        if (vfxFire == null)
        {
            return;
        }

        fireBaseScale = vfxFire.transform.localScale;
        fireBaseScaleCached = true;
    }

    /// <summary>
    /// Seven colour keys sweeping the hue range; Unity gradients hold at most eight colour keys.
    /// </summary>
    private void EnsureRainbowGradient()
    {
        if (rainbowGradient != null)
        {
            return;
        }

        rainbowGradient = new Gradient();

        GradientColorKey[] colorKeys = new GradientColorKey[]
        {
            new GradientColorKey(new Color(1f, 0f, 0f), 0f),
            new GradientColorKey(new Color(1f, 0.55f, 0f), 0.17f),
            new GradientColorKey(new Color(1f, 1f, 0f), 0.34f),
            new GradientColorKey(new Color(0f, 1f, 0.35f), 0.50f),
            new GradientColorKey(new Color(0f, 0.75f, 1f), 0.67f),
            new GradientColorKey(new Color(0.45f, 0.25f, 1f), 0.84f),
            new GradientColorKey(new Color(1f, 0f, 0.90f), 1f)
        };

        GradientAlphaKey[] alphaKeys = new GradientAlphaKey[]
        {
            new GradientAlphaKey(1f, 0f),
            new GradientAlphaKey(1f, 1f)
        };

        rainbowGradient.SetKeys(colorKeys, alphaKeys);
    }

    /// <summary>
    /// A valid rainbow straight uses rainbow mode. Otherwise the element ids of non-joker cards are
    /// counted, skipping empty, "none" and "joker"; the most frequent wins and ties go to the first
    /// seen. Example: blood, ash, ash, blood, bone gives blood and ash two each, so blood. With no
    /// counted element, Original mode and a grey outline are used.
    /// </summary>
    private void ResolveFireColor(OccultBattleState battle, out FireColorMode mode, out Color fireColor, out Color outlineColor)
    {
        mode = FireColorMode.Original;
        fireColor = Color.white;
        outlineColor = DarkenColor(Color.white, elementalOutlineDarkenMultiplier);

        if (battle == null || battle.playAreaCards == null || battle.playAreaCards.Count == 0)
        {
            return;
        }

        ComboAnalysis analysis = battle.currentComboAnalysis;
        if (analysis != null && analysis.valid && analysis.rainbowStraight)
        {
            mode = FireColorMode.Rainbow;
            fireColor = rainbowOutlineColor;
            outlineColor = DarkenColor(rainbowOutlineColor, elementalOutlineDarkenMultiplier);
            return;
        }

        Dictionary<string, int> colorCounts = new Dictionary<string, int>();
        List<string> stableElementOrder = new List<string>();

        for (int i = 0; i < battle.playAreaCards.Count; i++)
        {
            BattleCardInstance card = battle.playAreaCards[i];
            if (card == null || card.EffectiveIsJoker)
            {
                continue;
            }

            string elementId = card.EffectiveElementId;
            if (string.IsNullOrEmpty(elementId) || elementId == "none" || elementId == "joker")
            {
                continue;
            }

            if (!colorCounts.ContainsKey(elementId))
            {
                colorCounts[elementId] = 0;
                stableElementOrder.Add(elementId);
            }

            colorCounts[elementId]++;
        }

        if (colorCounts.Count <= 0)
        {
            mode = FireColorMode.Original;
            outlineColor = DarkenColor(Color.white, elementalOutlineDarkenMultiplier);
            return;
        }

        string chosenElementId = stableElementOrder[0];
        int chosenCount = colorCounts[chosenElementId];

        for (int i = 1; i < stableElementOrder.Count; i++)
        {
            string elementId = stableElementOrder[i];
            int count = colorCounts[elementId];
            if (count > chosenCount)
            {
                chosenElementId = elementId;
                chosenCount = count;
            }
        }

        mode = FireColorMode.SingleColor;
        fireColor = GetElementFireColor(chosenElementId);
        outlineColor = DarkenColor(fireColor, elementalOutlineDarkenMultiplier);
    }

    private Color DarkenColor(Color source, float multiplier)
    {
        multiplier = Mathf.Clamp01(multiplier);

        return new Color(
            source.r * multiplier,
            source.g * multiplier,
            source.b * multiplier,
            source.a);
    }

    private Color GetElementFireColor(string elementId)
    {
        switch (elementId)
        {
            case "blood":
                return bloodFireColor;
            case "ash":
                return ashFireColor;
            case "bone":
                return boneFireColor;
            case "spirit":
                return spiritFireColor;
            case "shadow":
                return shadowFireColor;
            default:
                return Color.white;
        }
    }

    /// <summary>
    /// Writes the particle start colour only; Original mode writes nothing if the original colour
    /// was never cached.
    /// </summary>
    private void ApplyFireColor(FireColorMode mode, Color color)
    {
        if (vfxFire == null)
        {
            return;
        }

        CacheOriginalFireColor();
        EnsureRainbowGradient();

        ParticleSystem.MainModule main = vfxFire.main;

        switch (mode)
        {
            case FireColorMode.Original:
                if (fireOriginalColorCached)
                {
                    main.startColor = originalFireStartColor;
                }
                break;

            case FireColorMode.SingleColor:
                main.startColor = new ParticleSystem.MinMaxGradient(color);
                break;

            case FireColorMode.Rainbow:
                main.startColor = new ParticleSystem.MinMaxGradient(rainbowGradient);
                break;
        }
    }

    /// <summary>
    /// Cancels any fade, reactivates the object and resets its scale. It restarts the system when
    /// it is not playing or when the previous feedback had no fire; a fire that stays active is not
    /// restarted each render.
    /// </summary>
    private void EnsureFirePlaying()
    {
        if (vfxFire == null)
        {
            return;
        }

        CacheFireBaseScale();

        if (fireFadeRoutine != null)
        {
            StopCoroutine(fireFadeRoutine);
            fireFadeRoutine = null;
        }

        if (!vfxFire.gameObject.activeSelf)
        {
            vfxFire.gameObject.SetActive(true);
        }

        if (fireBaseScaleCached)
        {
            vfxFire.transform.localScale = fireBaseScale;
        }

        UpdateActiveFirePosition();

        if (!vfxFire.isPlaying || !lastFireActiveState)
        {
            vfxFire.Play(true);
        }
        else if (keepFireAliveWhileComboIsActive && !vfxFire.isEmitting)
        {
            vfxFire.Play(true);
        }
    }

    /// <summary>
    /// Does nothing when the fire is inactive, has no live particles or is already fading, so
    /// repeated non-fire renders do not restart the fade.
    /// </summary>
    private void StartFireFadeOut()
    {
        if (vfxFire == null)
        {
            return;
        }

        if (!vfxFire.gameObject.activeInHierarchy)
        {
            return;
        }

        if (!vfxFire.isPlaying && !vfxFire.IsAlive(true))
        {
            return;
        }

        if (fireFadeRoutine != null)
        {
            return;
        }

        fireFadeRoutine = StartCoroutine(FireFadeOutRoutine());
    }

    /// <summary>
    /// Stops emission, shrinks over the fade duration, waits for particles that may outlive the
    /// fade, then clears them and restores the scale. Example: a start lifetime maximum of 1.2 s
    /// with a 0.55 s fade waits another 0.65 s.
    /// </summary>
    private IEnumerator FireFadeOutRoutine()
    {
        if (vfxFire == null)
        {
            yield break;
        }

        CacheFireBaseScale();

        Vector3 startScale = fireBaseScaleCached ? fireBaseScale : vfxFire.transform.localScale;
        Vector3 endScale = startScale * fireFadeTargetScaleMultiplier;

        vfxFire.Stop(true, ParticleSystemStopBehavior.StopEmitting);

        float duration = Mathf.Max(0.01f, fireFadeOutDuration);
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            float eased = EaseOutCubic(t);

            if (shrinkFireDuringFade)
            {
                vfxFire.transform.localScale = Vector3.Lerp(startScale, endScale, eased);
            }

            UpdateActiveFirePosition();
            yield return null;
        }

        float maxRemainingLifeTime = 0f;
        if (vfxFire != null)
        {
            ParticleSystem.MainModule main = vfxFire.main;
            maxRemainingLifeTime = Mathf.Max(0f, main.startLifetime.constantMax - duration);
        }

        if (maxRemainingLifeTime > 0f)
        {
            yield return new WaitForSeconds(maxRemainingLifeTime);
        }

        if (vfxFire != null)
        {
            vfxFire.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (fireBaseScaleCached)
            {
                vfxFire.transform.localScale = fireBaseScale;
            }

            if (hideFireObjectWhenInactive)
            {
                vfxFire.gameObject.SetActive(false);
            }
        }

        fireFadeRoutine = null;
    }

    /// <summary>
    /// Same end state as a finished fade, reached at once with all particles cleared.
    /// </summary>
    private void StopFireImmediate()
    {
        if (vfxFire == null)
        {
            return;
        }

        if (fireFadeRoutine != null)
        {
            StopCoroutine(fireFadeRoutine);
            fireFadeRoutine = null;
        }

        vfxFire.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        if (fireBaseScaleCached)
        {
            vfxFire.transform.localScale = fireBaseScale;
        }

        if (hideFireObjectWhenInactive)
        {
            vfxFire.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Keeps the fire on the combo text's visible centre plus the offset, including while the text
    /// is being scaled.
    /// </summary>
    private void UpdateActiveFirePosition()
    {
        if (vfxFire == null)
        {
            return;
        }

        if (!vfxFire.gameObject.activeInHierarchy)
        {
            return;
        }

        if (comboPowerTmp == null)
        {
            return;
        }

        Vector3 firePosition = GetComboPowerWorldCenter();
        vfxFire.transform.position = firePosition + fireWorldOffset;
    }

    /// <summary>
    /// Forces a mesh update so the bounds match the current text and scale; empty text falls back
    /// to the transform's pivot.
    /// </summary>
    private Vector3 GetComboPowerWorldCenter()
    {
        if (comboPowerTmp == null)
        {
            return transform.position;
        }

        comboPowerTmp.ForceMeshUpdate();

        Bounds localBounds = comboPowerTmp.textBounds;

        if (localBounds.size.sqrMagnitude <= 0.000001f)
        {
            return comboPowerTmp.transform.position;
        }

        return comboPowerTmp.transform.TransformPoint(localBounds.center);
    }


    private void CachePlayAreaPanelOriginalColors()
    {
        // Панель только включается/выключается, без изменения цветов.
    }

    /// <summary>
    /// A newly assigned panel gets its scale captured and its current active state taken as the
    /// last known visibility; unassigning resets the cache.
    /// </summary>
    private void CachePlayAreaPanelBaseScale()
    {
        if (playAreaPanelObject == null)
        {
            cachedPlayAreaPanelObject = null;
            playAreaPanelBaseScaleCached = false;
            playAreaPanelBaseScale = Vector3.one;
            return;
        }

        if (cachedPlayAreaPanelObject != playAreaPanelObject)
        {
            cachedPlayAreaPanelObject = playAreaPanelObject;
            playAreaPanelBaseScale = playAreaPanelObject.transform.localScale;
            playAreaPanelBaseScaleCached = true;
            lastPlayAreaPanelVisible = playAreaPanelObject.activeSelf;
            return;
        }

        if (!playAreaPanelBaseScaleCached)
        {
            playAreaPanelBaseScale = playAreaPanelObject.transform.localScale;
            playAreaPanelBaseScaleCached = true;
        }
    }

    /// <summary>
    /// The collider is enabled only during PlayerAction with no resolve, no joker wait and an
    /// undecided battle, so drops outside those states cannot hit the play area.
    /// </summary>
    private void UpdatePlayAreaPanelState(OccultBattleState battle, bool immediate)
    {
        bool visible = ShouldShowPlayAreaPanel(battle);

        if (disablePlayAreaColliderOutsidePlayerAction && playAreaCollider != null)
        {
            bool colliderEnabled = battle != null &&
                                  battle.phase == BattlePhase.PlayerAction &&
                                  !battle.isResolvingCombo &&
                                  !battle.waitingForJokerChoice &&
                                  !battle.isBattleWon &&
                                  !battle.isBattleLost;

            playAreaCollider.enabled = colliderEnabled;
        }

        SetPlayAreaPanelVisible(visible, immediate);
    }

    /// <summary>
    /// With keepPlayAreaPanelDuringPlayerTurn the panel stays visible through every player phase
    /// and while the player's turn is ending; without it, only during a joker wait, an unblocked
    /// PlayerAction, or a resolve when showPlayAreaPanelDuringResolve is on.
    /// </summary>
    private bool ShouldShowPlayAreaPanel(OccultBattleState battle)
    {
        if (!hidePlayAreaPanelOutsidePlayerAction)
        {
            return true;
        }

        if (battle == null)
        {
            return false;
        }

        if (battle.isBattleWon || battle.isBattleLost)
        {
            return false;
        }

        // Панель активна весь ход игрока: добор, сброс, действия и конец хода.
        // Она выключается только на ходу врага или в конце боя.
        if (keepPlayAreaPanelDuringPlayerTurn)
        {
            return battle.isEndingPlayerTurn ||
                   battle.phase == BattlePhase.PlayerDrawChoice ||
                   battle.phase == BattlePhase.PlayerDiscardChoice ||
                   battle.phase == BattlePhase.PlayerAction;
        }

        if (battle.waitingForJokerChoice)
        {
            return true;
        }

        if (battle.phase == BattlePhase.PlayerAction && !battle.isResolvingCombo)
        {
            return true;
        }

        // Устаревшая галочка: показывать панель во время resolve.
        if (showPlayAreaPanelDuringResolve && battle.isResolvingCombo)
        {
            return true;
        }

        return false;
    }

    private void StartPlayAreaPanelFade(bool visible)
    {
        SetPlayAreaPanelVisible(visible, false);
    }

    /// <summary>
    /// Showing activates the panel at the hidden scale and grows it to the base; hiding shrinks it
    /// from its current scale and deactivates it at the end.
    /// </summary>
    private IEnumerator PlayAreaPanelFadeRoutine(bool visible)
    {
        if (playAreaPanelObject == null)
        {
            yield break;
        }

        CachePlayAreaPanelBaseScale();

        Vector3 baseScale = playAreaPanelBaseScaleCached ? playAreaPanelBaseScale : Vector3.one;
        Vector3 hiddenScale = baseScale * playAreaPanelHiddenScaleMultiplier;

        if (visible)
        {
            playAreaPanelObject.SetActive(true);
            playAreaPanelObject.transform.localScale = hiddenScale;
        }

        Vector3 startScale = playAreaPanelObject.transform.localScale;
        Vector3 targetScale = visible ? baseScale : hiddenScale;

        float elapsed = 0f;
        float duration = Mathf.Max(0.01f, playAreaPanelFadeDuration);

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            float eased = EaseInOutCubic(t);

            if (playAreaPanelObject != null)
            {
                playAreaPanelObject.transform.localScale = Vector3.Lerp(startScale, targetScale, eased);
            }

            yield return null;
        }

        if (playAreaPanelObject != null)
        {
            playAreaPanelObject.transform.localScale = targetScale;

            if (!visible)
            {
                playAreaPanelObject.SetActive(false);
            }
        }

        lastPlayAreaPanelVisible = visible;
        playAreaPanelFadeRoutine = null;
    }

    /// <summary>
    /// Edit mode, an immediate request or a disabled animation set the state at once. Otherwise a
    /// running transition is stopped; if the panel is already in the target state only its scale is
    /// restored, else a new transition starts from the current scale.
    /// </summary>
    private void SetPlayAreaPanelVisible(bool visible, bool immediate)
    {
        if (playAreaPanelObject == null)
        {
            return;
        }

        CachePlayAreaPanelBaseScale();

        if (playAreaPanelFadeRoutine != null)
        {
            StopCoroutine(playAreaPanelFadeRoutine);
            playAreaPanelFadeRoutine = null;
        }

        bool currentlyActive = playAreaPanelObject.activeSelf;

        if (!Application.isPlaying || immediate || !animatePlayAreaPanelToggle)
        {
            playAreaPanelObject.SetActive(visible);

            if (visible && playAreaPanelBaseScaleCached)
            {
                playAreaPanelObject.transform.localScale = playAreaPanelBaseScale;
            }

            lastPlayAreaPanelVisible = visible;
            return;
        }

        if (currentlyActive == visible && lastPlayAreaPanelVisible == visible)
        {
            if (visible && playAreaPanelBaseScaleCached)
            {
                playAreaPanelObject.transform.localScale = playAreaPanelBaseScale;
            }

            return;
        }

        playAreaPanelFadeRoutine = StartCoroutine(PlayAreaPanelFadeRoutine(visible));
    }

    private void SetPlayAreaPanelActive(bool visible)
    {
        // Прямой вызов не анимируем: состояние устанавливается мгновенно.
        SetPlayAreaPanelVisible(visible, true);
    }

    private float GetPlayAreaPanelCurrentAlpha()
    {
        if (playAreaPanelObject == null || !playAreaPanelObject.activeSelf)
        {
            return 0f;
        }

        // Прозрачность не меняется: панель либо активна, либо скрыта.
        return 1f;
    }

    private void SetPlayAreaPanelAlpha(float alpha01)
    {
        // Прозрачность не меняется: вместо неё объект включается/выключается.
    }

    /// <summary>
    /// Stops a running transition and restores the base scale; the panel's active state is left as
    /// it is.
    /// </summary>
    private void RestorePlayAreaPanelVisuals()
    {
        if (playAreaPanelFadeRoutine != null)
        {
            StopCoroutine(playAreaPanelFadeRoutine);
            playAreaPanelFadeRoutine = null;
        }

        if (playAreaPanelObject != null && playAreaPanelBaseScaleCached)
        {
            playAreaPanelObject.transform.localScale = playAreaPanelBaseScale;
        }
    }

    /// <summary>
    /// Creates the dim once and keeps it inactive; it is parented here and gets a name and DontSave
    /// so cleanup and scene saving treat it as generated.
    /// </summary>
    private void EnsureDimObject()
    {
        if (!dimScreenDuringJokerChoice)
        {
            DestroyDimObject();
            return;
        }

        // Иногда после перерендера остаются осиротевшие объекты
        // с тем же именем. Их тоже гасим, иначе на экране остаётся чёрный прямоугольник.
        RemoveOrphanDimObjects(dimObject);

        if (dimObject != null && dimRenderer != null)
        {
            return;
        }

        if (dimObject != null)
        {
            DestroySpawnedObject(dimObject);
            dimObject = null;
            dimRenderer = null;
        }

        dimObject = new GameObject(JokerDimObjectName);

        dimObject.hideFlags = HideFlags.DontSave;
        dimObject.transform.SetParent(transform, false);

        dimRenderer = dimObject.AddComponent<SpriteRenderer>();
        dimRenderer.sprite = GetRuntimePixelSprite();
        dimRenderer.color = jokerChoiceDimColor;
        dimRenderer.sortingOrder = jokerChoiceDimSortingOrder;

        dimObject.SetActive(false);
    }

    /// <summary>
    /// A 1×1 white texture at one pixel per unit gives a one-unit square sprite, so a renderer's
    /// scale equals its world size and its colour sets the tint. The dim and the generated cross
    /// bars share it.
    /// </summary>
    private Sprite GetRuntimePixelSprite()
    {
        if (runtimePixelSprite != null)
        {
            return runtimePixelSprite;
        }

        Texture2D texture = new Texture2D(1, 1);
        texture.name = "BHV_RUNTIME_PIXEL_TEXTURE";
        texture.SetPixel(0, 0, Color.white);
        texture.Apply();

        runtimePixelSprite = Sprite.Create(
            texture,
            new Rect(0f, 0f, 1f, 1f),
            new Vector2(0.5f, 0.5f),
            1f);

        return runtimePixelSprite;
    }

    /// <summary>
    /// The dim shows only while a joker choice is pending and no combo is resolving.
    /// </summary>
    private void UpdateJokerChoiceDimState(OccultBattleState battle)
    {
        bool shouldDim =
            dimScreenDuringJokerChoice &&
            battle != null &&
            battle.waitingForJokerChoice &&
            !battle.isResolvingCombo;

        SetDimVisible(shouldDim);
    }

    /// <summary>
    /// Hiding destroys the dim rather than deactivating it, so each show creates a fresh object.
    /// </summary>
    private void SetDimVisible(bool visible)
    {
        if (!dimScreenDuringJokerChoice || !visible)
        {
            DestroyDimObject();
            return;
        }

        EnsureDimObject();

        if (dimObject == null || dimRenderer == null)
        {
            return;
        }

        dimObject.SetActive(true);
        UpdateDimObject();
    }

    /// <summary>
    /// Clears the fields before destroying, then sweeps any other child with the dim name.
    /// </summary>
    private void DestroyDimObject()
    {
        GameObject dimToDestroy = dimObject;
        dimObject = null;
        dimRenderer = null;

        if (dimToDestroy != null)
        {
            DestroySpawnedObject(dimToDestroy);
        }

        RemoveOrphanDimObjects(dimToDestroy);
    }

    private void RemoveOrphanDimObjects(GameObject ignoredObject = null)
    {
        if (transform == null)
        {
            return;
        }

        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            Transform child = transform.GetChild(i);
            if (child == null)
            {
                continue;
            }

            if (child.name != JokerDimObjectName)
            {
                continue;
            }

            if (ignoredObject != null && child.gameObject == ignoredObject)
            {
                continue;
            }

            DestroySpawnedObject(child.gameObject);
        }
    }

    /// <summary>
    /// Colour and order are rewritten every frame. With an orthographic camera the dim is sized to
    /// the view: orthographic size 5 and aspect 16:9 give 17.78 by 10 units.
    /// </summary>
    private void UpdateDimObject()
    {
        if (dimObject == null || dimRenderer == null || !dimObject.activeSelf)
        {
            return;
        }

        Camera mainCamera = Camera.main;

        // Всегда гарантируем слой затемнения между картами и кнопками.
        dimRenderer.color = jokerChoiceDimColor;
        dimRenderer.sortingOrder = jokerChoiceDimSortingOrder;

        if (mainCamera != null && mainCamera.orthographic)
        {
            Vector3 center = mainCamera.transform.position + mainCamera.transform.forward * dimPlaneDistanceFromCamera;
            center.z = transform.position.z;

            dimObject.transform.position = center;
            dimObject.transform.rotation = Quaternion.identity;
            float height = mainCamera.orthographicSize * 2f;
            float width = height * mainCamera.aspect;
            dimObject.transform.localScale = new Vector3(width, height, 1f);
            return;
        }

        // Fallback, если камера не ортографическая.
        dimObject.transform.position = transform.position;
        dimObject.transform.rotation = Quaternion.identity;
        dimObject.transform.localScale = new Vector3(dimFallbackWorldSize, dimFallbackWorldSize, 1f);
    }

    /// <summary>
    /// Builds unbound face-up cards, so the preview has no hover or drag. Values cycle 1 to 5 by
    /// index; joker previews use value 0 and the "joker" element.
    /// </summary>
    private void RenderEditorPreview()
    {
        if (Application.isPlaying)
        {
            return;
        }

        Clear();

        if (!previewInEditor)
        {
            return;
        }

        if (cardPrefab == null)
        {
            return;
        }

        for (int index = 0; index < previewHandCount; index++)
        {
            GameObject cardObject = CreateCardObject(transform, index, previewHandCount, GetActualHandSpacing(previewHandCount), SpawnedCardPrefix + "PREVIEW_" + (index + 1).ToString("00"));
            CardView cardView = cardObject.GetComponent<CardView>();

            if (cardView == null)
            {
                DestroySpawnedObject(cardObject);
                continue;
            }

            int previewValue = previewAsJokers ? 0 : (index % 5) + 1;
            string previewEffectiveElementId = previewAsJokers ? "joker" : previewElementId;
            cardView.RenderFace(previewEffectiveElementId, previewValue, previewAsJokers);
            cardView.CaptureLayoutState();
            cardView.ApplySortingOrderOffset(0);
            cardView.SetPlayableVisual(true);
            spawnedCards.Add(cardObject);
        }
    }

    /// <summary>
    /// Interaction state is reset while the card views still exist, then tracked objects and any
    /// name-matched leftovers are destroyed and the bindings dropped.
    /// </summary>
    public void Clear()
    {
        ClearHover();
        ClearDrag();
        ClearDiscardHoverVisual();
        ClearJokerButtons();
        ClearListObjects();
        ClearSpawnedChildrenByPrefix();
        bindings.Clear();
    }

    /// <summary>
    /// Destroys tracked buttons only; buttons lost from the list are caught by the name-based sweep
    /// in Clear.
    /// </summary>
    private void ClearJokerButtons()
    {
        for (int i = spawnedJokerButtons.Count - 1; i >= 0; i--)
        {
            if (spawnedJokerButtons[i] != null)
            {
                DestroySpawnedObject(spawnedJokerButtons[i]);
            }
        }

        spawnedJokerButtons.Clear();
    }

    private void ClearListObjects()
    {
        for (int i = spawnedCards.Count - 1; i >= 0; i--)
        {
            if (spawnedCards[i] != null)
            {
                DestroySpawnedObject(spawnedCards[i]);
            }
        }

        spawnedCards.Clear();
    }

    private void ClearSpawnedChildrenByPrefix()
    {
        ClearSpawnedChildrenByPrefix(transform);

        if (playAreaRoot != null)
        {
            ClearSpawnedChildrenByPrefix(playAreaRoot);
        }
    }

    /// <summary>
    /// Walks children from last to first so destroying one does not shift the indices still to
    /// visit.
    /// </summary>
    private void ClearSpawnedChildrenByPrefix(Transform root)
    {
        if (root == null)
        {
            return;
        }

        for (int i = root.childCount - 1; i >= 0; i--)
        {
            Transform child = root.GetChild(i);
            if (child == null)
            {
                continue;
            }

            // Cleanup by name also removes generated children that are no longer in any list, for
            // example after a script reload or an edit-mode preview. The current dim is kept; the
            // render that follows decides whether it stays.
            if (child.name.StartsWith(SpawnedCardPrefix) ||
                child.name.StartsWith(SpawnedJokerButtonPrefix) ||
                child.name == DiscardHoverCrossName ||
                (child.name == JokerDimObjectName && child.gameObject != dimObject))
            {
                DestroySpawnedObject(child.gameObject);
            }
        }
    }

    /// <summary>
    /// Deferred Destroy in play mode and DestroyImmediate in edit mode, where deferred destruction
    /// is not used.
    /// </summary>
    private void DestroySpawnedObject(GameObject spawnedObject)
    {
        if (spawnedObject == null)
        {
            return;
        }

        if (Application.isPlaying)
        {
            Destroy(spawnedObject);
        }
        else
        {
            DestroyImmediate(spawnedObject);
        }
    }

    private void QueueEditorPreviewRefresh()
    {
        // OnValidate may not create or destroy objects, so the edit-mode Update builds the preview.
        editorPreviewRefreshQueued = true;
    }
}
