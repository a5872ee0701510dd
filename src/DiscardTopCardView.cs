/*
 * Shows one pile of the battle by spawning a single card prefab under a root transform: either the
 * face of the top discard card, or a card back for the discard or draw pile. It can also write
 * that pile's size into a separate text object. In play mode, enabling subscribes to the battle
 * manager's start and change events, rebuilds the card and renders; each event then re-renders
 * from the battle state it carries. Update polls the shared cursor each frame. When the current
 * phase allows a click, a press and release on the card's collider becomes a draw request on the
 * battle manager. The visual mode also decides what is counted and what a click requests, unless
 * those settings are overridden.
 */
using UnityEngine;

[ExecuteAlways]
public class DiscardTopCardView : MonoBehaviour
{
    /// <summary>
    /// Every lookup, duplicate removal and play-mode rebuild finds the card among cardRoot's
    /// children by this name alone, so any other child with this name is treated as the pile card.
    /// </summary>
    private const string SpawnedCardName = "SPAWNED_PILE_TOP_CARD";

    /// <summary>
    /// Controls whether the card is shown and how it is drawn. It also decides the count and click
    /// behaviour wherever those are left on AutoByMode.
    /// </summary>
    private enum PileVisualMode
    {
        TopDiscardFace,
        DiscardPileBack,
        DrawPileBack
    }

    private enum PileCountSource
    {
        /// <summary>
        /// AutoByMode counts the draw pile for DrawPileBack and the discard pile for the other two
        /// modes.
        /// </summary>
        AutoByMode,
        DrawPile,
        DiscardPile,
        None
    }

    private enum PileClickAction
    {
        /// <summary>
        /// AutoByMode requests a deck draw for DrawPileBack and a discard draw for the other two
        /// modes.
        /// </summary>
        AutoByMode,
        DrawFromDiscard,
        DrawFromDeck,
        None
    }

    [Header("Refs")]
    [SerializeField] private OccultBattleManager battleManager;

    [Tooltip("Card prefab with CardView and Collider2D.")]
    [SerializeField] private GameObject cardPrefab;

    [Tooltip("Where the pile visual card is spawned. If empty, this transform is used.")]
    [SerializeField] private Transform cardRoot;

    [Header("Mode")]
    [SerializeField] private PileVisualMode visualMode = PileVisualMode.TopDiscardFace;

    [Header("Layout")]
    [SerializeField] private float cardScale = 1f;
    /// <summary>
    /// This offset is added to the card view's captured sorting orders after each render so the
    /// pile card draws above its neighbours. It is taken back before the next capture.
    /// </summary>
    [SerializeField] private int sortingOrderOffset = 500;
    /// <summary>
    /// Shown whenever the resolved count is zero, which includes the case where there is no current
    /// battle.
    /// </summary>
    [SerializeField] private string emptyCountText = "0";

    [Header("Pile Count")]
    [Tooltip("External TMP for pile count. Do not assign TMP from CardPrefab / spawned card.")]
    [SerializeField] private TMPro.TMP_Text pileCountTmp;

    [Tooltip("What pile should this TMP count. For deck object use DrawPile. For discard object use DiscardPile.")]
    [SerializeField] private PileCountSource countSource = PileCountSource.AutoByMode;

    [Header("Interaction")]
    [SerializeField] private bool inputEnabled = true;
    [SerializeField] private PileClickAction clickAction = PileClickAction.AutoByMode;
    /// <summary>
    /// When true, the pile only accepts clicks while the battle phase is PlayerDrawChoice.
    /// </summary>
    [SerializeField] private bool onlyInteractiveDuringDrawChoice = true;
    /// <summary>
    /// This is the maximum distance between the press and release positions for them to count as a
    /// click. Pressing at (0,0) and releasing at (0.1,0.1) gives about 0.141, which clicks;
    /// releasing at (0.2,0) gives 0.2, which does not.
    /// </summary>
    [SerializeField] private float clickMaxWorldDistance = 0.15f;

    private GameObject spawnedCardObject;
    private CardView spawnedCardView;
    private Collider2D spawnedCardCollider;
    /// <summary>
    /// Holds the view that currently carries the sorting offset, so Render knows to subtract it
    /// before capturing the layout again.
    /// </summary>
    private CardView sortingOffsetCardView;

