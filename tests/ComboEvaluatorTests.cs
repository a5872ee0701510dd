/*
 * Checks OccultComboEvaluator on cards built by Cards.Make, without a scene. AnalyzeSelection is
 * checked for combo types, damage formulas and side effects: heal fraction, stun turns and joker
 * rewards. CanSelectionBecomeValidWithAvailableCards is checked for whether a selection can still
 * be completed. The comments work each damage value through its arithmetic.
 */
using System.Collections.Generic;
using Xunit;
using static Cards;

public class ComboEvaluatorTests
{
    private static ComboAnalysis Analyze(params (string, int)[] cards) => OccultComboEvaluator.AnalyzeSelection(Make(cards));

    [Fact]
    public void PairNeedsEqualValuesAndTwoCardsOfOneElementAreNoPair()
    {
        ComboAnalysis pair = Analyze(("blood", 3), ("bone", 3));
        Assert.True(pair.valid);
        Assert.Equal("Пара", pair.comboType);
        // 3 + 3 = 6.
        Assert.Equal(6, pair.damage);

        // This is no pair because the element repeats, yet the selection is still open to becoming
        // valid.
        ComboAnalysis sameElement = Analyze(("blood", 2), ("blood", 3));
        Assert.False(sameElement.valid);
        Assert.True(sameElement.canBecomeValid);
    }

    [Fact]
    public void SameValueAndSameElementDealElementGroupDamage()
    {
        // blood (2 + 2) × 2 = 8 and bone 2 × 1 = 2.
        ComboAnalysis sameValue = Analyze(("blood", 2), ("blood", 2), ("bone", 2));
        Assert.True(sameValue.valid);
        Assert.Equal("3-ка одного номинала", sameValue.comboType);
        Assert.Equal(10, sameValue.damage);

        // (1 + 3 + 5) × 3 = 27.
        ComboAnalysis sameElement = Analyze(("ash", 1), ("ash", 3), ("ash", 5));
        Assert.True(sameElement.valid);
        Assert.Equal("3-ка одной стихии", sameElement.comboType);
        Assert.Equal(27, sameElement.damage);

        // "none" is not an element, so three element-less cards of different values are no set.
        Assert.False(Analyze(("none", 1), ("none", 3), ("none", 5)).valid);
    }

    [Fact]
    public void StraightAddsItsBonusAndRainbowStraightGivesJokers()
    {
        // Groups 2 + 3 + 4 = 9, bonus 9 × 1.
        ComboAnalysis three = Analyze(("blood", 2), ("none", 4), ("none", 3));
        Assert.True(three.valid);
        Assert.Equal("Последовательность", three.comboType);
        // Each element group counts its sum times its size: blood 2 × 1 plus none (4 + 3) × 2,
        // then the straight bonus of 9.
        Assert.Equal(2 + 7 * 2 + 9, three.damage);
        Assert.Equal(0, three.jokerRewardCount);

        // Five elements of 1..5: groups 15, bonus 15 × 3; a rainbow of five gives two jokers.
        ComboAnalysis rainbow = Analyze(("blood", 1), ("bone", 2), ("spirit", 3), ("ash", 4), ("shadow", 5));
        Assert.True(rainbow.rainbowStraight);
        Assert.Equal(15 + 45, rainbow.damage);
        Assert.Equal(2, rainbow.jokerRewardCount);
    }

    [Fact]
    public void RainbowSetUsesItsFormulaHealsOnFourAndStunsOnFive()
    {
        // Four elements of value 3: value × count × (value − 1) = 3 × 4 × 2 = 24.
        ComboAnalysis four = Analyze(("blood", 3), ("bone", 3), ("spirit", 3), ("ash", 3));
        Assert.True(four.rainbowSet);
        Assert.Equal(3 * 4 * 2, four.damage);
        Assert.Equal(1, four.jokerRewardCount);
        Assert.Equal(0.25f, four.healFraction);
        Assert.Equal(0, four.npcStunTurns);

        // 5 × 5 × 4 = 100. Five of a value stuns for two enemy turns and does not heal.
        ComboAnalysis five = Analyze(("blood", 5), ("bone", 5), ("spirit", 5), ("ash", 5), ("shadow", 5));
        Assert.Equal(5 * 5 * 4, five.damage);
        Assert.Equal(2, five.jokerRewardCount);
        Assert.Equal(2, five.npcStunTurns);
        Assert.Equal(0f, five.healFraction);

        // Value 1 would make the special formula zero, so the element groups count instead.
        Assert.Equal(4, Analyze(("blood", 1), ("bone", 1), ("spirit", 1), ("ash", 1)).damage);

        // Four of a value without a rainbow still heals, and gives no joker.
        ComboAnalysis plainFour = Analyze(("none", 2), ("none", 2), ("blood", 2), ("blood", 2));
        Assert.Equal(0.25f, plainFour.healFraction);
        Assert.Equal(0, plainFour.jokerRewardCount);
    }

    [Fact]
    public void InvalidSetsAndTheWayToCompleteThem()
    {
        // none 1 and none 3 need a 2 between them to make a straight of 1, 2, 3.
        List<BattleCardInstance> selected = Make(("none", 1), ("none", 3));
        Assert.False(OccultComboEvaluator.AnalyzeSelection(selected).valid);
        Assert.True(OccultComboEvaluator.CanSelectionBecomeValidWithAvailableCards(selected, Make(("blood", 2)), 5));
        // A 5 cannot complete either of them.
        Assert.False(OccultComboEvaluator.CanSelectionBecomeValidWithAvailableCards(selected, Make(("blood", 5)), 5));
        // The last argument caps the selection size, so at 2 there is no room for a third card.
        Assert.False(OccultComboEvaluator.CanSelectionBecomeValidWithAvailableCards(selected, Make(("blood", 2)), 2));

        // Six cards exceed the five-card maximum, so the selection is neither valid nor
        // completable.
        ComboAnalysis six = Analyze(("none", 1), ("none", 1), ("none", 1), ("none", 1), ("none", 1), ("none", 1));
        Assert.False(six.valid);
        Assert.False(six.canBecomeValid);
        // A null list of available cards is accepted and gives false for this oversized selection.
        Assert.False(OccultComboEvaluator.CanSelectionBecomeValidWithAvailableCards(Make(("none", 1), ("none", 1), ("none", 1), ("none", 1), ("none", 1), ("none", 1)), null, 6));
    }

    [Fact]
    public void OneUnresolvedJokerGivesOptionsAndMinimumDamageTwoAreRejected()
    {
        ComboAnalysis joker = Analyze(("blood", 4), ("joker", 0));
        Assert.False(joker.valid);
        Assert.True(joker.requiresJokerChoice);
        // Only a 4 makes a pair; one option per element, "none" included.
        Assert.Equal(6, joker.jokerOptionsCount);
        Assert.All(joker.jokerOptions, option => Assert.Equal(4, option.value));
        // The damage is already that of the pair the options lead to: 4 + 4.
        Assert.Equal(8, joker.damage);

        // Two unresolved jokers offer no choice and cannot become valid.
        ComboAnalysis two = Analyze(("blood", 4), ("joker", 0), ("joker", 0));
        Assert.False(two.requiresJokerChoice);
        Assert.False(two.canBecomeValid);
    }
}
