/*
 * Holds the serializable state of a card battle and decides which selections of two to five cards
 * form a scoring combination. BattleCardInstance wraps a run card for one battle, counts its plays
 * and keeps a per-battle joker substitute that its Effective properties expose. OccultBattleState
 * keeps the piles, HP and phase flags. OccultComboEvaluator turns a selection into a
 * ComboAnalysis. Fully resolved cards are scored directly, while a single unresolved joker is
 * expanded into every element and value it could take; the valid variants are kept, the
 * lowest-damage one is reported and the distinct substitutes are offered as choices.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One card's presence in a single battle, pairing a battle id with the run card. The run card may
/// be null, in which case the element reads as empty, the value as 0, and the card is never a
/// joker.
/// </summary>
[Serializable]
public class BattleCardInstance
{
    public string battleUid;
    public RuntimeCardInstance runCard;

    public bool selected;
    /// <summary>
    /// Raised by MarkPlayed and compared with MaxPlaysPerBattle; only the constructor sets it to
    /// zero.
    /// </summary>
    public int playsUsedThisBattle;

    // Локальная замена Джокера только в рамках текущего боя.
    public bool hasJokerReplacement;
    /// <summary>
    /// Read only while hasJokerReplacement is set on a joker; ClearJokerReplacement resets them to
    /// an empty string and 0.
    /// </summary>
    public string jokerReplacementElementId;
    public int jokerReplacementValue;

    public string ElementId
    {
        get { return runCard == null ? "" : runCard.elementId; }
    }

    public int Value
    {
        get { return runCard == null ? 0 : runCard.value; }
    }

    public bool IsJoker
    {
        get { return runCard != null && runCard.isJoker; }
    }

    /// <summary>
    /// The element the combo rules see: the chosen substitute for a joker that has one, otherwise
    /// the card's own element. A non-joker ignores the replacement fields.
    /// </summary>
    public string EffectiveElementId
    {
        get
        {
            if (IsJoker && hasJokerReplacement)
                return jokerReplacementElementId;

            return ElementId;
        }
    }

    /// <summary>
    /// Same rule as EffectiveElementId, applied to the value.
    /// </summary>
    public int EffectiveValue
    {
        get
        {
            if (IsJoker && hasJokerReplacement)
                return jokerReplacementValue;

            return Value;
        }
    }

    /// <summary>
    /// True only for a joker still waiting for its substitute; once SetJokerReplacement runs, it is
    /// scored like an ordinary card.
    /// </summary>
    public bool EffectiveIsJoker
    {
        get { return IsJoker && !hasJokerReplacement; }
    }

    public bool IsTemporaryEnemyCard
    {
        get { return runCard != null && runCard.source == "enemy_temporary"; }
    }

    public int MaxPlaysPerBattle
    {
        // A card without a run card may be played once.
        get { return runCard == null ? 1 : runCard.maxPlaysPerBattle; }
    }

    public BattleCardInstance(string battleUid, RuntimeCardInstance runCard)
    {
        this.battleUid = battleUid;
        this.runCard = runCard;
        selected = false;
        playsUsedThisBattle = 0;
        // Resets the replacement fields to their empty defaults, so a new instance never starts
        // with a substitute.
        ClearJokerReplacement();
    }

    /// <summary>
    /// With the default limit of 1, the first MarkPlayed turns this false. MarkPlayed itself does
    /// not check the limit.
    /// </summary>
    public bool CanBePlayed()
    {
        return playsUsedThisBattle < MaxPlaysPerBattle;
    }

    public void MarkPlayed()
    {
        playsUsedThisBattle++;
    }

    public void SetJokerReplacement(string elementId, int value)
    {
        // Non-jokers are left untouched, so the Effective properties of ordinary cards always
        // reflect the run card.
        if (!IsJoker)
            return;

        hasJokerReplacement = true;
        jokerReplacementElementId = elementId;
        jokerReplacementValue = value;
    }

    public void ClearJokerReplacement()
    {
        hasJokerReplacement = false;
        jokerReplacementElementId = "";
        jokerReplacementValue = 0;
    }
}

/// <summary>
/// A card as it was scored in a combo: its battle id, the element and value actually used, and
/// fromJoker marking a joker that carried a substitute.
/// </summary>
[Serializable]
public class ResolvedComboCard
{
    public string sourceBattleUid;
    public string elementId;
    public int value;
    public bool fromJoker;
}

/// <summary>
/// One substitute the player may pick for the unresolved joker. The key joins the joker's battle
/// id, element and value with '|', and the label shows element:value.
/// </summary>
[Serializable]
public class JokerReplacementOption
{
    public string key;
    public string targetBattleUid;
    public string elementId;
    public int value;
    public string label;
}

/// <summary>
/// One element group in the base damage: the sum of its values times its card count.
/// </summary>
[Serializable]
public class ComboDamagePart
{
    public string elementId;
    public int sum;
    public int count;
    public int partDamage;
}

/// <summary>
/// Result of CalculateDamage. special is set only by the rainbow set formula, and parts stays empty
/// in that case.
/// </summary>
[Serializable]
public class ComboDamageInfo
{
    public int damage;
    public string formula;
    public bool special;
    public string note;
    public List<ComboDamagePart> parts = new List<ComboDamagePart>();
}

/// <summary>
/// Outcome of AnalyzeSelection. valid means the cards score as they stand, and canBecomeValid means
/// more cards might still help. requiresJokerChoice means exactly one unresolved joker has at least
/// one valid substitute; the damage fields then describe the lowest-damage substitute while valid
/// stays false.
/// </summary>
[Serializable]
public class ComboAnalysis
{
    public bool valid;
    public bool canBecomeValid;
    public bool requiresJokerChoice;
    public bool hasChosenJokerReplacement;
    public int unresolvedJokerCount;

    // Выбранная замена Джокера.
    public string chosenJokerElementId;
    public int chosenJokerValue;

    public string reason;
    public string comboType;
    public int damage;
    public string formula;

    /// <summary>
    /// Set by ValidateResolvedCombo. jokerRewardCount is for rainbow combos, healFraction is 0.25
    /// for four of a kind, and npcStunTurns is 2 for five of a kind.
    /// </summary>
    public int jokerRewardCount;
    public int jokerOptionsCount;
    public float healFraction;
    public int npcStunTurns;

    public bool rainbowSet;
    public bool rainbowStraight;

    public ComboDamageInfo damageInfo;
    public List<ResolvedComboCard> resolvedCards = new List<ResolvedComboCard>();
    public List<JokerReplacementOption> jokerOptions = new List<JokerReplacementOption>();
}

/// <summary>
/// Mutable per-battle state: seed, encounter position, HP, the five card zones as lists of
/// BattleCardInstance, and phase and animation flags.
/// </summary>
[Serializable]
public class OccultBattleState
{
    public int battleSeed;

    public int encounterIndex;
    public int actIndex;
    public int encounterInAct;

    public string enemyId;
    public string enemyTitle;
    public string enemyKind;

    public int playerHp;
    public int playerMaxHp;
    public int enemyHp;
    public int enemyMaxHp;

    public int enemyDamageMin;
    public int enemyDamageMax;

    public int turnNumber;
    public int playerAttacksThisBattle;
    public int enemyAttacksThisBattle;

    public List<BattleCardInstance> drawPile = new List<BattleCardInstance>();
    public List<BattleCardInstance> hand = new List<BattleCardInstance>();
    public List<BattleCardInstance> playAreaCards = new List<BattleCardInstance>();
    public List<BattleCardInstance> discardPile = new List<BattleCardInstance>();
    public List<BattleCardInstance> exhaustedCards = new List<BattleCardInstance>();

    public BattlePhase phase;

    public bool isBattleStarted;
    public bool isBattleWon;
    public bool isBattleLost;

    public bool hasChosenJokerReplacement;
    public string chosenJokerElementId;
    public int chosenJokerValue;

    /// <summary>
    /// Starts as an empty, invalid analysis, so CurrentComboDamage reads 0 before any selection.
    /// </summary>
    public ComboAnalysis currentComboAnalysis = new ComboAnalysis();

    public bool waitingForJokerChoice;
    public string waitingJokerBattleUid;

    public bool isResolvingCombo;
    public bool isEnemyTurnResolving;
    public bool isEnemyCardFlying;
    public bool isReshufflingDiscardToDraw;
    public bool isEndingPlayerTurn;

    public int enemyStunTurnsLeft;
    public int lastEnemyDamage;
    public string lastActionLog;

    public string lastDrawnCardUid;
    public string lastDrawSource;

    public string lastDiscardedCardUid;
    public string lastEnemyDiscardedCardUid;

    public RunEncounterData encounter;

    /// <summary>
    /// Counts the cards in the play area, not the cards whose selected flag is set.
    /// </summary>
    public int SelectedCount
    {
        get { return playAreaCards == null ? 0 : playAreaCards.Count; }
    }

    public int CurrentComboDamage
    {
        get { return currentComboAnalysis == null ? 0 : currentComboAnalysis.damage; }
    }

    public bool IsPlayerInputPhase
    {
        // True in the three phases where the player acts.
        get { return phase == BattlePhase.PlayerDrawChoice || phase == BattlePhase.PlayerDiscardChoice || phase == BattlePhase.PlayerAction; }
    }

    public BattleCardInstance TopDiscardCard
    {
        // Treats index 0 as the top of the discard pile; returns null when the pile is empty or
        // missing.
        get { return (discardPile == null || discardPile.Count == 0) ? null : discardPile[0]; }
    }
}

/// <summary>
/// Stateless scoring rules. Every public method returns fresh objects and leaves the lists it is
/// given unchanged.
/// </summary>
public static class OccultComboEvaluator
{
    /// <summary>
    /// Joker candidate values run from MinValue up to a cap between DefaultMaxValue and
    /// HardMaxValue. MinValue also supplies the (nominal - 1) factor of the rainbow set formula.
    /// </summary>
    private const int MinValue = 1;
    private const int DefaultMaxValue = 5;
    private const int HardMaxValue = 7;
    /// <summary>
    /// Upper bound on stored valid variants; generation stops once it is reached. With one joker at
    /// most 6 × 7 = 42 substitutes are tried.
    /// </summary>
    private const int MaxGeneratedVariants = 50000;

    /// <summary>
    /// IsElemental accepts only these five ids by exact match. 'none' and empty elements never
    /// count, which rules out same-element and rainbow combos.
    /// </summary>
    private static readonly string[] ElementalIds = { "blood", "bone", "spirit", "ash", "shadow" };
    /// <summary>
    /// A joker may also become 'none', which gives six element choices for each candidate value.
    /// </summary>
    private static readonly string[] JokerCandidateElementIds = { "none", "blood", "bone", "spirit", "ash", "shadow" };

    /// <summary>
    /// Mutable working copy of a card used during evaluation, so substituting a joker never touches
    /// a BattleCardInstance.
    /// </summary>
    private class ComboCard
    {
        public string sourceBattleUid;
        public string elementId;
        public int value;
        public bool fromJoker;
    }

    /// <summary>
    /// A substitute assignment that passed ValidateResolvedCombo, stored with its analysis.
    /// </summary>
    private class GeneratedVariant
    {
        public List<ComboCard> cards;
        public ComboAnalysis analysis;
    }

    /// <summary>
    /// Counts are checked on the raw list, before nulls are dropped: under 2 cards asks for more,
    /// while over 5 is final. Example: blood 3, bone 3 and a joker give six valid substitutes, all
    /// of value 3. The minimum is 9 when the joker matches neither element (3 + 3 + 3), against 15
    /// when it joins blood or bone (6 × 2 + 3).
    /// </summary>
    public static ComboAnalysis AnalyzeSelection(List<BattleCardInstance> cards)
    {
        ComboAnalysis result = new ComboAnalysis();

        if (cards == null || cards.Count == 0)
        {
            result.valid = false;
            result.canBecomeValid = true;
            result.damage = 0;
            result.reason = "Нет карт в розыгрыше.";
            return result;
        }

        if (cards.Count < 2)
        {
            result.valid = false;
            result.canBecomeValid = true;
            result.damage = 0;
            result.reason = "Нужно минимум 2 карты.";
            return result;
        }

        if (cards.Count > 5)
        {
            result.valid = false;
            result.canBecomeValid = false;
            result.damage = 0;
            result.reason = "Нельзя сыграть больше 5 карт.";
            return result;
        }

        int unresolvedJokerCount = CountUnresolvedJokers(cards);

        if (unresolvedJokerCount <= 0)
            return ValidateResolvedCombo(ToComboCards(cards));

        // Two or more unresolved jokers are rejected outright rather than expanded.
        if (unresolvedJokerCount > 1)
        {
            result.valid = false;
            result.canBecomeValid = false;
            result.requiresJokerChoice = false;
            result.damage = 0;
            result.reason = "Пока поддерживается только один невыбранный Джокер в комбинации.";
            return result;
        }

        List<GeneratedVariant> variants = BuildValidVariants(cards);

        if (variants.Count <= 0)
        {
            result.valid = false;
            result.canBecomeValid = false;
            result.requiresJokerChoice = false;
            result.damage = 0;
            result.reason = "Даже с Джокером эта комбинация не проходит.";
            return result;
        }

        // The preview reports the weakest outcome, so the damage shown is never more than any
        // single choice gives.
        ComboAnalysis minDamageAnalysis = FindMinDamageAnalysis(variants);
        List<JokerReplacementOption> options = ExtractJokerOptions(cards, variants);

        // valid stays false here: this result describes possibilities, and only a selection whose
        // joker already has a replacement is scored directly.
        result.valid = false;
        result.canBecomeValid = true;
        result.requiresJokerChoice = true;
        result.hasChosenJokerReplacement = false;
        result.unresolvedJokerCount = unresolvedJokerCount;
        result.damage = minDamageAnalysis != null ? minDamageAnalysis.damage : 0;
        result.formula = minDamageAnalysis != null ? minDamageAnalysis.formula : "";
        result.comboType = minDamageAnalysis != null ? minDamageAnalysis.comboType : "Джокер";
        result.damageInfo = minDamageAnalysis != null ? minDamageAnalysis.damageInfo : null;
        result.jokerRewardCount = minDamageAnalysis != null ? minDamageAnalysis.jokerRewardCount : 0;
        result.healFraction = minDamageAnalysis != null ? minDamageAnalysis.healFraction : 0f;
        result.npcStunTurns = minDamageAnalysis != null ? minDamageAnalysis.npcStunTurns : 0;
        result.rainbowSet = minDamageAnalysis != null && minDamageAnalysis.rainbowSet;
        result.rainbowStraight = minDamageAnalysis != null && minDamageAnalysis.rainbowStraight;
        result.resolvedCards = minDamageAnalysis != null ? minDamageAnalysis.resolvedCards : new List<ResolvedComboCard>();
        result.jokerOptions = options;
        result.jokerOptionsCount = options.Count;
        result.reason = "Джокер может закрыть комбинацию. Минимум: " + result.damage + ". Вариантов: " + options.Count + ".";

        return result;
    }

    /// <summary>
    /// Treats zero or one card as still open and otherwise relies on AnalyzeSelection alone,
    /// without looking at which cards could be added.
    /// </summary>
    public static bool CanSelectionStillBecomeValid(List<BattleCardInstance> cards)
    {
        if (cards == null || cards.Count == 0)
            return true;

        if (cards.Count == 1)
            return true;

        ComboAnalysis analysis = AnalyzeSelection(cards);

        if (analysis.valid || analysis.requiresJokerChoice)
            return true;

        return analysis.canBecomeValid;
    }

    /// <summary>
    /// Asks whether adding some cards from availableCards would make the selection valid or leave a
    /// single joker to resolve. Both maxCardsToPlay and the hard cap of 5 limit the size.
    /// </summary>
    public static bool CanSelectionBecomeValidWithAvailableCards(
        List<BattleCardInstance> selectedCards,
        List<BattleCardInstance> availableCards,
        int maxCardsToPlay)
    {
        if (selectedCards == null || selectedCards.Count == 0)
            return true;

        if (selectedCards.Count > maxCardsToPlay)
            return false;

        if (selectedCards.Count > 5)
            return false;

        ComboAnalysis currentAnalysis = AnalyzeSelection(selectedCards);

        if (currentAnalysis.valid || currentAnalysis.requiresJokerChoice)
            return true;

        // With nothing left to add, an invalid selection can never be completed.
        if (availableCards == null || availableCards.Count == 0)
            return false;

        // The search runs on a copy, so backtracking never alters the caller's list.
        return CanCompleteRecursive(
            new List<BattleCardInstance>(selectedCards),
            availableCards,
            0,
            maxCardsToPlay);
    }

    /// <summary>
    /// Depth-first search over subsets of available, taken in index order; startIndex stops a
    /// subset from being tried in more than one order. Each added card is removed after its branch.
    /// Example: selected [blood 2] with available [bone 2, ash 4] adds bone 2 first, finds a pair
    /// and returns true.
    /// </summary>
    private static bool CanCompleteRecursive(
        List<BattleCardInstance> selected,
        List<BattleCardInstance> available,
        int startIndex,
        int maxCardsToPlay)
    {
        // A branch that went past a limit is cut at the start of the next call.
        if (selected.Count > maxCardsToPlay)
            return false;

        if (selected.Count > 5)
            return false;

        ComboAnalysis analysis = AnalyzeSelection(selected);

        if (analysis.valid || analysis.requiresJokerChoice)
            return true;

        for (int i = startIndex; i < available.Count; i++)
        {
            BattleCardInstance candidate = available[i];

            if (candidate == null)
                continue;

            selected.Add(candidate);

            bool result = CanCompleteRecursive(
                selected,
                available,
                i + 1,
                maxCardsToPlay);

            selected.RemoveAt(selected.Count - 1);

            if (result)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Builds the working list. An unresolved joker becomes a blank placeholder (empty element,
    /// value 0, fromJoker true) for the generator to fill. Every other card takes its effective
    /// element and value, and null entries are skipped.
    /// </summary>
    private static List<GeneratedVariant> BuildValidVariants(List<BattleCardInstance> sourceCards)
    {
        List<GeneratedVariant> result = new List<GeneratedVariant>();
        List<ComboCard> workingCards = new List<ComboCard>();

        for (int i = 0; i < sourceCards.Count; i++)
        {
            BattleCardInstance card = sourceCards[i];

            if (card == null)
                continue;

            if (card.IsJoker && !card.hasJokerReplacement)
            {
                workingCards.Add(new ComboCard
                {
                    sourceBattleUid = card.battleUid,
                    elementId = "",
                    value = 0,
                    fromJoker = true
                });
            }
            else
            {
                workingCards.Add(new ComboCard
                {
                    sourceBattleUid = card.battleUid,
                    elementId = card.EffectiveElementId,
                    value = card.EffectiveValue,
                    fromJoker = card.IsJoker && card.hasJokerReplacement
                });
            }
        }

        GenerateJokerVariantsRecursive(workingCards, 0, result);
        return result;
    }

    /// <summary>
    /// Fills placeholders from left to right. The while loop moves to the next joker with a blank
    /// element; once none remain, the filled list is validated and kept only if valid. Each level
    /// clones the list before writing, so sibling branches never see each other's choices.
    /// </summary>
    private static void GenerateJokerVariantsRecursive(List<ComboCard> working, int index, List<GeneratedVariant> result)
    {
        if (result.Count >= MaxGeneratedVariants)
            return;

        while (index < working.Count && !(working[index].fromJoker && string.IsNullOrWhiteSpace(working[index].elementId)))
            index++;

        if (index >= working.Count)
        {
            ComboAnalysis analysis = ValidateResolvedCombo(working);

            if (!analysis.valid)
                return;

            result.Add(new GeneratedVariant
            {
                cards = CloneCards(working),
                analysis = analysis
            });

            return;
        }

        // Placeholders hold 0, so they never raise the cap.
        int maxCandidateValue = GetMaxCandidateValue(working);

        for (int i = 0; i < JokerCandidateElementIds.Length; i++)
        {
            for (int value = MinValue; value <= maxCandidateValue; value++)
            {
                if (result.Count >= MaxGeneratedVariants)
                    return;

                List<ComboCard> next = CloneCards(working);
                next[index].elementId = JokerCandidateElementIds[i];
                next[index].value = value;

                GenerateJokerVariantsRecursive(next, index + 1, result);
            }
        }
    }

    /// <summary>
    /// Scores a fully resolved list. Two cards count only as a pair of equal values. Three to five
    /// count as same value, one elemental element, or a straight, and the name is chosen in that
    /// order. An invalid result takes canBecomeValid from the prefix test.
    /// </summary>
    private static ComboAnalysis ValidateResolvedCombo(List<ComboCard> cards)
    {
        ComboAnalysis result = new ComboAnalysis();

        if (cards == null || cards.Count < 2)
        {
            result.valid = false;
            result.canBecomeValid = true;
            result.damage = 0;
            result.reason = "Нужно минимум 2 карты.";
            return result;
        }

        if (cards.Count > 5)
        {
            result.valid = false;
            result.canBecomeValid = false;
            result.damage = 0;
            result.reason = "Нельзя сыграть больше 5 карт.";
            return result;
        }

        List<int> values = GetValues(cards);
        List<string> elements = GetElements(cards);

        bool sameValue = ValuesAllSame(values);
        bool oneElementElemental = CardsAllSameElemental(cards);
        bool straight = IsStraight(values);

        bool validCombo = false;
        string comboType = "";

        if (cards.Count == 2)
        {
            validCombo = sameValue;
            comboType = "Пара";
        }
        else
        {
            validCombo = sameValue || oneElementElemental || straight;

            if (sameValue)
                comboType = cards.Count + "-ка одного номинала";
            else if (oneElementElemental)
                comboType = cards.Count + "-ка одной стихии";
            else if (straight)
                comboType = "Последовательность";
        }

        if (!validCombo)
        {
            result.valid = false;
            result.canBecomeValid = CanResolvedSelectionBePrefix(cards);
            result.damage = 0;
            result.reason = "Карты не образуют разрешённую комбинацию.";
            return result;
        }

        ComboDamageInfo damageInfo = CalculateDamage(cards);

        bool allElemental = CardsAllElemental(cards);
        bool allDifferentElements = AllDifferent(elements);

        // Rainbow means every card has a different elemental element; sets need at least 4 cards
        // and straights at least 3.
        bool rainbowSet = sameValue && allElemental && allDifferentElements && cards.Count >= 4;
        bool rainbowStraight = straight && allElemental && allDifferentElements && cards.Count >= 3;

        result.valid = true;
        result.canBecomeValid = true;
        result.requiresJokerChoice = false;
        result.comboType = comboType;
        result.damageInfo = damageInfo;
        result.damage = damageInfo.damage;
        result.formula = damageInfo.formula;
        // Rainbow combos give 2 joker rewards with 5 cards and 1 with 3 or 4. Example: blood 2,
        // bone 3, spirit 4 is a rainbow straight worth 1.
        result.jokerRewardCount = rainbowSet || rainbowStraight ? (cards.Count >= 5 ? 2 : 1) : 0;
        // Four cards of one value heal a quarter and five stun for 2 turns, whatever their
        // elements.
        result.healFraction = sameValue && cards.Count == 4 ? 0.25f : 0f;
        result.npcStunTurns = sameValue && cards.Count == 5 ? 2 : 0;
        result.rainbowSet = rainbowSet;
        result.rainbowStraight = rainbowStraight;
        result.resolvedCards = ToResolvedCards(cards);

        return result;
    }

    private static ComboDamageInfo CalculateDamage(List<ComboCard> cards)
    {
        ComboDamageInfo info = new ComboDamageInfo();

        bool allElemental = CardsAllElemental(cards);
        bool sameValue = ValuesAllSame(GetValues(cards));
        bool uniqueElements = AllDifferent(GetElements(cards));
        bool straight = IsStraight(GetValues(cards));

        // Rainbow set formula: nominal × count × (nominal - 1). Four 3s in different elements give
        // 3 × 4 × 2 = 24. Value 1 goes to the general path, where this formula would give 0.
        if ((cards.Count == 4 || cards.Count == 5) &&
            allElemental &&
            sameValue &&
            uniqueElements &&
            cards[0].value > MinValue)
        {
            int nominal = cards[0].value;
            int count = cards.Count;
            int damage = nominal * count * (nominal - MinValue);

            info.damage = damage;
            info.formula = nominal + " × " + count + " × (" + nominal + " - 1) = " + damage;
            info.special = true;
            info.note = "Спец-формула радужного сета 4/5 одного номинала.";
            return info;
        }

        // General path: cards are grouped by element, with blank elements pooled under 'none', and
        // each group adds (sum of its values) × (group size), so matching elements raise damage.
        // Example: blood 3, blood 3, ash 3 give 6 × 2 + 3 × 1 = 15.
        Dictionary<string, List<int>> elementParts = new Dictionary<string, List<int>>();

        for (int i = 0; i < cards.Count; i++)
        {
            string element = cards[i].elementId;

            if (string.IsNullOrWhiteSpace(element))
                element = "none";

            if (!elementParts.ContainsKey(element))
                elementParts.Add(element, new List<int>());

            elementParts[element].Add(cards[i].value);
        }

        int elementBaseDamage = 0;
        List<string> formulaParts = new List<string>();

        foreach (KeyValuePair<string, List<int>> pair in elementParts)
        {
            int sum = 0;

            for (int i = 0; i < pair.Value.Count; i++)
                sum += pair.Value[i];

            int count = pair.Value.Count;
            int part = sum * count;

            elementBaseDamage += part;

            string element = pair.Key;
            formulaParts.Add(element + ": (" + sum + ") × " + count + " = " + part);

            info.parts.Add(new ComboDamagePart
            {
                elementId = element,
                sum = sum,
                count = count,
                partDamage = part
            });
        }

        // Straights add the sum of all values times max(1, count - 2): ×1 for 3 cards, ×2 for 4
        // and ×3 for 5. Example: blood 2, blood 3, bone 4 give 5 × 2 + 4 = 14 from the groups plus
        // 9 × 1, for 23.
        if (straight)
        {
            int valueSum = 0;
            List<int> values = GetValues(cards);

            for (int i = 0; i < values.Count; i++)
                valueSum += values[i];

            int multiplier = Mathf.Max(1, cards.Count - 2);
            int straightDamage = valueSum * multiplier;

            info.damage = elementBaseDamage + straightDamage;
            info.formula = String.Join(" · ", formulaParts.ToArray()) +
                           " + стрит " + valueSum + " × " + multiplier + " = " + info.damage;

            info.note = "Базовый урон по стихиям + бонус последовательности.";
            return info;
        }

        info.damage = elementBaseDamage;
        info.formula = String.Join(" · ", formulaParts.ToArray());
        info.note = "Базовый урон по стихиям.";
        return info;
    }

    /// <summary>
    /// Collects one option per distinct substitute across all valid variants, pairing the i-th
    /// original card with the i-th variant card; the key drops repeats. The sort by value, then by
    /// ordinal element, lists blood 3, bone 3 and a joker as ash, blood, bone, none, shadow,
    /// spirit, all at 3.
    /// </summary>
    private static List<JokerReplacementOption> ExtractJokerOptions(List<BattleCardInstance> originalCards, List<GeneratedVariant> variants)
    {
        Dictionary<string, JokerReplacementOption> map = new Dictionary<string, JokerReplacementOption>();

        for (int v = 0; v < variants.Count; v++)
        {
            GeneratedVariant variant = variants[v];

            if (variant == null || variant.cards == null)
                continue;

            List<ComboCard> variantCards = variant.cards;

            for (int i = 0; i < originalCards.Count; i++)
            {
                BattleCardInstance joker = originalCards[i];

                if (joker == null || !joker.IsJoker || joker.hasJokerReplacement)
                    continue;

                if (i >= variantCards.Count)
                    continue;

                ComboCard chosen = variantCards[i];

                if (chosen == null)
                    continue;

                string key = joker.battleUid + "|" + chosen.elementId + "|" + chosen.value;

                if (!map.ContainsKey(key))
                {
                    map.Add(key, new JokerReplacementOption
                    {
                        key = key,
                        targetBattleUid = joker.battleUid,
                        elementId = chosen.elementId,
                        value = chosen.value,
                        label = chosen.elementId + ":" + chosen.value
                    });
                }
            }
        }

        List<JokerReplacementOption> result = new List<JokerReplacementOption>(map.Values);

        result.Sort(delegate (JokerReplacementOption a, JokerReplacementOption b)
        {
            int valueCompare = a.value.CompareTo(b.value);

            if (valueCompare != 0)
                return valueCompare;

            return String.CompareOrdinal(a.elementId, b.elementId);
        });

        return result;
    }

    /// <summary>
    /// Picks the lowest-damage variant. On equal damage the variant with the lower smallest card
    /// value wins; otherwise the earlier one stays, and earlier means earlier in
    /// JokerCandidateElementIds, with 'none' first. Returns null for an empty list.
    /// </summary>
    private static ComboAnalysis FindMinDamageAnalysis(List<GeneratedVariant> variants)
    {
        if (variants == null || variants.Count == 0)
            return null;

        GeneratedVariant best = null;

        for (int i = 0; i < variants.Count; i++)
        {
            GeneratedVariant variant = variants[i];

            if (variant == null || variant.analysis == null)
                continue;

            if (best == null)
            {
                best = variant;
                continue;
            }

            int currentDamage = variant.analysis.damage;
            int bestDamage = best.analysis.damage;

            if (currentDamage < bestDamage)
            {
                best = variant;
            }
            else if (currentDamage == bestDamage)
            {
                int currentTieBreak = GetLowestValue(variant.cards);
                int bestTieBreak = GetLowestValue(best.cards);

                if (currentTieBreak < bestTieBreak)
                    best = variant;
            }
        }

        return best == null ? null : best.analysis;
    }

    /// <summary>
    /// Returns 0 for an empty list.
    /// </summary>
    private static int GetLowestValue(List<ComboCard> cards)
    {
        if (cards == null || cards.Count == 0)
            return 0;

        int min = int.MaxValue;

        for (int i = 0; i < cards.Count; i++)
            min = Mathf.Min(min, cards[i].value);

        return min == int.MaxValue ? 0 : min;
    }


    /// <summary>
    /// Null entries are skipped.
    /// </summary>
    private static int CountUnresolvedJokers(List<BattleCardInstance> cards)
    {
        int result = 0;

        if (cards == null)
            return result;

        for (int i = 0; i < cards.Count; i++)
        {
            BattleCardInstance card = cards[i];

            if (card != null && card.IsJoker && !card.hasJokerReplacement)
                result++;
        }

        return result;
    }

    /// <summary>
    /// Null cards are dropped, so the result can be shorter than the input.
    /// </summary>
    private static List<ComboCard> ToComboCards(List<BattleCardInstance> cards)
    {
        List<ComboCard> result = new List<ComboCard>();

        for (int i = 0; i < cards.Count; i++)
        {
            BattleCardInstance card = cards[i];

            if (card == null)
                continue;

            result.Add(new ComboCard
            {
                sourceBattleUid = card.battleUid,
                elementId = card.EffectiveElementId,
                value = card.EffectiveValue,
                fromJoker = card.IsJoker && card.hasJokerReplacement
            });
        }

        return result;
    }

    private static List<ResolvedComboCard> ToResolvedCards(List<ComboCard> cards)
    {
        List<ResolvedComboCard> result = new List<ResolvedComboCard>();

        for (int i = 0; i < cards.Count; i++)
        {
            result.Add(new ResolvedComboCard
            {
                sourceBattleUid = cards[i].sourceBattleUid,
                elementId = cards[i].elementId,
                value = cards[i].value,
                fromJoker = cards[i].fromJoker
            });
        }

        return result;
    }

    /// <summary>
    /// Deep copy, so each branch changes only its own ComboCard objects.
    /// </summary>
    private static List<ComboCard> CloneCards(List<ComboCard> source)
    {
        List<ComboCard> result = new List<ComboCard>();

        for (int i = 0; i < source.Count; i++)
        {
            result.Add(new ComboCard
            {
                sourceBattleUid = source[i].sourceBattleUid,
                elementId = source[i].elementId,
                value = source[i].value,
                fromJoker = source[i].fromJoker
            });
        }

        return result;
    }

    /// <summary>
    /// Takes the highest value present, clamped to 5..7. Example: cards 6 and 2 plus a joker give
    /// candidates 1..6, while a card of 9 gives 1..7.
    /// </summary>
    private static int GetMaxCandidateValue(List<ComboCard> cards)
    {
        int max = DefaultMaxValue;

        for (int i = 0; i < cards.Count; i++)
        {
            if (cards[i].value > max)
                max = cards[i].value;
        }

        return Mathf.Clamp(max, DefaultMaxValue, HardMaxValue);
    }

    private static bool IsElemental(string elementId)
    {
        for (int i = 0; i < ElementalIds.Length; i++)
        {
            if (ElementalIds[i] == elementId)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true for an empty list.
    /// </summary>
    private static bool CardsAllElemental(List<ComboCard> cards)
    {
        for (int i = 0; i < cards.Count; i++)
        {
            if (!IsElemental(cards[i].elementId))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Needs at least one card, because it reads cards[0] after the elemental check; its caller
    /// passes two or more.
    /// </summary>
    private static bool CardsAllSameElemental(List<ComboCard> cards)
    {
        if (!CardsAllElemental(cards))
            return false;

        string first = cards[0].elementId;

        for (int i = 1; i < cards.Count; i++)
        {
            if (cards[i].elementId != first)
                return false;
        }

        return true;
    }

    private static List<int> GetValues(List<ComboCard> cards)
    {
        List<int> result = new List<int>();

        for (int i = 0; i < cards.Count; i++)
            result.Add(cards[i].value);

        return result;
    }

    private static List<string> GetElements(List<ComboCard> cards)
    {
        List<string> result = new List<string>();

        for (int i = 0; i < cards.Count; i++)
            result.Add(cards[i].elementId);

        return result;
    }

    /// <summary>
    /// Returns false for an empty list.
    /// </summary>
    private static bool ValuesAllSame(List<int> values)
    {
        if (values == null || values.Count == 0)
            return false;

        int first = values[0];

        for (int i = 1; i < values.Count; i++)
        {
            if (values[i] != first)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Fewer than 3 values never form a straight, duplicates break it, and there is no wrap from
    /// the top value back to 1. Example: 4, 2, 3 sorts to 2, 3, 4 and passes, while 2, 3, 5 fails.
    /// </summary>
    private static bool IsStraight(List<int> values)
    {
        if (values == null || values.Count < 3)
            return false;

        List<int> sorted = new List<int>(values);
        sorted.Sort();

        if (UniqueCount(sorted) != sorted.Count)
            return false;

        for (int i = 1; i < sorted.Count; i++)
        {
            if (sorted[i] != sorted[i - 1] + 1)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Judges whether an invalid resolved list could still grow into a combo: all values equal, one
    /// elemental element, or distinct values within a straight-sized span. Example: values 1 and 5
    /// pass with a spread of 4, while 1 and 6 do not.
    /// </summary>
    private static bool CanResolvedSelectionBePrefix(List<ComboCard> cards)
    {
        if (cards == null || cards.Count <= 1)
            return true;

        List<int> values = GetValues(cards);
        List<string> elements = GetElements(cards);

        bool sameValuePrefix = UniqueCount(values) <= 1;
        bool sameElementPrefix = CardsAllElemental(cards) && UniqueCount(elements) <= 1;

        bool straightPrefix = false;

        if (UniqueCount(values) == values.Count)
        {
            int min = values[0];
            int max = values[0];

            for (int i = 1; i < values.Count; i++)
            {
                min = Mathf.Min(min, values[i]);
                max = Mathf.Max(max, values[i]);
            }

            // Straight prefix only needs distinct values that five cards can still span, a spread
            // of at most 4. It does not check whether the gaps could actually be filled.
            straightPrefix = (max - min) <= 4;
        }

        return sameValuePrefix || sameElementPrefix || straightPrefix;
    }

    private static bool AllDifferent<T>(List<T> values)
    {
        return UniqueCount(values) == values.Count;
    }

    /// <summary>
    /// Uses default equality, so element ids compare ordinally and case matters.
    /// </summary>
    private static int UniqueCount<T>(List<T> values)
    {
        return new HashSet<T>(values).Count;
    }
}
