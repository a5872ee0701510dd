/*
 * Owns the single active run: a MonoBehaviour singleton that, once the game database reports it is
 * loaded, builds a seeded encounter list and starting deck, wraps them with the battle rules'
 * starting HP and attempts in an OccultRunState, and exposes that state for other code to read and
 * change. Every mutating method edits CurrentRun in place and then raises OnRunChanged, so
 * listeners re-read the shared object. Winning and losing set terminal flags that stop further
 * moves and attempt spending, and after them only the matching flow mode is accepted.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class OccultRunManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first manager to wake; OnDestroy clears it only if it still points at this
    /// object.
    /// </summary>
    public static OccultRunManager Instance { get; private set; }
    
    [Header("Run Start")]
    [SerializeField] private bool beginRunOnStart = true;
    [SerializeField] private string selectedCharacterId = "base";

    [Header("Run Length")]
    [SerializeField] private int targetBattleCount = 10;

    
    [Header("Random")]
    [SerializeField] private bool useFixedSeed = false;
    [SerializeField] private int fixedSeed = 12345;
    
    public OccultRunState CurrentRun { get; private set; }
    
    public event Action<OccultRunState> OnRunStarted;
    /// <summary>
    /// Fires after every state change made here and on NotifyRunChanged calls from other code.
    /// </summary>
    public event Action<OccultRunState> OnRunChanged;
    /// <summary>
    /// OnRunWon and OnRunLost fire at most once per run, each right after the matching
    /// OnRunChanged.
    /// </summary>
    public event Action<OccultRunState> OnRunWon;
    public event Action<OccultRunState> OnRunLost;
    
    /// <summary>
    /// False before any run and also for a state whose isRunStarted flag is off.
    /// </summary>
    public bool HasRun => CurrentRun != null && CurrentRun.isRunStarted;
    
    private void Awake()
    {
        // A second manager destroys its own GameObject, leaving the existing Instance in place.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        
        Instance = this;
    }
    
    private void Start()
    {
        if (!beginRunOnStart)
        {
            return;
        }
        
        var database = OccultGameDatabase.Instance;
        
        if (database == null)
        {
            Debug.LogError("[OccultRunManager] OccultGameDatabase.Instance is null.");
            return;
        }
        
        // If the database is already loaded the run starts now; otherwise the manager subscribes
        // and HandleDatabaseLoaded starts it later.
        if (database.IsLoaded)
        {
            BeginNewRun(selectedCharacterId);
            return;
        }
        
        database.OnLoaded += HandleDatabaseLoaded;
    }
    
    private void OnDestroy()
    {
        // Unsubscribes so a database that outlives this manager does not call back into a
        // destroyed object.
        if (OccultGameDatabase.Instance != null)
        {
            OccultGameDatabase.Instance.OnLoaded -= HandleDatabaseLoaded;
        }
        
        if (Instance == this)
        {
            Instance = null;
        }
    }
    
    private void HandleDatabaseLoaded()
    {
        // Rechecked at callback time, so turning the flag off before the database finishes loading
        // prevents the automatic run.
        if (!beginRunOnStart)
        {
            return;
        }
        
        BeginNewRun(selectedCharacterId);
    }
    
    /// <summary>
    /// Each failed precondition logs and returns without touching CurrentRun, so any earlier run
    /// stays current. On success the new state replaces CurrentRun entirely, and the same seed
    /// feeds both encounter and deck building.
    /// </summary>
    public void BeginNewRun(string characterId)
    {
        var database = OccultGameDatabase.Instance;
        
        if (database == null)
        {
            Debug.LogError("[OccultRunManager] Cannot begin run. Database is null.");
            return;
        }
        
        if (!database.IsLoaded)
        {
            Debug.LogError("[OccultRunManager] Cannot begin run. Database is not loaded.");
            return;
        }
        
        var character = database.GetCharacter(characterId);
        
        if (character == null)
        {
            Debug.LogError("[OccultRunManager] Cannot begin run. Character not found: " + characterId);
            return;
        }
        
        var rules = database.BattleRules;
        
        if (rules == null)
        {
            Debug.LogError("[OccultRunManager] Cannot begin run. BattleRules is null.");
            return;
        }
        
        // Random.Range with int bounds excludes the upper bound, so the random seed lies in 1 to
        // int.MaxValue minus 1 and is never negative, which keeps the encounter builder seeded.
        int seed = useFixedSeed
            ? fixedSeed
            : UnityEngine.Random.Range(1, int.MaxValue);
        
        List<RunEncounterData> encounters = RunEncounterBuilder.BuildRunEncounters(database, seed);
        
        // Trimming comes before the power multiplier, so only encounters that survive are scaled.
        TrimEncountersToTarget(encounters);
        
        List<RuntimeCardInstance> startingDeck = RuntimeDeckBuilder.BuildDeckForCharacter(
            database,
            character,
            seed
        );
        
        // Attempts start full at the rules' base value and reward picks are fixed at 2.
        // nextGeneratedCardIndex starts one past the starting deck size, so with 10 starting cards
        // the first added card gets uid run_card_0011.
        CurrentRun = new OccultRunState
        {
            runSeed = seed,

            characterId = character.id,
            characterTitle = character.title,

            playerMaxHp = rules.basePlayerHp,

            maxAttempts = rules.baseAttempts,
            currentAttempts = rules.baseAttempts,

            currentEncounterListIndex = 0,

            isRunStarted = true,
            isRunWon = false,
            isRunLost = false,

            flowMode = RunFlowMode.None,

            targetBattleCount = Mathf.Max(1, targetBattleCount),
            completedBattleCount = 0,

            roomsUntilNextBattle = 0,

            requiredRewardPickCount = 2,
            
            activeMedalIds = new List<string>(),

            playerDeck = startingDeck,
            encounters = encounters,

            rewardOptions = new List<RunRewardOptionData>(),
            selectedRewardOptionIds = new List<string>(),

            pathChoices = new List<RunPathChoiceData>(),
            selectedPathChoiceId = "",

            currentEvent = new RunEventState(),

            nextGeneratedCardIndex = startingDeck != null ? startingDeck.Count + 1 : 1
        };
        
        // Runs after construction because it scales the encounters already stored on the new
        // state.
        ApplyCharacterEnemyPowerMultiplier(CurrentRun, character);

        Debug.Log(
            "[OccultRunManager] New run started. " +
            $"Character: {CurrentRun.characterTitle} ({CurrentRun.characterId}), " +
            $"Seed: {CurrentRun.runSeed}, " +
            $"HP: {CurrentRun.playerMaxHp}, " +
            $"Attempts: {CurrentRun.currentAttempts}/{CurrentRun.maxAttempts}, " +
            $"Deck: {CurrentRun.playerDeck.Count}, " +
            $"Encounters: {CurrentRun.encounters.Count}, " +
            $"Target battles: {CurrentRun.targetBattleCount}"
        );
        
        // OnRunStarted fires before the first OnRunChanged of the run.
        OnRunStarted?.Invoke(CurrentRun);
        
        NotifyRunChanged();
    }
    
    /// <summary>
    /// Drops entries from the end, keeping the earliest encounters, then renumbers encounterIndex
    /// as 1 to n in list order, which closes gaps left by slots the builder could not fill; HP and
    /// damage already derived from the builder's numbering stay as they were.
    /// </summary>
    private void TrimEncountersToTarget(List<RunEncounterData> encounters)
    {
        if (encounters == null)
        {
            return;
        }
        
        int targetCount = Mathf.Max(1, targetBattleCount);
        
        while (encounters.Count > targetCount)
        {
            encounters.RemoveAt(encounters.Count - 1);
        }
        
        for (int i = 0; i < encounters.Count; i++)
        {
            if (encounters[i] != null)
            {
                encounters[i].encounterIndex = i + 1;
            }
        }
    }
    
    /// <summary>
    /// Scales HP and both damage bounds of every encounter by the character's multiplier and rounds
    /// each. For example, a multiplier of 1.2 turns HP 20 into 24, damageMin 3 into 4 (3.6 rounded)
    /// and damageMax 5 into 6.
    /// </summary>
    private void ApplyCharacterEnemyPowerMultiplier(OccultRunState run, CharacterData character)
    {
        if (run == null || character == null)
        {
            return;
        }
        
        if (run.encounters == null)
        {
            return;
        }
        
        // A multiplier of about 1 skips both the loop and the log.
        if (Mathf.Approximately(character.enemyPowerMultiplier, 1f))
        {
            return;
        }
        
        foreach (RunEncounterData encounter in run.encounters)
        {
            if (encounter == null)
            {
                continue;
            }
            
            // HP floors at 1 and damageMin at 0; damageMax is raised to at least the scaled
            // damageMin so the range stays ordered.
            encounter.hp = Mathf.Max(
                1,
                Mathf.RoundToInt(encounter.hp * character.enemyPowerMultiplier)
            );
            
            encounter.damageMin = Mathf.Max(
                0,
                Mathf.RoundToInt(encounter.damageMin * character.enemyPowerMultiplier)
            );
            
            encounter.damageMax = Mathf.Max(
                encounter.damageMin,
                Mathf.RoundToInt(encounter.damageMax * character.enemyPowerMultiplier)
            );
        }
        
        Debug.Log(
            $"[OccultRunManager] Applied character enemyPowerMultiplier: " +
            $"{character.enemyPowerMultiplier}"
        );
    }
    
    /// <summary>
    /// Public so code that edits CurrentRun fields directly can broadcast the change; it does
    /// nothing when no run exists.
    /// </summary>
    public void NotifyRunChanged()
    {
        if (CurrentRun == null)
        {
            return;
        }
        
        OnRunChanged?.Invoke(CurrentRun);
    }
    
    public void SetFlowMode(RunFlowMode mode)
    {
        if (CurrentRun == null)
        {
            return;
        }
        
        // After a win only RunWon is accepted and after a loss only RunLost, so a finished run
        // cannot be pushed back into play.
        if (CurrentRun.isRunWon &&
            mode != RunFlowMode.RunWon)
        {
            return;
        }
        
        if (CurrentRun.isRunLost &&
            mode != RunFlowMode.RunLost)
        {
            return;
        }
        
        CurrentRun.flowMode = mode;
        
        NotifyRunChanged();
    }
    
    public RunEncounterData GetCurrentEncounter()
    {
        if (CurrentRun == null)
        {
            return null;
        }
        
        return CurrentRun.CurrentEncounter;
    }
    
    /// <summary>
    /// Returns true only when a next encounter exists. Advancing past the last one marks the run
    /// won and returns false, leaving the index equal to encounters.Count, where CurrentEncounter
    /// yields null; with 10 encounters, moving on from index 9 wins the run.
    /// </summary>
    public bool MoveToNextEncounter()
    {
        if (CurrentRun == null)
        {
            Debug.LogError("[OccultRunManager] Cannot move. CurrentRun is null.");
            return false;
        }
        
        if (CurrentRun.isRunWon || CurrentRun.isRunLost)
        {
            return false;
        }
        
        CurrentRun.currentEncounterListIndex++;
        
        if (CurrentRun.currentEncounterListIndex >= CurrentRun.encounters.Count)
        {
            MarkRunWon();
            return false;
        }
        
        RunEncounterData current = CurrentRun.CurrentEncounter;
        
        Debug.Log(
            "[OccultRunManager] Moved to encounter " +
            $"{CurrentRun.CurrentEncounterNumber}/{CurrentRun.TotalEncounters}: " +
            $"{current.title}"
        );
        
        NotifyRunChanged();
        
        return true;
    }
    
    /// <summary>
    /// A second call returns early, so OnRunWon fires once per run. It also clears isRunLost, so a
    /// win overrides an earlier loss flag.
    /// </summary>
    public void MarkRunWon()
    {
        if (CurrentRun == null)
        {
            return;
        }
        
        if (CurrentRun.isRunWon)
        {
            return;
        }
        
        CurrentRun.isRunWon = true;
        CurrentRun.isRunLost = false;
        
        CurrentRun.flowMode = RunFlowMode.RunWon;
        
        Debug.Log("[OccultRunManager] Run won.");
        
        // OnRunChanged fires before OnRunWon, so change listeners already see the final flags and
        // flow mode.
        NotifyRunChanged();
        OnRunWon?.Invoke(CurrentRun);
    }
    
    /// <summary>
    /// Mirrors MarkRunWon: returns early if already lost, clears isRunWon, and raises OnRunChanged
    /// before OnRunLost.
    /// </summary>
    public void MarkRunLost()
    {
        if (CurrentRun == null)
        {
            return;
        }
        
        if (CurrentRun.isRunLost)
        {
            return;
        }
        
        CurrentRun.isRunLost = true;
        CurrentRun.isRunWon = false;
        
        CurrentRun.flowMode = RunFlowMode.RunLost;
        
        Debug.Log("[OccultRunManager] Run lost.");
        
        NotifyRunChanged();
        OnRunLost?.Invoke(CurrentRun);
    }
    
    /// <summary>
    /// Reaching zero clamps the count to zero and ends the run as lost, and that path raises its
    /// change event through MarkRunLost rather than here. For example, with 1 of 3 attempts left,
    /// spending leaves 0 and the run is lost.
    /// </summary>
    public void SpendAttempt()
    {
        if (CurrentRun == null)
        {
            Debug.LogError("[OccultRunManager] Cannot spend attempt. CurrentRun is null.");
            return;
        }
        
        if (CurrentRun.isRunWon || CurrentRun.isRunLost)
        {
            return;
        }
        
        CurrentRun.currentAttempts--;
        
        if (CurrentRun.currentAttempts <= 0)
        {
            CurrentRun.currentAttempts = 0;
            MarkRunLost();
            return;
        }
        
        Debug.Log(
            "[OccultRunManager] Attempt spent. " +
            $"Attempts left: {CurrentRun.currentAttempts}/{CurrentRun.maxAttempts}"
        );
        
        NotifyRunChanged();
    }
    
    /// <summary>
    /// Non-positive amounts do nothing. The current count is capped at the maximum, which grows
    /// first when increaseMaxAttempts is set: with 2 of 3 attempts, gaining 2 gives 3/3, or 4/5
    /// with the flag.
    /// </summary>
    public void GainAttempt(int amount, bool increaseMaxAttempts)
    {
        if (CurrentRun == null)
        {
            return;
        }
        
        int safeAmount = Mathf.Max(0, amount);
        
        if (safeAmount <= 0)
        {
            return;
        }
        
        if (increaseMaxAttempts)
        {
            CurrentRun.maxAttempts += safeAmount;
        }
        
        CurrentRun.currentAttempts = Mathf.Min(
            CurrentRun.maxAttempts,
            CurrentRun.currentAttempts + safeAmount
        );
        
        Debug.Log(
            "[OccultRunManager] Gained attempt. " +
            $"Attempts: {CurrentRun.currentAttempts}/{CurrentRun.maxAttempts}"
        );
        
        NotifyRunChanged();
    }
    
    /// <summary>
    /// A blank source becomes "reward", and every reward card is allowed one play per battle.
    /// </summary>
    public RuntimeCardInstance AddRewardCardToDeck(RunRewardOptionData option)
    {
        if (option == null)
        {
            return null;
        }
        
        return AddCardToDeck(
            option.elementId,
            option.value,
            option.isJoker,
            string.IsNullOrWhiteSpace(option.source) ? "reward" : option.source,
            option.isJoker ? 1 : 1
        );
    }
    
    /// <summary>
    /// Negative values become 0, play limits below 1 become 1, and a blank element id becomes
    /// "none". The run counter, padded to four digits, goes into both ids and is incremented on
    /// every add: counter 7 with element e and value 3 gives uid run_card_0007 and card id
    /// generated_e_3_0007.
    /// </summary>
    public RuntimeCardInstance AddCardToDeck(
        string elementId,
        int value,
        bool isJoker,
        string source,
        int maxPlaysPerBattle
    )
    {
        if (CurrentRun == null)
        {
            return null;
        }
        
        if (CurrentRun.playerDeck == null)
        {
            CurrentRun.playerDeck = new List<RuntimeCardInstance>();
        }
        
        string safeElementId = string.IsNullOrWhiteSpace(elementId)
            ? "none"
            : elementId;
        
        int safeValue = Mathf.Max(0, value);
        int safeMaxPlays = Mathf.Max(1, maxPlaysPerBattle);
        
        string uid = $"run_card_{CurrentRun.nextGeneratedCardIndex:0000}";
        string cardId = $"generated_{safeElementId}_{safeValue}_{CurrentRun.nextGeneratedCardIndex:0000}";
        
        CurrentRun.nextGeneratedCardIndex++;
        
        RuntimeCardInstance runtimeCard = new RuntimeCardInstance(
            uid,
            cardId,
            safeElementId,
            safeValue,
            isJoker,
            string.IsNullOrWhiteSpace(source) ? "generated" : source,
            safeMaxPlays
        );
        
        CurrentRun.playerDeck.Add(runtimeCard);
        
        Debug.Log(
            $"[OccultRunManager] Added card to deck: {safeElementId} {safeValue}, " +
            $"joker={isJoker}, source={source}. Deck: {CurrentRun.playerDeck.Count}"
        );
        
        NotifyRunChanged();
        
        return runtimeCard;
    }
    
    /// <summary>
    /// Removes only the first card whose uid matches and returns true, skipping null entries. It
    /// returns false with no event when nothing matches or the uid is blank.
    /// </summary>
    public bool RemoveCardFromDeck(string cardUid)
    {
        if (CurrentRun == null || CurrentRun.playerDeck == null)
        {
            return false;
        }
        
        if (string.IsNullOrWhiteSpace(cardUid))
        {
            return false;
        }
        
        for (int i = 0; i < CurrentRun.playerDeck.Count; i++)
        {
            RuntimeCardInstance card = CurrentRun.playerDeck[i];
            
            if (card == null)
            {
                continue;
            }
            
            if (card.uid != cardUid)
            {
                continue;
            }
            
            CurrentRun.playerDeck.RemoveAt(i);
            
            Debug.Log(
                $"[OccultRunManager] Removed card from deck: {cardUid}. " +
                $"Deck: {CurrentRun.playerDeck.Count}"
            );
            
            NotifyRunChanged();
            
            return true;
        }
        
        return false;
    }
    
    /// <summary>
    /// Returns the live instance from the deck, so edits to it change the run's deck without
    /// raising OnRunChanged.
    /// </summary>
    public RuntimeCardInstance FindCardInDeck(string cardUid)
    {
        if (CurrentRun == null || CurrentRun.playerDeck == null)
        {
            return null;
        }
        
        if (string.IsNullOrWhiteSpace(cardUid))
        {
            return null;
        }
        
        for (int i = 0; i < CurrentRun.playerDeck.Count; i++)
        {
            RuntimeCardInstance card = CurrentRun.playerDeck[i];
            
            if (card == null)
            {
                continue;
            }
            
            if (card.uid == cardUid)
            {
                return card;
            }
        }
        
        return null;
    }
}