    /// <summary>
    /// Tracks hover so that SetHovered is only called when the hover state actually flips.
    /// </summary>
    private bool isHovered;
    /// <summary>
    /// Set when a left press lands on the card. It is cleared on release, when a release happens
    /// off the card, or when the pile is hidden or cannot be clicked.
    /// </summary>
    private bool pressedOnCard;
    private Vector2 pressWorldPosition;

    private void Awake()
    {
        CacheRefs();
    }

    private void OnEnable()
    {
        CacheRefs();

        // In play mode, any leftover named children are replaced by a fresh card before the first
        // render. Edit mode takes the queued-refresh path instead.
        if (Application.isPlaying)
        {
            Subscribe();
            RebuildSpawnedCardForPlayMode();
            Refresh();
            return;
        }

        QueueEditorRefresh();
    }

    private void Start()
    {
        CacheRefs();

        if (Application.isPlaying)
        {
            // Reuses the card spawned in OnEnable if it is still cached. Calling Subscribe a
            // second time adds no extra handler.
            EnsureCardSpawned();
            Subscribe();
            Refresh();
        }
    }

    private void Update()
    {
        if (!Application.isPlaying)
            return;

        HandleInput();
    }

    private void OnDisable()
    {
        ClearHover();

        // Only the event handlers are removed here; the spawned card stays until OnDestroy.
        if (battleManager != null)
        {
            battleManager.OnBattleStarted -= HandleBattleChanged;
            battleManager.OnBattleChanged -= HandleBattleChanged;
        }
    }

    private void OnDestroy()
    {
        DestroySpawnedCard();
    }

    private void OnValidate()
    {
        // Keeps the scale at 0.01 or more so the card never collapses to nothing, and keeps the
        // click distance non-negative.
        cardScale = Mathf.Max(0.01f, cardScale);
        clickMaxWorldDistance = Mathf.Max(0f, clickMaxWorldDistance);

        CacheRefs();
        QueueEditorRefresh();
    }

    private void CacheRefs()
    {
        // Falls back to the manager singleton, and to this object's own transform when no card
        // root is assigned.
        if (battleManager == null)
            battleManager = OccultBattleManager.Instance;

        if (cardRoot == null)
            cardRoot = transform;
    }

    private void Subscribe()
    {
        if (battleManager == null)
            battleManager = OccultBattleManager.Instance;

        if (battleManager == null)
            return;

        // Handlers are removed before being added so that Subscribe can run any number of times,
        // from both OnEnable and Start. Without this, each event would render twice.
        battleManager.OnBattleStarted -= HandleBattleChanged;
        battleManager.OnBattleChanged -= HandleBattleChanged;

        battleManager.OnBattleStarted += HandleBattleChanged;
        battleManager.OnBattleChanged += HandleBattleChanged;
    }

    private void HandleBattleChanged(OccultBattleState battle)
    {
        Render(battle);
    }

    [ContextMenu("Refresh")]
    public void Refresh()
    {
        if (battleManager == null)
            battleManager = OccultBattleManager.Instance;

        // A null battle still renders: the count shows emptyCountText and the card is hidden in
        // every mode.
        Render(battleManager != null ? battleManager.CurrentBattle : null);
    }

    private void RebuildSpawnedCardForPlayMode()
    {
        if (!Application.isPlaying)
            return;

        if (cardRoot == null)
            cardRoot = transform;

        // Destroys every child carrying the card name, including one saved with the scene, before
        // spawning a new card.
        for (int i = cardRoot.childCount - 1; i >= 0; i--)
        {
            Transform child = cardRoot.GetChild(i);

            if (child == null)
                continue;

            if (child.name == SpawnedCardName)
                Destroy(child.gameObject);
        }

        // The old references are cleared because Destroy is deferred until the end of the frame,
        // so they would otherwise still point at the doomed objects.
        spawnedCardObject = null;
        spawnedCardView = null;
        spawnedCardCollider = null;

        SpawnCard();
    }

    private void EnsureCardSpawned()
    {
        // Takes the cheap path when a card is already cached. Otherwise it adopts the first named
        // child, and only if that fails (no named child, or one without a CardView) does it prune
        // extras and spawn a new card.
        if (spawnedCardObject != null && spawnedCardView != null)
            return;

        TryFindExistingSpawnedCard();

        if (spawnedCardObject != null && spawnedCardView != null)
            return;

        RemoveDuplicateSpawnedCards();
        SpawnCard();
    }

