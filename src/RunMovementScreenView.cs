/*
 * Draws the screens between battles in a run: reward picks, path choice, events, and the win and
 * lose screens, along with an opening poem and a paged rules screen. Everything is built at
 * runtime from prefabs and TextMeshPro objects and tracked so that ClearSpawned can remove it
 * before the next build. The view listens to the run manager's events. When the run's flow mode
 * differs from the one last drawn, it rebuilds the screen; otherwise it only restyles the
 * selection and the pass button. Clicks are forwarded to the flow manager. localScreenMode decides
 * which screen owns the view, and isAnimating blocks clicks and redraws while an event
 * confirmation animates.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

public class RunMovementScreenView : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private OccultRunManager runManager;
    /// <summary>
    /// Every selection and confirm click is routed through this. While it is null, frame clicks do
    /// nothing and the pass button never confirms.
    /// </summary>
    [SerializeField] private OccultRunFlowManager flowManager;
    /// <summary>
    /// Only an orthographic camera is measured, to fit backgrounds and place poem lines. A missing
    /// or perspective camera makes those helpers fall back to fixed sizes and positions.
    /// </summary>
    [SerializeField] private Camera targetCamera;

    [Header("Prefabs")]
    [SerializeField] private GameObject frameButtonPrefab;
    /// <summary>
    /// Serves both the in-run confirm button and the fullscreen buttons on the rules and lose
    /// screens.
    /// </summary>
    [SerializeField] private GameObject passButtonPrefab;
    /// <summary>
    /// When unassigned, CreateElementIconButton falls back to frameButtonPrefab.
    /// </summary>
    [SerializeField] private GameObject elementButtonPrefab;
    /// <summary>
    /// Instantiated for reward cards, event cards, the exchange offer and the animated replacement
    /// preview.
    /// </summary>
    [SerializeField] private CardView cardPrefab;

    [Header("Fonts")]
    [SerializeField] private TMP_FontAsset customFont;

    [Header("Element Icons")]
    [SerializeField] private Sprite bloodIcon;
    [SerializeField] private Sprite boneIcon;
    [SerializeField] private Sprite spiritIcon;
    [SerializeField] private Sprite ashIcon;
    [SerializeField] private Sprite shadowIcon;

    [Header("Fullscreen")]
    [SerializeField] private Color fullscreenBackgroundColor = Color.black;

    [Tooltip("Стартовое стихотворение всегда будет на чёрном фоне, даже если назначен sprite.")]
    [SerializeField] private bool openingAlwaysUsesBlackBackground = true;

    [Tooltip("Можно назначить Sprite напрямую.")]
    [SerializeField] private Sprite fullscreenBackgroundSprite;

    [Tooltip("Или назначить SpriteRenderer со сцены. Будет взят его sprite.")]
    [SerializeField] private SpriteRenderer fullscreenBackgroundSpriteFromScene;

    [Tooltip("Для правил/победы/поражения можно использовать картинку вместо цвета.")]
    [SerializeField] private bool useSpriteBackgroundForFullscreenScreens = true;

    /// <summary>
    /// Tint used only when a background sprite is shown instead of the plain colour.
    /// </summary>
    [SerializeField] private Color fullscreenBackgroundSpriteColor = Color.white;
    /// <summary>
    /// Kept far below textSortingOrder and the fullscreen button order, so the background draws
    /// behind the text and buttons placed over it.
    /// </summary>
    [SerializeField] private int fullscreenBackgroundSortingOrder = 190;

    /// <summary>
    /// Cached root for fullscreen content, created or found by GetSpawnParent. It is a separate
    /// scene object rather than a child of this view. ClearSpawned destroys its children but never
    /// the root itself.
    /// </summary>
    private Transform fullscreenOverlayRoot;

    /// <summary>
    /// Split on newlines by BuildPoemLines, with blank stanza breaks dropped. The four stanzas of
    /// four lines give 16 lines, shown as 8 pairs.
    /// </summary>
    private const string PoemText =
@"Сумрак на ветви тяжелые лег,
И в чащу героя позвал тайный срок.
Лес затаился в дыханье глухом,
Ждал посвященья под черным мхом.

Был он Послушник лесной глубины,
Жаждал принять его ковен луны.
Но прежде чем имя своё обрести,
Духов чащобы он должен пройти.

Слышишь, как ветви скребутся во тьме?
Это зовут тебя, Дух извне.
Карты раскрой, дай герою ответ -
Силу собрать до последних рассвет.

Если падут перед ним духи мглы,
Если огонь не уйдет в угли,
Вспыхнет идол священным огнем -
И маги лесные признают равным в нем. ";

    [Header("Start Screens")]
    [SerializeField] private bool showOpeningOnStart = true;
    /// <summary>
    /// When true, the end of the poem always leads to the rules screen, which then starts a run.
    /// </summary>
    [SerializeField] private bool showRulesAfterOpening = true;
    /// <summary>
    /// ShowRulesOnly and ShowRulesThenStartRun overwrite this at runtime. The last value set then
    /// decides what finishing the rules, or a poem without rules, does.
    /// </summary>
    [SerializeField] private bool startRunAfterRules = true;
    /// <summary>
    /// Passed to runManager.BeginNewRun from every place this view starts a run.
    /// </summary>
    [SerializeField] private string startCharacterId = "base";

    [Header("Opening Poem")]
    [SerializeField] private float poemLineFadeInDuration = 0.8f;
    [SerializeField] private float poemLineHoldDuration = 2.2f;
    [SerializeField] private float poemLineFadeOutDuration = 0.8f;
    [SerializeField] private float poemGapBetweenPairs = 0.25f;
    /// <summary>
    /// The left mouse button must stay down for this long without a break; releasing it resets the
    /// count to zero.
    /// </summary>
    [SerializeField] private float skipHoldSeconds = 0.85f;
    [SerializeField] private float poemFontSize = 3.35f;
    [SerializeField] private float skipFontSize = 2.25f;
    /// <summary>
    /// The margins keep a pair's random centre this far from the visible edges of the camera view,
    /// in world units.
    /// </summary>
    [SerializeField] private float poemScreenMarginX = 1.25f;
    [SerializeField] private float poemScreenMarginY = 0.95f;
    /// <summary>
    /// Vertical gap between the two lines of a pair. GetPoemPairPositions raises anything below
    /// 0.35 to 0.35.
    /// </summary>
    [SerializeField] private float poemPairLineSpacing = 0.9f;
    [SerializeField] private float poemSingleLineHeight = 1.15f;
    /// <summary>
    /// Share of the camera width that a poem line may take. It also caps the half-width used when
    /// choosing a random horizontal position.
    /// </summary>
    [SerializeField] private float poemHorizontalSafeFactor = 0.72f;
    /// <summary>
    /// Line width used when there is no orthographic camera to measure.
    /// </summary>
    [SerializeField] private float poemFallbackWidth = 10.5f;

    [Header("Rules")]
    [SerializeField] private float rulesTitleFontSize = 6.2f;
    [SerializeField] private float rulesBodyFontSize = 3.1f;
    [SerializeField] private float rulesTitleY = 2.3f;
    [SerializeField] private float rulesBodyY = 0.25f;
    /// <summary>
    /// Affects only text that comes inside prefabs, through ApplyCustomFontToChildren. Text created
    /// directly by this view gets customFont regardless.
    /// </summary>
    [SerializeField] private bool applyCustomFontToSpawnedPrefabs = true;

    /// <summary>
    /// Parallel to rulesBodies and indexed by rulesPageIndex. Its length sets the page count, so
    /// both arrays must stay the same length.
    /// </summary>
    private readonly string[] rulesTitles = new string[]
    {
        "Правила",
        "Комбинации",
        "Урон",
        "Особые эффекты",
        "Попытки"
    };

    /// <summary>
    /// One body per title, in the same order as rulesTitles.
    /// </summary>
    private readonly string[] rulesBodies = new string[]
    {
        "Порядок хода:\n" +
        "1) Добери карту из колоды или сброса.\n" +
        "2) Сбрось одну карту.\n" +
        "3) Собери комбинацию или пасуй.\n" +
        "4) Затем ходит враг.",

        "Комбинации:\n" +
        "2 карты — пара одного значения.\n" +
        "3–5 карт — один номинал, одна стихия или порядок.\n" +
        "Сильные сочетания лечат, оглушают и дают Джокеров.",

        "Карты одной стихии усиливают друг друга.\n" +
        "Урон считается по группам стихии:\n" +
        "сумма значений карт стихии × количество карт этой стихии.\n\n" +
        "Пример:\n" +
        "Кровь 2 + Кровь 4 + Пепел 5\n" +
        "Кровь: (2 + 4) × 2 = 12\n" +
        "Пепел: 5 × 1 = 5\n" +
        "Всего: 17 урона.",

        "Некоторые сильные комбинации дают бонусы:\n" +
        "4 карты одного значения лечат героя.\n" +
        "5 карт одного значения оглушают врага.\n" +
        "Редкие радужные комбинации могут дать Джокера.\n\n" +
        "Джокер может выбрать стихию и значение при розыгрыше.",

        "Попытки:\n" +
        "В начале у героя 2 попытки.\n" +
        "Если HP упадёт до 0, попытка тратится и бой переигрывается.\n" +
        "Комната Жертвы может увеличить запас попыток."
    };

    [Header("Element Buttons")]
    [SerializeField] private bool hideElementButtonVisuals = true;
    /// <summary>
    /// Child name searched under an element button for the icon's parent; if not found, the button
    /// root is used.
    /// </summary>
    [SerializeField] private string elementIconAnchorName = "IconAnchor";

    [Header("Anchors")]
    [SerializeField] private string cardAnchorName = "CardAnchor";

    [Header("Screen Area")]
    [SerializeField] private float layoutCenterX = 2.1453197f;
    /// <summary>
    /// Wrap width of in-run text, and the widest span a row of options may take in
    /// GetAdaptiveSpacing.
    /// </summary>
    [SerializeField] private float layoutWidth = 9.2f;

    [Header("Layout Y")]
    [SerializeField] private float titleY = 3.6f;
    [SerializeField] private float descriptionY = 2.95f;
    [SerializeField] private float rewardFrameY = 0.45f;
    [SerializeField] private float pathFrameY = 0.25f;
    [SerializeField] private float eventCardFrameY = 0.55f;
    [SerializeField] private float elementUpgradeCardFrameY = -0.05f;
    [SerializeField] private float elementIconButtonY = 1.72f;
    [SerializeField] private float exchangeOfferY = -1.55f;
    [SerializeField] private float passButtonY = -3.1f;

    [Header("Layout Spacing")]
    [SerializeField] private float rewardSpacing = 3.0f;
    [SerializeField] private float pathSpacing = 3.4f;
    [SerializeField] private float eventCardSpacing = 2.05f;
    [SerializeField] private float elementUpgradeCardSpacing = 1.85f;
    [SerializeField] private float elementIconSpacing = 1.72f;

    [Header("Frame Scale")]
    [SerializeField] private Vector3 rewardFrameScale = new Vector3(1.18f, 1.18f, 1f);
    [SerializeField] private Vector3 pathFrameScale = new Vector3(1.08f, 1.08f, 1f);
    [SerializeField] private Vector3 eventCardFrameScale = new Vector3(0.82f, 0.82f, 1f);
    [SerializeField] private Vector3 elementUpgradeCardFrameScale = new Vector3(0.86f, 0.86f, 1f);
    [SerializeField] private Vector3 elementButtonScale = new Vector3(0.56f, 0.56f, 1f);

    [Header("Card Scale")]
    [SerializeField] private Vector3 rewardCardScale = new Vector3(0.80f, 0.80f, 1f);
    [SerializeField] private Vector3 eventCardScale = new Vector3(0.56f, 0.56f, 1f);
    [SerializeField] private Vector3 elementUpgradeCardScale = new Vector3(0.64f, 0.64f, 1f);
    /// <summary>
    /// Set outright under an unscaled root, with no frame above it.
    /// </summary>
    [SerializeField] private Vector3 exchangeOfferCardScale = new Vector3(0.216f, 0.216f, 1f);

    /// <summary>
    /// Offset of a card inside its anchor. The animated replacement preview uses it too, so the
    /// preview overlays the old card.
    /// </summary>
    [SerializeField] private Vector3 cardLocalPosition = Vector3.zero;
    [SerializeField] private Vector3 iconLocalPosition = Vector3.zero;
    [SerializeField] private Vector3 iconLocalScale = new Vector3(0.72f, 0.72f, 1f);

    [Header("Selection")]
    [SerializeField] private float selectedScaleMultiplier = 1.08f;
    [SerializeField] private float selectedEventCardScaleMultiplier = 1.25f;
    /// <summary>
    /// Every selectable object gets one of these alphas on each refresh, whether or not it is
    /// selected.
    /// </summary>
    [SerializeField] private float unselectedAlpha = 0.74f;
    [SerializeField] private float selectedAlpha = 1f;

    [Header("Generated Text")]
    [SerializeField] private float titleFontSize = 7f;
    [SerializeField] private float descriptionFontSize = 3.25f;
    [SerializeField] private Color textColor = Color.white;
    /// <summary>
    /// Sorting order of generated text, set above frames and cards so labels are not hidden by
    /// them.
    /// </summary>
    [SerializeField] private int textSortingOrder = 25000;

    [Header("Generated Sorting")]
    [SerializeField] private int frameSortingOrder = 20000;
    [SerializeField] private int cardSortingOrder = 21000;
    [SerializeField] private int iconSortingOrder = 21500;

    [Header("Path")]
    [SerializeField] private bool confirmPathOnFrameClick = true;

    [Header("Animation")]
    [SerializeField] private float eventApplyAnimationDuration = 0.42f;
    [SerializeField] private float eventApplyPause = 0.12f;
    [SerializeField] private float floatingTextRise = 0.65f;
    [SerializeField] private float floatingTextFontSize = 4.25f;
    /// <summary>
    /// The replacement preview draws at this order, and its floating label at this order + 10,
    /// above all in-run content.
    /// </summary>
    [SerializeField] private int animatedPreviewSortingOrder = 26000;

    /// <summary>
    /// Flow mode drawn by the last successful Rebuild. HandleRunChanged compares against it to
    /// choose a full rebuild or a restyle.
    /// </summary>
    private RunFlowMode lastRenderedMode;
    /// <summary>
    /// Starts as None until one of the screens takes over.
    /// </summary>
    private LocalScreenMode localScreenMode = LocalScreenMode.None;

    /// <summary>
    /// Every root object this view creates, so ClearSpawned can destroy them. Children of prefabs
    /// go with their roots.
    /// </summary>
    private readonly List<GameObject> spawnedObjects = new List<GameObject>();
    /// <summary>
    /// Cards that are tested against the cursor every frame while a run screen is showing.
    /// </summary>
    private readonly List<CardView> hoverCardViews = new List<CardView>();
    /// <summary>
    /// Keyed by reward option uid, path choice uid, deck card uid or element id. A second object
    /// with the same key replaces the first.
    /// </summary>
    private readonly Dictionary<string, GameObject> selectableObjectsByUid = new Dictionary<string, GameObject>();
    /// <summary>
    /// Scale captured at creation, before any selection multiplier. Repeated refreshes therefore
    /// recompute from it and never compound.
    /// </summary>
    private readonly Dictionary<string, Vector3> baseScalesByUid = new Dictionary<string, Vector3>();
    /// <summary>
    /// Only deck cards spawned for events are kept here. The replacement animation looks them up to
    /// fade the old card.
    /// </summary>
    private readonly Dictionary<string, CardView> cardViewsByUid = new Dictionary<string, CardView>();

    /// <summary>
    /// True while an event confirmation animates. Clicks, run-event redraws and the pass button are
    /// all held off until it clears.
    /// </summary>
    private bool isAnimating;
    /// <summary>
    /// Set as soon as PlayOpening runs, so Start plays the poem at most once per instance.
    /// </summary>
    private bool openingWasShown;
    /// <summary>
    /// Set by UpdateOpeningSkipInput and read by the poem loops. Only the start of OpeningRoutine
    /// clears it.
    /// </summary>
    private bool skipRequested;
    private bool skipPromptShown;
    private float leftHoldTime;
    private int rulesPageIndex;
    private Coroutine openingRoutine;
    /// <summary>
    /// The pass button most recently created. RefreshPassButtonState restyles only this one, and
    /// ClearSpawned drops the reference.
    /// </summary>
    private SceneButton2D currentPassButton;
    /// <summary>
    /// Made once by CreateOnePixelSprite and reused by every plain background.
    /// </summary>
    private Sprite onePixelSprite;

    /// <summary>
    /// Which screen owns the view. OpeningPoem and Rules make Rebuild ignore direct calls, and card
    /// hover and opening skip input each run only in their own mode.
    /// </summary>
    private enum LocalScreenMode
    {
        None,
        OpeningPoem,
        Rules,
        RunFlow
    }

    /// <summary>
    /// OnEnable has already run before this and drawn any current run. Start adds only the poem, or
    /// the rules when no run exists yet and a run should follow them.
    /// </summary>
    private void Start()
    {
        CacheRefs();

        if (showOpeningOnStart && !openingWasShown)
        {
            PlayOpening();
            return;
        }

        // If a run already exists, or starting one is turned off, nothing more is done here.
        if (runManager != null && runManager.CurrentRun == null && startRunAfterRules)
        {
            ShowRulesThenStartRun();
        }
    }

    /// <summary>
    /// Refs are cached before subscribing, because Subscribe needs runManager to attach the
    /// handlers.
    /// </summary>
    private void OnEnable()
    {
        CacheRefs();
        Subscribe();

        // OnDisable cleared the poem or the rules page, so the screen that was showing is built
        // again; Rebuild leaves those two screens alone.
        if (localScreenMode == LocalScreenMode.OpeningPoem)
            PlayOpening();
        else if (localScreenMode == LocalScreenMode.Rules)
            RebuildRulesScreen();
        else
            Rebuild();
    }

    /// <summary>
    /// Only the opening routine is stopped here. Spawned objects are destroyed so nothing stays on
    /// screen while the view is off. An event animation cut short here leaves the event
    /// unconfirmed, so the rebuilt screen takes clicks again.
    /// </summary>
    private void OnDisable()
    {
        // Handlers are detached first, so run events raised while the view is off cannot rebuild
        // objects.
        Unsubscribe();

        if (openingRoutine != null)
        {
            StopCoroutine(openingRoutine);
            openingRoutine = null;
        }

        isAnimating = false;
        ClearSpawned();
    }

    /// <summary>
    /// Both helpers check localScreenMode themselves, so calling them every frame is harmless on
    /// other screens.
    /// </summary>
    private void Update()
    {
        UpdateCardHoverWiggle();
        UpdateOpeningSkipInput();
    }

    /// <summary>
    /// Only empty fields are filled. That is why so many methods call this again: a singleton that
    /// was missing on an earlier call may exist by now.
    /// </summary>
    private void CacheRefs()
    {
        if (runManager == null)
            runManager = OccultRunManager.Instance;

        if (flowManager == null)
            flowManager = OccultRunFlowManager.Instance;

        if (targetCamera == null)
            targetCamera = Camera.main;
    }

    /// <summary>
    /// Each handler is removed before it is added, so repeated OnEnable calls leave exactly one
    /// subscription per event. One handler serves all four events.
    /// </summary>
    private void Subscribe()
    {
        if (runManager == null)
            return;

        runManager.OnRunStarted -= HandleRunChanged;
        runManager.OnRunChanged -= HandleRunChanged;
        runManager.OnRunWon -= HandleRunChanged;
        runManager.OnRunLost -= HandleRunChanged;

        runManager.OnRunStarted += HandleRunChanged;
        runManager.OnRunChanged += HandleRunChanged;
        runManager.OnRunWon += HandleRunChanged;
        runManager.OnRunLost += HandleRunChanged;
    }

    private void Unsubscribe()
    {
        if (runManager == null)
            return;

        runManager.OnRunStarted -= HandleRunChanged;
        runManager.OnRunChanged -= HandleRunChanged;
        runManager.OnRunWon -= HandleRunChanged;
        runManager.OnRunLost -= HandleRunChanged;
    }

    /// <summary>
    /// A run event takes the view into RunFlow even from the poem or rules screen. With the mode
    /// set first, the Rebuild below is not blocked.
    /// </summary>
    private void HandleRunChanged(OccultRunState run)
    {
        if (run == null)
            return;

        localScreenMode = LocalScreenMode.RunFlow;

        // Only the mode is updated during an animation. ConfirmEventWithAnimationRoutine rebuilds
        // the screen itself when it finishes.
        if (isAnimating)
            return;

        // A new flow mode needs new objects; for example, a switch from RewardSelect to PathChoice
        // replaces the reward frames with path frames.
        if (run.flowMode != lastRenderedMode)
        {
            Rebuild();
            return;
        }

        // Within the same mode, such as toggling a reward, the objects are kept and only their
        // scale, alpha and the pass button's dimming change.
        RefreshSelectionVisuals();
        RefreshPassButtonState();
    }

    /// <summary>
    /// Any poem routine still running is stopped first, so two poems never run at once.
    /// ClearSpawned removes what the previous routine created.
    /// </summary>
    public void PlayOpening()
    {
        if (openingRoutine != null)
            StopCoroutine(openingRoutine);

        openingWasShown = true;
        localScreenMode = LocalScreenMode.OpeningPoem;
        ClearSpawned();

        openingRoutine = StartCoroutine(OpeningRoutine());
    }

    /// <summary>
    /// Clearing startRunAfterRules makes the last page return to Rebuild instead of starting a run.
    /// The field keeps that value for later screens too.
    /// </summary>
    public void ShowRulesOnly()
    {
        localScreenMode = LocalScreenMode.Rules;
        rulesPageIndex = 0;
        startRunAfterRules = false;
        RebuildRulesScreen();
    }

    /// <summary>
    /// Same as ShowRulesOnly, except that the last page starts a run with startCharacterId.
    /// </summary>
    public void ShowRulesThenStartRun()
    {
        localScreenMode = LocalScreenMode.Rules;
        rulesPageIndex = 0;
        startRunAfterRules = true;
        RebuildRulesScreen();
    }

    /// <summary>
    /// Can also be run from the component's context menu in the editor.
    /// </summary>
    [ContextMenu("Rebuild Movement Screen")]
    public void Rebuild()
    {
        CacheRefs();

        // Direct calls during the poem or rules do nothing. A run event can still replace those
        // screens, because HandleRunChanged sets RunFlow first.
        if (localScreenMode == LocalScreenMode.OpeningPoem || localScreenMode == LocalScreenMode.Rules)
            return;

        ClearSpawned();

        // With no run, the view is only cleared and stays empty.
        OccultRunState run = runManager != null ? runManager.CurrentRun : null;

        if (run == null)
            return;

        localScreenMode = LocalScreenMode.RunFlow;
        // Recorded before building, so HandleRunChanged can tell whether later events need a full
        // rebuild.
        lastRenderedMode = run.flowMode;

        // Flow modes without a case here leave the view empty after clearing.
        switch (run.flowMode)
        {
            case RunFlowMode.RewardSelect:
                BuildRewardScreen(run);
                break;

            case RunFlowMode.PathChoice:
                BuildPathScreen(run);
                break;

            case RunFlowMode.Event:
                BuildEventScreen(run);
                break;

            case RunFlowMode.RunWon:
                BuildWinScreen();
                break;

            case RunFlowMode.RunLost:
                BuildLoseScreen();
                break;
        }

        // Objects spawn at their base scale, so the current selection is applied right after
        // building.
        RefreshSelectionVisuals();
        RefreshPassButtonState();
    }

    /// <summary>
    /// Shows the poem two lines at a time, each pair at a random spot, then hands control to the
    /// rules or a new run. A held skip cuts the current pair short and ends the loop.
    /// </summary>
    private IEnumerator OpeningRoutine()
    {
        ClearSpawned();
        CreateFullscreenBackground(openingAlwaysUsesBlackBackground);

        // Skip state resets on each start, so a skip from an earlier poem does not carry over.
        skipRequested = false;
        skipPromptShown = false;
        leftHoldTime = 0f;

        List<string> lines = BuildPoemLines();

        // Steps by two lines. With an odd line count the last line would be shown alone, and
        // second stays null.
        for (int i = 0; i < lines.Count; i += 2)
        {
            if (skipRequested)
                break;

            // A fresh random position is drawn for each pair.
            GetPoemPairPositions(out Vector3 topLinePosition, out Vector3 bottomLinePosition);

            TextMeshPro first = CreatePoemLineText("PoemLineA_" + i, lines[i], topLinePosition);
            TextMeshPro second = null;

            if (i + 1 < lines.Count)
            {
                second = CreatePoemLineText("PoemLineB_" + i, lines[i + 1], bottomLinePosition);
            }

            SetTextAlpha(first, 0f);
            SetTextAlpha(second, 0f);

            // The prompt appears from the second pair on, and only once. It stays on screen until
            // the next ClearSpawned.
            if (i >= 2 && !skipPromptShown)
            {
                skipPromptShown = true;

                CreateFullscreenText(
                    "SkipPrompt",
                    "чтобы пропустить, зажми ЛКМ",
                    GetBottomRightPosition(),
                    skipFontSize,
                    TextAlignmentOptions.Right
                ).rectTransform.sizeDelta = new Vector2(5.5f, 1f);
            }

            // Yielding an IEnumerator makes Unity run it as a nested coroutine, so this waits for
            // the whole fade.
            yield return FadeTexts(first, second, 0f, 1f, poemLineFadeInDuration);

            float hold = 0f;

            // Counts frame time until the hold is over, leaving early once a skip is requested.
            while (hold < poemLineHoldDuration)
            {
                if (skipRequested)
                    break;

                hold += Time.deltaTime;
                yield return null;
            }

            // After a skip, FadeTexts breaks at once and sets alpha 0, so the pair disappears
            // without fading.
            yield return FadeTexts(first, second, 1f, 0f, poemLineFadeOutDuration);

            if (first != null)
                Destroy(first.gameObject);

            if (second != null)
                Destroy(second.gameObject);

            if (skipRequested)
                break;

            // Skipped when a skip is requested, because the loop has already ended above.
            yield return new WaitForSeconds(poemGapBetweenPairs);
        }

        // Cleared before leaving, since the routine is about to finish.
        openingRoutine = null;

        // ShowRulesThenStartRun sets startRunAfterRules to true, so this path always ends in a new
        // run after the last rules page.
        if (showRulesAfterOpening)
        {
            ShowRulesThenStartRun();
            yield break;
        }

        // Without the rules screen, the run starts straight away if that is allowed.
        if (startRunAfterRules && runManager != null)
        {
            runManager.BeginNewRun(startCharacterId);
        }
    }

    /// <summary>
    /// Creates one poem line as a child of this view and registers it for ClearSpawned. Word wrap
    /// is off and overflow is allowed, so a long line runs past the rect instead of breaking onto a
    /// second line.
    /// </summary>
    private TextMeshPro CreatePoemLineText(string objectName, string text, Vector3 localPosition)
    {
        GameObject textObject = new GameObject(objectName);
        textObject.transform.SetParent(transform, false);
        textObject.transform.localPosition = localPosition;
        textObject.transform.localRotation = Quaternion.identity;
        textObject.transform.localScale = Vector3.one;

        spawnedObjects.Add(textObject);

        TextMeshPro tmp = textObject.AddComponent<TextMeshPro>();
        tmp.text = text;
        tmp.fontSize = poemFontSize;
        tmp.color = textColor;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.enableWordWrapping = false;
        tmp.overflowMode = TextOverflowModes.Overflow;

        // Width comes from the camera; height is one line's height.
        tmp.rectTransform.sizeDelta = new Vector2(GetPoemTextWidth(), poemSingleLineHeight);

        ApplyCustomFont(tmp);
        SetSortingOrder(textObject, textSortingOrder);

        return tmp;
    }

    /// <summary>
    /// Picks a random centre for a pair so that both lines and the margins stay inside the camera
    /// view. For example, with orthographic size 5 and aspect 16:9, height is 10 and width is
    /// 17.78. The line width is 12.8, and the half-width is 6.4. X then ranges over -1.24 to 1.24,
    /// and the centre's Y over -3.025 to 3.025.
    /// </summary>
    private void GetPoemPairPositions(out Vector3 topLinePosition, out Vector3 bottomLinePosition)
    {
        CacheRefs();

        float pairSpacing = Mathf.Max(0.35f, poemPairLineSpacing);

        // Without an orthographic camera, the centre is drawn from fixed ranges around this view's
        // origin.
        if (targetCamera == null || !targetCamera.orthographic)
        {
            float centerX = Random.Range(-4.25f, 4.25f);
            float centerY = Random.Range(-2.2f, 2.2f);

            topLinePosition = new Vector3(centerX, centerY + pairSpacing * 0.5f, 0f);
            bottomLinePosition = new Vector3(centerX, centerY - pairSpacing * 0.5f, 0f);
            return;
        }

        float height = targetCamera.orthographicSize * 2f;
        float width = height * targetCamera.aspect;

        float textWidth = GetPoemTextWidth();
        // The half-width is capped at the safe share of half the screen. The fit still works when
        // the text width is the minimum of 6.
        float halfTextWidth = Mathf.Min(textWidth * 0.5f, width * 0.5f * poemHorizontalSafeFactor);

        // Half the pair spacing plus half a line's height: the distance from the pair's centre to
        // its outer edge.
        float pairHalfHeight = pairSpacing * 0.5f + poemSingleLineHeight * 0.5f;

        float minX = -width * 0.5f + poemScreenMarginX + halfTextWidth;
        float maxX = width * 0.5f - poemScreenMarginX - halfTextWidth;

        float minY = -height * 0.5f + poemScreenMarginY + pairHalfHeight;
        float maxY = height * 0.5f - poemScreenMarginY - pairHalfHeight;

        // When the margins leave no room on an axis, the pair is centred on that axis.
        float centerXValue = minX <= maxX ? Random.Range(minX, maxX) : 0f;
        float centerYValue = minY <= maxY ? Random.Range(minY, maxY) : 0f;

        topLinePosition = new Vector3(centerXValue, centerYValue + pairSpacing * 0.5f, 0f);
        bottomLinePosition = new Vector3(centerXValue, centerYValue - pairSpacing * 0.5f, 0f);
    }

    /// <summary>
    /// Line width for the poem: the safe share of the camera width, never less than 6. For a camera
    /// width of 17.78 this gives 12.8.
    /// </summary>
    private float GetPoemTextWidth()
    {
        CacheRefs();

        if (targetCamera == null || !targetCamera.orthographic)
            return poemFallbackWidth;

        float height = targetCamera.orthographicSize * 2f;
        float width = height * targetCamera.aspect;

        return Mathf.Max(6f, width * poemHorizontalSafeFactor);
    }

    /// <summary>
    /// Draws the current rules page on the fullscreen overlay. forceBlack is false, so a configured
    /// background sprite may be used here.
    /// </summary>
    private void RebuildRulesScreen()
    {
        ClearSpawned();
        CreateFullscreenBackground(false);

        // Clamped so that a stale page index cannot go out of range of the arrays.
        int page = Mathf.Clamp(rulesPageIndex, 0, rulesTitles.Length - 1);

        CreateFullscreenText(
            "RulesTitle",
            rulesTitles[page],
            new Vector3(0f, rulesTitleY, 0f),
            rulesTitleFontSize,
            TextAlignmentOptions.Center
        );

        CreateFullscreenText(
            "RulesBody",
            rulesBodies[page],
            new Vector3(0f, rulesBodyY, 0f),
            rulesBodyFontSize,
            TextAlignmentOptions.Center
        );

        // Pages before the last show the next-page label; the last page shows the closing label.
        string passLabel = page < rulesTitles.Length - 1 ? "Далее" : "окей";

        // The button advances pages through NextRulesPage. CanUsePassButton always allows it on
        // the rules screen, so it is never dimmed.
        CreateFullscreenPassButton(
            passLabel,
            new Vector3(0f, passButtonY, 0f),
            NextRulesPage
        );
    }

    /// <summary>
    /// Ignores clicks that arrive after the view has left the rules screen.
    /// </summary>
    private void NextRulesPage()
    {
        if (localScreenMode != LocalScreenMode.Rules)
            return;

        if (rulesPageIndex < rulesTitles.Length - 1)
        {
            rulesPageIndex++;
            RebuildRulesScreen();
            return;
        }

        // RunFlow is set before starting the run or rebuilding, so Rebuild is no longer blocked
        // and the run's events redraw the view.
        localScreenMode = LocalScreenMode.RunFlow;
        ClearSpawned();

        if (startRunAfterRules && runManager != null)
        {
            runManager.BeginNewRun(startCharacterId);
        }
        else
        {
            Rebuild();
        }
    }

    /// <summary>
    /// Shows the reward options in a centred row. A click toggles that option through the flow
    /// manager. For example, with 3 options and a spacing of 3.0, the offsets are -3, 0 and 3 from
    /// layoutCenterX.
    /// </summary>
    private void BuildRewardScreen(OccultRunState run)
    {
        CreateText("Title", "Награда", Centered(0f, titleY), titleFontSize);
        CreateText(
            "Description",
            $"Выбери {run.requiredRewardPickCount} из {run.rewardOptions.Count} карт.",
            Centered(0f, descriptionY),
            descriptionFontSize
        );

        if (run.rewardOptions == null)
            return;

        int count = run.rewardOptions.Count;
        float spacing = GetAdaptiveSpacing(count, rewardSpacing);
        float startX = -spacing * (count - 1) * 0.5f;

        for (int i = 0; i < count; i++)
        {
            // option is declared inside the loop body, so each click closure keeps its own option
            // rather than the last one.
            RunRewardOptionData option = run.rewardOptions[i];

            if (option == null)
                continue;

            Vector3 framePos = Centered(startX + spacing * i, rewardFrameY);

            GameObject frame = CreateFrame(
                "Reward_" + option.uid,
                option.uid,
                option.title,
                framePos,
                rewardFrameScale,
                () =>
                {
                    // Clicks are dropped while an event animation runs.
                    if (isAnimating)
                        return;

                    // This only changes run state; the run event that follows makes
                    // HandleRunChanged restyle the frames.
                    if (flowManager != null)
                        flowManager.ToggleRewardSelection(option.uid);
                }
            );

            // The card is placed under the frame's card anchor, so it moves and scales with the
            // frame.
            SpawnRewardCard(frame.transform, option, rewardCardScale);
        }

        // The button stays clickable, but it is dimmed and ignored until exactly the required
        // number of rewards is selected.
        CreatePassButton(
            "подтвердить",
            Centered(0f, passButtonY),
            HandlePassClicked
        );
    }

    /// <summary>
    /// Shows one frame per path choice. Depending on confirmPathOnFrameClick, a click either
    /// selects and confirms at once or waits for the pass button.
    /// </summary>
    private void BuildPathScreen(OccultRunState run)
    {
        CreateText("Title", "Выбор направления", Centered(0f, titleY), titleFontSize);
        CreateText("Description", "Выбери следующий путь.", Centered(0f, descriptionY), descriptionFontSize);

        if (run.pathChoices == null)
            return;

        int count = run.pathChoices.Count;
        float spacing = GetAdaptiveSpacing(count, pathSpacing);
        float startX = -spacing * (count - 1) * 0.5f;

        for (int i = 0; i < count; i++)
        {
            RunPathChoiceData choice = run.pathChoices[i];

            if (choice == null)
                continue;

            Vector3 framePos = Centered(startX + spacing * i, pathFrameY);

            CreateFrame(
                "Path_" + choice.uid,
                choice.uid,
                choice.title,
                framePos,
                pathFrameScale,
                () =>
                {
                    if (isAnimating)
                        return;

                    if (flowManager == null)
                        return;

                    // Selecting comes before confirming, so the confirm acts on the choice that
                    // was just clicked.
                    flowManager.SelectPathChoice(choice.uid);

                    if (confirmPathOnFrameClick)
                        flowManager.ConfirmPathChoice();
                }
            );
        }

        if (!confirmPathOnFrameClick)
        {
            CreatePassButton(
                "подтвердить",
                Centered(0f, passButtonY),
                HandlePassClicked
            );
        }
    }

    /// <summary>
    /// Shows the current event's title, description and card options. It adds element buttons only
    /// for ElementUpgrade and the offered card only for Exchange. With no current event, not even
    /// the pass button is created.
    /// </summary>
    private void BuildEventScreen(OccultRunState run)
    {
        RunEventState ev = run.currentEvent;

        if (ev == null)
            return;

        CreateText("Title", ev.title, Centered(0f, titleY), titleFontSize);
        CreateText("Description", ev.description, Centered(0f, descriptionY), descriptionFontSize);

        BuildEventCardOptions(run, ev);

        if (ev.eventType == RunPathNodeType.ElementUpgrade)
            BuildElementOptions(ev);

        if (ev.eventType == RunPathNodeType.Exchange)
            BuildExchangeOffer(ev);

        CreatePassButton(
            "подтвердить",
            Centered(0f, passButtonY),
            HandlePassClicked
        );
    }

    /// <summary>
    /// The background goes on the overlay, but the texts stay under this view, centred by Centered.
    /// Their higher sorting order keeps them above the background. This screen has no button.
    /// </summary>
    private void BuildWinScreen()
    {
        CreateFullscreenBackground(false);
        CreateText("Title", "Ран завершён", Centered(0f, titleY), titleFontSize);
        CreateText(
            "Description",
            "Ты дошел до конца, но путь не замкнулся, \nЛес затаился, и идол проснулся.\nЧто ждёт героя за древним холмом -\nТы, Дух извне, узнаешь потом!\n\nспасибо, что сыграли",
            Centered(0f, 0.5f),
            descriptionFontSize
        );
    }

    /// <summary>
    /// Same layout as the win screen, plus a fullscreen button that restarts the run.
    /// </summary>
    private void BuildLoseScreen()
    {
        CreateFullscreenBackground(false);
        CreateText("Title", "Переиграть", Centered(0f, titleY), titleFontSize);
        CreateText(
            "Description",
            "До конца не дошел он сквозь чащу и тьму, \nЛес не открыл свою тайну ему.\nДух, пробудись - не окончен рассказ,\nПроведи героя тропою еще раз.",
            Centered(0f, 0.75f),
            descriptionFontSize
        );

        CreateFullscreenPassButton(
            "Переиграть",
            new Vector3(0f, passButtonY, 0f),
            RestartRun
        );
    }

    /// <summary>
    /// Clears the lose screen and sets RunFlow before starting the run, so the run's events can
    /// draw the next screen.
    /// </summary>
    private void RestartRun()
    {
        ClearSpawned();
        localScreenMode = LocalScreenMode.RunFlow;

        if (runManager != null)
        {
            runManager.BeginNewRun(startCharacterId);
        }
    }

    /// <summary>
    /// Looks up each offered uid in the player's deck and shows the card in a selectable frame. A
    /// uid with no card is skipped, but its slot still counts toward spacing, which leaves a gap in
    /// the row.
    /// </summary>
    private void BuildEventCardOptions(OccultRunState run, RunEventState ev)
    {
        if (ev.cardOptionUids == null)
            return;

        bool isElementUpgrade = ev.eventType == RunPathNodeType.ElementUpgrade;
        int count = ev.cardOptionUids.Count;

        float preferredSpacing = isElementUpgrade ? elementUpgradeCardSpacing : eventCardSpacing;
        float spacing = GetAdaptiveSpacing(count, preferredSpacing);
        float startX = -spacing * (count - 1) * 0.5f;

        // Element-upgrade events use their own row height, frame scale and card scale. Every other
        // event type shares the general event values.
        float cardFrameY = isElementUpgrade ? elementUpgradeCardFrameY : eventCardFrameY;
        Vector3 frameScale = isElementUpgrade ? elementUpgradeCardFrameScale : eventCardFrameScale;
        Vector3 cardScale = isElementUpgrade ? elementUpgradeCardScale : eventCardScale;

        for (int i = 0; i < count; i++)
        {
            string uid = ev.cardOptionUids[i];
            RuntimeCardInstance card = FindCard(run, uid);

            if (card == null)
                continue;

            Vector3 framePos = Centered(startX + spacing * i, cardFrameY);

            GameObject frame = CreateFrame(
                "EventCard_" + card.uid,
                card.uid,
                "",
                framePos,
                frameScale,
                () =>
                {
                    if (isAnimating)
                        return;

                    if (flowManager != null)
                        flowManager.SelectEventCard(card.uid);
                }
            );

            SpawnRuntimeCard(frame.transform, card, cardScale);
        }
    }

    /// <summary>
    /// Adds one button per element option. The element id is both the selectable key and the
    /// selection value, so IsUidSelected matches it against selectedElementId.
    /// </summary>
    private void BuildElementOptions(RunEventState ev)
    {
        if (ev.elementOptions == null)
            return;

        int count = ev.elementOptions.Count;
        float spacing = GetAdaptiveSpacing(count, elementIconSpacing);
        float startX = -spacing * (count - 1) * 0.5f;

        for (int i = 0; i < count; i++)
        {
            string elementId = ev.elementOptions[i];

            Vector3 buttonPos = Centered(startX + spacing * i, elementIconButtonY);

            GameObject button = CreateElementIconButton(
                "Element_" + elementId,
                elementId,
                buttonPos,
                () =>
                {
                    if (isAnimating)
                        return;

                    if (flowManager != null)
                        flowManager.SelectEventElement(elementId);
                }
            );

            // The icon is added after the button's own visuals have been hidden, so it stays
            // visible.
            SpawnElementIcon(button.transform, elementId);
        }
    }

    /// <summary>
    /// Shows the card the player would get from the exchange. It can be hovered but is not
    /// selectable, and it is not in cardViewsByUid.
    /// </summary>
    private void BuildExchangeOffer(RunEventState ev)
    {
        if (ev.exchangeOffer == null)
            return;

        CreateText(
            "ExchangeOfferText",
            "Получишь:",
            Centered(0f, exchangeOfferY + 0.5f),
            descriptionFontSize
        );

        GameObject offerRoot = new GameObject("ExchangeOfferCard");
        offerRoot.transform.SetParent(transform, false);
        offerRoot.transform.localPosition = Centered(0f, exchangeOfferY);
        offerRoot.transform.localRotation = Quaternion.identity;
        offerRoot.transform.localScale = Vector3.one;

        spawnedObjects.Add(offerRoot);

        // Without a card prefab, the empty root stays and only the label shows.
        if (cardPrefab == null)
            return;

        CardView card = Instantiate(cardPrefab, offerRoot.transform);
        card.name = "ExchangeOfferCardView";
        card.transform.localPosition = Vector3.zero;
        card.transform.localRotation = Quaternion.identity;
        card.transform.localScale = exchangeOfferCardScale;

        card.RenderFace(ev.exchangeOffer.elementId, ev.exchangeOffer.value, ev.exchangeOffer.isJoker);
        ApplyCustomFontToChildren(card.gameObject);
        SetSortingOrder(card.gameObject, cardSortingOrder);
        // Runs last, after position, scale, face and sorting are set.
        card.CaptureLayoutState();

        hoverCardViews.Add(card);
    }

    /// <summary>
    /// Spawns a frame, multiplies its prefab scale and registers it under its uid. The base scale
    /// is recorded before any selection scaling. Returns null and logs an error when the prefab is
    /// missing.
    /// </summary>
    private GameObject CreateFrame(
        string objectName,
        string selectableUid,
        string title,
        Vector3 localPosition,
        Vector3 scaleMultiplier,
        UnityEngine.Events.UnityAction clickAction
    )
    {
        if (frameButtonPrefab == null)
        {
            Debug.LogError("[RunMovementScreenView] frameButtonPrefab is not assigned.");
            return null;
        }

        GameObject frame = Instantiate(frameButtonPrefab, transform);
        frame.name = objectName;
        frame.transform.localPosition = localPosition;
        frame.transform.localRotation = Quaternion.identity;

        frame.transform.localScale = Vector3.Scale(frame.transform.localScale, scaleMultiplier);

        spawnedObjects.Add(frame);

        // The uid registered here links the frame to the run's selection state in
        // RefreshSelectionVisuals and to the event animations.
        selectableObjectsByUid[selectableUid] = frame;
        baseScalesByUid[selectableUid] = frame.transform.localScale;

        ApplyCustomFontToChildren(frame);
        SetSortingOrder(frame, frameSortingOrder);

        SceneButton2D button = frame.GetComponent<SceneButton2D>();

        if (button != null)
        {
            button.SetTitle(title);
            button.SetClickAction(clickAction, true);
            button.SetInteractable(true);
        }

        return frame;
    }

    /// <summary>
    /// Like CreateFrame, but uses the element button prefab, its own scale and an empty title. When
    /// hideElementButtonVisuals is set, the prefab's own graphics are hidden.
    /// </summary>
    private GameObject CreateElementIconButton(
        string objectName,
        string selectableUid,
        Vector3 localPosition,
        UnityEngine.Events.UnityAction clickAction
    )
    {
        GameObject sourcePrefab = elementButtonPrefab != null ? elementButtonPrefab : frameButtonPrefab;

        if (sourcePrefab == null)
        {
            Debug.LogError("[RunMovementScreenView] elementButtonPrefab/frameButtonPrefab is not assigned.");
            return null;
        }

        GameObject button = Instantiate(sourcePrefab, transform);
        button.name = objectName;
        button.transform.localPosition = localPosition;
        button.transform.localRotation = Quaternion.identity;
        button.transform.localScale = Vector3.Scale(button.transform.localScale, elementButtonScale);

        spawnedObjects.Add(button);

        selectableObjectsByUid[selectableUid] = button;
        baseScalesByUid[selectableUid] = button.transform.localScale;

        ApplyCustomFontToChildren(button);
        SetSortingOrder(button, frameSortingOrder);

        SceneButton2D sceneButton = button.GetComponent<SceneButton2D>();

        if (sceneButton != null)
        {
            sceneButton.SetTitle("");
            sceneButton.SetClickAction(clickAction, true);
            sceneButton.SetInteractable(true);
        }

        if (hideElementButtonVisuals)
        {
            HideExistingButtonVisuals(button);
        }

        return button;
    }

    /// <summary>
    /// Spawns an in-run pass button under this view. It becomes currentPassButton and replaces any
    /// earlier reference.
    /// </summary>
    private GameObject CreatePassButton(
        string title,
        Vector3 localPosition,
        UnityEngine.Events.UnityAction clickAction
    )
    {
        if (passButtonPrefab == null)
        {
            Debug.LogError("[RunMovementScreenView] passButtonPrefab is not assigned.");
            return null;
        }

        GameObject button = Instantiate(passButtonPrefab, transform);
        button.name = "BTN_Pass_Generated";
        button.transform.localPosition = localPosition;
        button.transform.localRotation = Quaternion.identity;

        spawnedObjects.Add(button);

        ApplyCustomFontToChildren(button);
        SetSortingOrder(button, frameSortingOrder);

        currentPassButton = button.GetComponent<SceneButton2D>();

        if (currentPassButton != null)
        {
            currentPassButton.SetTitle(title);
            currentPassButton.SetClickAction(clickAction, true);
            currentPassButton.SetInteractable(true);
        }

        return button;
    }

    /// <summary>
    /// Creates wrapped in-run text under this view, in a rect layoutWidth wide and 4 tall, and
    /// registers it for clearing.
    /// </summary>
    private TMP_Text CreateText(string objectName, string text, Vector3 localPosition, float fontSize)
    {
        GameObject textObject = new GameObject(objectName);
        textObject.transform.SetParent(transform, false);
        textObject.transform.localPosition = localPosition;
        textObject.transform.localRotation = Quaternion.identity;
        textObject.transform.localScale = Vector3.one;

        spawnedObjects.Add(textObject);

        TextMeshPro tmp = textObject.AddComponent<TextMeshPro>();
        tmp.text = text;
        tmp.fontSize = fontSize;
        tmp.color = textColor;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.enableWordWrapping = true;

        tmp.rectTransform.sizeDelta = new Vector2(layoutWidth, 4f);

        ApplyCustomFont(tmp);
        SetSortingOrder(textObject, textSortingOrder);

        return tmp;
    }

    /// <summary>
    /// Creates text under the fullscreen overlay in a fixed 13 by 4 rect, with the alignment the
    /// caller chooses.
    /// </summary>
    private TextMeshPro CreateFullscreenText(
        string objectName,
        string text,
        Vector3 localPosition,
        float fontSize,
        TextAlignmentOptions alignment
    )
    {
        GameObject textObject = new GameObject(objectName);
        textObject.transform.SetParent(GetSpawnParent(true), false);
        textObject.transform.localPosition = localPosition;
        textObject.transform.localRotation = Quaternion.identity;
        textObject.transform.localScale = Vector3.one;

        spawnedObjects.Add(textObject);

        TextMeshPro tmp = textObject.AddComponent<TextMeshPro>();
        tmp.text = text;
        tmp.fontSize = fontSize;
        tmp.color = textColor;
        tmp.alignment = alignment;
        tmp.enableWordWrapping = true;
        tmp.rectTransform.sizeDelta = new Vector2(13f, 4f);

        ApplyCustomFont(tmp);
        SetSortingOrder(textObject, textSortingOrder);

        return tmp;
    }

    /// <summary>
    /// Spawns the pass button on the overlay, sorted 1000 above in-run frames, and makes it
    /// currentPassButton.
    /// </summary>
    private GameObject CreateFullscreenPassButton(
        string title,
        Vector3 localPosition,
        UnityEngine.Events.UnityAction clickAction
    )
    {
        if (passButtonPrefab == null)
        {
            Debug.LogError("[RunMovementScreenView] passButtonPrefab is not assigned.");
            return null;
        }

        GameObject button = Instantiate(passButtonPrefab, GetSpawnParent(true));
        button.name = "BTN_Fullscreen_Pass_Generated";
        button.transform.localPosition = localPosition;
        button.transform.localRotation = Quaternion.identity;

        spawnedObjects.Add(button);

        ApplyCustomFontToChildren(button);
        SetSortingOrder(button, frameSortingOrder + 1000);

        currentPassButton = button.GetComponent<SceneButton2D>();

        if (currentPassButton != null)
        {
            currentPassButton.SetTitle(title);
            currentPassButton.SetClickAction(clickAction, true);
            currentPassButton.SetInteractable(true);
        }

        return button;
    }

    /// <summary>
    /// The face comes straight from the option's element, value and joker flag, because a reward
    /// option is not yet a deck card.
    /// </summary>
    private void SpawnRewardCard(Transform frameTransform, RunRewardOptionData option, Vector3 localScale)
    {
        if (cardPrefab == null || frameTransform == null || option == null)
            return;

        Transform anchor = FindAnchor(frameTransform, cardAnchorName);

        CardView card = Instantiate(cardPrefab, anchor);
        card.name = "Card_" + option.uid;
        card.transform.localPosition = cardLocalPosition;
        card.transform.localRotation = Quaternion.identity;
        card.transform.localScale = localScale;

        card.RenderFace(option.elementId, option.value, option.isJoker);
        ApplyCustomFontToChildren(card.gameObject);
        SetSortingOrder(card.gameObject, cardSortingOrder);
        card.CaptureLayoutState();

        hoverCardViews.Add(card);
    }

    /// <summary>
    /// Renders a real deck card and records it by uid, so the replacement animation can find and
    /// fade it later.
    /// </summary>
    private void SpawnRuntimeCard(Transform frameTransform, RuntimeCardInstance card, Vector3 localScale)
    {
        if (cardPrefab == null || frameTransform == null || card == null)
            return;

        Transform anchor = FindAnchor(frameTransform, cardAnchorName);

        CardView cardView = Instantiate(cardPrefab, anchor);
        cardView.name = "Card_" + card.uid;
        cardView.transform.localPosition = cardLocalPosition;
        cardView.transform.localRotation = Quaternion.identity;
        cardView.transform.localScale = localScale;

        cardView.Render(card);
        ApplyCustomFontToChildren(cardView.gameObject);
        SetSortingOrder(cardView.gameObject, cardSortingOrder);
        cardView.CaptureLayoutState();

        hoverCardViews.Add(cardView);
        cardViewsByUid[card.uid] = cardView;
    }

    /// <summary>
    /// Places an element's icon under the button's icon anchor. With no icon for that id, it shows
    /// the element's title as text in the button's centre instead.
    /// </summary>
    private void SpawnElementIcon(Transform buttonTransform, string elementId)
    {
        if (buttonTransform == null)
            return;

        Sprite icon = GetElementIcon(elementId);

        if (icon == null)
        {
            TMP_Text fallback = CreateText(
                "ElementFallback_" + elementId,
                GetElementTitle(elementId),
                Vector3.zero,
                descriptionFontSize
            );

            // CreateText first parents the text to this view; it is moved under the button here.
            // With false as the second argument, its local values are kept, and its position is
            // then zeroed.
            fallback.transform.SetParent(buttonTransform, false);
            fallback.transform.localPosition = Vector3.zero;

            return;
        }

        Transform anchor = FindAnchor(buttonTransform, elementIconAnchorName);

        GameObject iconObject = new GameObject("Icon_" + elementId);
        iconObject.transform.SetParent(anchor, false);
        iconObject.transform.localPosition = iconLocalPosition;
        iconObject.transform.localRotation = Quaternion.identity;
        iconObject.transform.localScale = iconLocalScale;

        SpriteRenderer renderer = iconObject.AddComponent<SpriteRenderer>();
        renderer.sprite = icon;
        // Only this renderer gets iconSortingOrder, which keeps the icon above frames and cards.
        renderer.sortingOrder = iconSortingOrder;
    }

    /// <summary>
    /// The pass button stays interactable in every state, so the checks here are what actually
    /// block an early or invalid confirm.
    /// </summary>
    private void HandlePassClicked()
    {
        if (isAnimating)
            return;

        if (!CanUsePassButton())
            return;

        OccultRunState run = runManager != null ? runManager.CurrentRun : null;

        if (run == null || flowManager == null)
            return;

        // Rewards and paths confirm at once; events go through the animation routine first.
        switch (run.flowMode)
        {
            case RunFlowMode.RewardSelect:
                flowManager.ConfirmRewardSelection();
                break;

            case RunFlowMode.PathChoice:
                flowManager.ConfirmPathChoice();
                break;

            case RunFlowMode.Event:
                StartCoroutine(ConfirmEventWithAnimationRoutine());
                break;
        }
    }

    /// <summary>
    /// Plays the animation for the current event's type, waits briefly, then confirms through the
    /// flow manager and rebuilds. Event types without an animation get only the pause.
    /// </summary>
    private IEnumerator ConfirmEventWithAnimationRoutine()
    {
        if (flowManager == null || runManager == null || runManager.CurrentRun == null)
            yield break;

        OccultRunState run = runManager.CurrentRun;
        RunEventState ev = run.currentEvent;

        if (ev == null)
            yield break;

        // Checked before animating, so an event that cannot be confirmed plays no animation.
        if (!flowManager.CanConfirmCurrentEvent())
            yield break;

        // Set before anything yields, so clicks and run events in later frames are held off. The
        // pass button is dimmed at once.
        isAnimating = true;
        RefreshPassButtonState();

        switch (ev.eventType)
        {
            case RunPathNodeType.ElementUpgrade:
                yield return AnimateElementUpgrade(run, ev);
                break;

            case RunPathNodeType.ValueUpgrade:
                yield return AnimateValueUpgrade(run, ev);
                break;

            case RunPathNodeType.Exchange:
                yield return AnimateExchange(run, ev);
                break;

            case RunPathNodeType.DestroyForAttempt:
                yield return AnimateDestroy(run, ev);
                break;
        }

        yield return new WaitForSeconds(eventApplyPause);

        // Cleared before confirming, so any run event from here on is handled normally instead of
        // being ignored.
        isAnimating = false;

        // When the confirm fails, nothing is rebuilt and only the pass button is restyled.
        if (!flowManager.ConfirmCurrentEvent())
        {
            RefreshPassButtonState();
            yield break;
        }

        if (runManager != null && runManager.CurrentRun != null)
        {
            // The screen is rebuilt here directly. This replaces the animated scales and alphas
            // with fresh objects even when the flow mode stays the same.
            lastRenderedMode = RunFlowMode.None;
            Rebuild();
        }
    }

    /// <summary>
    /// The preview keeps the card's value and joker flag and swaps in the chosen element. The
    /// floating label is that element's title.
    /// </summary>
    private IEnumerator AnimateElementUpgrade(OccultRunState run, RunEventState ev)
    {
        RuntimeCardInstance card = FindCard(run, ev.selectedCardUid);

        if (card == null)
            yield break;

        yield return AnimateCardReplacement(
            ev.selectedCardUid,
            ev.selectedElementId,
            card.value,
            card.isJoker,
            GetElementTitle(ev.selectedElementId)
        );
    }

    /// <summary>
    /// The preview's value is the current value plus one, capped at 5. For example, 3 becomes 4 and
    /// the label reads 3 → 4, while 5 stays 5. Only the preview changes here; the deck changes
    /// later through ConfirmCurrentEvent.
    /// </summary>
    private IEnumerator AnimateValueUpgrade(OccultRunState run, RunEventState ev)
    {
        RuntimeCardInstance card = FindCard(run, ev.selectedCardUid);

        if (card == null)
            yield break;

        int newValue = Mathf.Min(5, card.value + 1);

        yield return AnimateCardReplacement(
            ev.selectedCardUid,
            card.elementId,
            newValue,
            card.isJoker,
            $"{card.value} → {newValue}"
        );
    }

    /// <summary>
    /// The preview shows the offered card in place of the selected one.
    /// </summary>
    private IEnumerator AnimateExchange(OccultRunState run, RunEventState ev)
    {
        if (ev.exchangeOffer == null)
            yield break;

        yield return AnimateCardReplacement(
            ev.selectedCardUid,
            ev.exchangeOffer.elementId,
            ev.exchangeOffer.value,
            ev.exchangeOffer.isJoker,
            "обмен"
        );
    }

    /// <summary>
    /// Shrinks the selected card's frame toward 35 % of its size with an overshooting ease and
    /// fades it to 0.15 alpha. It is skipped when the selected uid has no frame.
    /// </summary>
    private IEnumerator AnimateDestroy(OccultRunState run, RunEventState ev)
    {
        if (!selectableObjectsByUid.TryGetValue(ev.selectedCardUid, out GameObject frame) || frame == null)
            yield break;

        Vector3 baseScale = frame.transform.localScale;
        Vector3 targetScale = baseScale * 0.35f;

        float elapsed = 0f;

        while (elapsed < eventApplyAnimationDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / eventApplyAnimationDuration);
            // EaseOutBack goes past 1 in the middle of the animation. LerpUnclamped lets the scale
            // dip below the target briefly: at an eased value of about 1.1, the scale is about
            // 0.285 times the base.
            float eased = EaseOutBack(t);

            frame.transform.localScale = Vector3.LerpUnclamped(baseScale, targetScale, eased);
            SetAlpha(frame, Mathf.Lerp(1f, 0.15f, t));

            yield return null;
        }
    }

    /// <summary>
    /// Fades in a preview of the new card over the selected frame's anchor while the old card fades
    /// out, the frame pulses and a label rises. Nothing in the deck is changed here.
    /// </summary>
    private IEnumerator AnimateCardReplacement(
        string selectedUid,
        string newElementId,
        int newValue,
        bool newIsJoker,
        string floatingText
    )
    {
        if (!selectableObjectsByUid.TryGetValue(selectedUid, out GameObject frame) || frame == null)
            yield break;

        Transform anchor = FindAnchor(frame.transform, cardAnchorName);

        // The old card may be missing; the preview and the pulse still play without it.
        cardViewsByUid.TryGetValue(selectedUid, out CardView oldCard);

        if (oldCard != null)
            oldCard.SetHovered(false);

        if (cardPrefab == null)
            yield break;

        Vector3 previewTargetScale = GetPreviewCardScaleForCurrentEvent();

        CardView preview = Instantiate(cardPrefab, anchor);
        preview.name = "AnimatedReplacementPreview";
        preview.transform.localPosition = cardLocalPosition;
        preview.transform.localRotation = Quaternion.identity;
        // The preview grows from 65 % to 112 % of the scale the event uses for its cards, then
        // stays at that size until the rebuild.
        preview.transform.localScale = previewTargetScale * 0.65f;
        preview.RenderFace(newElementId, newValue, newIsJoker);
        ApplyCustomFontToChildren(preview.gameObject);
        SetSortingOrder(preview.gameObject, animatedPreviewSortingOrder);
        SetAlpha(preview.gameObject, 0f);

        // The label starts 0.65 world units above the anchor.
        TMP_Text floatTmp = CreateFloatingText(floatingText, anchor.position + new Vector3(0f, 0.65f, 0f));

        Vector3 previewStartScale = previewTargetScale * 0.65f;
        Vector3 previewBigScale = previewTargetScale * 1.12f;
        Vector3 frameBaseScale = frame.transform.localScale;
        Vector3 framePulseScale = frameBaseScale * 1.12f;

        float elapsed = 0f;

        while (elapsed < eventApplyAnimationDuration)
        {
            elapsed += Time.deltaTime;
            float rawT = Mathf.Clamp01(elapsed / eventApplyAnimationDuration);
            float t = EaseOutBack(rawT);

            preview.transform.localScale = Vector3.LerpUnclamped(
                previewStartScale,
                previewBigScale,
                t
            );

            SetAlpha(preview.gameObject, rawT);

            if (oldCard != null)
                SetAlpha(oldCard.gameObject, Mathf.Lerp(1f, 0.12f, rawT));

            // The sine is 0 at both ends and peaks at the halfway point. The frame swells to 112 %
            // and comes back to its starting scale.
            frame.transform.localScale = Vector3.Lerp(
                frameBaseScale,
                framePulseScale,
                Mathf.Sin(rawT * Mathf.PI)
            );

            if (floatTmp != null)
            {
                Vector3 pos = floatTmp.transform.position;
                // Frame time is used, so the label rises floatingTextRise units per second
                // whatever the frame rate.
                pos.y += Time.deltaTime * floatingTextRise;
                floatTmp.transform.position = pos;

                Color c = floatTmp.color;
                c.a = 1f - rawT;
                floatTmp.color = c;
            }

            yield return null;
        }

        // The floating label is destroyed here when the animation ends. It is in spawnedObjects
        // as well, so an animation cut short leaves none behind.
        if (floatTmp != null)
            Destroy(floatTmp.gameObject);
    }

    /// <summary>
    /// The floating label is not parented and is placed directly in world space, so it does not
    /// inherit the frame's pulse.
    /// </summary>
    private TMP_Text CreateFloatingText(string text, Vector3 worldPosition)
    {
        GameObject textObject = new GameObject("FloatingChangeText");
        spawnedObjects.Add(textObject);
        textObject.transform.position = worldPosition;
        textObject.transform.rotation = Quaternion.identity;
        textObject.transform.localScale = Vector3.one;

        TextMeshPro tmp = textObject.AddComponent<TextMeshPro>();
        tmp.text = text;
        tmp.fontSize = floatingTextFontSize;
        tmp.color = textColor;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.enableWordWrapping = false;
        tmp.rectTransform.sizeDelta = new Vector2(5f, 1.5f);

        ApplyCustomFont(tmp);
        SetSortingOrder(textObject, animatedPreviewSortingOrder + 10);

        return tmp;
    }

    /// <summary>
    /// Matches the preview to the card scale that BuildEventCardOptions used for this event type.
    /// </summary>
    private Vector3 GetPreviewCardScaleForCurrentEvent()
    {
        OccultRunState run = runManager != null ? runManager.CurrentRun : null;

        if (run == null || run.currentEvent == null)
            return eventCardScale;

        if (run.currentEvent.eventType == RunPathNodeType.ElementUpgrade)
            return elementUpgradeCardScale;

        return eventCardScale;
    }

    /// <summary>
    /// Recomputes scale and alpha for every registered selectable from its base scale and the run's
    /// selection. Calling it repeatedly gives the same result.
    /// </summary>
    private void RefreshSelectionVisuals()
    {
        OccultRunState run = runManager != null ? runManager.CurrentRun : null;

        if (run == null)
            return;

        foreach (KeyValuePair<string, GameObject> pair in selectableObjectsByUid)
        {
            string uid = pair.Key;
            GameObject obj = pair.Value;

            if (obj == null)
                continue;

            bool selected = IsUidSelected(run, uid);
            // Objects without a recorded base scale fall back to a scale of one.
            Vector3 baseScale = baseScalesByUid.ContainsKey(uid) ? baseScalesByUid[uid] : Vector3.one;

            bool eventCard =
                run.flowMode == RunFlowMode.Event &&
                run.currentEvent != null &&
                run.currentEvent.selectedCardUid == uid;

            float scaleMultiplier = selected ? selectedScaleMultiplier : 1f;

            // The card chosen in an event gets the event multiplier, 1.25 rather than 1.08. It is
            // computed from the same base scale.
            if (eventCard)
                scaleMultiplier = selectedEventCardScaleMultiplier;

            obj.transform.localScale = baseScale * scaleMultiplier;
            SetAlpha(obj, selected ? selectedAlpha : unselectedAlpha);
        }
    }

    /// <summary>
    /// Keeps the button clickable and only changes its text alpha: 1 when it can be used, 0.55 when
    /// it cannot.
    /// </summary>
    private void RefreshPassButtonState()
    {
        if (currentPassButton == null)
            return;

        currentPassButton.SetInteractable(true);

        bool canUse = CanUsePassButton();

        TMP_Text[] texts = currentPassButton.GetComponentsInChildren<TMP_Text>(true);

        for (int i = 0; i < texts.Length; i++)
        {
            if (texts[i] == null)
                continue;

            Color c = texts[i].color;
            c.a = canUse ? 1f : 0.55f;
            texts[i].color = c;
        }
    }

    /// <summary>
    /// Tells whether a press should count. It is false during animations, and the rules screen is
    /// checked before the run so its pages work without a run.
    /// </summary>
    private bool CanUsePassButton()
    {
        if (isAnimating)
            return false;

        OccultRunState run = runManager != null ? runManager.CurrentRun : null;

        if (localScreenMode == LocalScreenMode.Rules)
            return true;

        if (run == null)
            return false;

        switch (run.flowMode)
        {
            case RunFlowMode.RewardSelect:
                // The selection must match the required count exactly; for example, 1 of 2
                // required picks keeps the button dimmed.
                return run.selectedRewardOptionIds != null &&
                       run.selectedRewardOptionIds.Count == run.requiredRewardPickCount;

            case RunFlowMode.PathChoice:
                return !string.IsNullOrWhiteSpace(run.selectedPathChoiceId);

            case RunFlowMode.Event:
                return flowManager != null && flowManager.CanConfirmCurrentEvent();

            // The other modes, including win and lose, never block the button.
            default:
                return true;
        }
    }

    /// <summary>
    /// Applies the current mode's selection rule to a uid. Blank uids and modes without selection
    /// are never selected.
    /// </summary>
    private bool IsUidSelected(OccultRunState run, string uid)
    {
        if (run == null || string.IsNullOrWhiteSpace(uid))
            return false;

        switch (run.flowMode)
        {
            case RunFlowMode.RewardSelect:
                return run.selectedRewardOptionIds != null && run.selectedRewardOptionIds.Contains(uid);

            case RunFlowMode.PathChoice:
                return run.selectedPathChoiceId == uid;

            case RunFlowMode.Event:
                if (run.currentEvent == null)
                    return false;

                // In events, a deck card uid and an element id are both checked, so a selected
                // element button highlights the same way as a selected card.
                return
                    run.currentEvent.selectedCardUid == uid ||
                    run.currentEvent.selectedElementId == uid;

            default:
                return false;
        }
    }

    /// <summary>
    /// Runs only on run screens. It asks the shared 2D cursor for a world point and marks each card
    /// as hovered or not.
    /// </summary>
    private void UpdateCardHoverWiggle()
    {
        if (localScreenMode != LocalScreenMode.RunFlow)
            return;

        Cursor2D cursor = Cursor2D.Instance;

        if (cursor == null)
            return;

        // Refreshed before reading, so the position comes from this frame.
        cursor.Refresh();

        // With no mouse or no world point, every card is unhovered rather than left in its last
        // state.
        if (!cursor.HasMouse || !cursor.TryGetWorldPosition(out Vector2 worldPoint))
        {
            for (int i = 0; i < hoverCardViews.Count; i++)
            {
                if (hoverCardViews[i] != null)
                    hoverCardViews[i].SetHovered(false);
            }

            return;
        }

        for (int i = 0; i < hoverCardViews.Count; i++)
        {
            CardView card = hoverCardViews[i];

            if (card == null)
                continue;

            // Each card is tested on its own, so overlapping cards can all be hovered at once.
            bool hovered = card.ContainsWorldPoint(worldPoint);
            card.SetHovered(hovered);

            if (hovered)
                card.SetHoverPointerWorld(worldPoint);
        }
    }

    /// <summary>
    /// Reads the Input System mouse during the poem only. With no mouse connected, the poem cannot
    /// be skipped.
    /// </summary>
    private void UpdateOpeningSkipInput()
    {
        if (localScreenMode != LocalScreenMode.OpeningPoem)
            return;

        Mouse mouse = Mouse.current;

        if (mouse == null)
            return;

        if (mouse.leftButton.isPressed)
        {
            leftHoldTime += Time.deltaTime;
        }
        else
        {
            leftHoldTime = 0f;
        }

        // Once set, skipRequested stays true until OpeningRoutine starts again.
        if (leftHoldTime >= skipHoldSeconds)
        {
            skipRequested = true;
        }
    }

    /// <summary>
    /// Splits the poem into lines and drops the blank stanza breaks. A verbatim string keeps the
    /// source file's line endings, so a trailing carriage return is removed from each line.
    /// </summary>
    private List<string> BuildPoemLines()
    {
        string[] rawLines = PoemText.Split('\n');
        List<string> lines = new List<string>();

        for (int i = 0; i < rawLines.Length; i++)
        {
            string line = rawLines[i];

            if (string.IsNullOrWhiteSpace(line))
                continue;

            lines.Add(line.TrimEnd('\r'));
        }

        return lines;
    }

    /// <summary>
    /// Lerps the alpha of both lines together; a null line is ignored. A duration of zero or less
    /// jumps straight to the target.
    /// </summary>
    private IEnumerator FadeTexts(
        TextMeshPro first,
        TextMeshPro second,
        float from,
        float to,
        float duration
    )
    {
        if (duration <= 0f)
        {
            SetTextAlpha(first, to);
            SetTextAlpha(second, to);
            yield break;
        }

        float elapsed = 0f;

        while (elapsed < duration)
        {
            // A skip stops the fade partway through.
            if (skipRequested)
                break;

            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            float value = Mathf.Lerp(from, to, t);

            SetTextAlpha(first, value);
            SetTextAlpha(second, value);

            yield return null;
        }

        // The target is set again after the loop, so a skip still leaves the exact final alpha.
        SetTextAlpha(first, to);
        SetTextAlpha(second, to);
    }

    /// <summary>
    /// Always uses the tinted one-pixel sprite, sized by FitFullscreenObject.
    /// </summary>
    private void CreateFullscreenBackground()
    {
        GameObject obj = new GameObject("FullscreenBlackBackground");
        obj.transform.SetParent(GetSpawnParent(true), false);
        obj.transform.localPosition = Vector3.zero;
        obj.transform.localRotation = Quaternion.identity;
        obj.transform.localScale = Vector3.one;

        spawnedObjects.Add(obj);

        SpriteRenderer renderer = obj.AddComponent<SpriteRenderer>();
        renderer.sprite = CreateOnePixelSprite();
        renderer.color = fullscreenBackgroundColor;
        renderer.sortingOrder = fullscreenBackgroundSortingOrder;

        FitFullscreenObject(obj.transform);
    }

    /// <summary>
    /// forceBlack, a disabled sprite option or no sprite available each lead to the tinted pixel;
    /// otherwise the configured sprite is used. The object is named after the path taken.
    /// </summary>
    private void CreateFullscreenBackground(bool forceBlack)
    {
        GameObject obj = new GameObject(forceBlack ? "FullscreenBlackBackground" : "FullscreenSpriteBackground");
        obj.transform.SetParent(GetSpawnParent(true), false);
        obj.transform.localPosition = Vector3.zero;
        obj.transform.localRotation = Quaternion.identity;
        obj.transform.localScale = Vector3.one;

        spawnedObjects.Add(obj);

        SpriteRenderer renderer = obj.AddComponent<SpriteRenderer>();
        renderer.sortingOrder = fullscreenBackgroundSortingOrder;

        Sprite backgroundSprite = GetFullscreenBackgroundSprite();

        if (forceBlack || !useSpriteBackgroundForFullscreenScreens || backgroundSprite == null)
        {
            renderer.sprite = CreateOnePixelSprite();
            renderer.color = fullscreenBackgroundColor;

            FitFullscreenColorObject(obj.transform);
        }
        else
        {
            renderer.sprite = backgroundSprite;
            renderer.color = fullscreenBackgroundSpriteColor;

            FitFullscreenSpriteObject(obj.transform, backgroundSprite);
        }
    }

    /// <summary>
    /// A sprite assigned directly wins over the one taken from a scene renderer.
    /// </summary>
    private Sprite GetFullscreenBackgroundSprite()
    {
        if (fullscreenBackgroundSprite != null)
            return fullscreenBackgroundSprite;

        if (fullscreenBackgroundSpriteFromScene != null)
            return fullscreenBackgroundSpriteFromScene.sprite;

        return null;
    }

    /// <summary>
    /// The pixel sprite is one unit wide, so its scale is its size in world units. It is centred on
    /// the camera at this view's depth and made 1.25 times the camera view. For example, 17.78 by
    /// 10 becomes 22.2 by 12.5. Without an orthographic camera, it is 30 by 20 at the overlay
    /// origin.
    /// </summary>
    private void FitFullscreenColorObject(Transform target)
    {
        if (target == null)
            return;

        CacheRefs();

        if (targetCamera == null || !targetCamera.orthographic)
        {
            target.localPosition = Vector3.zero;
            target.localScale = new Vector3(30f, 20f, 1f);
            return;
        }

        float height = targetCamera.orthographicSize * 2f;
        float width = height * targetCamera.aspect;

        target.position = new Vector3(
            targetCamera.transform.position.x,
            targetCamera.transform.position.y,
            transform.position.z
        );

        target.localScale = new Vector3(width * 1.25f, height * 1.25f, 1f);
    }

    /// <summary>
    /// Scales the sprite uniformly to cover the camera view, cropping one axis, plus 5 % extra. For
    /// example, a 10 by 10 sprite on a 17.78 by 10 view gets max(1.778, 1.0) × 1.05 = 1.867.
    /// </summary>
    private void FitFullscreenSpriteObject(Transform target, Sprite sprite)
    {
        if (target == null || sprite == null)
            return;

        CacheRefs();

        if (targetCamera == null || !targetCamera.orthographic)
        {
            target.localPosition = Vector3.zero;
            target.localScale = Vector3.one;
            return;
        }

        float height = targetCamera.orthographicSize * 2f;
        float width = height * targetCamera.aspect;

        // The 0.0001 floor prevents division by zero for an empty sprite.
        float spriteWidth = Mathf.Max(0.0001f, sprite.bounds.size.x);
        float spriteHeight = Mathf.Max(0.0001f, sprite.bounds.size.y);

        float scaleX = width / spriteWidth;
        float scaleY = height / spriteHeight;

        float uniformScale = Mathf.Max(scaleX, scaleY) * 1.05f;

        target.position = new Vector3(
            targetCamera.transform.position.x,
            targetCamera.transform.position.y,
            transform.position.z
        );

        target.localScale = new Vector3(uniformScale, uniformScale, 1f);
    }

    /// <summary>
    /// Same fit as FitFullscreenColorObject, except that the fallback sets only the scale and
    /// leaves the position alone.
    /// </summary>
    private void FitFullscreenObject(Transform target)
    {
        if (target == null)
            return;

        CacheRefs();

        if (targetCamera == null || !targetCamera.orthographic)
        {
            target.localScale = new Vector3(30f, 20f, 1f);
            return;
        }

        float height = targetCamera.orthographicSize * 2f;
        float width = height * targetCamera.aspect;

        target.position = new Vector3(
            targetCamera.transform.position.x,
            targetCamera.transform.position.y,
            transform.position.z
        );

        target.localScale = new Vector3(width * 1.25f, height * 1.25f, 1f);
    }

    /// <summary>
    /// Anchors the skip prompt near the bottom-right. For a view 17.78 by 10, this gives x = 8.89 -
    /// 3.2 = 5.69 and y = -5 + 0.75 = -4.25, in the overlay's local space.
    /// </summary>
    private Vector3 GetBottomRightPosition()
    {
        CacheRefs();

        if (targetCamera == null || !targetCamera.orthographic)
            return new Vector3(3.8f, -3.25f, 0f);

        float height = targetCamera.orthographicSize * 2f;
        float width = height * targetCamera.aspect;

        float x = width * 0.5f - 3.2f;
        float y = -height * 0.5f + 0.75f;

        return new Vector3(x, y, 0f);
    }

    /// <summary>
    /// Linear search of the deck by uid; null entries are skipped. Returns null when the uid is
    /// absent.
    /// </summary>
    private RuntimeCardInstance FindCard(OccultRunState run, string uid)
    {
        if (run == null || run.playerDeck == null)
            return null;

        for (int i = 0; i < run.playerDeck.Count; i++)
        {
            RuntimeCardInstance card = run.playerDeck[i];

            if (card != null && card.uid == uid)
                return card;
        }

        return null;
    }

    /// <summary>
    /// Tries a direct child first, then a depth-first search of all descendants, and falls back to
    /// the root itself. A null root yields this view's transform.
    /// </summary>
    private Transform FindAnchor(Transform root, string anchorName)
    {
        if (root == null)
            return transform;

        if (!string.IsNullOrWhiteSpace(anchorName))
        {
            Transform direct = root.Find(anchorName);

            if (direct != null)
                return direct;
        }

        Transform recursive = FindChildByName(root, anchorName);

        if (recursive != null)
            return recursive;

        return root;
    }

    /// <summary>
    /// Depth-first, each child before its siblings, returning the first match. A blank name always
    /// returns null.
    /// </summary>
    private Transform FindChildByName(Transform parent, string childName)
    {
        if (parent == null || string.IsNullOrWhiteSpace(childName))
            return null;

        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);

            if (child.name == childName)
                return child;

            Transform found = FindChildByName(child, childName);

            if (found != null)
                return found;
        }

        return null;
    }

    /// <summary>
    /// Returns the preferred gap unless the row would be wider than layoutWidth. For example, 5
    /// items with a 3.0 gap and a width of 9.2 get 9.2 / 4 = 2.3. One item or none gets 0, which
    /// centres it.
    /// </summary>
    private float GetAdaptiveSpacing(int count, float preferredSpacing)
    {
        if (count <= 1)
            return 0f;

        float maxSpacing = layoutWidth / Mathf.Max(1, count - 1);
        return Mathf.Min(preferredSpacing, maxSpacing);
    }

    /// <summary>
    /// Shifts a row offset by layoutCenterX; z is always 0.
    /// </summary>
    private Vector3 Centered(float xOffset, float y)
    {
        return new Vector3(layoutCenterX + xOffset, y, 0f);
    }

    /// <summary>
    /// Ids outside these five return null, which sends SpawnElementIcon to its text fallback.
    /// </summary>
    private Sprite GetElementIcon(string elementId)
    {
        switch (elementId)
        {
            case "blood": return bloodIcon;
            case "bone": return boneIcon;
            case "spirit": return spiritIcon;
            case "ash": return ashIcon;
            case "shadow": return shadowIcon;
            default: return null;
        }
    }

    /// <summary>
    /// Unknown ids are returned unchanged as their own title.
    /// </summary>
    private string GetElementTitle(string elementId)
    {
        switch (elementId)
        {
            case "blood": return "Кровь";
            case "bone": return "Кость";
            case "spirit": return "Дух";
            case "ash": return "Пепел";
            case "shadow": return "Тень";
            case "none": return "Нет";
            default: return elementId;
        }
    }

    private void ApplyCustomFont(TMP_Text tmp)
    {
        if (tmp == null || customFont == null)
            return;

        tmp.font = customFont;
    }

    /// <summary>
    /// Covers inactive children as well, so text that a prefab enables later also gets the font.
    /// </summary>
    private void ApplyCustomFontToChildren(GameObject root)
    {
        if (!applyCustomFontToSpawnedPrefabs)
            return;

        if (root == null || customFont == null)
            return;

        TMP_Text[] texts = root.GetComponentsInChildren<TMP_Text>(true);

        for (int i = 0; i < texts.Length; i++)
            ApplyCustomFont(texts[i]);
    }

    /// <summary>
    /// Sprite renderers are only disabled, but texts have their whole object deactivated. Inactive
    /// children are included in both.
    /// </summary>
    private void HideExistingButtonVisuals(GameObject root)
    {
        if (root == null)
            return;

        SpriteRenderer[] renderers = root.GetComponentsInChildren<SpriteRenderer>(true);

        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] == null)
                continue;

            renderers[i].enabled = false;
        }

        TMP_Text[] texts = root.GetComponentsInChildren<TMP_Text>(true);

        for (int i = 0; i < texts.Length; i++)
        {
            if (texts[i] == null)
                continue;

            texts[i].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Gives every renderer under the root the same order, including the mesh renderers of
    /// TextMeshPro, so a prefab's inner layering is flattened.
    /// </summary>
    private void SetSortingOrder(GameObject root, int sortingOrder)
    {
        if (root == null)
            return;

        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);

        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] == null)
                continue;

            renderers[i].sortingOrder = sortingOrder;
        }
    }

    /// <summary>
    /// Sets the same clamped alpha on every sprite and text under the root, inactive ones included,
    /// and keeps their RGB colour.
    /// </summary>
    private void SetAlpha(GameObject root, float alpha)
    {
        if (root == null)
            return;

        float clamped = Mathf.Clamp01(alpha);

        SpriteRenderer[] renderers = root.GetComponentsInChildren<SpriteRenderer>(true);

        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] == null)
                continue;

            Color c = renderers[i].color;
            c.a = clamped;
            renderers[i].color = c;
        }

        TMP_Text[] texts = root.GetComponentsInChildren<TMP_Text>(true);

        for (int i = 0; i < texts.Length; i++)
        {
            if (texts[i] == null)
                continue;

            Color c = texts[i].color;
            c.a = clamped;
            texts[i].color = c;
        }
    }

    private void SetTextAlpha(TMP_Text tmp, float alpha)
    {
        if (tmp == null)
            return;

        Color c = tmp.color;
        c.a = Mathf.Clamp01(alpha);
        tmp.color = c;
    }

    /// <summary>
    /// Standard back ease-out with overshoot 1.70158. It gives 0 at t = 0 and 1 at t = 1, and peaks
    /// at about 1.1 near t = 0.6.
    /// </summary>
    private float EaseOutBack(float t)
    {
        float overshoot = 1.70158f;
        float adjusted = overshoot + 1f;

        return 1f + adjusted * Mathf.Pow(t - 1f, 3f) + overshoot * Mathf.Pow(t - 1f, 2f);
    }

    /// <summary>
    /// The pixel is white so the renderer colour alone decides the final tint. One sprite serves
    /// every screen, so no texture is left behind per background.
    /// </summary>
    private Sprite CreateOnePixelSprite()
    {
        if (onePixelSprite != null)
            return onePixelSprite;

        // A 1 by 1 texture in RGBA32 format without mipmaps.
        Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        texture.name = "GeneratedBlackTexture";
        texture.SetPixel(0, 0, Color.white);
        texture.Apply();

        // At 1 pixel per unit, the sprite is one world unit square. The centred pivot lets the fit
        // helpers place it on the camera centre.
        onePixelSprite = Sprite.Create(
            texture,
            new Rect(0f, 0f, 1f, 1f),
            new Vector2(0.5f, 0.5f),
            1f
        );

        return onePixelSprite;
    }

    /// <summary>
    /// Unity's Destroy takes effect at the end of the frame, while the lists and dictionaries are
    /// emptied at once. The pass button reference is dropped, so later refreshes skip it.
    /// </summary>
    private void ClearSpawned()
    {
        for (int i = 0; i < spawnedObjects.Count; i++)
        {
            if (spawnedObjects[i] == null)
                continue;

            Destroy(spawnedObjects[i]);
        }

        spawnedObjects.Clear();
        hoverCardViews.Clear();
        selectableObjectsByUid.Clear();
        baseScalesByUid.Clear();
        cardViewsByUid.Clear();
        currentPassButton = null;
    }

    /// <summary>
    /// false returns this view. true finds or creates the shared overlay root by name and caches it
    /// for later calls.
    /// </summary>
    private Transform GetSpawnParent(bool fullscreen)
    {
        if (!fullscreen)
            return transform;

        if (fullscreenOverlayRoot != null)
            return fullscreenOverlayRoot;

        // GameObject.Find sees only active objects. Any view that finds this root reuses it
        // instead of making a second one.
        GameObject existing = GameObject.Find("AUTO_FullscreenOverlay");

        if (existing == null)
        {
            existing = new GameObject("AUTO_FullscreenOverlay");
            existing.transform.position = Vector3.zero;
            existing.transform.rotation = Quaternion.identity;
            existing.transform.localScale = Vector3.one;
        }

        fullscreenOverlayRoot = existing.transform;
        return fullscreenOverlayRoot;
    }
}
