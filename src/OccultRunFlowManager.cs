/*
 * Runs the loop of a run between battles. A won battle opens a reward pick. Confirming the pick
 * adds the chosen cards to the deck, then either ends the run or rolls how many event rooms come
 * before the next battle. Path choices then lead into events until the room count runs out and
 * only a battle choice is offered. All phase state lives on the run object from the run manager:
 * each phase sets flowMode and the options it generated, and every change is announced through
 * NotifyRunChanged. Select and confirm calls check flowMode first, so a call made in the wrong
 * phase returns without effect. Offers come from System.Random seeded with the run seed plus a
 * per-phase salt, so the same run state produces the same offers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class OccultRunFlowManager : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private OccultRunManager runManager;
    [SerializeField] private OccultBattleManager battleManager;

    [Header("Flow")]
    [SerializeField] private bool startFirstBattleOnRunStarted = true;
    /// <summary>
    /// Reward cards offered after each win; a value below 1 still builds one option in
    /// BuildRewardOptions.
    /// </summary>
    [SerializeField] private int rewardOptionsCount = 3;
    /// <summary>
    /// Cards the player must pick from the offer; BeginRewardSelect clamps it to
    /// 1..rewardOptionsCount, so 2 of 3 stays 2, while 5 with 3 options becomes 3.
    /// </summary>
    [SerializeField] private int rewardPickCount = 2;
    /// <summary>
    /// Inclusive range of event rooms rolled after each confirmed reward; RollRoomsUntilBattle
    /// raises a negative min to 0 and a max below min up to min.
    /// </summary>
    [SerializeField] private int minRoomsBetweenBattles = 1;
    [SerializeField] private int maxRoomsBetweenBattles = 2;
    /// <summary>
    /// Distinct event types per path choice, clamped to 1..4 because BuildPathChoices draws without
    /// replacement from the four event types.
    /// </summary>
    [SerializeField] private int pathChoiceCount = 2;
    /// <summary>
    /// Number of identical Battle choices shown once the room count runs out; at least one is built
    /// even if this is 0 or negative.
    /// </summary>
    [SerializeField] private int forcedBattleChoiceCount = 1;
    /// <summary>
    /// Upper bound on deck cards offered per event; fewer appear when fewer deck cards pass the
    /// event's filter.
    /// </summary>
    [SerializeField] private int eventCardOptionCount = 5;
    /// <summary>
    /// Card value cap: rewards roll 1..maxCardValue, exchange offers 2..maxCardValue, and value
    /// upgrades never raise a card past it.
    /// </summary>
    [SerializeField] private int maxCardValue = 5;

    [Header("Debug")]
    [SerializeField] private bool logFlow = true;

    /// <summary>
    /// Element ids used for random rewards, exchange offers and the element-upgrade list;
    /// GetElementTitle maps each one to its display name.
    /// </summary>
    private readonly string[] elementIds = new string[] { "blood", "bone", "spirit", "ash", "shadow" };

    public static OccultRunFlowManager Instance { get; private set; }

    /// <summary>
    /// Counters that number generated reward, path and event uids as four-digit suffixes; they
    /// reset on run start, so uids are unique within one run only.
    /// </summary>
    private int generatedRewardCounter;
    private int generatedPathCounter;
    private int generatedEventCounter;
    /// <summary>
    /// Encounter index of the last win already turned into a reward pick; starting at -1 lets
    /// encounter 0 through the duplicate check.
    /// </summary>
    private int lastHandledWonEncounterIndex = -1;
    /// <summary>
    /// One-shot flag meaning a battle should start; ConsumePendingBattleStart clears it, and the
    /// reward, path and event phases also clear it on entry.
    /// </summary>
    private bool pendingBattleStart;

    public bool PendingBattleStart => pendingBattleStart;

    private void Awake()
    {
        // A second instance destroys its whole game object, so the static Instance keeps pointing
        // at the first one.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    private void OnEnable()
    {
        // Refs must be resolved before subscribing, because Subscribe only hooks managers that are
        // non-null.
        CacheRefs();
        Subscribe();
    }

    private void Start()
    {
        CacheRefs();

        // Covers a run that already existed before this component subscribed, so it still gets the
        // reset and the first battle request.
        if (runManager != null && runManager.HasRun)
        {
            HandleRunStarted(runManager.CurrentRun);
        }
    }

    private void OnDisable()
    {
        Unsubscribe();
    }

    private void OnDestroy()
    {
        // Instance is cleared only by its owner, so a destroyed duplicate does not null out the
        // live instance.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void CacheRefs()
    {
        // Only empty fields are filled from the singletons; refs assigned in the inspector are
        // kept.
        if (runManager == null)
        {
            runManager = OccultRunManager.Instance;
        }

        if (battleManager == null)
        {
            battleManager = OccultBattleManager.Instance;
        }
    }

    private void Subscribe()
    {
        CacheRefs();

        if (runManager != null)
        {
            // Removing before adding keeps exactly one handler per event even when OnEnable runs
            // more than once.
            runManager.OnRunStarted -= HandleRunStarted;
            runManager.OnRunStarted += HandleRunStarted;
        }

        if (battleManager != null)
        {
            battleManager.OnBattleWon -= HandleBattleWon;
            battleManager.OnBattleLost -= HandleBattleLost;
            battleManager.OnBattleWon += HandleBattleWon;
            battleManager.OnBattleLost += HandleBattleLost;
        }
    }

    private void Unsubscribe()
    {
        if (runManager != null)
        {
            runManager.OnRunStarted -= HandleRunStarted;
        }

        if (battleManager != null)
        {
            battleManager.OnBattleWon -= HandleBattleWon;
            battleManager.OnBattleLost -= HandleBattleLost;
        }
    }

    private void HandleRunStarted(OccultRunState run)
    {
        if (run == null)
        {
            return;
        }

        // Per-run flow state is reset; the reset index lets a new run's encounter indices pass the
        // duplicate check again.
        lastHandledWonEncounterIndex = -1;
        generatedRewardCounter = 0;
        generatedPathCounter = 0;
        generatedEventCounter = 0;
        pendingBattleStart = false;

        // Run flow fields are reset here, so a second call for the same run leaves the same state.
        run.completedBattleCount = 0;
        run.roomsUntilNextBattle = 0;
        // Provisional value only; BeginRewardSelect recomputes it with the option count as the
        // upper bound.
        run.requiredRewardPickCount = Mathf.Max(1, rewardPickCount);
        run.rewardOptions.Clear();
        run.selectedRewardOptionIds.Clear();
        run.pathChoices.Clear();
        run.selectedPathChoiceId = "";
        run.currentEvent = new RunEventState();

        if (startFirstBattleOnRunStarted)
        {
            RequestBattleStart();
        }
    }

    private void HandleBattleWon(OccultBattleState battle)
    {
        if (battle == null)
        {
            return;
        }

        if (runManager == null || runManager.CurrentRun == null)
        {
            return;
        }

        // A repeated win for the same encounter would regenerate the options and wipe the player's
        // current selection, so it is ignored.
        if (lastHandledWonEncounterIndex == battle.encounterIndex)
        {
            return;
        }

        lastHandledWonEncounterIndex = battle.encounterIndex;

        BeginRewardSelect();
    }

    private void HandleBattleLost(OccultBattleState battle)
    {
        if (runManager == null || runManager.CurrentRun == null)
        {
            return;
        }

        OccultRunState run = runManager.CurrentRun;

        // The run is marked lost only when it is already flagged lost or no attempts remain;
        // otherwise the flow is left as it is.
        if (run.isRunLost || run.currentAttempts <= 0)
        {
            runManager.MarkRunLost();
        }
    }

    private void RequestBattleStart()
    {
        OccultRunState run = GetRun();

        if (run == null)
        {
            return;
        }

        // Finished runs never request another battle.
        if (run.isRunWon || run.isRunLost)
        {
            return;
        }

        // Nothing is launched here: the flag waits for a ConsumePendingBattleStart caller, and
        // flowMode tells listeners the run is in the battle phase.
        pendingBattleStart = true;
        run.flowMode = RunFlowMode.Battle;

        Log("Battle requested.");
        runManager.NotifyRunChanged();
    }

    public bool ConsumePendingBattleStart()
    {
        // Returns true at most once per request, because reading it also clears the flag.
        if (!pendingBattleStart)
        {
            return false;
        }

        pendingBattleStart = false;
        return true;
    }

    private void BeginRewardSelect()
    {
        OccultRunState run = GetRun();

        if (run == null)
        {
            return;
        }

        if (run.isRunWon || run.isRunLost)
        {
            return;
        }

        pendingBattleStart = false;
        // The rng in BuildRewardOptions is seeded from completedBattleCount, so redoing the reward
        // phase for the same win yields the same cards.
        run.requiredRewardPickCount = Mathf.Clamp(rewardPickCount, 1, Mathf.Max(1, rewardOptionsCount));
        // Replaces the option list rather than appending to it, so options from an earlier win
        // cannot be picked.
        run.rewardOptions = BuildRewardOptions(run, rewardOptionsCount);
        run.selectedRewardOptionIds.Clear();
        run.flowMode = RunFlowMode.RewardSelect;

        Log("Battle won. Reward select started.");
        runManager.NotifyRunChanged();
    }

    public void ToggleRewardSelection(string rewardUid)
    {
        OccultRunState run = GetRun();

        if (run == null || run.flowMode != RunFlowMode.RewardSelect)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(rewardUid))
        {
            return;
        }

        if (run.selectedRewardOptionIds == null)
        {
            run.selectedRewardOptionIds = new List<string>();
        }

        // Picking a uid that is already selected removes it; removal is always allowed, even when
        // the selection is full.
        if (run.selectedRewardOptionIds.Contains(rewardUid))
        {
            run.selectedRewardOptionIds.Remove(rewardUid);
            runManager.NotifyRunChanged();
            return;
        }

        // New picks stop at the required count, so the player must deselect one before choosing
        // another.
        if (run.selectedRewardOptionIds.Count >= run.requiredRewardPickCount)
        {
            return;
        }

        // Only uids present in the current offer can be added, which keeps
        // ConfirmRewardSelection's lookups meaningful.
        RunRewardOptionData option = FindRewardOption(run, rewardUid);

        if (option == null)
        {
            return;
        }

        run.selectedRewardOptionIds.Add(rewardUid);
        runManager.NotifyRunChanged();
    }

    public bool ConfirmRewardSelection()
    {
        OccultRunState run = GetRun();

        if (run == null || run.flowMode != RunFlowMode.RewardSelect)
        {
            return false;
        }

        if (run.selectedRewardOptionIds == null)
        {
            return false;
        }

        // The selection must match the required count exactly; with 2 required, one pick or none
        // returns false and leaves the phase open.
        if (run.selectedRewardOptionIds.Count != run.requiredRewardPickCount)
        {
            return false;
        }

        // Each selected uid is looked up again; a uid with no matching option is skipped rather
        // than failing the confirm.
        for (int i = 0; i < run.selectedRewardOptionIds.Count; i++)
        {
            string rewardUid = run.selectedRewardOptionIds[i];
            RunRewardOptionData option = FindRewardOption(run, rewardUid);

            if (option != null)
            {
                runManager.AddRewardCardToDeck(option);
            }
        }

        run.rewardOptions.Clear();
        run.selectedRewardOptionIds.Clear();
        // The count rises before the win check; with target 3, the third confirmed reward makes it
        // 3 and ends the run as won.
        run.completedBattleCount++;

        Log("Reward confirmed. Battles completed: " + run.completedBattleCount + "/" + run.targetBattleCount);

        if (run.completedBattleCount >= run.targetBattleCount)
        {
            runManager.MarkRunWon();
            return true;
        }

        // When the run manager reports there is no next encounter, the run is treated as won even
        // if the target count has not been reached.
        if (!runManager.MoveToNextEncounter())
        {
            if (!run.isRunWon)
            {
                runManager.MarkRunWon();
            }
            return true;
        }

        // The roll uses the incremented battle count. A roll of 0 still allows one event, because
        // the counter is only decremented after an event is confirmed.
        run.roomsUntilNextBattle = RollRoomsUntilBattle(run);
        BeginPathChoice(false);
        return true;
    }

    private void BeginPathChoice(bool forceBattle)
    {
        OccultRunState run = GetRun();

        if (run == null)
        {
            return;
        }

        // A stale battle request cannot survive into the path phase.
        pendingBattleStart = false;
        run.selectedPathChoiceId = "";
        // With forceBattle set, only Battle choices are built, so the player cannot avoid the next
        // fight.
        run.pathChoices = BuildPathChoices(run, forceBattle);
        run.flowMode = RunFlowMode.PathChoice;

        Log(forceBattle ? "Path choice started. Forced battle." : "Path choice started. Event choices.");
        runManager.NotifyRunChanged();
    }

    public void SelectPathChoice(string pathUid)
    {
        OccultRunState run = GetRun();

        if (run == null || run.flowMode != RunFlowMode.PathChoice)
        {
            return;
        }

        RunPathChoiceData option = FindPathChoice(run, pathUid);

        if (option == null)
        {
            return;
        }

        // Selecting again replaces the earlier choice; nothing takes effect until
        // ConfirmPathChoice.
        run.selectedPathChoiceId = pathUid;
        runManager.NotifyRunChanged();
    }

    public bool ConfirmPathChoice()
    {
        OccultRunState run = GetRun();

        if (run == null || run.flowMode != RunFlowMode.PathChoice)
        {
            return false;
        }

        RunPathChoiceData choice = FindPathChoice(run, run.selectedPathChoiceId);

        if (choice == null)
        {
            return false;
        }

        // Choices are cleared before branching, so a second confirm finds no selection and returns
        // false.
        run.pathChoices.Clear();
        run.selectedPathChoiceId = "";

        // Battle nodes only raise the pending request; every other node type becomes an event.
        if (choice.nodeType == RunPathNodeType.Battle)
        {
            RequestBattleStart();
            return true;
        }

        BeginEvent(choice.nodeType);
        return true;
    }

    private void BeginEvent(RunPathNodeType eventType)
    {
        OccultRunState run = GetRun();

        if (run == null)
        {
            return;
        }

        pendingBattleStart = false;
        // BuildEventState may switch the event to the sacrifice type when no deck card fits the
        // requested one.
        run.currentEvent = BuildEventState(run, eventType);
        run.flowMode = RunFlowMode.Event;

        Log("Event started: " + run.currentEvent.title);
        runManager.NotifyRunChanged();
    }

    public void SelectEventCard(string cardUid)
    {
        OccultRunState run = GetRun();

        if (run == null || run.flowMode != RunFlowMode.Event || run.currentEvent == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(cardUid))
        {
            return;
        }

        // Only uids offered by this event are accepted; picking again replaces the earlier pick.
        if (run.currentEvent.cardOptionUids == null || !run.currentEvent.cardOptionUids.Contains(cardUid))
        {
            return;
        }

        run.currentEvent.selectedCardUid = cardUid;
        runManager.NotifyRunChanged();
    }

    public void SelectEventElement(string elementId)
    {
        OccultRunState run = GetRun();

        if (run == null || run.flowMode != RunFlowMode.Event || run.currentEvent == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(elementId))
        {
            return;
        }

        // Element ids must come from the event's own list, which only the element-upgrade event
        // fills.
        if (run.currentEvent.elementOptions == null || !run.currentEvent.elementOptions.Contains(elementId))
        {
            return;
        }

        run.currentEvent.selectedElementId = elementId;
        runManager.NotifyRunChanged();
    }

    public bool CanConfirmCurrentEvent()
    {
        OccultRunState run = GetRun();

        if (run == null || run.flowMode != RunFlowMode.Event || run.currentEvent == null)
        {
            return false;
        }

        RunEventState ev = run.currentEvent;

        switch (ev.eventType)
        {
            // Element upgrade needs both a card and an element; the other card events need just a
            // card, and exchange also needs an offer.
            case RunPathNodeType.ElementUpgrade:
                return !string.IsNullOrWhiteSpace(ev.selectedCardUid)
                    && !string.IsNullOrWhiteSpace(ev.selectedElementId);

            case RunPathNodeType.ValueUpgrade:
                return !string.IsNullOrWhiteSpace(ev.selectedCardUid);

            case RunPathNodeType.Exchange:
                return !string.IsNullOrWhiteSpace(ev.selectedCardUid)
                    && ev.exchangeOffer != null;

            case RunPathNodeType.DestroyForAttempt:
                return !string.IsNullOrWhiteSpace(ev.selectedCardUid);

            // Node types outside these cases confirm without any selection, and
            // ConfirmCurrentEvent then applies nothing for them.
            default:
                return true;
        }
    }

    public bool ConfirmCurrentEvent()
    {
        OccultRunState run = GetRun();

        if (run == null || run.flowMode != RunFlowMode.Event || run.currentEvent == null)
        {
            return false;
        }

        // Confirm repeats the same gate, so a half-made selection returns false and leaves the
        // event open.
        if (!CanConfirmCurrentEvent())
        {
            return false;
        }

        RunEventState ev = run.currentEvent;

        switch (ev.eventType)
        {
            case RunPathNodeType.ElementUpgrade:
                ApplyElementUpgrade(ev);
                break;

            case RunPathNodeType.ValueUpgrade:
                ApplyValueUpgrade(ev);
                break;

            case RunPathNodeType.Exchange:
                ApplyExchange(ev);
                break;

            case RunPathNodeType.DestroyForAttempt:
                ApplyDestroyForAttempt(ev);
                break;
        }

        // The event is replaced with an empty one before moving on, so its selections cannot be
        // confirmed twice.
        run.currentEvent = new RunEventState();
        // Each confirmed event uses up one room. With 2 rooms, the first event leaves 1 and offers
        // event choices, and the second leaves 0 and forces a battle choice.
        run.roomsUntilNextBattle--;

        if (run.roomsUntilNextBattle <= 0)
        {
            BeginPathChoice(true);
            return true;
        }

        BeginPathChoice(false);
        return true;
    }

    private List<RunRewardOptionData> BuildRewardOptions(OccultRunState run, int count)
    {
        List<RunRewardOptionData> result = new List<RunRewardOptionData>();
        int safeCount = Mathf.Max(1, count);
        // Example: after two completed battles the salt is 101 + 2 * 17 = 135, so the seed is
        // runSeed + 135.
        System.Random rng = CreateRng(run, 101 + run.completedBattleCount * 17);

        for (int i = 0; i < safeCount; i++)
        {
            result.Add(CreateRandomRewardOption(rng, "reward"));
        }

        return result;
    }

    private RunRewardOptionData CreateRandomRewardOption(System.Random rng, string source)
    {
        generatedRewardCounter++;

        // Any of the five elements can be rolled. Values run from 1 to maxCardValue (1..5 with the
        // default 5); a cap of 0 or below always yields 1, because the upper bound is at least 2.
        string elementId = elementIds[rng.Next(0, elementIds.Length)];
        int value = rng.Next(1, Mathf.Max(2, maxCardValue + 1));

        return new RunRewardOptionData
        {
            uid = "reward_" + generatedRewardCounter.ToString("0000"),
            title = GetElementTitle(elementId) + " " + value.ToString(),
            description = "Добавить карту в колоду.",
            elementId = elementId,
            value = value,
            isJoker = false,
            source = source
        };
    }

    private List<RunPathChoiceData> BuildPathChoices(OccultRunState run, bool forceBattle)
    {
        List<RunPathChoiceData> result = new List<RunPathChoiceData>();

        if (forceBattle)
        {
            // Forced mode returns only Battle choices and uses no randomness.
            int battleCount = Mathf.Max(1, forcedBattleChoiceCount);

            for (int i = 0; i < battleCount; i++)
            {
                result.Add(CreatePathChoice(RunPathNodeType.Battle));
            }

            return result;
        }

        List<RunPathNodeType> suggestedEvents = new List<RunPathNodeType>
        {
            RunPathNodeType.ElementUpgrade,
            RunPathNodeType.ValueUpgrade,
            RunPathNodeType.Exchange,
            RunPathNodeType.DestroyForAttempt
        };

        // The salt mixes the battle count and the remaining rooms; with 1 battle and 2 rooms it is
        // 301 + 23 + 62 = 386, so each room in a stretch gets different choices.
        System.Random rng = CreateRng(run, 301 + run.completedBattleCount * 23 + run.roomsUntilNextBattle * 31);
        int safeCount = Mathf.Clamp(pathChoiceCount, 1, suggestedEvents.Count);

        for (int i = 0; i < safeCount; i++)
        {
            // Each drawn type is removed from the list, so the choices in one offer never repeat a
            // type.
            int index = rng.Next(0, suggestedEvents.Count);
            RunPathNodeType type = suggestedEvents[index];
            suggestedEvents.RemoveAt(index);
            result.Add(CreatePathChoice(type));
        }

        return result;
    }

    private RunPathChoiceData CreatePathChoice(RunPathNodeType nodeType)
    {
        generatedPathCounter++;

        return new RunPathChoiceData
        {
            uid = "path_" + generatedPathCounter.ToString("0000"),
            title = GetPathTitle(nodeType),
            description = GetPathDescription(nodeType),
            nodeType = nodeType
        };
    }

    private RunEventState BuildEventState(OccultRunState run, RunPathNodeType eventType)
    {
        generatedEventCounter++;

        RunEventState result = new RunEventState
        {
            uid = "event_" + generatedEventCounter.ToString("0000"),
            eventType = eventType,
            title = GetPathTitle(eventType),
            description = GetEventDescription(eventType),
            cardOptionUids = new List<string>(),
            elementOptions = new List<string>(),
            selectedCardUid = "",
            selectedElementId = "",
            exchangeOffer = null
        };

        // The event counter in the salt gives each event its own seed even when the battle count
        // is the same.
        System.Random rng = CreateRng(run, 701 + generatedEventCounter * 37 + run.completedBattleCount * 41);

        switch (eventType)
        {
            case RunPathNodeType.ElementUpgrade:
                result.cardOptionUids = PickCardOptions(run, rng, eventCardOptionCount, IsValidElementUpgradeTarget);
                // All five elements are offered, whatever element the chosen card will receive.
                result.elementOptions.AddRange(elementIds);
                break;

            case RunPathNodeType.ValueUpgrade:
                result.cardOptionUids = PickCardOptions(run, rng, eventCardOptionCount, IsValidValueUpgradeTarget);
                break;

            case RunPathNodeType.Exchange:
                result.cardOptionUids = PickCardOptions(run, rng, eventCardOptionCount, IsValidExchangeTarget);
                result.exchangeOffer = CreateExchangeOffer(rng);
                break;

            case RunPathNodeType.DestroyForAttempt:
                result.cardOptionUids = PickCardOptions(run, rng, eventCardOptionCount, IsValidDestroyTarget);
                break;
        }

        // When the deck has no card that fits the chosen event, the event becomes the sacrifice
        // event so the player still gets something to pick.
        if (result.cardOptionUids.Count == 0)
        {
            result.eventType = RunPathNodeType.DestroyForAttempt;
            result.title = "Жертва";
            result.description = "Нет подходящих карт для выбранного события. Уничтожь карту и получи +1 попытку.";
            // The fallback pick reuses the same rng, so it is still fixed by the seed.
            result.cardOptionUids = PickCardOptions(run, rng, eventCardOptionCount, IsValidDestroyTarget);
        }

        return result;
    }

    private List<string> PickCardOptions(OccultRunState run, System.Random rng, int count, Func<RuntimeCardInstance, bool> predicate)
    {
        List<string> result = new List<string>();

        if (run == null || run.playerDeck == null)
        {
            return result;
        }

        List<RuntimeCardInstance> candidates = new List<RuntimeCardInstance>();

        for (int i = 0; i < run.playerDeck.Count; i++)
        {
            RuntimeCardInstance card = run.playerDeck[i];

            if (card == null)
            {
                continue;
            }

            // A null predicate accepts every non-null card.
            if (predicate == null || predicate(card))
            {
                candidates.Add(card);
            }
        }

        // A count of 0 or below returns an empty list even when the deck has matching cards.
        int safeCount = Mathf.Max(0, count);

        // Random picks without replacement: each card appears at most once, and the loop stops at
        // count or when candidates run out.
        while (candidates.Count > 0 && result.Count < safeCount)
        {
            int index = rng.Next(0, candidates.Count);
            RuntimeCardInstance card = candidates[index];
            candidates.RemoveAt(index);
            result.Add(card.uid);
        }

        return result;
    }

    private bool IsValidElementUpgradeTarget(RuntimeCardInstance card)
    {
        if (card == null || card.isJoker)
        {
            return false;
        }

        // Only cards with no element qualify, either a blank id or the literal "none".
        return string.IsNullOrWhiteSpace(card.elementId) || card.elementId == "none";
    }

    private bool IsValidValueUpgradeTarget(RuntimeCardInstance card)
    {
        if (card == null || card.isJoker)
        {
            return false;
        }

        // Values 1..maxCardValue-1 qualify, so with cap 5 a card at 4 can rise to 5 and a card at
        // 5 is never offered.
        return card.value > 0 && card.value < maxCardValue;
    }

    private bool IsValidExchangeTarget(RuntimeCardInstance card)
    {
        return card != null && !card.isJoker;
    }

    private bool IsValidDestroyTarget(RuntimeCardInstance card)
    {
        return card != null && !card.isJoker;
    }

    private RunRewardOptionData CreateExchangeOffer(System.Random rng)
    {
        string elementId = elementIds[rng.Next(0, elementIds.Length)];
        // Offers roll 2..maxCardValue (2..5 with the default 5); a cap of 2 or below always gives
        // 2. The offer uid reuses the current event number.
        int value = rng.Next(2, Mathf.Max(3, maxCardValue + 1));

        return new RunRewardOptionData
        {
            uid = "exchange_offer_" + generatedEventCounter.ToString("0000"),
            title = GetElementTitle(elementId) + " " + value.ToString(),
            description = "Получить эту карту вместо выбранной.",
            elementId = elementId,
            value = value,
            isJoker = false,
            source = "event_exchange"
        };
    }

    private void ApplyElementUpgrade(RunEventState ev)
    {
        // A card that has left the deck since the event was built is skipped without error.
        RuntimeCardInstance card = runManager.FindCardInDeck(ev.selectedCardUid);

        if (card == null)
        {
            return;
        }

        card.SetBaseAndCurrentElement(ev.selectedElementId);
        Log("Element upgrade applied: " + card.uid + " -> " + ev.selectedElementId);
        runManager.NotifyRunChanged();
    }

    private void ApplyValueUpgrade(RunEventState ev)
    {
        RuntimeCardInstance card = runManager.FindCardInDeck(ev.selectedCardUid);

        if (card == null)
        {
            return;
        }

        // Mathf.Min caps the result even if the card rose past the filter's range after the offers
        // were built.
        int newValue = Mathf.Min(maxCardValue, card.value + 1);
        card.SetBaseAndCurrentValue(newValue);

        Log("Value upgrade applied: " + card.uid + " -> " + newValue);
        runManager.NotifyRunChanged();
    }

    private void ApplyExchange(RunEventState ev)
    {
        if (ev.exchangeOffer == null)
        {
            return;
        }

        // The offered card is added only after the removal succeeds, so a failed removal leaves
        // the deck unchanged.
        if (!runManager.RemoveCardFromDeck(ev.selectedCardUid))
        {
            return;
        }

        // No notify call follows here; the BeginPathChoice call after the apply step in
        // ConfirmCurrentEvent sends the change notification.
        runManager.AddRewardCardToDeck(ev.exchangeOffer);
        Log("Exchange applied: removed " + ev.selectedCardUid + ", added " + ev.exchangeOffer.title);
    }

    private void ApplyDestroyForAttempt(RunEventState ev)
    {
        if (!runManager.RemoveCardFromDeck(ev.selectedCardUid))
        {
            return;
        }

        // After the run manager grants the attempt, current attempts are set to the maximum, so
        // the sacrifice also fully refills the attempts.
        runManager.GainAttempt(1, true);

        OccultRunState run = runManager.CurrentRun;
        if (run != null)
        {
            run.currentAttempts = run.maxAttempts;
            runManager.NotifyRunChanged();
        }

        Log("Destroy for attempt applied: removed " + ev.selectedCardUid + ", +1 max attempt, attempts restored to full.");
    }

    private int RollRoomsUntilBattle(OccultRunState run)
    {
        // Example with the defaults 1 and 2: Next(1, 3) returns 1 or 2 rooms; min 3 with max 1
        // gives max 3, so the roll is always 3.
        int min = Mathf.Max(0, minRoomsBetweenBattles);
        int max = Mathf.Max(min, maxRoomsBetweenBattles);
        System.Random rng = CreateRng(run, 501 + run.completedBattleCount * 53);
        return rng.Next(min, max + 1);
    }

    private RunRewardOptionData FindRewardOption(OccultRunState run, string uid)
    {
        if (run == null || run.rewardOptions == null)
        {
            return null;
        }

        for (int i = 0; i < run.rewardOptions.Count; i++)
        {
            RunRewardOptionData option = run.rewardOptions[i];

            // The first option with a matching uid wins; a null uid matches nothing because
            // options with a null uid are not expected here.
            if (option != null && option.uid == uid)
            {
                return option;
            }
        }

        return null;
    }

    private RunPathChoiceData FindPathChoice(OccultRunState run, string uid)
    {
        if (run == null || run.pathChoices == null)
        {
            return null;
        }

        for (int i = 0; i < run.pathChoices.Count; i++)
        {
            RunPathChoiceData option = run.pathChoices[i];

            if (option != null && option.uid == uid)
            {
                return option;
            }
        }

        return null;
    }

    private OccultRunState GetRun()
    {
        // The run manager is fetched lazily, so public calls work even if CacheRefs ran before the
        // singleton existed.
        if (runManager == null)
        {
            runManager = OccultRunManager.Instance;
        }

        if (runManager == null)
        {
            return null;
        }

        return runManager.CurrentRun;
    }

    private System.Random CreateRng(OccultRunState run, int salt)
    {
        // Salt plus run seed; in C#'s default unchecked context an overflowing sum wraps instead
        // of throwing, so any seed still works.
        int seed = salt;

        if (run != null)
        {
            seed += run.runSeed;
        }

        return new System.Random(seed);
    }

    private string GetPathTitle(RunPathNodeType nodeType)
    {
        switch (nodeType)
        {
            case RunPathNodeType.Battle:
                return "Бой";

            case RunPathNodeType.ElementUpgrade:
                return "Стихия";

            case RunPathNodeType.ValueUpgrade:
                return "Сила";

            case RunPathNodeType.Exchange:
                return "Обмен";

            case RunPathNodeType.DestroyForAttempt:
                return "Жертва";

            default:
                return "Путь";
        }
    }

    private string GetPathDescription(RunPathNodeType nodeType)
    {
        switch (nodeType)
        {
            case RunPathNodeType.Battle:
                return "Перейти к следующему бою.";

            case RunPathNodeType.ElementUpgrade:
                return "Дать карте без стихии новую стихию.";

            case RunPathNodeType.ValueUpgrade:
                return "Усилить значение одной карты на 1.";

            case RunPathNodeType.Exchange:
                return "Обменять карту на новую.";

            case RunPathNodeType.DestroyForAttempt:
                return "Уничтожить карту и получить +1 попытку.";

            default:
                return "";
        }
    }

    private string GetEventDescription(RunPathNodeType nodeType)
    {
        switch (nodeType)
        {
            case RunPathNodeType.ElementUpgrade:
                return "Выбери карту без стихии и новую стихию для неё.";

            case RunPathNodeType.ValueUpgrade:
                return "Выбери карту, значение которой нужно увеличить на 1.";

            case RunPathNodeType.Exchange:
                return "Выбери карту, которую отдашь в обмен на предложенную.";

            case RunPathNodeType.DestroyForAttempt:
                return "Выбери карту, которую уничтожишь ради +1 максимальной и текущей попытки.";

            default:
                return "";
        }
    }

    private string GetElementTitle(string elementId)
    {
        switch (elementId)
        {
            case "blood":
                return "Кровь";

            case "bone":
                return "Кость";

            case "spirit":
                return "Дух";

            case "ash":
                return "Пепел";

            case "shadow":
                return "Тень";

            default:
                // Unknown ids, including "none", get the fallback name.
                return "Нет";
        }
    }

    private void Log(string message)
    {
        // With logFlow off, flow messages are dropped and nothing else changes.
        if (!logFlow)
        {
            return;
        }

        Debug.Log("[OccultRunFlowManager] " + message);
    }
}
