/*
 * Holds the resolved values of one encounter in a run. It keeps the source EnemyData as template,
 * its position in the run and act, and its own fields for identity, stats, reward, music, ability
 * text and rule lists.
 */
using System.Collections.Generic;

/// <summary>
/// Абстрактная обертка из Json для enemy.json для работы с конкретной сражающейся "встречей"
/// </summary>
public class RunEncounterData
{
    public EnemyData template;

    public int encounterIndex;
    public int actIndex;
    public int encounterInAct;

    public string id;
    public string title;
    public string kind;

    /// <summary>
    /// Unlike EnemyData, which stores hp and damage bonuses, these fields hold plain hp and damage
    /// values.
    /// </summary>
    public int hp;
    public int damageMin;
    public int damageMax;
    public int soulReward;

    public string musicId;
    public string description;

    public string abilityId;
    public string abilityTitle;
    public string abilityDescription;

    public List<string> abilityTags = new List<string>();
    public List<string> preferredCounterElementIds = new List<string>();
    public List<string> preferredCounterComboTags = new List<string>();
    public List<EnemyRuleData> rules = new List<EnemyRuleData>();
}