    private void TryFindExistingSpawnedCard()
    {
        if (cardRoot == null)
            cardRoot = transform;

        spawnedCardObject = null;
        spawnedCardView = null;
        spawnedCardCollider = null;

        for (int i = 0; i < cardRoot.childCount; i++)
        {
            Transform child = cardRoot.GetChild(i);

            if (child == null)
                continue;

            if (child.name != SpawnedCardName)
                continue;

            spawnedCardObject = child.gameObject;
            spawnedCardView = spawnedCardObject.GetComponent<CardView>();
            spawnedCardCollider = spawnedCardObject.GetComponent<Collider2D>();

            // Falls back to CardView.CardCollider when the prefab root has no Collider2D of its
            // own.
            if (spawnedCardCollider == null && spawnedCardView != null)
                spawnedCardCollider = spawnedCardView.CardCollider;

            return;
        }
    }

    private void RemoveDuplicateSpawnedCards()
    {
        if (cardRoot == null)
            cardRoot = transform;

        // Walks backwards and keeps the first named child found from the end, destroying the rest.
        // With named children A, B, C, it keeps C and destroys B and A.
        bool keptOne = false;

        for (int i = cardRoot.childCount - 1; i >= 0; i--)
        {
            Transform child = cardRoot.GetChild(i);

            if (child == null)
                continue;

            if (child.name != SpawnedCardName)
                continue;

            if (!keptOne)
            {
                keptOne = true;
                continue;
            }

            DestroyObjectSafe(child.gameObject);
        }
    }

    private void SpawnCard()
    {
        // Without a prefab nothing is spawned, and Render then only updates the count text.
        if (cardPrefab == null)
            return;

        if (cardRoot == null)
            cardRoot = transform;

        spawnedCardObject = Instantiate(cardPrefab, cardRoot);
        spawnedCardObject.name = SpawnedCardName;
        spawnedCardObject.transform.localPosition = Vector3.zero;
        spawnedCardObject.transform.localRotation = Quaternion.identity;
        spawnedCardObject.transform.localScale = Vector3.one * cardScale;

        spawnedCardView = spawnedCardObject.GetComponent<CardView>();
        spawnedCardCollider = spawnedCardObject.GetComponent<Collider2D>();

        // A prefab without a CardView is destroyed at once, so the fields never point at an object
        // that cannot be rendered.
        if (spawnedCardView == null)
        {
            DestroySpawnedCard();
            return;
        }

        if (spawnedCardCollider == null)
            spawnedCardCollider = spawnedCardView.CardCollider;
    }

    private void DestroySpawnedCard()
    {
        if (spawnedCardObject == null)
            return;

        DestroyObjectSafe(spawnedCardObject);

        spawnedCardObject = null;
        spawnedCardView = null;
        spawnedCardCollider = null;
    }

    /// <summary>
    /// Destroy cannot be used outside play mode, so edit mode uses DestroyImmediate instead.
    /// </summary>
    private void DestroyObjectSafe(GameObject target)
    {
        if (target == null)
            return;

        if (Application.isPlaying)
            Destroy(target);
        else
            DestroyImmediate(target);
    }

    private void Render(OccultBattleState battle)
    {
        CacheRefs();
        EnsureCardSpawned();

        // The count is refreshed before the early return, so the text still updates when no card
        // could be spawned.
        RefreshCountTmp(battle);

        if (spawnedCardObject == null || spawnedCardView == null)
            return;

        // Re-parents the card and resets its transform on every render, so changes to cardScale or
        // cardRoot take effect and any stray movement is undone.
        spawnedCardObject.transform.SetParent(cardRoot, false);
        spawnedCardObject.transform.localPosition = Vector3.zero;
        spawnedCardObject.transform.localRotation = Quaternion.identity;
        spawnedCardObject.transform.localScale = Vector3.one * cardScale;

        BattleCardInstance topDiscardCard = GetTopDiscardCard(battle);

        bool show = ShouldShowSpawnedCard(battle, topDiscardCard);

        spawnedCardObject.SetActive(show);

        // A hidden card drops its hover and any pending press, so a click cannot complete on an
        // invisible pile.
        if (!show)
        {
            ClearHover();
            pressedOnCard = false;
            return;
        }

        RenderVisibleCard(battle, topDiscardCard);

        // Captures layout before applying the sorting offset, so the offset is added to the
        // captured base orders. The last render's offset is taken back first, so it is added once.
        if (sortingOffsetCardView == spawnedCardView)
            spawnedCardView.ApplySortingOrderOffset(-sortingOrderOffset);

        spawnedCardView.CaptureLayoutState();
        spawnedCardView.ApplySortingOrderOffset(sortingOrderOffset);
        sortingOffsetCardView = spawnedCardView;
        spawnedCardView.SetPlayableVisual(true);

        // Hover highlighting is kept only while a click would actually do something.
        if (!CanClickPile())
            ClearHover();
    }

