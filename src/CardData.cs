using System;
using System.Collections.Generic;

/// <summary>
/// Класс-контейнер данных о карте.
///
/// Этот файл только для файла cards.json
///
/// Этот класс должен совпадать по полям с JSON.
/// </summary>
[Serializable]
public class CardData
{
    /// <summary>
    /// ID - уникальный буквенный/числовой индентификатор для быстрого определения ресурсов и обращению к JSON или иным внешним файлам.
    /// </summary>
    public string id;

    /// <summary>
    /// Тип элемента карточки.
    /// </summary>
    public string elementId;

    /// <summary>
    /// Значение карты в пределах своего типа элементов. 
    /// </summary>
    public int value;
    
    /// <summary>
    /// Является ли карта Джокером. 
    /// </summary>
    public bool isJoker;
}

/// <summary>
/// JsonUtility-обертка для cards.json.
/// </summary>
[Serializable]
public class CardsJson
{
    public List<CardData> cards = new List<CardData>();
}

/// <summary>
/// JSON класс персонажей
/// </summary>
[Serializable]
public class CharacterData
{
    /// <summary>
    /// Field names must match the JSON keys exactly, because JsonUtility maps fields by name and
    /// leaves missing keys at their default values.
    /// </summary>
    public string id;
    public string title;
    public string unlockAfterCharacterId;
    public string starterDeckId;
    public int startMedalSlots;
    public float enemyPowerMultiplier;
    public string description;
}

[Serializable]
public class CharactersJson
{
    public List<CharacterData> characters = new List<CharacterData>();
}


/// <summary>
/// JSON класс уникальных колод стартовых колод для каждого персонажа
/// </summary>
[Serializable]
public class RandomExtraCardsData
{
    public int count;
    public List<int> possibleValues = new List<int>();
    public List<string> possibleElementIds = new List<string>();
}

[Serializable]
public class StarterDeckData
{
    public string id;
    public string title;

    public List<string> cardIds = new List<string>();
    /// <summary>
    /// JsonUtility creates serializable class fields even when the key is absent, so after parsing
    /// this holds a default object rather than null.
    /// </summary>
    public RandomExtraCardsData randomExtraCards;
    
    public int jokerPlaysPerBattle;
}

[Serializable]
public class StarterDecksJson
{
    public List<StarterDeckData> starterDecks = new List<StarterDeckData>();
}

/// <summary>
/// JSON класс  данных медальонов (ифо лежит в medals.json)
/// </summary>
[Serializable]
public class MedalData
{
    public string id;
    public string title;
    public string effectType;

    public int intValue;
    public float floatValue;

    public string targetElementId;
    public string targetComboTag;
    public string unlockChallengeId;

    public string description;
}

[Serializable]
public class MedalsJson
{
    public List<MedalData> medals = new List<MedalData>();
}

/// <summary>
/// JSON класс  данных испытаний (ифо лежит в challenges.json)
/// </summary>
[Serializable]
public class ChallengeData
{
    public string id;
    public string title;
    public string description;
    public string statKey;
    public int requiredValue;
}

[Serializable]
public class ChallengesJson
{
    public List<ChallengeData> challenges = new List<ChallengeData>();
}

/// <summary>
/// JSON класс Battle Rules (ифо лежит в battle_rules.json)
/// </summary>
[Serializable]
public class BattleRulesData
{
    /// <summary>
    /// The single root object of battle_rules.json, read through the BattleRulesJson wrapper.
    /// </summary>
    public int basePlayerHp;
    public int baseAttempts;

    public int startHandSize;
    public int maxHandSize;

    public int minCardsToPlay;
    public int maxCardsToPlay;

    public int baseDrawCount;

    public int enemyStartHp;
    public int enemyHpStep;

    public int enemyStartDamageMin;
    public int enemyStartDamageMax;
    public int enemyDamageStep;

    public int maxStartMedalsDefault;
    public int maxMedalsInRun;

    public string comboDamageStackingMode;
    public string jokerMode;

    public int actsCount;
    public int normalFightsPerAct;
    public int bossesPerAct;
    public int totalEncounters;

    public int firstActNormalEnemiesWithoutAbilities;
    public int normalEnemyAbilitiesStartFromEncounter;

    public int minimumNormalPoolPerAct;
    public int minimumBossPoolPerAct;
}

[Serializable]
public class BattleRulesJson
{
    public BattleRulesData battleRules;
}

/// <summary>
/// JSON класс для правил врага (ифо лежит в enemies.json)
/// </summary>
[Serializable]
public class EnemyRuleData
{
    /// <summary>
    /// Rules are read as plain strings and numbers, so trigger, effectType and duration are only
    /// checked by the code that interprets them.
    /// </summary>
    public string trigger;
    public string effectType;
    public string targetElementId;
    public string targetComboTag;
    public int intValue;
    public float floatValue;
    public string duration;
    public string text;
}

[Serializable]
public class EnemyData
{
    public string id;
    public string title;
    public int actIndex;
    public string kind;
    public string zone;

    public int weight;
    public int minEncounterInAct;
    public int maxEncounterInAct;

    public int hpBonus;
    public int damageMinBonus;
    public int damageMaxBonus;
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

/// <summary>
/// JsonUtility-обертка для enemies.json.
/// </summary>
[Serializable]
public class EnemiesJson
{
    public List<EnemyData> enemies = new List<EnemyData>();
}
