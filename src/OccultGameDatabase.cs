/*
 * Loads eight JSON TextAssets assigned in the Inspector into typed root objects. It indexes their
 * records by id into public dictionaries, then checks numeric ranges and cross-references between
 * files, reporting problems through Debug.LogError and Debug.LogWarning instead of stopping the
 * load. One persistent instance is kept and reachable through Instance; LoadAll runs from Start
 * and can be rerun from the component's context menu. Each load runs in a fixed order: clear,
 * parse, index, validate, then set IsLoaded and raise OnLoaded. The lookup methods read only the
 * dictionaries, so they find nothing until a load has finished.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class OccultGameDatabase : MonoBehaviour
{
    /// <summary>
    /// Set by the first copy to run Awake; any later copy destroys its own GameObject, so every
    /// caller reaches the same dictionaries.
    /// </summary>
    public static OccultGameDatabase Instance { get; private set; }

    [Header("JSON TextAssets")]
    [SerializeField] private TextAsset elementsJsonFile;
    [SerializeField] private TextAsset cardsJsonFile;
    [SerializeField] private TextAsset charactersJsonFile;
    [SerializeField] private TextAsset starterDecksJsonFile;
    [SerializeField] private TextAsset medalsJsonFile;
    [SerializeField] private TextAsset challengesJsonFile;
    [SerializeField] private TextAsset battleRulesJsonFile;
    [SerializeField] private TextAsset enemiesJsonFile;

    /// <summary>
    /// False while LoadAll is clearing and refilling data, true once indexing and validation have
    /// run, even if they logged errors.
    /// </summary>
    public bool IsLoaded { get; private set; }

    public ElementsJson ElementsJson { get; private set; }
    public CardsJson CardsJson { get; private set; }
    public CharactersJson CharactersJson { get; private set; }
    public StarterDecksJson StarterDecksJson { get; private set; }
    public MedalsJson MedalsJson { get; private set; }
    public ChallengesJson ChallengesJson { get; private set; }
    public BattleRulesJson BattleRulesJson { get; private set; }
    public EnemiesJson EnemiesJson { get; private set; }

    /// <summary>
    /// Returns null when battle_rules.json failed to parse or had no battleRules object, so
    /// ValidateEnemyPools and other readers must null-check it.
    /// </summary>
    public BattleRulesData BattleRules
    {
        get
        {
            if (BattleRulesJson == null)
                return null;

            return BattleRulesJson.battleRules;
        }
    }

    /// <summary>
    /// The dictionaries are readonly and are cleared and refilled in place on reload, so a
    /// reference held elsewhere stays the live index. Keys use the default string comparer, so ids
    /// are case-sensitive and "Fire" and "fire" are different keys. Battle rules have no dictionary
    /// because the file holds a single object.
    /// </summary>
    public readonly Dictionary<string, ElementData> ElementsById = new Dictionary<string, ElementData>();
    public readonly Dictionary<string, CardData> CardsById = new Dictionary<string, CardData>();
    public readonly Dictionary<string, CharacterData> CharactersById = new Dictionary<string, CharacterData>();
    public readonly Dictionary<string, StarterDeckData> StarterDecksById = new Dictionary<string, StarterDeckData>();
    public readonly Dictionary<string, MedalData> MedalsById = new Dictionary<string, MedalData>();
    public readonly Dictionary<string, ChallengeData> ChallengesById = new Dictionary<string, ChallengeData>();
    public readonly Dictionary<string, EnemyData> EnemiesById = new Dictionary<string, EnemyData>();

    /// <summary>
    /// Raised at the end of every LoadAll, including reloads and loads that logged errors; a
    /// subscriber that attaches after the first load should check IsLoaded instead of waiting.
    /// </summary>
    public event Action OnLoaded;

    private void Awake()
    {
        // A second database placed in a later scene removes itself here, so the data loaded by the
        // first instance is never replaced by a new Start.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void Start()
    {
        // Loading here rather than in Awake means other scripts' Awake can see Instance but not
        // the data, and their Start may run before or after this one; they should check IsLoaded
        // or subscribe to OnLoaded.
        LoadAll();
    }

    /// <summary>
    /// Also callable from the Inspector's context menu while the game runs, which reparses the
    /// assets and raises OnLoaded again.
    /// </summary>
    [ContextMenu("Reload JSON Database")]
    public void LoadAll()
    {
        // Cleared first so code reading IsLoaded during a reload treats the emptied dictionaries
        // as not ready.
        IsLoaded = false;
        ClearAll();

        ElementsJson = ParseJson<ElementsJson>(elementsJsonFile, "elements.json");
        CardsJson = ParseJson<CardsJson>(cardsJsonFile, "cards.json");
        CharactersJson = ParseJson<CharactersJson>(charactersJsonFile, "characters.json");
        StarterDecksJson = ParseJson<StarterDecksJson>(starterDecksJsonFile, "starter_decks.json");
        MedalsJson = ParseJson<MedalsJson>(medalsJsonFile, "medals.json");
        ChallengesJson = ParseJson<ChallengesJson>(challengesJsonFile, "challenges.json");
        BattleRulesJson = ParseJson<BattleRulesJson>(battleRulesJsonFile, "battle_rules.json");
        EnemiesJson = ParseJson<EnemiesJson>(enemiesJsonFile, "enemies.json");

        // Indexing must come after all parsing and before validation, because the validators
        // resolve cross-file references such as card elementId or character starterDeckId through
        // the dictionaries.
        BuildIndexes();
        ValidateAll();

        // Validation only logs, so the database is marked loaded and usable with whatever records
        // survived indexing.
        IsLoaded = true;

        Debug.Log(
            "[OccultGameDatabase] Loaded. " +
            $"Elements: {ElementsById.Count}, " +
            $"Cards: {CardsById.Count}, " +
            $"Characters: {CharactersById.Count}, " +
            $"StarterDecks: {StarterDecksById.Count}, " +
            $"Medals: {MedalsById.Count}, " +
            $"Challenges: {ChallengesById.Count}, " +
            $"EnemyTemplates: {EnemiesById.Count}"
        );

        OnLoaded?.Invoke();
    }

    private void ClearAll()
    {
        ElementsById.Clear();
        CardsById.Clear();
        CharactersById.Clear();
        StarterDecksById.Clear();
        MedalsById.Clear();
        ChallengesById.Clear();
        EnemiesById.Clear();

        ElementsJson = null;
        CardsJson = null;
        CharactersJson = null;
        StarterDecksJson = null;
        MedalsJson = null;
        ChallengesJson = null;
        BattleRulesJson = null;
        EnemiesJson = null;
    }

    /// <summary>
    /// Returns default, which is null for the class root types, when the asset is unassigned, blank
    /// or throws while parsing; callers treat null as "file not loaded" and the reason is logged
    /// here.
    /// </summary>
    private T ParseJson<T>(TextAsset jsonAsset, string fileName)
    {
        if (jsonAsset == null)
        {
            Debug.LogError($"[OccultGameDatabase] JSON TextAsset is not assigned: {fileName}");
            return default;
        }

        if (string.IsNullOrWhiteSpace(jsonAsset.text))
        {
            Debug.LogError($"[OccultGameDatabase] Empty JSON TextAsset: {fileName}");
            return default;
        }

        try
        {
            // JsonUtility fills public or serialized fields by name and ignores keys it cannot
            // match, so a misspelled key does not throw; the field keeps its default (0 or null)
            // and usually trips a range or empty check in ValidateAll instead.
            return JsonUtility.FromJson<T>(jsonAsset.text);
        }
        catch (Exception e)
        {
            Debug.LogError($"[OccultGameDatabase] JSON parse error in {fileName}: {e.Message}");
            return default;
        }
    }

    /// <summary>
    /// A null root or a missing list leaves that dictionary empty without an extra message here. A
    /// null list entry is passed with a null id, so it is logged as an empty id and dropped.
    /// </summary>
    private void BuildIndexes()
    {
        if (ElementsJson != null && ElementsJson.elements != null)
        {
            foreach (var item in ElementsJson.elements)
                AddToIndex(ElementsById, item != null ? item.id : null, item, "element");
        }

        if (CardsJson != null && CardsJson.cards != null)
        {
            foreach (var item in CardsJson.cards)
                AddToIndex(CardsById, item != null ? item.id : null, item, "card");
        }

        if (CharactersJson != null && CharactersJson.characters != null)
        {
            foreach (var item in CharactersJson.characters)
                AddToIndex(CharactersById, item != null ? item.id : null, item, "character");
        }

        if (StarterDecksJson != null && StarterDecksJson.starterDecks != null)
        {
            foreach (var item in StarterDecksJson.starterDecks)
                AddToIndex(StarterDecksById, item != null ? item.id : null, item, "starter deck");
        }

        if (MedalsJson != null && MedalsJson.medals != null)
        {
            foreach (var item in MedalsJson.medals)
                AddToIndex(MedalsById, item != null ? item.id : null, item, "medal");
        }

        if (ChallengesJson != null && ChallengesJson.challenges != null)
        {
            foreach (var item in ChallengesJson.challenges)
                AddToIndex(ChallengesById, item != null ? item.id : null, item, "challenge");
        }

        if (EnemiesJson != null && EnemiesJson.enemies != null)
        {
            foreach (var item in EnemiesJson.enemies)
                AddToIndex(EnemiesById, item != null ? item.id : null, item, "enemy template");
        }
    }

    /// <summary>
    /// Skips records whose id is null, empty or whitespace, and keeps the first record for a
    /// repeated id, logging and dropping later ones. Ids are stored exactly as written, so " card1"
    /// with a leading space is kept and differs from "card1".
    /// </summary>
    private void AddToIndex<T>(Dictionary<string, T> dictionary, string id, T item, string typeName)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            Debug.LogError($"[OccultGameDatabase] Empty id in {typeName}.");
            return;
        }

        if (dictionary.ContainsKey(id))
        {
            Debug.LogError($"[OccultGameDatabase] Duplicate {typeName} id: {id}");
            return;
        }

        dictionary.Add(id, item);
    }

    /// <summary>
    /// Each check only logs and returns nothing. ValidateEnemyPools reads BattleRules, so it is
    /// left last and does nothing when the rules object is missing.
    /// </summary>
    private void ValidateAll()
    {
        ValidateRequiredJson();
        ValidateBattleRules();
        ValidateCards();
        ValidateStarterDecks();
        ValidateCharacters();
        ValidateMedals();
        ValidateEnemies();
        ValidateEnemyPools();
    }

    /// <summary>
    /// Reports roots left null by ParseJson; it does not detect a file that parsed but contains an
    /// empty list.
    /// </summary>
    private void ValidateRequiredJson()
    {
        if (ElementsJson == null)
            Debug.LogError("[OccultGameDatabase] elements.json was not loaded.");

        if (CardsJson == null)
            Debug.LogError("[OccultGameDatabase] cards.json was not loaded.");

        if (CharactersJson == null)
            Debug.LogError("[OccultGameDatabase] characters.json was not loaded.");

        if (StarterDecksJson == null)
            Debug.LogError("[OccultGameDatabase] starter_decks.json was not loaded.");

        if (MedalsJson == null)
            Debug.LogError("[OccultGameDatabase] medals.json was not loaded.");

        if (ChallengesJson == null)
            Debug.LogError("[OccultGameDatabase] challenges.json was not loaded.");

        if (BattleRulesJson == null)
            Debug.LogError("[OccultGameDatabase] battle_rules.json was not loaded.");

        if (EnemiesJson == null)
            Debug.LogError("[OccultGameDatabase] enemies.json was not loaded.");
    }

    /// <summary>
    /// Range checks on the global rule numbers. Paired values are compared directly, for example
    /// maxHandSize 5 with startHandSize 7 is an error, while equal values pass.
    /// </summary>
    private void ValidateBattleRules()
    {
        if (BattleRulesJson == null || BattleRulesJson.battleRules == null)
        {
            Debug.LogError("[OccultGameDatabase] battle_rules.json has no battleRules object.");
            return;
        }

        var rules = BattleRulesJson.battleRules;

        if (rules.basePlayerHp <= 0)
            Debug.LogError("[OccultGameDatabase] battleRules.basePlayerHp must be > 0.");

        if (rules.baseAttempts <= 0)
            Debug.LogError("[OccultGameDatabase] battleRules.baseAttempts must be > 0.");

        if (rules.startHandSize <= 0)
            Debug.LogError("[OccultGameDatabase] battleRules.startHandSize must be > 0.");

        // Range checks keep going after a failure, so one bad value can produce several messages,
        // for example startHandSize 0 also fails any maxHandSize check that uses it.
        if (rules.maxHandSize < rules.startHandSize)
            Debug.LogError("[OccultGameDatabase] battleRules.maxHandSize must be >= startHandSize.");

        if (rules.minCardsToPlay <= 0)
            Debug.LogError("[OccultGameDatabase] battleRules.minCardsToPlay must be > 0.");

        if (rules.maxCardsToPlay < rules.minCardsToPlay)
            Debug.LogError("[OccultGameDatabase] battleRules.maxCardsToPlay must be >= minCardsToPlay.");

        if (rules.baseDrawCount <= 0)
            Debug.LogError("[OccultGameDatabase] battleRules.baseDrawCount must be > 0.");

        if (rules.enemyStartHp <= 0)
            Debug.LogError("[OccultGameDatabase] battleRules.enemyStartHp must be > 0.");

        if (rules.enemyHpStep < 0)
            Debug.LogError("[OccultGameDatabase] battleRules.enemyHpStep must be >= 0.");

        if (rules.enemyStartDamageMin < 0)
            Debug.LogError("[OccultGameDatabase] battleRules.enemyStartDamageMin must be >= 0.");

        if (rules.enemyStartDamageMax < rules.enemyStartDamageMin)
            Debug.LogError("[OccultGameDatabase] battleRules.enemyStartDamageMax must be >= enemyStartDamageMin.");

        if (rules.enemyDamageStep < 0)
            Debug.LogError("[OccultGameDatabase] battleRules.enemyDamageStep must be >= 0.");

        if (rules.maxStartMedalsDefault < 0)
            Debug.LogError("[OccultGameDatabase] battleRules.maxStartMedalsDefault must be >= 0.");

        if (rules.maxMedalsInRun < rules.maxStartMedalsDefault)
            Debug.LogError("[OccultGameDatabase] battleRules.maxMedalsInRun must be >= maxStartMedalsDefault.");

        if (rules.actsCount <= 0)
            Debug.LogError("[OccultGameDatabase] battleRules.actsCount must be > 0.");

        if (rules.normalFightsPerAct <= 0)
            Debug.LogError("[OccultGameDatabase] battleRules.normalFightsPerAct must be > 0.");

        if (rules.bossesPerAct <= 0)
            Debug.LogError("[OccultGameDatabase] battleRules.bossesPerAct must be > 0.");

        // Total encounters must match the act structure exactly: with actsCount 3,
        // normalFightsPerAct 4 and bossesPerAct 1, expectedEncounters is 3 * (4 + 1) = 15, and a
        // totalEncounters of 14 or 16 is logged as an error.
        int expectedEncounters =
            rules.actsCount *
            (rules.normalFightsPerAct + rules.bossesPerAct);

        if (rules.totalEncounters != expectedEncounters)
        {
            Debug.LogError(
                $"[OccultGameDatabase] battleRules.totalEncounters must be {expectedEncounters}, " +
                $"but current value is {rules.totalEncounters}."
            );
        }

        // These pool-size comparisons produce warnings, not errors; the per-act template counts
        // are checked separately in ValidateEnemyPools.
        if (rules.minimumNormalPoolPerAct < rules.normalFightsPerAct)
        {
            Debug.LogWarning(
                "[OccultGameDatabase] battleRules.minimumNormalPoolPerAct is lower than normalFightsPerAct. Pool variety may be too low."
            );
        }

        if (rules.minimumBossPoolPerAct < rules.bossesPerAct)
        {
            Debug.LogWarning(
                "[OccultGameDatabase] battleRules.minimumBossPoolPerAct is lower than bossesPerAct. Boss variety may be too low."
            );
        }
    }

    /// <summary>
    /// Walks only indexed cards, so records dropped for empty or duplicate ids are never checked. A
    /// joker card must use elementId "joker", and that id must also exist in elements.json or the
    /// missing-element error fires as well.
    /// </summary>
    private void ValidateCards()
    {
        foreach (var card in CardsById.Values)
        {
            if (card == null)
                continue;

            if (string.IsNullOrWhiteSpace(card.elementId))
            {
                Debug.LogError($"[OccultGameDatabase] Card {card.id} has empty elementId.");
                // An empty elementId stops this card's checks, so its value and joker rules are
                // not examined until the element is filled in.
                continue;
            }

            if (!ElementsById.ContainsKey(card.elementId))
            {
                Debug.LogError($"[OccultGameDatabase] Card {card.id} references missing elementId: {card.elementId}");
            }

            // Jokers are exempt from the value check, so a joker may have value 0 while a regular
            // card with value 0 or less is an error.
            if (!card.isJoker && card.value <= 0)
            {
                Debug.LogError($"[OccultGameDatabase] Card {card.id} is not joker but value <= 0.");
            }

            if (card.isJoker && card.elementId != "joker")
            {
                Debug.LogError($"[OccultGameDatabase] Joker card {card.id} must have elementId = joker.");
            }

            if (!card.isJoker && card.elementId == "joker")
            {
                Debug.LogError($"[OccultGameDatabase] Non-joker card {card.id} cannot have elementId = joker.");
            }
        }
    }

    /// <summary>
    /// Checks that every fixed cardId resolves to a card and, when random extra cards are
    /// requested, that each possible value and element is usable.
    /// </summary>
    private void ValidateStarterDecks()
    {
        foreach (var deck in StarterDecksById.Values)
        {
            if (deck == null)
                continue;

            if (deck.cardIds == null)
            {
                Debug.LogError($"[OccultGameDatabase] Starter deck {deck.id} has null cardIds.");
                continue;
            }

            foreach (var cardId in deck.cardIds)
            {
                if (string.IsNullOrWhiteSpace(cardId))
                {
                    Debug.LogError($"[OccultGameDatabase] Starter deck {deck.id} has empty cardId.");
                    continue;
                }

                if (!CardsById.ContainsKey(cardId))
                {
                    Debug.LogError($"[OccultGameDatabase] Starter deck {deck.id} references missing cardId: {cardId}");
                }
            }

            // randomExtraCards is optional; with count 0 the value and element lists are not
            // checked at all, so they may be empty or null.
            if (deck.randomExtraCards != null)
            {
                if (deck.randomExtraCards.count < 0)
                {
                    Debug.LogError($"[OccultGameDatabase] Starter deck {deck.id} randomExtraCards.count must be >= 0.");
                }

                if (deck.randomExtraCards.count > 0)
                {
                    if (deck.randomExtraCards.possibleValues == null || deck.randomExtraCards.possibleValues.Count == 0)
                    {
                        Debug.LogError($"[OccultGameDatabase] Starter deck {deck.id} randomExtraCards.possibleValues is empty.");
                    }
                    else
                    {
                        foreach (var value in deck.randomExtraCards.possibleValues)
                        {
                            if (value <= 0)
                            {
                                Debug.LogError($"[OccultGameDatabase] Starter deck {deck.id} random extra value must be > 0. Current: {value}");
                            }
                        }
                    }

                    if (deck.randomExtraCards.possibleElementIds == null || deck.randomExtraCards.possibleElementIds.Count == 0)
                    {
                        Debug.LogError($"[OccultGameDatabase] Starter deck {deck.id} randomExtraCards.possibleElementIds is empty.");
                    }
                    else
                    {
                        foreach (var elementId in deck.randomExtraCards.possibleElementIds)
                        {
                            if (string.IsNullOrWhiteSpace(elementId))
                            {
                                Debug.LogError($"[OccultGameDatabase] Starter deck {deck.id} random extra has empty elementId.");
                                continue;
                            }

                            if (!ElementsById.ContainsKey(elementId))
                            {
                                Debug.LogError($"[OccultGameDatabase] Starter deck {deck.id} random extra references missing elementId: {elementId}");
                            }

                            // "none" and "joker" are rejected for random extras even when they
                            // exist in elements.json. An id missing from the index that is also
                            // one of these two logs both errors.
                            if (elementId == "none" || elementId == "joker")
                            {
                                Debug.LogError($"[OccultGameDatabase] Starter deck {deck.id} random extra cannot use elementId: {elementId}");
                            }
                        }
                    }
                }
            }

            if (deck.jokerPlaysPerBattle < 0)
            {
                Debug.LogError($"[OccultGameDatabase] Starter deck {deck.id} jokerPlaysPerBattle must be >= 0.");
            }
        }
    }

    /// <summary>
    /// starterDeckId is required and must resolve; unlockAfterCharacterId is optional but must
    /// resolve when set. A character naming its own id as unlockAfterCharacterId passes, because
    /// only existence is checked.
    /// </summary>
    private void ValidateCharacters()
    {
        foreach (var character in CharactersById.Values)
        {
            if (character == null)
                continue;

            if (string.IsNullOrWhiteSpace(character.starterDeckId))
            {
                Debug.LogError($"[OccultGameDatabase] Character {character.id} has empty starterDeckId.");
            }
            else if (!StarterDecksById.ContainsKey(character.starterDeckId))
            {
                Debug.LogError($"[OccultGameDatabase] Character {character.id} references missing starterDeckId: {character.starterDeckId}");
            }

            if (!string.IsNullOrWhiteSpace(character.unlockAfterCharacterId))
            {
                if (!CharactersById.ContainsKey(character.unlockAfterCharacterId))
                {
                    Debug.LogError($"[OccultGameDatabase] Character {character.id} references missing unlockAfterCharacterId: {character.unlockAfterCharacterId}");
                }
            }

            if (character.startMedalSlots < 0)
            {
                Debug.LogError($"[OccultGameDatabase] Character {character.id} has negative startMedalSlots.");
            }

            // The multiplier is a float and must be strictly positive; 0.5 passes while 0 and
            // negatives fail.
            if (character.enemyPowerMultiplier <= 0f)
            {
                Debug.LogError($"[OccultGameDatabase] Character {character.id} enemyPowerMultiplier must be > 0.");
            }
        }
    }

    /// <summary>
    /// effectType is required; unlockChallengeId and targetElementId are optional but, when
    /// present, must resolve in the challenge and element indexes.
    /// </summary>
    private void ValidateMedals()
    {
        foreach (var medal in MedalsById.Values)
        {
            if (medal == null)
                continue;

            if (string.IsNullOrWhiteSpace(medal.effectType))
            {
                Debug.LogError($"[OccultGameDatabase] Medal {medal.id} has empty effectType.");
            }

            if (!string.IsNullOrWhiteSpace(medal.unlockChallengeId))
            {
                if (!ChallengesById.ContainsKey(medal.unlockChallengeId))
                {
                    Debug.LogError($"[OccultGameDatabase] Medal {medal.id} references missing unlockChallengeId: {medal.unlockChallengeId}");
                }
            }

            if (!string.IsNullOrWhiteSpace(medal.targetElementId))
            {
                if (!ElementsById.ContainsKey(medal.targetElementId))
                {
                    Debug.LogError($"[OccultGameDatabase] Medal {medal.id} references missing targetElementId: {medal.targetElementId}");
                }
            }
        }
    }

    /// <summary>
    /// Checks the fields of each enemy template, its counter-element references and each rule. Boss
    /// rules are also screened by IsBossForbiddenRule.
    /// </summary>
    private void ValidateEnemies()
    {
        foreach (var enemy in EnemiesById.Values)
        {
            if (enemy == null)
                continue;

            if (string.IsNullOrWhiteSpace(enemy.id))
            {
                Debug.LogError("[OccultGameDatabase] Enemy template has empty id.");
            }

            if (string.IsNullOrWhiteSpace(enemy.title))
            {
                Debug.LogError($"[OccultGameDatabase] Enemy template {enemy.id} has empty title.");
            }

            // actIndex is 1-based to match the act loop in ValidateEnemyPools, which counts acts
            // from 1 to actsCount.
            if (enemy.actIndex <= 0)
            {
                Debug.LogError($"[OccultGameDatabase] Enemy template {enemy.id} actIndex must be > 0.");
            }

            // kind is compared exactly, so "Boss" or "normal " with a trailing space fail here and
            // are also left out of the pool counts and GetEnemyTemplatesForAct.
            if (string.IsNullOrWhiteSpace(enemy.kind))
            {
                Debug.LogError($"[OccultGameDatabase] Enemy template {enemy.id} kind is empty.");
            }
            else if (enemy.kind != "normal" && enemy.kind != "boss")
            {
                Debug.LogError($"[OccultGameDatabase] Enemy template {enemy.id} kind must be 'normal' or 'boss'. Current: {enemy.kind}");
            }

            if (enemy.weight <= 0)
            {
                Debug.LogError($"[OccultGameDatabase] Enemy template {enemy.id} weight must be > 0.");
            }

            if (enemy.minEncounterInAct <= 0)
            {
                Debug.LogError($"[OccultGameDatabase] Enemy template {enemy.id} minEncounterInAct must be > 0.");
            }

            // An encounter window with max equal to min is allowed, for example 2 to 2; only max
            // below min is rejected.
            if (enemy.maxEncounterInAct < enemy.minEncounterInAct)
            {
                Debug.LogError($"[OccultGameDatabase] Enemy template {enemy.id} maxEncounterInAct must be >= minEncounterInAct.");
            }

            if (enemy.soulReward < 0)
            {
                Debug.LogError($"[OccultGameDatabase] Enemy template {enemy.id} soulReward must be >= 0.");
            }

            if (enemy.preferredCounterElementIds != null)
            {
                foreach (var elementId in enemy.preferredCounterElementIds)
                {
                    // Blank entries in the counter list are skipped without a message; only
                    // non-blank ids that fail to resolve are reported.
                    if (string.IsNullOrWhiteSpace(elementId))
                        continue;

                    if (!ElementsById.ContainsKey(elementId))
                    {
                        Debug.LogError($"[OccultGameDatabase] Enemy template {enemy.id} references missing preferredCounterElementId: {elementId}");
                    }
                }
            }

            if (enemy.rules != null)
            {
                foreach (var rule in enemy.rules)
                {
                    if (rule == null)
                    {
                        Debug.LogError($"[OccultGameDatabase] Enemy template {enemy.id} has null rule.");
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(rule.trigger))
                    {
                        Debug.LogError($"[OccultGameDatabase] Enemy template {enemy.id} has rule with empty trigger.");
                    }

                    if (string.IsNullOrWhiteSpace(rule.effectType))
                    {
                        Debug.LogError($"[OccultGameDatabase] Enemy template {enemy.id} has rule with empty effectType.");
                    }

                    if (!string.IsNullOrWhiteSpace(rule.targetElementId))
                    {
                        if (!ElementsById.ContainsKey(rule.targetElementId))
                        {
                            Debug.LogError($"[OccultGameDatabase] Enemy template {enemy.id} rule references missing targetElementId: {rule.targetElementId}");
                        }
                    }

                    // Only templates with kind exactly "boss" are screened; the same rule on a
                    // normal enemy is accepted.
                    if (enemy.kind == "boss" && IsBossForbiddenRule(rule))
                    {
                        Debug.LogError(
                            $"[OccultGameDatabase] Boss {enemy.id} has forbidden anti-pass/no-damage rule: {rule.effectType}. " +
                            "Bosses must force cards/elements/combos, not punish passing."
                        );
                    }
                }
            }
        }
    }

    /// <summary>
    /// Flags a rule whose lowercased effectType contains "pass" or "no_damage", whose trigger
    /// contains "pass", or whose text contains either of two fixed Cyrillic phrases. A null rule is
    /// never flagged.
    /// </summary>
    private bool IsBossForbiddenRule(EnemyRuleData rule)
    {
        if (rule == null)
            return false;

        // Null fields become empty strings so ToLowerInvariant and Contains can run on every field
        // without a null check.
        string effectType = rule.effectType ?? "";
        string trigger = rule.trigger ?? "";
        string text = rule.text ?? "";

        effectType = effectType.ToLowerInvariant();
        trigger = trigger.ToLowerInvariant();
        text = text.ToLowerInvariant();

        // Contains matches substrings anywhere, so an effectType such as "bypass_shield" also
        // counts because it contains "pass". ToLowerInvariant makes "PASS_PENALTY" and
        // "pass_penalty" behave the same.
        return
            effectType.Contains("pass") ||
            effectType.Contains("no_damage") ||
            trigger.Contains("pass") ||
            text.Contains("пас") ||
            text.Contains("без урона");
    }

    /// <summary>
    /// For each act from 1 to actsCount, counts normal and boss templates and compares the counts
    /// with the rules. A shortfall against the encounters an act must play is an error; a shortfall
    /// against the recommended pool size is only a warning.
    /// </summary>
    private void ValidateEnemyPools()
    {
        if (BattleRules == null)
            return;

        // Templates whose actIndex is above actsCount are never counted here and produce no pool
        // message.
        for (int act = 1; act <= BattleRules.actsCount; act++)
        {
            int normalCount = 0;
            int bossCount = 0;

            foreach (var enemy in EnemiesById.Values)
            {
                if (enemy.actIndex != act)
                    continue;

                // Only the exact strings "normal" and "boss" are counted; any other kind adds to
                // neither count.
                if (enemy.kind == "normal")
                    normalCount++;

                if (enemy.kind == "boss")
                    bossCount++;
            }

            if (normalCount < BattleRules.normalFightsPerAct)
            {
                Debug.LogError(
                    $"[OccultGameDatabase] Act {act} has only {normalCount} normal enemy templates, " +
                    $"but needs at least {BattleRules.normalFightsPerAct}."
                );
            }

            if (bossCount < BattleRules.bossesPerAct)
            {
                Debug.LogError(
                    $"[OccultGameDatabase] Act {act} has only {bossCount} boss templates, " +
                    $"but needs at least {BattleRules.bossesPerAct}."
                );
            }

            // Setting a minimum pool to 0 turns its warning off. With normalFightsPerAct 4 and
            // minimumNormalPoolPerAct 6, an act with 5 normal templates passes the error check and
            // gets one warning.
            if (BattleRules.minimumNormalPoolPerAct > 0 && normalCount < BattleRules.minimumNormalPoolPerAct)
            {
                Debug.LogWarning(
                    $"[OccultGameDatabase] Act {act} normal pool has {normalCount}, " +
                    $"recommended minimum is {BattleRules.minimumNormalPoolPerAct}."
                );
            }

            if (BattleRules.minimumBossPoolPerAct > 0 && bossCount < BattleRules.minimumBossPoolPerAct)
            {
                Debug.LogWarning(
                    $"[OccultGameDatabase] Act {act} boss pool has {bossCount}, " +
                    $"recommended minimum is {BattleRules.minimumBossPoolPerAct}."
                );
            }
        }
    }

    /// <summary>
    /// The typed getters all go through GetById, so an empty or unknown id logs an error and
    /// returns null.
    /// </summary>
    public ElementData GetElement(string id)
    {
        return GetById(ElementsById, id, "element");
    }

    public CardData GetCard(string id)
    {
        return GetById(CardsById, id, "card");
    }

    public CharacterData GetCharacter(string id)
    {
        return GetById(CharactersById, id, "character");
    }

    public StarterDeckData GetStarterDeck(string id)
    {
        return GetById(StarterDecksById, id, "starter deck");
    }

    public MedalData GetMedal(string id)
    {
        return GetById(MedalsById, id, "medal");
    }

    public ChallengeData GetChallenge(string id)
    {
        return GetById(ChallengesById, id, "challenge");
    }

    public EnemyData GetEnemy(string id)
    {
        return GetById(EnemiesById, id, "enemy template");
    }

    /// <summary>
    /// Builds a new list on each call, so callers may change it freely. Entries appear in the
    /// dictionary's enumeration order, and an act or kind with no templates gives an empty list,
    /// not null.
    /// </summary>
    public List<EnemyData> GetEnemyTemplatesForAct(int actIndex, string kind)
    {
        List<EnemyData> result = new List<EnemyData>();

        foreach (var enemy in EnemiesById.Values)
        {
            if (enemy == null)
                continue;

            if (enemy.actIndex != actIndex)
                continue;

            // kind is compared with an exact, case-sensitive match, so callers must pass "normal"
            // or "boss" exactly as written in enemies.json.
            if (enemy.kind != kind)
                continue;

            result.Add(enemy);
        }

        return result;
    }

    /// <summary>
    /// Reports an empty or unknown id as an error before returning default. Code probing an id that
    /// may legitimately be absent can call TryGetValue on the public dictionary instead to avoid
    /// the log.
    /// </summary>
    private T GetById<T>(Dictionary<string, T> dictionary, string id, string typeName)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            Debug.LogError($"[OccultGameDatabase] Empty {typeName} id.");
            return default;
        }

        if (dictionary.TryGetValue(id, out T result))
        {
            return result;
        }

        Debug.LogError($"[OccultGameDatabase] Missing {typeName}: {id}");
        return default;
    }
}
