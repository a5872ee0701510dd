/*
 * Builds the ordered encounter list for a run. For each act it fills the normal slots first and
 * then the boss slots, choosing each enemy by weighted draw among that act's templates allowed in
 * the slot, and turns each pick into a RunEncounterData whose HP and damage grow with its slot
 * position across the whole run. One generator, seeded once, drives every draw, so the same seed
 * and database give the same list. A picked template is removed from its pool, so it is not picked
 * twice within one act and kind.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class RunEncounterBuilder
{
    /// <summary>
    /// Returns an empty list, never null, when the database or rules are missing. A slot with no
    /// pick is skipped, so the list can be shorter than actsCount times the slots per act; any
    /// difference from totalEncounters is only logged.
    /// </summary>
    public static List<RunEncounterData> BuildRunEncounters(OccultGameDatabase database, int seed = -1)
    {
        List<RunEncounterData> encounters = new List<RunEncounterData>();
        
        if (database == null)
        {
            Debug.LogError("[RunEncounterBuilder] Database is null.");
            return encounters;
        }
        
        if (!database.IsLoaded)
        {
            Debug.LogError("[RunEncounterBuilder] Database is not loaded.");
            return encounters;
        }
        
        BattleRulesData rules = database.BattleRules;
        
        if (rules == null)
        {
            Debug.LogError("[RunEncounterBuilder] BattleRules is null.");
            return encounters;
        }
        // A negative seed, the default, gives an unseeded generator, so that run's encounters
        // cannot be reproduced.
        System.Random rng = seed >= 0
            ? new System.Random(seed)
            : new System.Random();
        // Counts slots across all acts, including skipped ones, so encounter numbers and stat
        // growth follow slot position, not list position.
        int encounterIndex = 0;
        
        for (int actNumber = 1; actNumber <= rules.actsCount; actNumber++)
        {
            // Picks are removed from these lists as the act proceeds, so later slots draw from
            // what remains.
            List<EnemyData> normalPool =
                database.GetEnemyTemplatesForAct(actNumber, "normal");
            
            List<EnemyData> bossPool =
                database.GetEnemyTemplatesForAct(actNumber, "boss");
            
            for (int normalIndex = 1;
                 normalIndex <= rules.normalFightsPerAct;
                 normalIndex++)
            {
                encounterIndex++;
                
                EnemyData normalEnemy = PickEnemyForSlot(
                    normalPool,
                    normalIndex,
                    rng,
                    actNumber,
                    "normal",
                    false
                );

                if (normalEnemy != null)
                {
                    normalPool.Remove(normalEnemy);
                    
                    RunEncounterData normalRun =
                        BuildRuntimeEncounter(
                            normalEnemy,
                            rules,
                            encounterIndex,
                            actNumber,
                            normalIndex
                        );
                    
                    encounters.Add(normalRun);
                }
            }
            
            for (int bossIndex = 0;
                 bossIndex < rules.bossesPerAct;
                 bossIndex++)
            {
                encounterIndex++;
                // Boss slots continue the act's numbering after the normal fights; with 3 normal
                // fights the first boss fills slot 4 and is filtered by that number.
                int encounterInAct = rules.normalFightsPerAct + bossIndex + 1;
                EnemyData bossEnemy = PickEnemyForSlot(
                    bossPool,
                    encounterInAct,
                    rng,
                    actNumber,
                    "boss",
                    false
                );

                if (bossEnemy != null)
                {
                    bossPool.Remove(bossEnemy);
                    
                    RunEncounterData bossRun =
                        BuildRuntimeEncounter(
                            bossEnemy,
                            rules,
                            encounterIndex,
                            actNumber,
                            encounterInAct
                        );
                    
                    encounters.Add(bossRun);
                }
            }
        }
        
        if (encounters.Count != rules.totalEncounters)
        {
            Debug.LogError(
                $"[RunEncounterBuilder] Built {encounters.Count} encounters, " +
                $"but battleRules.totalEncounters is {rules.totalEncounters}."
            );
        }
        
        return encounters;
    }
    
    private static RunEncounterData BuildRuntimeEncounter(
        EnemyData template,
        BattleRulesData rules,
        int encounterIndex,
        int actIndex,
        int encounterInAct
    )
    {
        // Stats grow linearly with the global slot number. With start HP 20, HP step 5, damage 2
        // to 4 and damage step 1, slot 3 gets base HP 30 and damage 4 to 6 before template
        // bonuses.
        int baseHp =
            rules.enemyStartHp +
            ((encounterIndex - 1) * rules.enemyHpStep);
        
        int baseDamageMin =
            rules.enemyStartDamageMin +
            ((encounterIndex - 1) * rules.enemyDamageStep);
        
        int baseDamageMax =
            rules.enemyStartDamageMax +
            ((encounterIndex - 1) * rules.enemyDamageStep);
        
        // Template bonuses can be negative: HP floors at 1, damageMin at 0, and damageMax never
        // drops below damageMin.
        int finalHp = Mathf.Max(1, baseHp + template.hpBonus);
        
        int finalDamageMin = Mathf.Max(
            0,
            baseDamageMin + template.damageMinBonus
        );
        
        int finalDamageMax = Mathf.Max(
            finalDamageMin,
            baseDamageMax + template.damageMaxBonus
        );
        
        // The list fields are copied into new lists, so adding or removing entries on an encounter
        // leaves the template's lists unchanged; the elements and the template reference itself
        // are shared.
        return new RunEncounterData
        {
            template = template,

            encounterIndex = encounterIndex,
            actIndex = actIndex,
            encounterInAct = encounterInAct,

            id = template.id,
            title = template.title,

            kind = template.kind,

            hp = finalHp,
            damageMin = finalDamageMin,
            damageMax = finalDamageMax,

            soulReward = template.soulReward,
            musicId = template.musicId,

            description = template.description,
            abilityId = template.abilityId,
            abilityTitle = template.abilityTitle,
            abilityDescription = template.abilityDescription,

            abilityTags = template.abilityTags != null
                ? new List<string>(template.abilityTags)
                : new List<string>(),

            preferredCounterElementIds = template.preferredCounterElementIds != null
                ? new List<string>(template.preferredCounterElementIds)
                : new List<string>(),

            preferredCounterComboTags = template.preferredCounterComboTags != null
                ? new List<string>(template.preferredCounterComboTags)
                : new List<string>(),

            rules = template.rules != null
                ? new List<EnemyRuleData>(template.rules)
                : new List<EnemyRuleData>()
        };
    }
      
    /// <summary>
    /// A template fits a slot when its minEncounterInAct is at most the slot number and its
    /// maxEncounterInAct is at least it. With no fitting template the slot is logged and left empty
    /// unless allowRepeatFallback is set, in which case the whole pool is drawn from; both callers
    /// here pass false.
    /// </summary>
    private static EnemyData PickEnemyForSlot(
        List<EnemyData> pool,
        int encounterInAct,
        System.Random rng,
        int actIndex,
        string kind,
        bool allowRepeatFallback
    )
    {
        if (pool == null || pool.Count == 0)
        {
            Debug.LogError(
                $"[RunEncounterBuilder] Empty pool. Act: {actIndex}, Kind: {kind}"
            );
            
            return null;
        }
        
        List<EnemyData> candidates = new List<EnemyData>();
        
        foreach (EnemyData enemy in pool)
        {
            if (enemy == null)
            {
                continue;
            }
            
            if (enemy.minEncounterInAct > encounterInAct)
            {
                continue;
            }
            
            if (enemy.maxEncounterInAct < encounterInAct)
            {
                continue;
            }
            
            candidates.Add(enemy);
        }
        
        if (candidates.Count == 0)
        {
            Debug.LogError(
                $"[RunEncounterBuilder] No candidates for slot. " +
                $"Act: {actIndex}, Kind: {kind}, EncounterInAct: {encounterInAct}"
            );
            if (!allowRepeatFallback)
            {
                return null;
            }
            candidates.AddRange(pool);
        }
        
        return PickWeighted(candidates, rng);
    }
    
    /// <summary>
    /// Weights below 1 count as 1 and null entries are skipped. With weights 3, 0 and 2 the total
    /// is 6: a roll of 0 to 2 picks the first, 3 the second, and 4 or 5 the third.
    /// </summary>
    private static EnemyData PickWeighted(
        List<EnemyData> candidates,
        System.Random rng
    )
    {
        int totalWeight = 0;
        
        foreach (EnemyData enemy in candidates)
        {
            if (enemy == null)
            {
                continue;
            }
            
            totalWeight += Mathf.Max(1, enemy.weight);
        }
        
        // Reached only when no candidate is non-null, since each non-null one adds at least 1.
        if (totalWeight <= 0)
        {
            Debug.LogError(
                "[RunEncounterBuilder] Total weight is <= 0."
            );
            
            if (candidates.Count <= 0)
            {
                return null;
            }
            
            return candidates[0];
        }
        
        int roll = rng.Next(0, totalWeight);
        int currentWeight = 0;
        
        foreach (EnemyData enemy in candidates)
        {
            if (enemy == null)
            {
                continue;
            }
            
            currentWeight += Mathf.Max(1, enemy.weight);
            
            if (roll < currentWeight)
            {
                return enemy;
            }
        }
        
        return candidates[candidates.Count - 1];
    }
}
