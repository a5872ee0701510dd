/*
 * Serializable record of one run: seed and character, HP and attempts, the position in the
 * encounter list, win and loss flags, battle-count pacing, the deck, pending reward and path
 * choices, and the current event. Its fields are public and edited in place by the run manager and
 * other code, while the helper properties derive display numbers from them without changing
 * anything.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class OccultRunState
{
    // ---------- Seed and character ----------

    public int runSeed;

    public string characterId;
    public string characterTitle;
    
    // ---------- Player resources ----------

    public int playerMaxHp;

    /// <summary>
    /// The manager's spend and gain methods keep currentAttempts between 0 and maxAttempts.
    /// </summary>
    public int currentAttempts;
    public int maxAttempts;

    // ---------- Encounter progress ----------

    public int currentEncounterListIndex;

    public bool isRunStarted;
    public bool isRunWon;
    public bool isRunLost;

    public RunFlowMode flowMode;
    // ---------- Limited run path ----------

    public int targetBattleCount = 10;
    public int completedBattleCount = 0;

    public int roomsUntilNextBattle = 0;

    public int requiredRewardPickCount = 2;
    
    public List<string> activeMedalIds = new List<string>();
    
    public string selectedPathChoiceId;
    
    public List<RuntimeCardInstance> playerDeck = new List<RuntimeCardInstance>();

    public List<RunEncounterData> encounters = new List<RunEncounterData>();

    public List<RunRewardOptionData> rewardOptions = new List<RunRewardOptionData>();
    public List<string> selectedRewardOptionIds = new List<string>();

    public List<RunPathChoiceData> pathChoices = new List<RunPathChoiceData>();

    public RunEventState currentEvent = new RunEventState();
    
    /// <summary>
    /// Counter embedded in generated card ids; the manager increments it on every added card.
    /// </summary>
    public int nextGeneratedCardIndex = 1;

    // ---------- Helpers ----------

    public RunEncounterData CurrentEncounter
    {
        // Null for a missing list or any out-of-range index, including after a win, when the index
        // equals the count.
        get
        {
            if (encounters == null)
            {
                return null;
            }

            if (currentEncounterListIndex < 0)
            {
                return null;
            }

            if (currentEncounterListIndex >= encounters.Count)
            {
                return null;
            }

            return encounters[currentEncounterListIndex];
        }
    }

    public int CurrentEncounterNumber
    {
        get
        {
            // One-based, so index 0 reads as 1; after a win it reads TotalEncounters plus one.
            return currentEncounterListIndex + 1;
        }
    }

    public int TotalEncounters
    {
        get
        {
            if (encounters == null)
            {
                return 0;
            }

            return encounters.Count;
        }
    }

    public int CurrentBattleNumber
    {
        get
        {
            return completedBattleCount + 1;
        }
    }

    public int RemainingBattles
    {
        get
        {
            // Clamped so extra battles never give a negative count; a target of 10 with 12
            // completed gives 0.
            return Math.Max(0, targetBattleCount - completedBattleCount);
        }
    }
}