    private bool ShouldShowSpawnedCard(OccultBattleState battle, BattleCardInstance topDiscardCard)
    {
        switch (visualMode)
        {
            case PileVisualMode.DrawPileBack:
                // An empty deck stays shown while the discard can refill it, so it can be clicked.
                return HasDrawCards(battle) || HasDiscardCards(battle);

            case PileVisualMode.DiscardPileBack:
                return HasDiscardCards(battle);

            case PileVisualMode.TopDiscardFace:
                return topDiscardCard != null;

            default:
                return false;
        }
    }

    private void RenderVisibleCard(OccultBattleState battle, BattleCardInstance topDiscardCard)
    {
        if (spawnedCardView == null)
            return;

        switch (visualMode)
        {
            case PileVisualMode.DrawPileBack:
                spawnedCardView.RenderBack();
                break;

            case PileVisualMode.DiscardPileBack:
                spawnedCardView.RenderBack();
                break;

            case PileVisualMode.TopDiscardFace:
                if (topDiscardCard != null)
                    spawnedCardView.Render(topDiscardCard);
                break;
        }
    }

    private BattleCardInstance GetTopDiscardCard(OccultBattleState battle)
    {
        if (battle == null)
            return null;

        if (battle.discardPile == null || battle.discardPile.Count <= 0)
            return null;

        // Index 0 of the discard list is treated as the top card.
        return battle.discardPile[0];
    }

    private bool HasDrawCards(OccultBattleState battle)
    {
        return battle != null && battle.drawPile != null && battle.drawPile.Count > 0;
    }

    private bool HasDiscardCards(OccultBattleState battle)
    {
        return battle != null && battle.discardPile != null && battle.discardPile.Count > 0;
    }

    private void RefreshCountTmp(OccultBattleState battle)
    {
        if (pileCountTmp == null)
            return;

        // Following the tooltip, a text object placed inside the spawned card is left untouched.
        if (IsPileCountTmpInsideSpawnedCard())
            return;

        PileCountSource source = ResolveCountSource();

        // Resolving to None hides the text object entirely instead of showing a number.
        if (source == PileCountSource.None)
        {
            pileCountTmp.gameObject.SetActive(false);
            return;
        }

        int count = GetPileCount(battle, source);

        pileCountTmp.gameObject.SetActive(true);
        // For example, three cards show "3", while zero cards show emptyCountText.
        pileCountTmp.text = count > 0 ? count.ToString() : emptyCountText;
    }

    private bool IsPileCountTmpInsideSpawnedCard()
    {
        if (pileCountTmp == null || spawnedCardObject == null)
            return false;

        return pileCountTmp.transform.IsChildOf(spawnedCardObject.transform);
    }

    private PileCountSource ResolveCountSource()
    {
        if (countSource != PileCountSource.AutoByMode)
            return countSource;

        switch (visualMode)
        {
            case PileVisualMode.DrawPileBack:
                return PileCountSource.DrawPile;

            case PileVisualMode.TopDiscardFace:
            case PileVisualMode.DiscardPileBack:
                return PileCountSource.DiscardPile;

            default:
                return PileCountSource.None;
        }
    }

    private int GetPileCount(OccultBattleState battle, PileCountSource source)
    {
        if (battle == null)
            return 0;

        switch (source)
        {
            case PileCountSource.DrawPile:
                return battle.drawPile != null ? battle.drawPile.Count : 0;

            case PileCountSource.DiscardPile:
                return battle.discardPile != null ? battle.discardPile.Count : 0;

            default:
                return 0;
        }
    }

