/*
 * Runs one card battle for the active run as a Unity singleton. BeginBattleFromCurrentRun builds
 * an OccultBattleState from the run deck and the current encounter. Each turn then moves through
 * PlayerDrawChoice, PlayerDiscardChoice and PlayerAction, and after that an enemy-turn coroutine
 * discards a temporary card and rolls damage. UI code calls the public methods and rereads
 * CurrentBattle on each OnBattleChanged. The three animation request events each pass a completion
 * callback: reshuffle and enemy-discard waits fall back to timeouts, but a combo commit finishes
 * only when its callback runs. One seeded System.Random feeds shuffles, the opening coin flip,
 * enemy cards and enemy damage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class OccultBattleManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake by the first instance. Any later copy destroys its GameObject and leaves this
    /// value unchanged.
    /// </summary>
    public static OccultBattleManager Instance { get; private set; }

    /// <summary>
    /// When true, a battle begins automatically on OnRunStarted. Start also begins one if a run is
    /// already active at that moment.
    /// </summary>
    [Header("Battle Start")]
    [SerializeField] private bool beginBattleOnRunStarted = true;

    /// <summary>
    /// When enabled, fixedBattleSeed replaces the run-derived seed for every encounter. Each battle
    /// then deals the same deck order and enemy rolls, as long as the player makes the same
    /// sequence of calls.
    /// </summary>
    [Header("Random")]
    [SerializeField] private bool useFixedBattleSeed = false;
    [SerializeField] private int fixedBattleSeed = 999;

    /// <summary>
    /// Seconds the enemy turn waits after switching the phase to EnemyTurn, before it checks for a
    /// stun or plays a card.
    /// </summary>
    [Header("Enemy Turn Timing")]
    [SerializeField] private float enemyTurnStartDelay = 0.45f;

    /// <summary>
    /// Pause between the enemy card landing on the discard pile and the damage roll. A value of
    /// zero or less skips the wait.
    /// </summary>
    [SerializeField] private float enemyDamageDelayAfterDiscard = 0.18f;

    /// <summary>
    /// Pause after the enemy hits, or skips a turn while stunned, before the next player turn
    /// starts.
    /// </summary>
    [SerializeField] private float enemyTurnEndDelay = 0.20f;

    /// <summary>
    /// Upper bound in seconds on waiting for the enemy-discard animation callback. When used it is
    /// clamped to at least 0.01, so a callback that never arrives only delays the turn.
    /// </summary>
    [SerializeField] private float enemyDiscardAnimationFallbackTimeout = 1.25f;

    /// <summary>
    /// Wait after the end-of-turn draw and before the enemy turn. isEndingPlayerTurn stays set for
    /// the whole wait, so input stays blocked.
    /// </summary>
    [SerializeField] private float endTurnDrawVisualDelay = 0.22f;

    /// <summary>
    /// Seconds between the lethal hit and WinBattle. A value of zero or less wins within the same
    /// call, without a coroutine.
    /// </summary>
    [Header("Battle End Timing")]
    [SerializeField] private float lethalEnemyDamageWinDelay = 1.5f;

    /// <summary>
    /// Gates only the Log helper. Debug.LogError and Debug.LogWarning calls elsewhere are
    /// unaffected.
    /// </summary>
    [Header("Debug")]
    [SerializeField] private bool logBattleFlow = true;

    /// <summary>
    /// Null until the first battle begins. Each begin or restart replaces it with a new object, so
    /// listeners should use the state passed to the events rather than keep an older reference.
    /// </summary>
    public OccultBattleState CurrentBattle { get; private set; }

    /// <summary>
    /// Raised once per BeginBattleFromCurrentRun, after CurrentBattle is fully set up and before
    /// the first OnBattleChanged.
    /// </summary>
    public event Action<OccultBattleState> OnBattleStarted;
    /// <summary>
    /// Raised through NotifyChanged after most state changes. The UI redraws from the passed state.
    /// </summary>
    public event Action<OccultBattleState> OnBattleChanged;

    /// <summary>
    /// Raised from WinBattle after the final OnBattleChanged, so listeners of both events see the
    /// Won phase first.
    /// </summary>
    public event Action<OccultBattleState> OnBattleWon;

    /// <summary>
    /// Raised from LoseBattle only after the run's attempts have run out.
    /// </summary>
    public event Action<OccultBattleState> OnBattleLost;

    /// <summary>
    /// Arguments are the battle, the uids of the staged cards, whether the commit came from a joker
    /// choice, and a callback that performs the actual commit. Until the callback is invoked,
    /// isResolvingCombo stays true and input methods refuse.
    /// </summary>
    public event Action<
        OccultBattleState,
        List<string>,
        bool,
        Action
    > OnComboResolveAnimationRequested;

    /// <summary>
    /// Receives the newly created enemy card before it is inserted into the discard pile. Invoking
    /// the callback ends the wait early; otherwise enemyDiscardAnimationFallbackTimeout ends it.
    /// </summary>
    public event Action<
        OccultBattleState,
        BattleCardInstance,
        Action
    > OnEnemyDiscardAnimationRequested;

    /// <summary>
    /// Receives the list of non-null discard cards captured before the refill. The callback ends
    /// the wait; otherwise a 1.4 second frame-time timeout ends it.
    /// </summary>
    public event Action<
        OccultBattleState,
        List<BattleCardInstance>,
        Action
    > OnDiscardToDrawReshuffleAnimationRequested;

    /// <summary>
    /// False between battles. It stays true after a win or loss, because nothing here clears
    /// isBattleStarted.
    /// </summary>
    public bool HasBattle => CurrentBattle != null && CurrentBattle.isBattleStarted;

    /// <summary>
    /// CreateRandomEnemyCard pairs each of these five element ids with the values 1 to 5, then adds
    /// one joker slot. That gives 26 equally likely rolls.
    /// </summary>
    private static readonly string[] EnemyElementIds =
    {
        "blood",
        "bone",
        "spirit",
        "ash",
        "shadow"
    };
    
    /// <summary>
    /// Handle to the pending win delay. It is stopped on restart, on destroy, or when a second
    /// lethal hit starts a new delay.
    /// </summary>
    private Coroutine delayedWinRoutine;

    /// <summary>
    /// Created for each battle from the battle seed. Shuffle, RollChance50, CreateRandomEnemyCard
    /// and RollEnemyDamage also create it lazily if it is still null.
    /// </summary>
    private System.Random rng;
    /// <summary>
    /// Numbered into the uids of temporary cards so they stay distinct within one battle. Both
    /// counters reset when a battle begins.
    /// </summary>
    private int generatedEnemyCardCounter;
    private int generatedRewardCardCounter;

    /// <summary>
    /// True while an OnComboResolveAnimationRequested callback is outstanding. It lets the callback
    /// run the commit at most once, and lets a battle restart disown a late callback.
    /// </summary>
    private bool isCommitCallbackPending;
    /// <summary>
    /// Handles kept so each routine can be stopped on restart or destroy. ChooseDrawFromDeck also
    /// refuses to start while its own handle is set.
    /// </summary>
    private Coroutine enemyTurnRoutine;
    private Coroutine drawFromDeckRoutine;
    private Coroutine finishPlayerTurnRoutine;
    
    private void Awake()
    {
        // A second manager destroys its whole GameObject, not just this component.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    private void Start()
    {
        // Without the run manager, Start only logs an error. No subscription is made, so no battle
        // will begin automatically.
        OccultRunManager runManager = OccultRunManager.Instance;

        if (runManager == null)
        {
            Debug.LogError("[OccultBattleManager] OccultRunManager.Instance is null.");
            return;
        }

        // Unsubscribing before subscribing keeps the handler from being registered twice.
        runManager.OnRunStarted -= HandleRunStarted;
        runManager.OnRunStarted += HandleRunStarted;

        // Covers a run that is already active when Start runs. Runs started later arrive through
        // HandleRunStarted.
        if (beginBattleOnRunStarted && runManager.HasRun)
        {
            BeginBattleFromCurrentRun();
        }
    }

    private void OnDestroy()
    {
        // Stops every coroutine this manager owns and removes the run subscription, so no further
        // callbacks reach this component.
        if (enemyTurnRoutine != null)
        {
            StopCoroutine(enemyTurnRoutine);
            enemyTurnRoutine = null;
        }
        if (drawFromDeckRoutine != null) { StopCoroutine(drawFromDeckRoutine); drawFromDeckRoutine = null; }
        if (finishPlayerTurnRoutine != null) { StopCoroutine(finishPlayerTurnRoutine); finishPlayerTurnRoutine = null; }
        if (delayedWinRoutine != null) { StopCoroutine(delayedWinRoutine); delayedWinRoutine = null; }

        if (OccultRunManager.Instance != null)
        {
            OccultRunManager.Instance.OnRunStarted -= HandleRunStarted;
        }
    }

    private void HandleRunStarted(OccultRunState run)
    {
        // The run argument is ignored. BeginBattleFromCurrentRun reads the run from
        // OccultRunManager itself.
        if (!beginBattleOnRunStarted)
        {
            return;
        }

        BeginBattleFromCurrentRun();
    }

    /// <summary>
    /// Checks the run manager, database, loaded state, active run, current encounter and battle
    /// rules, in that order. On the first one missing it logs and returns, leaving any existing
    /// battle untouched. Otherwise it discards the previous battle and builds a new one. The method
    /// is also available from the inspector context menu.
    /// </summary>
    [ContextMenu("Begin Battle From Current Run")]
    public void BeginBattleFromCurrentRun()
    {
        OccultRunManager runManager = OccultRunManager.Instance;
        OccultGameDatabase database = OccultGameDatabase.Instance;

        if (runManager == null)
        {
            Debug.LogError("[OccultBattleManager] Cannot begin battle. RunManager is null.");
            return;
        }

        if (database == null)
        {
            Debug.LogError("[OccultBattleManager] Cannot begin battle. Database is null.");
            return;
        }

        if (!database.IsLoaded)
        {
            Debug.LogError("[OccultBattleManager] Cannot begin battle. Database is not loaded.");
            return;
        }

        if (!runManager.HasRun)
        {
            Debug.LogError("[OccultBattleManager] Cannot begin battle. No active run.");
            return;
        }

        OccultRunState run = runManager.CurrentRun;
        RunEncounterData encounter = run.CurrentEncounter;

        if (encounter == null)
        {
            Debug.LogError("[OccultBattleManager] Cannot begin battle. Current encounter is null.");
            return;
        }

        BattleRulesData rules = database.BattleRules;

        if (rules == null)
        {
            Debug.LogError("[OccultBattleManager] Cannot begin battle. BattleRules is null.");
            return;
        }

        // Each encounter in a run gets its own seed. For example, runSeed 5000 at encounterIndex 2
        // gives 5000 + 2 × 1009 = 7018. The sum wraps on int overflow under C#'s default unchecked
        // arithmetic.
        int battleSeed = useFixedBattleSeed
            ? fixedBattleSeed
            : run.runSeed + encounter.encounterIndex * 1009;

        // A new generator plus zeroed counters means the same seed replays the same shuffle, coin
        // flip, enemy cards and damage, given the same sequence of calls.
        rng = new System.Random(battleSeed);
        generatedEnemyCardCounter = 0;
        generatedRewardCardCounter = 0;

        // Drops any outstanding combo-animation callback from the previous battle, so it cannot
        // commit into the new one.
        isCommitCallbackPending = false;

        // Coroutines from the previous battle read CurrentBattle, so they are stopped before it is
        // replaced.
        if (enemyTurnRoutine != null)
        {
            StopCoroutine(enemyTurnRoutine);
            enemyTurnRoutine = null;
        }
        if (drawFromDeckRoutine != null) { StopCoroutine(drawFromDeckRoutine); drawFromDeckRoutine = null; }
        if (finishPlayerTurnRoutine != null) { StopCoroutine(finishPlayerTurnRoutine); finishPlayerTurnRoutine = null; }
        if (delayedWinRoutine != null) { StopCoroutine(delayedWinRoutine); delayedWinRoutine = null; }

        // Player HP starts at the run's maximum. Enemy HP and damage range come straight from the
        // encounter.
        OccultBattleState battle = new OccultBattleState
        {
            battleSeed = battleSeed,

            encounterIndex = encounter.encounterIndex,
            actIndex = encounter.actIndex,
            encounterInAct = encounter.encounterInAct,

            enemyId = encounter.id,
            enemyTitle = encounter.title,
            enemyKind = encounter.kind,

            playerHp = run.playerMaxHp,
            playerMaxHp = run.playerMaxHp,

            enemyHp = encounter.hp,
            enemyMaxHp = encounter.hp,
            enemyDamageMin = encounter.damageMin,
            enemyDamageMax = encounter.damageMax,

            turnNumber = 1,
            playerAttacksThisBattle = 0,
            enemyAttacksThisBattle = 0,

            phase = BattlePhase.None,

            isBattleStarted = true,
            isBattleWon = false,
            isBattleLost = false,

            hasChosenJokerReplacement = false,
            chosenJokerElementId = "",
            chosenJokerValue = 0,
            waitingForJokerChoice = false,
            waitingJokerBattleUid = "",

            isResolvingCombo = false,
            isEnemyTurnResolving = false,
            isEnemyCardFlying = false,
            isReshufflingDiscardToDraw = false,
            isEndingPlayerTurn = false,

            enemyStunTurnsLeft = 0,
            lastEnemyDamage = 0,

            lastActionLog = "",
            lastDrawnCardUid = "",
            lastDrawSource = "",
            lastDiscardedCardUid = "",
            lastEnemyDiscardedCardUid = "",

            encounter = encounter,

            drawPile = new List<BattleCardInstance>(),
            hand = new List<BattleCardInstance>(),
            playAreaCards = new List<BattleCardInstance>(),
            discardPile = new List<BattleCardInstance>(),
            exhaustedCards = new List<BattleCardInstance>(),

            currentComboAnalysis = new ComboAnalysis()
        };

        // Order matters here. The deck is copied, shuffled, the starting hand is dealt from the
        // top, and then the opening discard may take the next deck card. CurrentBattle is not
        // assigned yet, so these steps act on the local object and the shared rng.
        BuildBattleDeckFromRunDeck(battle, run);
        Shuffle(battle.drawPile);

        // Uses the auto-refilling draw path. It stops adding cards once maxHandSize is reached or
        // both piles are empty. A startHandSize of zero or less draws nothing.
        DrawCardsInternal(battle, rules.startHandSize);

        // На первом ходу в сброс выкладывается случайная карта от врага или игрока.
        PutOpeningCardToDiscard(battle);

        // Every battle opens with the player choosing a draw source, whichever side supplied the
        // opening discard.
        battle.phase = BattlePhase.PlayerDrawChoice;
        battle.lastActionLog = "Бой начался. Выбери добор: колода или верх сброса.";

        // Assigned only after setup, so OnBattleStarted and the first OnBattleChanged see a
        // complete state.
        CurrentBattle = battle;
        RefreshComboAnalysis(CurrentBattle);

        Log(
            $"Battle started. Enemy: {battle.enemyTitle}, " +
            $"Player HP: {battle.playerHp}/{battle.playerMaxHp}, " +
            $"Enemy HP: {battle.enemyHp}/{battle.enemyMaxHp}, " +
            $"Enemy DMG: {battle.enemyDamageMin}-{battle.enemyDamageMax}, " +
            $"Phase: {battle.phase}, Hand: {battle.hand.Count}, Draw: {battle.drawPile.Count}, Discard: {battle.discardPile.Count}"
        );

        OnBattleStarted?.Invoke(CurrentBattle);
        NotifyChanged();
    }

    [ContextMenu("Restart Battle From Current Run")]
    public void RestartBattleFromCurrentRun()
    {
        // Same as beginning a battle. If the run's encounter and seed are unchanged, the restarted
        // battle gets the same battle seed and so the same deck order.
        BeginBattleFromCurrentRun();
    }

    /// <summary>
    /// Wraps each non-null run card in a BattleCardInstance, keeping deck order. The uid uses the
    /// deck index: index 0 becomes battle_card_001, and skipped null entries leave gaps in the
    /// numbering. If the run deck is null, the draw pile is left untouched.
    /// </summary>
    private void BuildBattleDeckFromRunDeck(OccultBattleState battle, OccultRunState run)
    {
        if (battle == null || run == null)
        {
            return;
        }

        if (run.playerDeck == null)
        {
            Debug.LogError("[OccultBattleManager] Run playerDeck is null.");
            return;
        }

        battle.drawPile.Clear();

        for (int i = 0; i < run.playerDeck.Count; i++)
        {
            RuntimeCardInstance runCard = run.playerDeck[i];

            if (runCard == null)
            {
                continue;
            }

            string battleUid = $"battle_card_{i + 1:000}";
            BattleCardInstance battleCard = new BattleCardInstance(battleUid, runCard);

            battle.drawPile.Add(battleCard);
        }
    }

    private void PutOpeningCardToDiscard(OccultBattleState battle)
    {
        if (battle == null)
        {
            return;
        }

        // One rng value decides who supplies the opening discard. The enemy path then uses more
        // values to roll its card.
        bool enemyGoesFirst = RollChance50();
        if (enemyGoesFirst)
        {
            BattleCardInstance enemyCard = CreateRandomEnemyCard();
            if (enemyCard != null)
            {
                // Index 0 is the top of the discard pile everywhere in this class.
                // ChooseDrawFromDiscard takes from there.
                battle.discardPile.Insert(0, enemyCard);
                battle.lastEnemyDiscardedCardUid = enemyCard.battleUid;
                battle.lastActionLog =
                    $"Первым ходит враг. Он положил в сброс {FormatCard(enemyCard)}.";
            }

            return;
        }

        // If the player goes first and the draw pile is empty, the battle starts with an empty
        // discard pile.
        if (battle.drawPile == null || battle.drawPile.Count == 0)
        {
            return;
        }

        // Takes the card after the starting hand from the already shuffled pile. The player's
        // opening discard is therefore a deck card that never reaches the hand.
        BattleCardInstance card = battle.drawPile[0];
        battle.drawPile.RemoveAt(0);
        card.selected = false;
        card.ClearJokerReplacement();
        battle.discardPile.Insert(0, card);
        battle.lastDiscardedCardUid = card.battleUid;
        battle.lastActionLog =
            $"Первым ходит игрок. В сброс выложена стартовая карта: {FormatCard(card)}.";
    }

    /// <summary>
    /// Tells the UI whether clicking a hand card would be accepted. In PlayerDiscardChoice any
    /// playable hand card qualifies, because staging then means discarding. In PlayerAction the
    /// card qualifies only if the staged cards plus this one can still become a valid combo from
    /// the rest of the hand.
    /// </summary>
    public bool CanStageCard(BattleCardInstance card)
    {
        if (CurrentBattle == null)
        {
            return false;
        }

        if (CurrentBattle.isResolvingCombo)
        {
            return false;
        }

        if (CurrentBattle.isBattleWon || CurrentBattle.isBattleLost)
        {
            return false;
        }

        if (card == null)
        {
            return false;
        }

        if (!CurrentBattle.hand.Contains(card))
        {
            return false;
        }

        if (!card.CanBePlayed())
        {
            return false;
        }

        if (CurrentBattle.phase == BattlePhase.PlayerDiscardChoice)
        {
            return true;
        }

        if (CurrentBattle.phase != BattlePhase.PlayerAction)
        {
            return false;
        }

        // A copy is used so the hypothetical selection leaves the real play area unchanged.
        List<BattleCardInstance> selectedCards = new List<BattleCardInstance>();

        for (int i = 0; i < CurrentBattle.playAreaCards.Count; i++)
        {
            selectedCards.Add(CurrentBattle.playAreaCards[i]);
        }

        selectedCards.Add(card);

        // The candidate card is left out of the remaining cards, so the evaluator does not count
        // it twice.
        List<BattleCardInstance> availableCards = new List<BattleCardInstance>();

        for (int i = 0; i < CurrentBattle.hand.Count; i++)
        {
            BattleCardInstance handCard = CurrentBattle.hand[i];

            if (handCard == null || handCard == card)
            {
                continue;
            }

            availableCards.Add(handCard);
        }

        // The cap is the hand size plus the play-area size, at least 2. This is every card the
        // player currently holds.
        return OccultComboEvaluator.CanSelectionBecomeValidWithAvailableCards(
            selectedCards,
            availableCards,
            GetMaxPlayableCardCount()
        );
    }

    /// <summary>
    /// Single entry point for clicking a hand card. In PlayerDiscardChoice it discards the card. In
    /// PlayerAction it moves the card to the play area if CanStageCard accepts it. In any other
    /// phase it refuses. Refusals still refresh the analysis and notify, so the UI can redraw its
    /// highlights.
    /// </summary>
    public bool StageCard(BattleCardInstance card)
    {
        if (CurrentBattle == null)
        {
            return false;
        }

        if (CurrentBattle.isResolvingCombo)
        {
            return false;
        }

        if (card == null)
        {
            return false;
        }

        if (!CurrentBattle.hand.Contains(card))
        {
            return false;
        }

        if (CurrentBattle.phase == BattlePhase.PlayerDiscardChoice)
        {
            return DiscardCardFromHand(card);
        }

        if (CurrentBattle.phase != BattlePhase.PlayerAction)
        {
            RefreshComboAnalysis(CurrentBattle);
            NotifyChanged();
            return false;
        }

        if (!CanStageCard(card))
        {
            RefreshComboAnalysis(CurrentBattle);
            NotifyChanged();
            return false;
        }

        // The card is removed from the hand before being added to the play area, so it is never in
        // both lists at once.
        CurrentBattle.hand.Remove(card);
        CurrentBattle.playAreaCards.Add(card);
        card.selected = true;

        // Changing the selection invalidates any open joker prompt. The UI has to request it again
        // through a commit.
        CancelJokerChoiceRequest();
        RefreshComboAnalysis(CurrentBattle);
        NotifyChanged();

        return true;
    }

    /// <summary>
    /// Works only in PlayerAction. The card loses its joker replacement on the way back, so it
    /// re-enters the hand unresolved.
    /// </summary>
    public bool ReturnCardToHand(BattleCardInstance card)
    {
        if (CurrentBattle == null)
        {
            return false;
        }

        if (CurrentBattle.isResolvingCombo)
        {
            return false;
        }

        if (CurrentBattle.phase != BattlePhase.PlayerAction)
        {
            return false;
        }

        if (card == null)
        {
            return false;
        }

        if (!CurrentBattle.playAreaCards.Contains(card))
        {
            return false;
        }

        CurrentBattle.playAreaCards.Remove(card);
        CurrentBattle.hand.Add(card);

        card.selected = false;
        card.ClearJokerReplacement();

        CancelJokerChoiceRequest();
        RefreshComboAnalysis(CurrentBattle);
        NotifyChanged();

        return true;
    }

    /// <summary>
    /// Dispatches by where the card currently is. A card found in neither list returns false.
    /// </summary>
    public bool ToggleCard(BattleCardInstance card)
    {
        if (CurrentBattle == null || card == null)
        {
            return false;
        }

        if (CurrentBattle.hand.Contains(card))
        {
            return StageCard(card);
        }

        if (CurrentBattle.playAreaCards.Contains(card))
        {
            return ReturnCardToHand(card);
        }

        return false;
    }

    /// <summary>
    /// Unlike ReturnCardToHand, there is no phase check here. It also resets the chosen-joker
    /// fields through ClearJokerState.
    /// </summary>
    public void ClearPlayAreaToHand()
    {
        if (CurrentBattle == null)
        {
            return;
        }

        if (CurrentBattle.isResolvingCombo)
        {
            return;
        }

        // Cards are popped from the end, so staged cards A, B, C are appended to the hand as C, B,
        // A.
        while (CurrentBattle.playAreaCards.Count > 0)
        {
            int index = CurrentBattle.playAreaCards.Count - 1;
            BattleCardInstance card = CurrentBattle.playAreaCards[index];

            CurrentBattle.playAreaCards.RemoveAt(index);
            CurrentBattle.hand.Add(card);

            card.selected = false;
            card.ClearJokerReplacement();
        }

        ClearJokerState();
        RefreshComboAnalysis(CurrentBattle);
        NotifyChanged();
    }

    // ---------- Выбор добора в начале хода ----------

    public bool ChooseDrawFromDeck()
    {
        if (CurrentBattle == null)
        {
            return false;
        }

        if (CurrentBattle.isResolvingCombo)
        {
            return false;
        }

        // A deck draw can animate a reshuffle, so it is refused while any other animated step or
        // the end-of-turn draw is running.
        if (CurrentBattle.isEnemyTurnResolving ||
            CurrentBattle.isEnemyCardFlying ||
            CurrentBattle.isReshufflingDiscardToDraw ||
            CurrentBattle.isEndingPlayerTurn)
        {
            return false;
        }

        if (CurrentBattle.phase != BattlePhase.PlayerDrawChoice)
        {
            return false;
        }

        // Allows only one deck draw at a time. The routine clears this handle on each of its exit
        // paths.
        if (drawFromDeckRoutine != null) return false;
        drawFromDeckRoutine = StartCoroutine(ChooseDrawFromDeckRoutine());
        return true;
    }

    private IEnumerator ChooseDrawFromDeckRoutine()
    {
        // Resumes next frame, so the handle is stored before the routine can clear it.
        yield return null;

        if (CurrentBattle == null)
        {
            drawFromDeckRoutine = null;
            yield break;
        }

        if (CurrentBattle.drawPile == null)
        {
            CurrentBattle.drawPile = new List<BattleCardInstance>();
        }

        if (CurrentBattle.discardPile == null)
        {
            CurrentBattle.discardPile = new List<BattleCardInstance>();
        }

        // Set before a possible reshuffle, so the UI reads a deck draw even during the reshuffle
        // animation.
        CurrentBattle.lastDrawSource = "deck";

        // If both the deck and the discard pile are empty, the routine logs and ends with the
        // phase still PlayerDrawChoice.
        if (CurrentBattle.drawPile.Count == 0)
        {
            if (!HasRefillableDiscardCards(CurrentBattle))
            {
                CurrentBattle.lastActionLog = "В колоде нет карт для добора.";
                NotifyChanged();
                drawFromDeckRoutine = null;
                yield break;
            }

            // The animated reshuffle moves the discard pile into the deck. The draw below passes
            // false to skip the silent auto-refill.
            yield return RunDiscardToDrawReshuffleRoutine(CurrentBattle);
        }

        BattleCardInstance drawn =
            DrawOneFromDeckToHandAndReturnCard(CurrentBattle, false);

        // A null result also covers a hand already at maxHandSize. In that case the phase stays
        // PlayerDrawChoice.
        if (drawn == null)
        {
            CurrentBattle.lastActionLog = "В колоде нет карт для добора.";
            NotifyChanged();
            drawFromDeckRoutine = null;
            yield break;
        }

        CurrentBattle.lastDrawSource = "deck";
        // A draw from either source is followed by a mandatory discard before any combo can be
        // played.
        CurrentBattle.phase = BattlePhase.PlayerDiscardChoice;
        CurrentBattle.lastActionLog = "Игрок взял карту из колоды. Теперь сбрось 1 карту из руки.";

        RefreshComboAnalysis(CurrentBattle);
        NotifyChanged();
        drawFromDeckRoutine = null;
    }

    /// <summary>
    /// Moves the discard pile into the draw pile, with an optional animation in between. The
    /// captured list is a new list, so the refill's Clear does not empty what the animation
    /// received. isReshufflingDiscardToDraw stays set throughout, which blocks both draw-choice
    /// methods.
    /// </summary>
    private IEnumerator RunDiscardToDrawReshuffleRoutine(OccultBattleState battle)
    {
        if (battle == null)
        {
            yield break;
        }

        List<BattleCardInstance> discardSnapshot = GetRefillableDiscardCards(battle);
        if (discardSnapshot.Count == 0)
        {
            yield break;
        }

        battle.isReshufflingDiscardToDraw = true;
        battle.lastActionLog = "Колода пуста. Сброс замешивается в новую колоду.";
        NotifyChanged();

        bool animationFinished = false;

        // Without a subscriber the refill happens in the same frame. With one, the routine waits
        // for the callback or 1.4 seconds of scaled frame time, whichever comes first.
        if (OnDiscardToDrawReshuffleAnimationRequested != null)
        {
            OnDiscardToDrawReshuffleAnimationRequested.Invoke(
                battle,
                discardSnapshot,
                () =>
                {
                    animationFinished = true;
                }
            );

            float elapsed = 0f;
            float timeout = 1.40f;

            while (!animationFinished && elapsed < timeout)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }
        }

        // The refill shuffles the combined pile with the battle rng, so the new order depends on
        // every earlier use of the rng.
        RefillDrawPileFromDiscard(battle);

        battle.isReshufflingDiscardToDraw = false;
        battle.lastActionLog = "Сброс замешан в новую колоду.";
        NotifyChanged();
    }

    /// <summary>
    /// Takes the top discard card, which can be the enemy's temporary card or the player's own last
    /// discard. Unlike the deck draw, this happens instantly without a coroutine.
    /// </summary>
    public bool ChooseDrawFromDiscard()
    {
        if (CurrentBattle == null)
        {
            return false;
        }

        if (CurrentBattle.isResolvingCombo)
        {
            return false;
        }

        if (CurrentBattle.isEnemyTurnResolving ||
            CurrentBattle.isEnemyCardFlying ||
            CurrentBattle.isReshufflingDiscardToDraw ||
            CurrentBattle.isEndingPlayerTurn)
        {
            return false;
        }

        if (CurrentBattle.phase != BattlePhase.PlayerDrawChoice)
        {
            return false;
        }

        // An empty discard pile keeps the phase at PlayerDrawChoice and only updates the log.
        if (CurrentBattle.discardPile == null || CurrentBattle.discardPile.Count == 0)
        {
            CurrentBattle.lastActionLog = "Сброс пуст.";
            NotifyChanged();
            return false;
        }

        BattleCardInstance card = CurrentBattle.discardPile[0];

        CurrentBattle.discardPile.RemoveAt(0);
        card.selected = false;
        card.ClearJokerReplacement();

        CurrentBattle.hand.Add(card);
        CurrentBattle.lastDrawnCardUid = card.battleUid;
        CurrentBattle.lastDrawSource = "discard";
        CurrentBattle.phase = BattlePhase.PlayerDiscardChoice;

        CurrentBattle.lastActionLog =
            $"Игрок взял верх сброса: {FormatCard(card)}. Теперь сбрось 1 карту из руки.";

        RefreshComboAnalysis(CurrentBattle);
        NotifyChanged();

        return true;
    }

    /// <summary>
    /// Second half of each draw. The chosen hand card goes on top of the discard pile, and the
    /// phase moves to PlayerAction. The card just drawn may itself be discarded.
    /// </summary>
    public bool DiscardCardFromHand(BattleCardInstance card)
    {
        if (CurrentBattle == null)
        {
            return false;
        }

        if (CurrentBattle.isResolvingCombo)
        {
            return false;
        }

        if (CurrentBattle.phase != BattlePhase.PlayerDiscardChoice)
        {
            return false;
        }

        if (card == null)
        {
            return false;
        }

        if (!CurrentBattle.hand.Contains(card))
        {
            return false;
        }

        CurrentBattle.hand.Remove(card);
        card.selected = false;
        card.ClearJokerReplacement();

        // This card becomes the top that the enemy's next card will cover, and that a later
        // discard draw would take.
        CurrentBattle.discardPile.Insert(0, card);
        CurrentBattle.lastDiscardedCardUid = card.battleUid;
        CurrentBattle.phase = BattlePhase.PlayerAction;

        CurrentBattle.lastActionLog =
            $"Игрок сбросил {FormatCard(card)}. Можно разыграть комбинацию или нажать Пас.";

        RefreshComboAnalysis(CurrentBattle);
        NotifyChanged();

        return true;
    }

    // ---------- Джокеры ----------
    public List<JokerReplacementOption> GetJokerOptionsForCard(string battleUid)
    {
        // Without a battle or an analysis, an empty list is returned rather than null.
        if (CurrentBattle == null || CurrentBattle.currentComboAnalysis == null)
        {
            return new List<JokerReplacementOption>();
        }

        return GetJokerOptionsForCardFromAnalysis(
            CurrentBattle.currentComboAnalysis,
            battleUid
        );
    }

    /// <summary>
    /// Filters the analysis options by targetBattleUid using ordinal string equality. A null uid
    /// matches only options whose target is also null. Null options are skipped.
    /// </summary>
    private List<JokerReplacementOption> GetJokerOptionsForCardFromAnalysis(
        ComboAnalysis analysis,
        string battleUid
    )
    {
        List<JokerReplacementOption> result = new List<JokerReplacementOption>();

        if (analysis == null || analysis.jokerOptions == null)
        {
            return result;
        }

        for (int i = 0; i < analysis.jokerOptions.Count; i++)
        {
            JokerReplacementOption option = analysis.jokerOptions[i];

            if (option == null)
            {
                continue;
            }

            if (option.targetBattleUid != battleUid)
            {
                continue;
            }

            result.Add(option);
        }

        return result;
    }

    /// <summary>
    /// Applies a joker replacement only if the exact element and value pair is one the current
    /// analysis offers for that joker. It then immediately tries to resolve the combo. The result
    /// is that of BeginResolveCurrentCombo, so it can be false while the replacement stays applied,
    /// for example when another joker still needs a choice.
    /// </summary>
    public bool SelectJokerReplacement(string battleUid, string elementId, int value)
    {
        if (CurrentBattle == null)
        {
            return false;
        }

        if (CurrentBattle.isResolvingCombo)
        {
            return false;
        }

        if (CurrentBattle.phase != BattlePhase.PlayerAction)
        {
            return false;
        }

        // Only staged jokers can be replaced. A joker still in the hand is not found here.
        BattleCardInstance targetCard = FindCardInPlayArea(battleUid);

        if (targetCard == null || !targetCard.IsJoker)
        {
            return false;
        }

        // Options come from the analysis computed before this replacement, which is the one the UI
        // offered to the player.
        List<JokerReplacementOption> options = GetJokerOptionsForCard(battleUid);
        bool allowed = false;

        for (int i = 0; i < options.Count; i++)
        {
            if (options[i].elementId == elementId && options[i].value == value)
            {
                allowed = true;
                break;
            }
        }

        if (!allowed)
        {
            Debug.LogWarning(
                $"[OccultBattleManager] Joker option is not available: {battleUid} {elementId}:{value}"
            );
            return false;
        }

        targetCard.SetJokerReplacement(elementId, value);

        // Совместимость со старыми полями открытого окна.
        CurrentBattle.hasChosenJokerReplacement = true;
        CurrentBattle.chosenJokerElementId = elementId;
        CurrentBattle.chosenJokerValue = value;

        CurrentBattle.waitingForJokerChoice = false;
        CurrentBattle.waitingJokerBattleUid = "";

        // The analysis must reflect the new replacement before the commit check, because that
        // check reads requiresJokerChoice from it.
        RefreshComboAnalysis(CurrentBattle);
        NotifyChanged();

        // После выбора значения Джокера сразу начинаем розыгрыш комбинации.
        return BeginResolveCurrentCombo(true);
    }

    /// <summary>
    /// For UI that does not know the joker's uid. It targets the first staged joker without a
    /// replacement, in staging order, and returns false when none exists.
    /// </summary>
    public bool ChooseJokerReplacement(string elementId, int value)
    {
        if (CurrentBattle == null)
        {
            return false;
        }

        for (int i = 0; i < CurrentBattle.playAreaCards.Count; i++)
        {
            BattleCardInstance card = CurrentBattle.playAreaCards[i];

            if (card == null || !card.IsJoker)
            {
                continue;
            }

            if (card.hasJokerReplacement)
            {
                continue;
            }

            return SelectJokerReplacement(card.battleUid, elementId, value);
        }

        return false;
    }

    /// <summary>
    /// Resets every staged joker, not just one, along with the prompt fields. It has no phase check
    /// and refuses only while a combo is resolving.
    /// </summary>
    public bool ClearJokerReplacement()
    {
        if (CurrentBattle == null)
        {
            return false;
        }

        if (CurrentBattle.isResolvingCombo)
        {
            return false;
        }

        ClearAllPlayAreaJokerReplacements();
        ClearJokerState();
        RefreshComboAnalysis(CurrentBattle);
        NotifyChanged();

        return true;
    }

    // ---------- Розыгрыш комбинации ----------

    public bool CanCommitCurrentCombo()
    {
        // The UI uses this to enable the play button. BeginResolveCurrentCombo repeats it as its
        // gate.
        if (CurrentBattle == null)
        {
            return false;
        }

        if (CurrentBattle.isResolvingCombo || CurrentBattle.isEndingPlayerTurn)
        {
            return false;
        }

        if (CurrentBattle.phase != BattlePhase.PlayerAction)
        {
            return false;
        }

        if (CurrentBattle.isBattleWon || CurrentBattle.isBattleLost)
        {
            return false;
        }

        if (CurrentBattle.currentComboAnalysis == null)
        {
            return false;
        }

        // The minimum comes from the rules but is at least 2. An analysis marked valid for a
        // single staged card still cannot be committed.
        int playAreaCount = CurrentBattle.playAreaCards.Count;

        return
            CurrentBattle.currentComboAnalysis.valid &&
            !CurrentBattle.currentComboAnalysis.requiresJokerChoice &&
            playAreaCount >= GetMinCardsToPlay();
    }

    /// <summary>
    /// Entry point for the play button. The analysis is recomputed first, so a stale one is never
    /// committed. If a joker still needs a value, the prompt opens and false is returned;
    /// SelectJokerReplacement then continues the commit. Otherwise resolution begins, possibly
    /// deferred through the animation event.
    /// </summary>
    public bool CommitCurrentCombo()
    {
        if (CurrentBattle == null)
        {
            return false;
        }

        if (CurrentBattle.isResolvingCombo || CurrentBattle.isEndingPlayerTurn)
        {
            return false;
        }

        if (CurrentBattle.phase != BattlePhase.PlayerAction)
        {
            return false;
        }

        if (CurrentBattle.isBattleWon || CurrentBattle.isBattleLost)
        {
            return false;
        }

        RefreshComboAnalysis(CurrentBattle);

        ComboAnalysis combo = CurrentBattle.currentComboAnalysis;

        if (combo == null)
        {
            return false;
        }

        if (combo.requiresJokerChoice)
        {
            OpenJokerChoiceRequest();
            return false;
        }

        return BeginResolveCurrentCombo(false);
    }

    /// <summary>
    /// Same as CommitCurrentCombo, with no separate damage-only behaviour.
    /// </summary>
    public bool CommitCurrentComboDamageOnly()
    {
        return CommitCurrentCombo();
    }

    // ---------- Резолв комбинации ----------

    private bool BeginResolveCurrentCombo(bool fromJokerChoice)
    {
        // Fails on the same conditions as CanCommitCurrentCombo, so a joker choice that leaves the
        // combo invalid stops here.
        if (!CanCommitCurrentCombo())
        {
            return false;
        }

        // Uids are collected before anything moves, so the animation knows which cards to show
        // even though the commit empties the play area.
        List<string> playAreaUids = GetCurrentPlayAreaUids();

        // With a subscriber, the commit is deferred and isResolvingCombo blocks input until the
        // callback runs CommitCurrentComboNow. A true result here only means resolution has
        // started.
        if (OnComboResolveAnimationRequested != null)
        {
            CurrentBattle.isResolvingCombo = true;
            isCommitCallbackPending = true;
            NotifyChanged();

            OnComboResolveAnimationRequested.Invoke(
                CurrentBattle,
                playAreaUids,
                fromJokerChoice,
                FinishResolveCurrentComboFromAnimation
            );

            return true;
        }

        // Without a subscriber, the commit happens synchronously and its result is returned.
        return CommitCurrentComboNow();
    }

    /// <summary>
    /// Called back by the animation. The pending flag turns a second invocation into a no-op, and
    /// also one that arrives after a battle restart reset the flag.
    /// </summary>
    private void FinishResolveCurrentComboFromAnimation()
    {
        if (!isCommitCallbackPending)
        {
            return;
        }

        isCommitCallbackPending = false;
        CommitCurrentComboNow();
    }

    /// <summary>
    /// Applies the analysed combo: damage, the attack counter, heal, stun and joker bonuses. It
    /// then moves the staged cards to the discard or exhausted pile. A lethal hit starts the
    /// delayed win; otherwise the end-of-turn draw and the enemy turn follow.
    /// </summary>
    private bool CommitCurrentComboNow()
    {
        if (CurrentBattle == null)
        {
            return false;
        }

        // Cleared first because the animation path arrives here with it still set. The check below
        // is the variant that ignores it.
        CurrentBattle.isResolvingCombo = false;

        if (!CanCommitCurrentComboIgnoringResolving())
        {
            NotifyChanged();
            return false;
        }

        ComboAnalysis combo = CurrentBattle.currentComboAnalysis;
        // Damage is clamped at zero from both sides. For example, enemy HP 7 hit for 10 becomes 0,
        // not -3.
        int dealtDamage = Mathf.Max(0, combo.damage);

        CurrentBattle.enemyHp = Mathf.Max(0, CurrentBattle.enemyHp - dealtDamage);
        CurrentBattle.playerAttacksThisBattle++;

        string comboLabel = string.IsNullOrWhiteSpace(combo.comboType)
            ? "комбинация"
            : combo.comboType;

        // Formatted before the cards move, while their joker replacements are still applied.
        string cardsText = FormatPlayAreaCards(CurrentBattle.playAreaCards);

        // Reward jokers land in the hand before the end-of-turn draw counts it. For example, one
        // reward joker plus two remaining hand cards already meets the three-card target, so only
        // the single unconditional draw happens.
        ApplyComboBonuses(combo, dealtDamage);

        MovePlayAreaCardsAfterCommit();

        ClearJokerState();
        // Refreshed against the now-empty play area, so the UI shows no active combo.
        RefreshComboAnalysis(CurrentBattle);

        CurrentBattle.lastActionLog =
            $"Игрок сыграл {comboLabel}: {cardsText}. " +
            $"Урон: {dealtDamage}. " +
            $"HP врага: {CurrentBattle.enemyHp}/{CurrentBattle.enemyMaxHp}.";

        // Checked after the log line is written, because BeginDelayedWinBattle appends to it.
        if (CurrentBattle.enemyHp <= 0)
        {
            BeginDelayedWinBattle();
            return true;
        }

        FinishPlayerTurn();

        return true;
    }
    
    /// <summary>
    /// Starts the win sequence without changing the phase. Until WinBattle runs, isResolvingCombo
    /// is what blocks the input methods.
    /// </summary>
    private void BeginDelayedWinBattle()
    {
        if (CurrentBattle == null) return;

        // Уже выиграно или проиграно — ничего не делаем.
        if (CurrentBattle.isBattleWon || CurrentBattle.isBattleLost) return;

        // HP врага сходит в 0, чтобы UI сразу показал смерть врага.
        CurrentBattle.enemyHp = 0;

        // Блокируем любые ввод и ход врага, пока идёт финальная сцена.
        CurrentBattle.isResolvingCombo = true;
        // These flags are cleared for the UI's sake. No end-of-turn routine starts on the lethal
        // path, because CommitCurrentComboNow returns before calling FinishPlayerTurn.
        CurrentBattle.isEnemyTurnResolving = false;
        CurrentBattle.isEnemyCardFlying = false;
        CurrentBattle.isReshufflingDiscardToDraw = false;
        CurrentBattle.isEndingPlayerTurn = false;

        CurrentBattle.lastActionLog += " Враг получает смертельный удар.";
        NotifyChanged();

        // Если короутина уже была запущена — останавливаем повторный запуск.
        if (delayedWinRoutine != null)
        {
            StopCoroutine(delayedWinRoutine);
            delayedWinRoutine = null;
        }

        if (lethalEnemyDamageWinDelay <= 0f)
        {
            WinBattle();
            return;
        }

        delayedWinRoutine = StartCoroutine(DelayedWinBattleRoutine());
    }

    /// <summary>
    /// WaitForSeconds uses scaled time, so a time scale of zero holds the win until time resumes.
    /// </summary>
    private IEnumerator DelayedWinBattleRoutine()
    {
        yield return new WaitForSeconds(lethalEnemyDamageWinDelay);
        delayedWinRoutine = null;
        WinBattle();
    }

    /// <summary>
    /// Same checks as CanCommitCurrentCombo, but without the isResolvingCombo and
    /// isEndingPlayerTurn tests, so CommitCurrentComboNow can use it mid-resolution.
    /// </summary>
    private bool CanCommitCurrentComboIgnoringResolving()
    {
        if (CurrentBattle == null)
        {
            return false;
        }

        if (CurrentBattle.phase != BattlePhase.PlayerAction)
        {
            return false;
        }

        if (CurrentBattle.isBattleWon || CurrentBattle.isBattleLost)
        {
            return false;
        }

        if (CurrentBattle.currentComboAnalysis == null)
        {
            return false;
        }

        int playAreaCount = CurrentBattle.playAreaCards.Count;

        return
            CurrentBattle.currentComboAnalysis.valid &&
            !CurrentBattle.currentComboAnalysis.requiresJokerChoice &&
            playAreaCount >= GetMinCardsToPlay();
    }

    /// <summary>
    /// Ends the turn without playing. Staged cards go back to the hand first, so they count toward
    /// the end-of-turn draw target of three.
    /// </summary>
    public bool PassPlayerAction()
    {
        if (CurrentBattle == null)
        {
            return false;
        }

        // The phase stays PlayerAction until the end-of-turn draw is done, so a turn already
        // ending is refused here.
        if (CurrentBattle.isResolvingCombo || CurrentBattle.isEndingPlayerTurn)
        {
            return false;
        }

        if (CurrentBattle.phase != BattlePhase.PlayerAction)
        {
            return false;
        }

        // При пасе карты из игровой зоны возвращаются в руку.
        // Просто передаём ход дальше как обычное завершение действия.
        ClearPlayAreaToHandWithoutNotify();
        CurrentBattle.lastActionLog = "Игрок пропустил розыгрыш.";
        ClearJokerState();
        RefreshComboAnalysis(CurrentBattle);

        // A pass follows the same end-of-turn draw and enemy turn as a committed combo.
        FinishPlayerTurn();

        return true;
    }

    /// <summary>
    /// Each bonus is applied independently. A combo can heal, stun and grant jokers all at once.
    /// </summary>
    private void ApplyComboBonuses(ComboAnalysis combo, int dealtDamage)
    {
        if (combo == null || CurrentBattle == null)
        {
            return;
        }

        // Лечение на долю от максимального HP игрока.
        if (combo.healFraction > 0f)
        {
            // For example, max HP 40 at a healFraction of 0.25 heals 10. The result is capped at
            // max HP.
            int heal = Mathf.RoundToInt(CurrentBattle.playerMaxHp * combo.healFraction);
            CurrentBattle.playerHp = Mathf.Min(
                CurrentBattle.playerMaxHp,
                CurrentBattle.playerHp + heal
            );
        }

        // Оглушение врага на заданное число ходов.
        if (combo.npcStunTurns > 0)
        {
            // Stun takes the larger value, not the sum. With 1 turn left, a 2-turn combo gives 2;
            // with 3 left, a 2-turn combo stays at 3.
            CurrentBattle.enemyStunTurnsLeft = Mathf.Max(
                CurrentBattle.enemyStunTurnsLeft,
                combo.npcStunTurns
            );
        }

        // Награда: карты-джокеры в руку.
        if (combo.jokerRewardCount > 0)
        {
            // Reward jokers go straight into the hand, without the maxHandSize check that normal
            // draws use.
            for (int i = 0; i < combo.jokerRewardCount; i++)
            {
                AddRewardJokerToHand(CurrentBattle);
            }
        }
    }

    /// <summary>
    /// Each committed card is marked as played. Cards that can still be played go to the top of the
    /// discard pile in play-area order, so the last staged card ends on top. The rest go to
    /// exhaustedCards and leave the cycle for this battle.
    /// </summary>
    private void MovePlayAreaCardsAfterCommit()
    {
        if (CurrentBattle == null)
        {
            return;
        }

        for (int i = 0; i < CurrentBattle.playAreaCards.Count; i++)
        {
            BattleCardInstance card = CurrentBattle.playAreaCards[i];

            if (card == null)
            {
                continue;
            }

            card.ClearJokerReplacement();
            card.MarkPlayed();
            card.selected = false;

            if (card.CanBePlayed())
            {
                CurrentBattle.discardPile.Insert(0, card);
            }
            else
            {
                CurrentBattle.exhaustedCards.Add(card);
            }
        }

        CurrentBattle.playAreaCards.Clear();
    }

    // ---------- Конец хода/ход врага ----------

    private void FinishPlayerTurn()
    {
        if (CurrentBattle == null)
        {
            return;
        }

        // Restarts rather than refuses, so only one end-of-turn routine runs at a time.
        if (finishPlayerTurnRoutine != null) StopCoroutine(finishPlayerTurnRoutine);
        finishPlayerTurnRoutine = StartCoroutine(FinishPlayerTurnRoutine());
    }

    /// <summary>
    /// Marks the turn as ending, draws, and exits if the battle has ended. It then shows the new
    /// hand for endTurnDrawVisualDelay, clears the flag and starts the enemy turn. The phase stays
    /// PlayerAction throughout, so isEndingPlayerTurn is what blocks input.
    /// </summary>
    private IEnumerator FinishPlayerTurnRoutine()
    {
        if (CurrentBattle == null)
        {
            finishPlayerTurnRoutine = null;
            yield break;
        }

        // Пока идёт добор в конце хода, по полю не должны ездить анимации врага.
        CurrentBattle.isEndingPlayerTurn = true;
        CurrentBattle.lastDrawSource = "deck";
        // Runs to completion inside this routine, including any animated reshuffle, before the
        // enemy turn can start.
        yield return DrawEndOfTurnCardsRoutine(CurrentBattle);

        if (CurrentBattle == null)
        {
            finishPlayerTurnRoutine = null;
            yield break;
        }

        if (CurrentBattle.isBattleWon || CurrentBattle.isBattleLost)
        {
            finishPlayerTurnRoutine = null;
            yield break;
        }

        RefreshComboAnalysis(CurrentBattle);
        NotifyChanged();

        if (endTurnDrawVisualDelay > 0f)
        {
            yield return new WaitForSeconds(endTurnDrawVisualDelay);
        }

        if (CurrentBattle != null)
        {
            CurrentBattle.isEndingPlayerTurn = false;
        }

        finishPlayerTurnRoutine = null;
        StartEnemyTurn();
    }

    /// <summary>
    /// Draws one card unconditionally, then keeps drawing while the hand holds fewer than three
    /// cards. After playing three of five cards, the hand has 2: one draw makes 3 and the loop
    /// stops. After a pass with six cards, a single card is drawn if the hand is still under
    /// maxHandSize.
    /// </summary>
    private IEnumerator DrawEndOfTurnCardsRoutine(OccultBattleState battle)
    {
        if (battle == null)
        {
            yield break;
        }

        List<string> drawn = new List<string>();
        BattleCardInstance first = null;
        yield return DrawOneFromDeckToHandForEndTurnRoutine(battle, c => first = c);
        if (first != null) drawn.Add(FormatCard(first));

        while (battle.hand.Count < 3)
        {
            BattleCardInstance extra = null;
            yield return DrawOneFromDeckToHandForEndTurnRoutine(battle, c => extra = c);
            // A failed draw, from empty piles or a full hand, ends the loop, so the hand can stay
            // below three.
            if (extra == null) break;
            drawn.Add(FormatCard(extra));
        }

        if (drawn.Count > 0)
        {
            battle.lastActionLog += " Добор в конце хода: " + string.Join(", ", drawn) + ".";
        }
        else
        {
            battle.lastActionLog += " Добор в конце хода: карт для добора нет.";
        }
    }

    /// <summary>
    /// Reports through a callback because a coroutine cannot return a value. Null is reported
    /// first, so the caller's variable is reset even if the routine exits early.
    /// </summary>
    private IEnumerator DrawOneFromDeckToHandForEndTurnRoutine(
        OccultBattleState battle,
        Action<BattleCardInstance> onDrawn
    )
    {
        if (onDrawn != null) onDrawn.Invoke(null);

        if (battle == null)
            yield break;

        if (battle.drawPile == null)
            battle.drawPile = new List<BattleCardInstance>();

        if (battle.discardPile == null)
            battle.discardPile = new List<BattleCardInstance>();

        // The silent auto-refill is disabled below, so an empty deck is refilled here through the
        // animated routine instead.
        if (battle.drawPile.Count == 0 && HasRefillableDiscardCards(battle))
        {
            yield return RunDiscardToDrawReshuffleRoutine(battle);
        }

        battle.lastDrawSource = "deck";

        BattleCardInstance drawnCard =
            DrawOneFromDeckToHandAndReturnCard(battle, false);

        if (onDrawn != null) onDrawn.Invoke(drawnCard);
    }

    /// <summary>
    /// Stops any enemy turn already running, so two turns cannot interleave.
    /// </summary>
    private void StartEnemyTurn()
    {
        if (CurrentBattle == null)
        {
            return;
        }

        if (enemyTurnRoutine != null)
        {
            StopCoroutine(enemyTurnRoutine);
        }

        enemyTurnRoutine = StartCoroutine(RunEnemyTurnRoutine());
    }

    /// <summary>
    /// Marks EnemyTurn and waits. It then either consumes a stun turn and passes, or plays a random
    /// temporary card onto the discard pile, waits, rolls damage and hits. After each wait it
    /// checks again for a win or loss, since the battle may have ended in the meantime.
    /// </summary>
    private IEnumerator RunEnemyTurnRoutine()
    {
        if (CurrentBattle == null)
        {
            yield break;
        }

        if (CurrentBattle.isBattleWon || CurrentBattle.isBattleLost)
        {
            yield break;
        }

        CurrentBattle.phase = BattlePhase.EnemyTurn;
        CurrentBattle.lastEnemyDamage = 0;
        CurrentBattle.isEnemyTurnResolving = true;
        CurrentBattle.isEnemyCardFlying = false;
        CurrentBattle.isReshufflingDiscardToDraw = false;
        CurrentBattle.isEndingPlayerTurn = false;
        NotifyChanged();

        if (enemyTurnStartDelay > 0f)
        {
            yield return new WaitForSeconds(enemyTurnStartDelay);
        }

        if (CurrentBattle == null || CurrentBattle.isBattleWon || CurrentBattle.isBattleLost)
        {
            yield break;
        }

        // A stunned enemy neither discards nor attacks. Each skipped turn uses one stun turn.
        if (CurrentBattle.enemyStunTurnsLeft > 0)
        {
            CurrentBattle.enemyStunTurnsLeft--;
            CurrentBattle.lastActionLog += " Враг оглушён и пропускает ход.";
            CurrentBattle.isEnemyTurnResolving = false;
            CurrentBattle.isEnemyCardFlying = false;
            NotifyChanged();

            if (enemyTurnEndDelay > 0f)
            {
                yield return new WaitForSeconds(enemyTurnEndDelay);
            }

            StartNextPlayerTurn();
            enemyTurnRoutine = null;
            yield break;
        }

        // The card is created whether or not an animation subscriber exists. It ends on top of the
        // discard pile, where the player can take it next turn.
        BattleCardInstance enemyCard = CreateRandomEnemyCard();

        if (enemyCard != null)
        {
            CurrentBattle.lastEnemyDiscardedCardUid = enemyCard.battleUid;

            bool animationFinished = false;

            // Если анимация подключена — ждём, пока она сама вызовет finish.
            // Если анимации нет или она сломалась, сработает таймаут ниже.
            if (OnEnemyDiscardAnimationRequested != null)
            {
                // Raised only while a subscriber animates the card. The UI can use it to hide the
                // discard top until the card lands.
                CurrentBattle.isEnemyCardFlying = true;
                NotifyChanged();

                OnEnemyDiscardAnimationRequested.Invoke(
                    CurrentBattle,
                    enemyCard,
                    () =>
                    {
                        animationFinished = true;
                    }
                );

                float elapsed = 0f;
                // The wait counts scaled frame time. With the default 1.25, a subscriber that
                // never calls back delays the turn by about 1.25 seconds.
                float timeout = Mathf.Max(0.01f, enemyDiscardAnimationFallbackTimeout);

                while (!animationFinished && elapsed < timeout)
                {
                    elapsed += Time.deltaTime;
                    yield return null;
                }

                // Cleared whether the callback or the timeout ended the wait.
                CurrentBattle.isEnemyCardFlying = false;
            }

            // Временная карта врага после анимации остаётся в сбросе.
            CurrentBattle.discardPile.Insert(0, enemyCard);
            NotifyChanged();
        }

        if (enemyDamageDelayAfterDiscard > 0f)
        {
            yield return new WaitForSeconds(enemyDamageDelayAfterDiscard);
        }

        if (CurrentBattle == null || CurrentBattle.isBattleWon || CurrentBattle.isBattleLost)
        {
            yield break;
        }

        // For example, with a damage range of 3 to 6 and the player at 5 HP, a roll of 5 or 6
        // brings HP to 0 and leads to defeat handling.
        int damage = Mathf.Max(0, RollEnemyDamage());
        CurrentBattle.playerHp = Mathf.Max(0, CurrentBattle.playerHp - damage);

        CurrentBattle.lastEnemyDamage = damage;
        CurrentBattle.enemyAttacksThisBattle++;

        CurrentBattle.lastActionLog +=
            $" Враг положил в сброс {(enemyCard != null ? FormatCard(enemyCard) : "карту")} " +
            $"и ударил на {damage} HP.";

        // Defeat handling either restores the player for another try or ends the battle. Either
        // way, this routine exits without scheduling the next turn itself.
        if (CurrentBattle.playerHp <= 0)
        {
            CurrentBattle.isEnemyTurnResolving = false;
            CurrentBattle.isEnemyCardFlying = false;
            enemyTurnRoutine = null;
            HandlePlayerDefeatedByDamage();
            yield break;
        }

        NotifyChanged();

        if (enemyTurnEndDelay > 0f)
        {
            yield return new WaitForSeconds(enemyTurnEndDelay);
        }

        if (CurrentBattle == null || CurrentBattle.isBattleWon || CurrentBattle.isBattleLost)
        {
            yield break;
        }

        CurrentBattle.isEnemyTurnResolving = false;
        CurrentBattle.isEnemyCardFlying = false;
        StartNextPlayerTurn();
        enemyTurnRoutine = null;
    }

    /// <summary>
    /// Resets every busy flag, so input is accepted again, and clears the joker prompt state.
    /// </summary>
    private void StartNextPlayerTurn()
    {
        if (CurrentBattle == null)
        {
            return;
        }

        if (CurrentBattle.isBattleWon || CurrentBattle.isBattleLost)
        {
            return;
        }

        // turnNumber counts player turns, starting at 1 when the battle begins.
        CurrentBattle.turnNumber++;
        CurrentBattle.phase = BattlePhase.PlayerDrawChoice;
        CurrentBattle.isResolvingCombo = false;
        CurrentBattle.isEnemyTurnResolving = false;
        CurrentBattle.isEnemyCardFlying = false;
        CurrentBattle.isReshufflingDiscardToDraw = false;
        CurrentBattle.isEndingPlayerTurn = false;

        ClearJokerState();
        RefreshComboAnalysis(CurrentBattle);

        CurrentBattle.lastActionLog += " Новый ход: выбери добор.";
        NotifyChanged();
    }

    /// <summary>
    /// Terminal state. All busy flags are cleared so the UI leaves any in-progress visuals.
    /// </summary>
    private void WinBattle()
    {
        if (CurrentBattle == null) return;

        CurrentBattle.enemyHp = 0;
        CurrentBattle.isBattleWon = true;
        CurrentBattle.phase = BattlePhase.Won;
        CurrentBattle.isResolvingCombo = false;
        CurrentBattle.isEnemyTurnResolving = false;
        CurrentBattle.isEnemyCardFlying = false;
        CurrentBattle.isReshufflingDiscardToDraw = false;
        CurrentBattle.isEndingPlayerTurn = false;
        CurrentBattle.lastActionLog += " Победа.";

        ClearJokerState();
        NotifyChanged();

        OnBattleWon?.Invoke(CurrentBattle);
    }

    /// <summary>
    /// Mirror of WinBattle for a loss. In this class it is reached only from
    /// HandlePlayerDefeatedByDamage once the attempts are used up.
    /// </summary>
    private void LoseBattle()
    {
        if (CurrentBattle == null)
        {
            return;
        }

        CurrentBattle.playerHp = 0;
        CurrentBattle.isBattleLost = true;
        CurrentBattle.phase = BattlePhase.Lost;
        CurrentBattle.isResolvingCombo = false;
        CurrentBattle.isEnemyTurnResolving = false;
        CurrentBattle.isEnemyCardFlying = false;
        CurrentBattle.isReshufflingDiscardToDraw = false;
        CurrentBattle.isEndingPlayerTurn = false;
        CurrentBattle.lastActionLog += " Поражение.";
        
        ClearJokerState();
        NotifyChanged();
        OnBattleLost?.Invoke(CurrentBattle);
    }

    /// <summary>
    /// Turns a lethal hit into either a lost attempt or the end of the battle. With more than one
    /// attempt left, one is spent and the player returns at full HP in a new draw-choice turn,
    /// keeping the enemy's HP and the current piles. Otherwise the last attempt is spent and the
    /// battle is lost.
    /// </summary>
    private void HandlePlayerDefeatedByDamage()
    {
        if (CurrentBattle == null)
        {
            return;
        }

        OccultRunManager runManager = OccultRunManager.Instance;
        OccultRunState run = runManager != null ? runManager.CurrentRun : null;

        // Если попыток ещё больше одной, проигрыш не означает смерть забега.
        // Тратим одну попытку и восстанавливаем игрока, чтобы не осталось 0 попыток без кнопок.
        if (runManager != null && run != null && run.currentAttempts > 1)
        {
            runManager.SpendAttempt();

            CurrentBattle.playerHp = CurrentBattle.playerMaxHp;
            CurrentBattle.phase = BattlePhase.PlayerDrawChoice;
            CurrentBattle.isResolvingCombo = false;
            CurrentBattle.isEnemyTurnResolving = false;
            CurrentBattle.isEnemyCardFlying = false;
            CurrentBattle.isReshufflingDiscardToDraw = false;
            CurrentBattle.isEndingPlayerTurn = false;
            // Incremented here because StartNextPlayerTurn is bypassed on this path.
            CurrentBattle.turnNumber++;

            ClearPlayAreaToHandWithoutNotify();
            ClearJokerState();
            RefreshComboAnalysis(CurrentBattle);

            // currentAttempts is read after SpendAttempt, so the message shows whatever value
            // SpendAttempt left.
            CurrentBattle.lastActionLog +=
                $" Игрок потерял 1 попытку и возвращается в бой с {CurrentBattle.playerMaxHp} HP. " +
                $"Осталось попыток: {run.currentAttempts}.";

            NotifyChanged();
            return;
        }

        // Последняя попытка потрачена — забег завершён, показываем экран поражения
        if (runManager != null && run != null)
        {
            runManager.SpendAttempt();
        }

        CurrentBattle.lastActionLog += " Попытки закончились. Забег завершён.";
        LoseBattle();
    }

    // ---------- Базовый добор/прочее ----------

    public bool DrawCards(int count)
    {
        if (CurrentBattle == null)
        {
            return false;
        }

        if (CurrentBattle.isResolvingCombo)
        {
            return false;
        }

        // Returns true when at least one card was added. It uses the silent auto-refill path and
        // has no phase check.
        int before = CurrentBattle.hand.Count;
        DrawCardsInternal(CurrentBattle, count);
        RefreshComboAnalysis(CurrentBattle);
        NotifyChanged();

        return CurrentBattle.hand.Count > before;
    }

    /// <summary>
    /// Draws rules.baseDrawCount cards through DrawCards. It also returns false when the rules are
    /// missing.
    /// </summary>
    public bool DrawBaseCount()
    {
        BattleRulesData rules = GetRules();

        if (rules == null)
        {
            return false;
        }

        return DrawCards(rules.baseDrawCount);
    }

    /// <summary>
    /// A count of zero or less draws nothing. A failed draw does not stop the loop, but each later
    /// attempt fails the same way.
    /// </summary>
    private void DrawCardsInternal(OccultBattleState battle, int count)
    {
        if (battle == null)
        {
            Debug.LogError("[OccultBattleManager] Cannot draw. Battle is null.");
            return;
        }

        for (int i = 0; i < count; i++)
        {
            DrawOneFromDeckToHand(battle);
        }
    }

    private bool DrawOneFromDeckToHand(OccultBattleState battle)
    {
        return DrawOneFromDeckToHandAndReturnCard(battle) != null;
    }

    /// <summary>
    /// Defaults to auto-refill. This is the path used for the starting hand and for DrawCards.
    /// </summary>
    private BattleCardInstance DrawOneFromDeckToHandAndReturnCard(OccultBattleState battle)
    {
        return DrawOneFromDeckToHandAndReturnCard(battle, true);
    }

    /// <summary>
    /// Takes the card at index 0 of the draw pile. Returns null when the hand is at maxHandSize (at
    /// least 1), when the piles are empty, or when the top entry is null; a null entry is still
    /// removed. With allowAutoRefill, the discard pile is shuffled back without animation.
    /// </summary>
    private BattleCardInstance DrawOneFromDeckToHandAndReturnCard(
        OccultBattleState battle, bool allowAutoRefill)
    {
        if (battle == null)
        {
            return null;
        }

        BattleRulesData rules = GetRules();

        if (rules == null)
        {
            return null;
        }

        int maxHandSize = Mathf.Max(1, rules.maxHandSize);

        if (battle.hand.Count >= maxHandSize)
        {
            return null;
        }

        if (battle.drawPile.Count == 0)
        {
            if (allowAutoRefill)
            {
                RefillDrawPileFromDiscard(battle);
            }

            if (battle.drawPile.Count == 0)
            {
                return null;
            }
        }

        BattleCardInstance card = battle.drawPile[0];
        battle.drawPile.RemoveAt(0);

        if (card == null)
        {
            return null;
        }

        card.selected = false;
        card.ClearJokerReplacement();
        battle.hand.Add(card);

        battle.lastDrawnCardUid = card.battleUid;

        // Only fills in a blank source. Callers that need a particular source set lastDrawSource
        // before drawing.
        if (string.IsNullOrWhiteSpace(battle.lastDrawSource))
        {
            battle.lastDrawSource = "deck";
        }

        return card;
    }

    private bool HasRefillableDiscardCards(OccultBattleState battle)
    {
        return GetRefillableDiscardCards(battle).Count > 0;
    }

    /// <summary>
    /// Returns a new list of the non-null discard cards. It serves as the reshuffle animation's
    /// snapshot and as the emptiness test.
    /// </summary>
    private List<BattleCardInstance> GetRefillableDiscardCards(OccultBattleState battle)
    {
        List<BattleCardInstance> result = new List<BattleCardInstance>();

        if (battle == null || battle.discardPile == null)
        {
            return result;
        }

        for (int i = 0; i < battle.discardPile.Count; i++)
        {
            BattleCardInstance card = battle.discardPile[i];

            if (card == null)
            {
                continue;
            }

            result.Add(card);
        }

        return result;
    }

    /// <summary>
    /// Appends the non-null discard cards to the draw pile, clearing their selection and joker
    /// replacement. It then empties the discard pile and shuffles the whole draw pile. Temporary
    /// enemy cards are carried over like any other card.
    /// </summary>
    private void RefillDrawPileFromDiscard(OccultBattleState battle)
    {
        if (battle == null)
        {
            return;
        }

        if (battle.discardPile == null || battle.discardPile.Count == 0)
        {
            return;
        }

        for (int i = 0; i < battle.discardPile.Count; i++)
        {
            BattleCardInstance card = battle.discardPile[i];

            if (card == null)
            {
                continue;
            }

            card.selected = false;
            card.ClearJokerReplacement();
            battle.drawPile.Add(card);
        }

        battle.discardPile.Clear();
        Shuffle(battle.drawPile);
    }

    /// <summary>
    /// Same card movement as ClearPlayAreaToHand, but without the joker-state reset, analysis
    /// refresh or notification. Callers do those steps themselves.
    /// </summary>
    private void ClearPlayAreaToHandWithoutNotify()
    {
        if (CurrentBattle == null)
        {
            return;
        }

        while (CurrentBattle.playAreaCards.Count > 0)
        {
            int index = CurrentBattle.playAreaCards.Count - 1;
            BattleCardInstance card = CurrentBattle.playAreaCards[index];

            CurrentBattle.playAreaCards.RemoveAt(index);
            CurrentBattle.hand.Add(card);

            card.selected = false;
            card.ClearJokerReplacement();
        }
    }

    /// <summary>
    /// The analysis covers only the play area; the hand is not considered.
    /// </summary>
    private void RefreshComboAnalysis(OccultBattleState battle)
    {
        if (battle == null)
        {
            return;
        }

        battle.currentComboAnalysis = OccultComboEvaluator.AnalyzeSelection(
            battle.playAreaCards
        );
    }
    
    /// <summary>
    /// Raises the prompt the UI reads through waitingForJokerChoice and waitingJokerBattleUid. It
    /// does nothing if the analysis needs no joker choice or offers no options.
    /// </summary>
    private void OpenJokerChoiceRequest()
    {
        if (CurrentBattle == null)
        {
            return;
        }

        ComboAnalysis combo = CurrentBattle.currentComboAnalysis;

        if (combo == null || !combo.requiresJokerChoice || combo.jokerOptions == null || combo.jokerOptions.Count == 0)
        {
            return;
        }

        string targetBattleUid = "";

        // Основной способ: все варианты, созданные конкретной комбинацией,
        // имеют targetBattleUid конкретного Джокера. Берём первый такой UID.
        for (int i = 0; i < combo.jokerOptions.Count; i++)
        {
            JokerReplacementOption option = combo.jokerOptions[i];

            if (option == null || string.IsNullOrWhiteSpace(option.targetBattleUid))
            {
                continue;
            }

            targetBattleUid = option.targetBattleUid;
            break;
        }

        // Запасной способ: если у варианта по какой-то причине нет UID,
        // ищем первый неразрешённый Джокер в игровой зоне.
        if (string.IsNullOrWhiteSpace(targetBattleUid))
        {
            BattleCardInstance joker = FindFirstUnresolvedJokerInPlayArea();

            if (joker != null)
            {
                targetBattleUid = joker.battleUid;
            }
        }

        // Если UID не пустой, UI сможет показать кнопки выбора значения/стихии.
        if (string.IsNullOrWhiteSpace(targetBattleUid))
        {
            return;
        }

        // The target uid is set together with the flag, so the UI can show options for that joker
        // only.
        CurrentBattle.waitingForJokerChoice = true;
        CurrentBattle.waitingJokerBattleUid = targetBattleUid;
        CurrentBattle.lastActionLog = "Выберите значение и стихию Джокера.";
        NotifyChanged();
    }

    /// <summary>
    /// Clears only the prompt. ClearJokerState also clears the chosen value fields.
    /// </summary>
    private void CancelJokerChoiceRequest()
    {
        if (CurrentBattle == null)
        {
            return;
        }

        CurrentBattle.waitingForJokerChoice = false;
        CurrentBattle.waitingJokerBattleUid = "";
    }

    private void ClearJokerState()
    {
        if (CurrentBattle == null)
        {
            return;
        }

        CancelJokerChoiceRequest();
        CurrentBattle.hasChosenJokerReplacement = false;
        CurrentBattle.chosenJokerElementId = "";
        CurrentBattle.chosenJokerValue = 0;
    }

    /// <summary>
    /// Returns the first staged joker without a replacement, in staging order.
    /// </summary>
    private BattleCardInstance FindFirstUnresolvedJokerInPlayArea()
    {
        if (CurrentBattle == null || CurrentBattle.playAreaCards == null)
        {
            return null;
        }

        for (int i = 0; i < CurrentBattle.playAreaCards.Count; i++)
        {
            BattleCardInstance card = CurrentBattle.playAreaCards[i];

            if (card == null)
            {
                continue;
            }

            if (!card.IsJoker)
            {
                continue;
            }

            if (card.hasJokerReplacement)
            {
                continue;
            }

            return card;
        }

        return null;
    }

    /// <summary>
    /// Linear search by uid; the first match wins.
    /// </summary>
    private BattleCardInstance FindCardInPlayArea(string battleUid)
    {
        if (CurrentBattle == null || CurrentBattle.playAreaCards == null)
        {
            return null;
        }

        for (int i = 0; i < CurrentBattle.playAreaCards.Count; i++)
        {
            BattleCardInstance card = CurrentBattle.playAreaCards[i];

            if (card == null)
            {
                continue;
            }

            if (card.battleUid == battleUid)
            {
                return card;
            }
        }

        return null;
    }

    private void ClearAllPlayAreaJokerReplacements()
    {
        if (CurrentBattle == null || CurrentBattle.playAreaCards == null)
        {
            return;
        }

        for (int i = 0; i < CurrentBattle.playAreaCards.Count; i++)
        {
            BattleCardInstance card = CurrentBattle.playAreaCards[i];

            if (card == null)
            {
                continue;
            }

            card.ClearJokerReplacement();
        }
    }

    /// <summary>
    /// Null entries are skipped, so the list can be shorter than the play area.
    /// </summary>
    private List<string> GetCurrentPlayAreaUids()
    {
        List<string> uids = new List<string>();

        if (CurrentBattle == null || CurrentBattle.playAreaCards == null)
        {
            return uids;
        }

        for (int i = 0; i < CurrentBattle.playAreaCards.Count; i++)
        {
            BattleCardInstance card = CurrentBattle.playAreaCards[i];

            if (card == null)
            {
                continue;
            }

            uids.Add(card.battleUid);
        }

        return uids;
    }

    /// <summary>
    /// The bounds are swapped if they are stored in reverse. Next's upper bound is exclusive, so
    /// max + 1 makes the range inclusive: min 3, max 6 yields 3, 4, 5 or 6. Each call advances the
    /// shared rng, shifting later enemy cards and rolls.
    /// </summary>
    public int RollEnemyDamage()
    {
        if (CurrentBattle == null)
        {
            return 0;
        }

        if (rng == null)
        {
            rng = new System.Random(CurrentBattle.battleSeed);
        }

        int min = Mathf.Min(CurrentBattle.enemyDamageMin, CurrentBattle.enemyDamageMax);
        int max = Mathf.Max(CurrentBattle.enemyDamageMin, CurrentBattle.enemyDamageMax);

        return rng.Next(min, max + 1);
    }

    /// <summary>
    /// Public damage path with the same clamping, counters and defeat handling as the enemy turn.
    /// It adds no log text and does not check the phase.
    /// </summary>
    public void ApplyEnemyDamageToPlayer(int damage)
    {
        if (CurrentBattle == null)
        {
            return;
        }

        if (CurrentBattle.isBattleWon || CurrentBattle.isBattleLost)
        {
            return;
        }

        damage = Mathf.Max(0, damage);

        CurrentBattle.playerHp = Mathf.Max(0, CurrentBattle.playerHp - damage);
        CurrentBattle.lastEnemyDamage = damage;
        CurrentBattle.enemyAttacksThisBattle++;

        if (CurrentBattle.playerHp <= 0)
        {
            HandlePlayerDefeatedByDamage();
            return;
        }

        NotifyChanged();
    }

    public void ApplyRolledEnemyDamageToPlayer()
    {
        ApplyEnemyDamageToPlayer(RollEnemyDamage());
    }

    /// <summary>
    /// Rolls one of 26 outcomes. Roll 25 is the joker; otherwise the element is roll / 5 and the
    /// value is roll % 5 + 1. For example, roll 13 gives element index 2, spirit, with value 4 and
    /// card id spirit_4. If the database knows that id, its element, value and joker flag replace
    /// the rolled ones.
    /// </summary>
    private BattleCardInstance CreateRandomEnemyCard()
    {
        // The battle seed is used when a battle exists, otherwise Environment.TickCount, which is
        // not reproducible.
        if (rng == null)
        {
            rng = new System.Random(CurrentBattle != null
                ? CurrentBattle.battleSeed
                : Environment.TickCount);
        }

        // 25 обычных карт + 1 Джокер.
        int totalChoices = EnemyElementIds.Length * 5 + 1;
        int roll = rng.Next(0, totalChoices);

        string elementId;
        int value;
        bool isJoker;
        string cardId;

        if (roll == totalChoices - 1)
        {
            elementId = "joker";
            value = 0;
            isJoker = true;
            cardId = "joker";
        }
        else
        {
            int elementIndex = roll / 5;
            int valueIndex = roll % 5;

            elementId = EnemyElementIds[elementIndex];
            value = valueIndex + 1;
            isJoker = false;
            cardId = $"{elementId}_{value}";
        }

        OccultGameDatabase database = OccultGameDatabase.Instance;

        if (database != null)
        {
            CardData data = database.GetCard(cardId);

            if (data != null)
            {
                elementId = data.elementId;
                value = data.value;
                isJoker = data.isJoker;
                cardId = data.id;
            }
        }

        // The counter is incremented before use, so the first enemy card of a battle is numbered
        // 001, as in enemy_temp_battle_001.
        generatedEnemyCardCounter++;

        RuntimeCardInstance runCard = new RuntimeCardInstance(
            $"enemy_temp_run_{generatedEnemyCardCounter:000}",
            cardId,
            elementId,
            value,
            isJoker,
            "enemy_temporary",
            1
        );

        return new BattleCardInstance(
            $"enemy_temp_battle_{generatedEnemyCardCounter:000}",
            runCard
        );
    }

    /// <summary>
    /// Creates a new joker card for the hand. Its uids come from a separate counter, so they cannot
    /// clash with enemy cards.
    /// </summary>
    private void AddRewardJokerToHand(OccultBattleState battle)
    {
        if (battle == null)
        {
            return;
        }

        generatedRewardCardCounter++;

        RuntimeCardInstance runCard = new RuntimeCardInstance(
            $"reward_joker_run_{generatedRewardCardCounter:000}",
            "joker",
            "joker",
            0,
            true,
            "combo_reward",
            1
        );

        BattleCardInstance card = new BattleCardInstance(
            $"reward_joker_battle_{generatedRewardCardCounter:000}",
            runCard
        );

        battle.hand.Add(card);
    }

    /// <summary>
    /// Fisher–Yates shuffle in place. Working from the last position down, each card is swapped
    /// with a random index at or below it, giving every order an equal chance.
    /// </summary>
    public void Shuffle(List<BattleCardInstance> cards)
    {
        if (cards == null)
        {
            return;
        }

        if (rng == null)
        {
            rng = new System.Random(CurrentBattle != null
                ? CurrentBattle.battleSeed
                : Environment.TickCount);
        }

        for (int i = cards.Count - 1; i > 0; i--)
        {
            int randomIndex = rng.Next(0, i + 1);

            BattleCardInstance temp = cards[i];
            cards[i] = cards[randomIndex];
            cards[randomIndex] = temp;
        }
    }

    /// <summary>
    /// Uses exactly one rng value per call.
    /// </summary>
    private bool RollChance50()
    {
        if (rng == null)
        {
            rng = new System.Random(CurrentBattle != null
                ? CurrentBattle.battleSeed
                : Environment.TickCount);
        }

        return rng.NextDouble() < 0.5;
    }

    /// <summary>
    /// Logs an error on each call when the database or rules are missing. Callers treat a null
    /// result as a reason to stop.
    /// </summary>
    private BattleRulesData GetRules()
    {
        OccultGameDatabase database = OccultGameDatabase.Instance;

        if (database == null)
        {
            Debug.LogError("[OccultBattleManager] OccultGameDatabase.Instance is null.");
            return null;
        }

        if (database.BattleRules == null)
        {
            Debug.LogError("[OccultBattleManager] BattleRules is null.");
            return null;
        }

        return database.BattleRules;
    }

    /// <summary>
    /// The minimum is never below 2: a rule value of 3 gives 3, while a rule value of 1 or a
    /// missing rule set gives 2.
    /// </summary>
    private int GetMinCardsToPlay()
    {
        BattleRulesData rules = GetRules();

        if (rules == null)
        {
            return 2;
        }

        return Mathf.Max(2, rules.minCardsToPlay);
    }
    
    /// <summary>
    /// With a hand of 4 and 2 staged cards, the cap is 6. Without a battle it returns 99.
    /// </summary>
    private int GetMaxPlayableCardCount()
    {
        if (CurrentBattle == null)
        {
            return 99;
        }

        int totalCards = 0;

        if (CurrentBattle.hand != null)
        {
            totalCards += CurrentBattle.hand.Count;
        }

        if (CurrentBattle.playAreaCards != null)
        {
            totalCards += CurrentBattle.playAreaCards.Count;
        }

        return Mathf.Max(2, totalCards);
    }
    
    /// <summary>
    /// Joins FormatCard labels with commas. A null or empty list gives a fixed placeholder.
    /// </summary>
    private string FormatPlayAreaCards(List<BattleCardInstance> cards)
    {
        if (cards == null || cards.Count == 0)
        {
            return "нет карт";
        }

        List<string> names = new List<string>();

        for (int i = 0; i < cards.Count; i++)
        {
            names.Add(FormatCard(cards[i]));
        }

        return string.Join(", ", names);
    }

    /// <summary>
    /// Uses the Effective properties. Element none prints only the number, and jokers print a fixed
    /// joker label.
    /// </summary>
    private string FormatCard(BattleCardInstance card)
    {
        if (card == null || card.runCard == null)
        {
            return "NULL";
        }

        if (card.EffectiveIsJoker || card.EffectiveElementId == "joker")
        {
            return "Джокер";
        }

        if (card.EffectiveElementId == "none")
        {
            return card.EffectiveValue.ToString();
        }

        return $"{card.EffectiveElementId}:{card.EffectiveValue}";
    }

    /// <summary>
    /// Messages get a fixed class prefix, so they can be filtered in the console.
    /// </summary>
    private void Log(string message)
    {
        if (!logBattleFlow)
        {
            return;
        }

        Debug.Log("[OccultBattleManager] " + message);
    }

    /// <summary>
    /// Nothing is raised when no battle exists.
    /// </summary>
    private void NotifyChanged()
    {
        if (CurrentBattle == null)
        {
            return;
        }

        OnBattleChanged?.Invoke(CurrentBattle);
    }

    // ---------- Обёртки под OnClick кнопок BattleUI ----------

    public void Btn_DrawFromDeck()
    {
        // These wrappers return void so they can be bound to UnityEvent OnClick in the inspector.
        // The bool results are dropped.
        ChooseDrawFromDeck();
    }

    public void Btn_DrawFromDiscard()
    {
        ChooseDrawFromDiscard();
    }

    public void Btn_PlayCombo()
    {
        CommitCurrentCombo();
    }

    public void Btn_Pass()
    {
        PassPlayerAction();
    }

    public void Btn_ClearPlayArea()
    {
        ClearPlayAreaToHand();
    }

    public void Btn_RestartBattle()
    {
        RestartBattleFromCurrentRun();
    }
}
