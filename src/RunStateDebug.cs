/*
 * Logs the current run to the Unity console: a summary line, the first few deck cards, the first
 * few encounters and the current encounter. In Start it subscribes to the run manager's
 * run-started event and, if a run already exists, prints it at once. The context menu entry prints
 * on demand. The inspector counts cap how many cards and encounters are listed.
 */
using UnityEngine;

public class RunStateDebug : MonoBehaviour
{
    [Header("Debug")]
    [SerializeField] private bool printOnRunStarted = true;
    /// <summary>
    /// These are upper bounds: fewer lines are printed when the list is shorter, and zero or a
    /// negative value prints none.
    /// </summary>
    [SerializeField] private int cardsToPrint = 10;
    [SerializeField] private int encountersToPrint = 6;

    private void Start()
    {
        OccultRunManager manager = OccultRunManager.Instance;

        if (manager == null)
        {
            Debug.LogError("[RunStateDebug] OccultRunManager.Instance is null.");
            return;
        }

        // The event cannot report a run that started before this subscription, so such a run is
        // checked for and printed directly below.
        manager.OnRunStarted += HandleRunStarted;

        if (manager.HasRun && printOnRunStarted)
        {
            PrintRun(manager.CurrentRun);
        }
    }

    private void OnDestroy()
    {
        // The instance is read again and checked here because the manager may already be gone when
        // this object is destroyed.
        if (OccultRunManager.Instance != null)
        {
            OccultRunManager.Instance.OnRunStarted -= HandleRunStarted;
        }
    }

    private void HandleRunStarted(OccultRunState run)
    {
        if (!printOnRunStarted)
        {
            return;
        }

        PrintRun(run);
    }

    [ContextMenu("Print Current Run")]
    public void TryPrintRun()
    {
        OccultRunManager manager = OccultRunManager.Instance;

        if (manager == null)
        {
            Debug.LogError("[RunStateDebug] OccultRunManager.Instance is null.");
            return;
        }

        if (!manager.HasRun)
        {
            Debug.LogError("[RunStateDebug] No active run.");
            return;
        }

        PrintRun(manager.CurrentRun);
    }

    private void PrintRun(OccultRunState run)
    {
        if (run == null)
        {
            Debug.LogError("[RunStateDebug] Run is null.");
            return;
        }

        // The database is passed to CardTextFormatter to produce each card's readable text.
        OccultGameDatabase database = OccultGameDatabase.Instance;

        Debug.Log(
            "[RunStateDebug] Run state: " +
            "Character: " + run.characterTitle + " (" + run.characterId + "), " +
            "Seed: " + run.runSeed + ", " +
            "HP: " + run.playerMaxHp + ", " +
            "Attempts: " + run.currentAttempts + "/" + run.maxAttempts + ", " +
            "Deck: " + run.playerDeck.Count + ", " +
            "Encounters: " + run.encounters.Count + ", " +
            "Current: " + run.CurrentEncounterNumber + "/" + run.TotalEncounters
        );

        Debug.Log("========== PLAYER DECK PREVIEW ==========");

        // Worked example: cardsToPrint 10 with a deck of 7 prints 7 cards, numbered 01 to 07.
        int cardPrintCount = Mathf.Min(cardsToPrint, run.playerDeck.Count);

        for (int i = 0; i < cardPrintCount; i++)
        {
            RuntimeCardInstance card = run.playerDeck[i];

            // The current element and value are printed next to the base pair so the two can be
            // compared for each card.
            Debug.Log(
                "Card " + (i + 1).ToString("00") + ": " +
                CardTextFormatter.Format(card, database) + " | " +
                "elementId=" + card.elementId + " | " +
                "value=" + card.value + " | " +
                "base=" + card.baseElementId + ":" + card.baseValue + " | " +
                "Joker: " + card.isJoker + " | " +
                "Source: " + card.source + " | " +
                "PlaysPerBattle: " + card.maxPlaysPerBattle
            );
        }

        Debug.Log("========== ENCOUNTER PREVIEW ==========");

        int encounterPrintCount = Mathf.Min(encountersToPrint, run.encounters.Count);

        for (int i = 0; i < encounterPrintCount; i++)
        {
            RunEncounterData encounter = run.encounters[i];
            // A blank ability title is shown as "No ability".
            string abilityTitle = string.IsNullOrWhiteSpace(encounter.abilityTitle) ? "No ability" : encounter.abilityTitle;

            Debug.Log(
                "#" + encounter.encounterIndex.ToString("00") + " " +
                "Act " + encounter.actIndex + "." + encounter.encounterInAct + " " +
                "[" + encounter.kind + "] " +
                encounter.title + " | " +
                "HP " + encounter.hp + " | " +
                "DMG " + encounter.damageMin + "-" + encounter.damageMax + " | " +
                "Ability: " + abilityTitle
            );
        }

        // The current encounter is logged only when the run reports one.
        RunEncounterData current = run.CurrentEncounter;
        if (current != null)
        {
            Debug.Log(
                "[RunStateDebug] Current encounter: " +
                "#" + current.encounterIndex.ToString("00") + " " +
                current.title + " | " +
                "HP " + current.hp + " | DMG " + current.damageMin + "-" + current.damageMax
            );
        }
    }
}