    private void HandleInput()
    {
        // Each guard below clears the hover and returns early. Only the guards where a click
        // becomes impossible also drop a pending press.
        if (!inputEnabled)
        {
            ClearHover();
            return;
        }

        EnsureCardSpawned();

        if (spawnedCardObject == null || spawnedCardView == null || !spawnedCardObject.activeInHierarchy)
        {
            ClearHover();
            return;
        }

        if (!CanClickPile())
        {
            ClearHover();
            pressedOnCard = false;
            return;
        }

        Cursor2D cursor = Cursor2D.Instance;

        if (cursor == null)
        {
            ClearHover();
            return;
        }

        // The cursor's state is refreshed before its mouse and button flags are read this frame.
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

        if (!IsPointerOverCard(mouseWorld))
        {
            ClearHover();

            // Releasing off the card cancels the press, so dragging away and coming back later
            // cannot trigger a click.
            if (cursor.LeftReleasedThisFrame)
                pressedOnCard = false;

            return;
        }

        ApplyHover(mouseWorld);

        if (cursor.LeftPressedThisFrame)
        {
            pressedOnCard = true;
            pressWorldPosition = mouseWorld;
        }

        // A click needs the press to have landed on the card and the release to happen over it
        // within clickMaxWorldDistance. The press and release can both happen in the same frame.
        if (cursor.LeftReleasedThisFrame && pressedOnCard)
        {
            float distance = Vector2.Distance(pressWorldPosition, mouseWorld);
            // The flag is cleared before the distance test, so a release that moved too far is
            // discarded instead of kept pending.
            pressedOnCard = false;

            if (distance <= clickMaxWorldDistance)
                ClickPile();
        }
    }

    private bool IsPointerOverCard(Vector2 mouseWorld)
    {
        if (spawnedCardCollider == null && spawnedCardView != null)
            spawnedCardCollider = spawnedCardView.CardCollider;

        // A disabled collider means the card cannot be hovered or clicked.
        if (spawnedCardCollider == null || !spawnedCardCollider.enabled)
            return false;

        return spawnedCardCollider.OverlapPoint(mouseWorld);
    }

    private void ApplyHover(Vector2 mouseWorld)
    {
        if (spawnedCardView == null)
            return;

        if (!isHovered)
        {
            isHovered = true;
            spawnedCardView.SetHovered(true);
        }

        spawnedCardView.SetHoverPointerWorld(mouseWorld);
    }

    private void ClearHover()
    {
        if (spawnedCardView != null && isHovered)
            spawnedCardView.SetHovered(false);

        isHovered = false;
    }

    private bool CanClickPile()
    {
        if (battleManager == null)
            battleManager = OccultBattleManager.Instance;

        if (battleManager == null || battleManager.CurrentBattle == null)
            return false;

        OccultBattleState battle = battleManager.CurrentBattle;

        // Blocks clicks once the battle is decided and while combos, enemy actions, enemy card
        // flights or reshuffles are resolving.
        if (battle.isBattleWon || battle.isBattleLost)
            return false;

        if (battle.isResolvingCombo)
            return false;

        if (battle.isEnemyTurnResolving || battle.isEnemyCardFlying || battle.isReshufflingDiscardToDraw)
            return false;

        if (onlyInteractiveDuringDrawChoice && battle.phase != BattlePhase.PlayerDrawChoice)
            return false;

        PileClickAction action = ResolveClickAction();

        switch (action)
        {
            case PileClickAction.DrawFromDiscard:
                return HasDiscardCards(battle);

            case PileClickAction.DrawFromDeck:
                // A deck draw stays allowed with an empty deck while the discard holds cards,
                // which matches DrawPileBack staying visible in that case.
                return HasDrawCards(battle) || HasDiscardCards(battle);

            default:
                return false;
        }
    }

    private PileClickAction ResolveClickAction()
    {
        if (clickAction != PileClickAction.AutoByMode)
            return clickAction;

        switch (visualMode)
        {
            case PileVisualMode.TopDiscardFace:
            case PileVisualMode.DiscardPileBack:
                return PileClickAction.DrawFromDiscard;

            case PileVisualMode.DrawPileBack:
                return PileClickAction.DrawFromDeck;

            default:
                return PileClickAction.None;
        }
    }

    private void ClickPile()
    {
        if (battleManager == null)
            battleManager = OccultBattleManager.Instance;

        if (battleManager == null)
            return;

        // The action is resolved again here. None does nothing, and the pile's clickability was
        // already checked by HandleInput earlier in the same frame.
        PileClickAction action = ResolveClickAction();

        switch (action)
        {
            case PileClickAction.DrawFromDiscard:
                battleManager.Btn_DrawFromDiscard();
                break;

            case PileClickAction.DrawFromDeck:
                battleManager.Btn_DrawFromDeck();
                break;
        }
    }

    private void QueueEditorRefresh()
    {
    }
}
