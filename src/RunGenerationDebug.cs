/*
 * Builds a run's encounter list with RunEncounterBuilder and logs it grouped by act. This happens
 * either on Start, waiting for the database to load when needed, or from the context menu.
 */
using System.Collections.Generic;
using UnityEngine;

public class RunGenerationDebug : MonoBehaviour
{
    [Header("Debug")]
    [SerializeField] private bool generateOnStart = true;
    [SerializeField] private bool useFixedSeed = false;
    [SerializeField] private int fixedSeed = 12345;

    private void Start()
    {
        if (!generateOnStart)
        {
            return;
        }

        OccultGameDatabase db = OccultGameDatabase.Instance;

        if (db == null)
        {
            Debug.LogError("[RunGenerationDebug] OccultGameDatabase.Instance is null.");
            return;
        }

        if (db.IsLoaded)
        {
            GenerateAndPrint(db);
        }
        else
        {
            // Generation waits for the database's load event; OnDestroy removes this handler.
            db.OnLoaded += HandleDatabaseLoaded;
        }
    }

    private void OnDestroy()
    {
        if (OccultGameDatabase.Instance != null)
        {
            OccultGameDatabase.Instance.OnLoaded -= HandleDatabaseLoaded;
        }
    }

    private void HandleDatabaseLoaded()
    {
        if (OccultGameDatabase.Instance == null)
        {
            return;
        }

        GenerateAndPrint(OccultGameDatabase.Instance);
    }

    [ContextMenu("Generate And Print Run")]
    public void GenerateFromContextMenu()
    {
        OccultGameDatabase db = OccultGameDatabase.Instance;

        if (db == null)
        {
            Debug.LogError("[RunGenerationDebug] OccultGameDatabase.Instance is null.");
            return;
        }

        if (!db.IsLoaded)
        {
            Debug.LogError("[RunGenerationDebug] Database is not loaded yet.");
            return;
        }

        GenerateAndPrint(db);
    }

    private void GenerateAndPrint(OccultGameDatabase database)
    {
        // Without a fixed seed, -1 is passed; how that value is treated is decided inside
        // BuildRunEncounters.
        int seed = useFixedSeed ? fixedSeed : -1;

        List<RunEncounterData> encounters = RunEncounterBuilder.BuildRunEncounters(database, seed);

        Debug.Log($"[RunGenerationDebug] Generated run. Encounters: {encounters.Count}");

        // Starting at -1 makes the first encounter print an act header unless its actIndex is -1.
        // A header is printed whenever actIndex changes, so an act split across the list gets more
        // than one header.
        int currentAct = -1;

        foreach (RunEncounterData e in encounters)
        {
            if (e.actIndex != currentAct)
            {
                currentAct = e.actIndex;
                Debug.Log($"========== ACT {currentAct} ==========");
            }

            string ability = string.IsNullOrWhiteSpace(e.abilityTitle) ? "No ability" : e.abilityTitle;

            // The encounter index is padded to two digits, so 7 prints as 07.
            Debug.Log(
                $"#{e.encounterIndex:00} " +
                $"Act {e.actIndex}.{e.encounterInAct} " +
                $"[{e.kind}] {e.title} | " +
                $"HP {e.hp} | " +
                $"DMG {e.damageMin}-{e.damageMax} | " +
                $"Ability: {ability}");
        }
    }
}
