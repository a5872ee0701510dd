/*
 * Tests OccultBattleManager's rules by calling its methods directly on a battle started through
 * the Game helper, then reading the OccultBattleState fields instead of the screen.
 * ActionPhaseWith takes a fresh run past the draw-and-discard step and then swaps in a chosen
 * hand, so each rule can be checked on known cards. The cases cover when a card may be staged,
 * drawing from an empty deck, the heal and stun side effects, the enemy damage roll, and how
 * lethal hits spend attempts. Every Game is disposed by its using block.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

/// <summary>
/// Rules of OccultBattleManager, called directly on a battle started in the scene.
/// </summary>
public class BattleRulesTests
{
    /// <summary>
    /// Replaces the hand only after DrawAndDiscard has moved the battle into the action phase, so
    /// the given cards are what the player acts with. The caller owns the returned game and must
    /// dispose it.
    /// </summary>
    private static Game ActionPhaseWith(params (string, int)[] hand)
    {
        Game game = new Game().StartRun();
        game.DrawAndDiscard();
        game.SetHand(hand);
        return game;
    }

    [Fact]
    public void CanStageCardFollowsThePhaseAndTheChanceOfACombo()
    {
        using Game game = new Game().StartRun();
        OccultBattleManager manager = game.Scene.BattleManager;
        // At the draw choice no card can be staged, so even the first hand card is refused.
        Assert.False(manager.CanStageCard(game.Battle.hand[0]));

        game.Click("DrawPile");
        // In the discard phase staging is the discard itself.
        Assert.True(manager.CanStageCard(game.Battle.hand[0]));
        // Discarding the drawn sixth card, at index 5, ends the discard phase, so the hand set
        // below is used in the action phase.
        game.Click(Game.HandCard(5));

        List<BattleCardInstance> hand = game.SetHand(("none", 1), ("none", 3), ("blood", 2), ("blood", 5));
        Assert.True(manager.CanStageCard(hand[0]));
        Assert.True(manager.StageCard(hand[0]));
        Assert.True(manager.CanStageCard(hand[0]));
        Assert.False(manager.CanStageCard(hand[2]));
        // Cards.Make builds a new instance that is not one of this battle's cards. It is refused,
        // although a none 1 from the hand was accepted above.
        Assert.False(manager.CanStageCard(Cards.Make(("none", 1))[0]));

        // Setting the flag directly stands for a combo in mid-resolution. No card can be staged
        // then, even one that was allowed just before.
        game.Battle.isResolvingCombo = true;
        Assert.False(manager.CanStageCard(hand[0]));
    }

    [Fact]
    public void DrawFromAnEmptyDeckReshufflesTheDiscardOrStaysAtTheDrawChoice()
    {
        using (Game game = new Game().StartRun())
        {
            OccultBattleState battle = game.Battle;
            // Moves the whole deck into the discard, so the click has to reshuffle before it can
            // draw.
            battle.discardPile.AddRange(battle.drawPile);
            battle.drawPile.Clear();
            // Counts the discard before the reshuffle. One of these cards is then drawn into the
            // hand, which is why the draw pile ends at cards - 1.
            int cards = battle.discardPile.Count;
            // The pile renders the empty deck before the player clicks it, as in play.
            game.Scene.DrawPile.Refresh();

            Assert.True(game.Player.Click("DrawPile"));
            // Three frames are enough for the reshuffle to have begun, with a flying card object
            // already in the scene.
            game.Player.Frames(3);
            Assert.True(battle.isReshufflingDiscardToDraw);
            Assert.NotNull(GameObject.Find("BHV_RESHUFFLE_FLY_00"));
            game.Player.Settle();

            Assert.False(battle.isReshufflingDiscardToDraw);
            Assert.Equal(BattlePhase.PlayerDiscardChoice, battle.phase);
            Assert.Empty(battle.discardPile);
            Assert.Equal(cards - 1, battle.drawPile.Count);
            Assert.Equal(6, battle.hand.Count);
        }

        using (Game game = new Game().StartRun())
        {
            // With both piles empty the draw is refused in place: the phase stays at the draw
            // choice and the hand keeps its five cards.
            game.Battle.drawPile.Clear();
            game.Battle.discardPile.Clear();
            Assert.True(game.Scene.BattleManager.ChooseDrawFromDeck());
            game.Player.Frames(2);
            Assert.Equal(BattlePhase.PlayerDrawChoice, game.Battle.phase);
            Assert.Equal("В колоде нет карт для добора.", game.Battle.lastActionLog);
            Assert.Equal(5, game.Battle.hand.Count);
        }
    }

    [Fact]
    public void FourOfAValueHealsUpToTheMaximumAndFiveStunForTwoEnemyTurns()
    {
        using (Game game = ActionPhaseWith(("none", 2), ("none", 2), ("blood", 2), ("blood", 2)))
        {
            // Starts below the maximum so that the heal would pass 30 and the cap can be seen.
            game.Battle.playerHp = 26;
            foreach (BattleCardInstance card in new List<BattleCardInstance>(game.Battle.hand))
                game.Scene.BattleManager.StageCard(card);
            Assert.True(game.Scene.BattleManager.CommitCurrentCombo());
            game.Player.Wait(1f);
            // A quarter of 30 rounds to 8, capped at 30.
            Assert.Equal(30, game.Battle.playerHp);
            // 16 is the sum of the element groups: none (2 + 2) × 2 plus blood (2 + 2) × 2.
            Assert.Equal(20 - 16, game.Battle.enemyHp);
        }

        using (Game game = ActionPhaseWith(("none", 1), ("none", 1), ("none", 1), ("blood", 1), ("blood", 1), ("ash", 3)))
        {
            // Index 0 each time works because staging takes the card out of the hand. Index 0
            // therefore walks through the five 1s and leaves the ash 3 in the hand.
            for (int i = 0; i < 5; i++)
                game.Scene.BattleManager.StageCard(game.Battle.hand[0]);
            game.Scene.BattleManager.CommitCurrentCombo();
            game.Player.Settle();
            // Five of a value stuns for two enemy turns. The enemy turn after the combo has
            // already spent one, so 1 remains and the player took no damage.
            Assert.Equal(1, game.Battle.enemyStunTurnsLeft);
            Assert.Equal(30, game.Battle.playerHp);

            // The next enemy turn uses the last stun turn, so the player still takes no damage and
            // the battle reaches turn 3.
            game.DrawAndDiscard();
            game.Click("PassButton");
            Assert.Equal(0, game.Battle.enemyStunTurnsLeft);
            Assert.Equal(30, game.Battle.playerHp);
            Assert.Equal(3, game.Battle.turnNumber);
        }
    }

    [Fact]
    public void RainbowPutsRewardJokersInTheHand()
    {
        using Game game = ActionPhaseWith(("blood", 2), ("bone", 2), ("spirit", 2), ("ash", 2), ("none", 5));
        // Stages the blood, bone, spirit and ash 2s, and leaves the none 5 in the hand.
        for (int i = 0; i < 4; i++)
            game.Scene.BattleManager.StageCard(game.Battle.hand[0]);
        game.Scene.BattleManager.CommitCurrentCombo();
        game.Player.Settle();
        // A rainbow set deals value × count × (value − 1), here 2 × 4 × 1 = 8. The same formula
        // gives 3 × 4 × 2 and 5 × 5 × 4 in the evaluator tests.
        Assert.Equal(20 - 2 * 4 * 1, game.Battle.enemyHp);
        // A rainbow of four gives one joker, and it lands in the hand.
        Assert.Single(game.Battle.hand.FindAll(card => card.IsJoker));
    }

    [Fact]
    public void EnemyDamageRollStaysInItsInclusiveRange()
    {
        using Game game = new Game().StartRun();
        HashSet<int> rolls = new HashSet<int>();
        // With 300 rolls, each value from 2 to 4 is all but sure to appear. The set equality also
        // proves that no roll falls outside that range.
        for (int i = 0; i < 300; i++)
            rolls.Add(game.Scene.BattleManager.RollEnemyDamage());
        Assert.Equal(new HashSet<int> { 2, 3, 4 }, rolls);

        // With min above max the roll still stays between the two bounds, so their order does not
        // matter.
        game.Battle.enemyDamageMin = 5;
        game.Battle.enemyDamageMax = 3;
        for (int i = 0; i < 50; i++)
            Assert.InRange(game.Scene.BattleManager.RollEnemyDamage(), 3, 5);
    }

    [Fact]
    public void LethalHitSpendsAnAttemptUntilTheLastOneLosesTheRun()
    {
        using Game game = new Game().StartRun();
        OccultBattleManager manager = game.Scene.BattleManager;

        // Negative damage does not heal: HP stays at 30.
        manager.ApplyEnemyDamageToPlayer(-5);
        Assert.Equal(30, game.Battle.playerHp);

        // A lethal hit with an attempt left costs the attempt and restores full HP. It also
        // returns the battle to the draw choice instead of losing it.
        manager.ApplyEnemyDamageToPlayer(99);
        Assert.Equal(1, game.Run.currentAttempts);
        Assert.Equal(30, game.Battle.playerHp);
        Assert.False(game.Battle.isBattleLost);
        Assert.Equal(BattlePhase.PlayerDrawChoice, game.Battle.phase);

        // With no attempt left, the same hit loses both the battle and the run.
        manager.ApplyEnemyDamageToPlayer(99);
        Assert.True(game.Battle.isBattleLost);
        Assert.Equal(BattlePhase.Lost, game.Battle.phase);
        Assert.Equal(0, game.Run.currentAttempts);
        Assert.True(game.Run.isRunLost);
    }
}
