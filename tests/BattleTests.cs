/*
 * Plays the battle the way a player would, through the Player helper's clicks, hover, drags and
 * frame steps. Each test then checks the OccultBattleState and the text dump that Player.Screen
 * returns. The fixed seeds in the class summary make the hand and the pile tops known in advance.
 * HandIndexOf and ClickHand find a card by element and value at the moment of use, because staging
 * and dragging change the order of the hand. State that changes only after an animation is read
 * after Settle, Wait or Frames.
 */
using System.Collections.Generic;
using OccultHost;
using UnityEngine;
using Xunit;

/// <summary>
/// Jobs 6-14 through the scene. With the scripts' fixed seeds the first battle opens with the hand
/// none 4, spirit 4, shadow 4, none 4, blood 1, the discard none 2 and none 3 on top of the deck.
/// </summary>
public class BattleTests
{
    /// <summary>
    /// Looks the position up at call time, since earlier stagings and drags have already moved
    /// cards within the hand.
    /// </summary>
    private static int HandIndexOf(Game game, string element, int value) =>
        game.HandIndex(card => card.ElementId == element && card.Value == value);

    private static void ClickHand(Game game, string element, int value) =>
        game.Click(Game.HandCard(HandIndexOf(game, element, value)));

    [Fact]
    public void DrawPileGivesTheDeckTopAndDiscardPileItsTopCard()
    {
        using (Game game = new Game().StartRun())
        {
            // The deck top is drawPile[0]. Drawing appends it to the five-card hand as the sixth
            // card, at index 5.
            BattleCardInstance top = game.Battle.drawPile[0];
            game.Click("DrawPile");
            Assert.Equal(BattlePhase.PlayerDiscardChoice, game.Battle.phase);
            Assert.Same(top, game.Battle.hand[5]);
            // Ten cards start in the draw pile, so one draw leaves 9, and the pile's count text
            // shows it in the dump.
            Assert.Equal(9, game.Battle.drawPile.Count);
            Assert.Contains("  9\n", game.Player.Screen());
        }

        using (Game game = new Game().StartRun())
        {
            // The discard starts with one card, so taking its top empties the pile and removes its
            // top card from the screen.
            BattleCardInstance discardTop = game.Battle.discardPile[0];
            game.Click("DiscardPile");
            Assert.Equal(BattlePhase.PlayerDiscardChoice, game.Battle.phase);
            Assert.Contains(discardTop, game.Battle.hand);
            Assert.Empty(game.Battle.discardPile);
            Assert.DoesNotContain("in DiscardPile", game.Player.Screen());
        }
    }

    [Fact]
    public void ClickedHandCardInTheDiscardPhaseBecomesTheDiscardTop()
    {
        using Game game = new Game().StartRun();
        game.Click("DrawPile");
        BattleCardInstance drawn = game.Battle.hand[5];

        // Hovering over the drawn card during the discard phase shows a cross on it before any
        // click.
        game.Player.MoveTo(Player.FindClickable(Game.HandCard(5)).bounds.center);
        game.Player.Frames(2);
        Assert.NotNull(GameObject.Find("BHV_DISCARD_HOVER_CROSS"));

        // Clicking discards the card. The drawn none 3 from the deck top becomes the discard top,
        // the phase moves to action, and the cross goes away.
        game.Click(Game.HandCard(5));
        Assert.Same(drawn, game.Battle.discardPile[0]);
        Assert.Equal(BattlePhase.PlayerAction, game.Battle.phase);
        Assert.Equal(5, game.Battle.hand.Count);
        Assert.Contains("[SPAWNED_PILE_TOP_CARD] in DiscardPile none \"3\"", game.Player.Screen());
        Assert.Null(GameObject.Find("BHV_DISCARD_HOVER_CROSS"));
    }

    [Fact]
    public void CombosAreBuiltByClickDragAndClearOnlyWhileTheyCanStillBeValid()
    {
        using Game game = new Game().StartRun();
        game.DrawAndDiscard();
        TMPro.TMP_Text power = Wire.Get<TMPro.TMP_Text>(game.Scene.HandView, "comboPowerTmp");
        TMPro.TMP_Text type = Wire.Get<TMPro.TMP_Text>(game.Scene.HandView, "comboTypeTmp");

        // A single staged card is not yet a combo, so the hint asks for at least two cards.
        ClickHand(game, "none", 4);
        Assert.Single(game.Battle.playAreaCards);
        Assert.Equal("Нужно минимум 2 карты.", Wire.Get<TMPro.TMP_Text>(game.Scene.HandView, "comboHintTmp").text);

        // 4 and 1 can never become a combo with the rest of this hand.
        ClickHand(game, "blood", 1);
        Assert.Single(game.Battle.playAreaCards);

        // Dropping a card on the PlayArea stages it just as a click does. Settle waits for the
        // drop to finish.
        game.Player.Drag(Game.HandCard(HandIndexOf(game, "spirit", 4)), game.Scene.HandView.transform.parent.Find("PlayArea").position);
        game.Player.Settle();
        Assert.Equal(2, game.Battle.playAreaCards.Count);
        Assert.Equal("Пара", type.text);
        // A pair of fours: 4 + 4 = 8, shown as the combo power.
        Assert.Equal("8", power.text);

        // Play-area cards can be clicked under BHV_CARD_PLAY_ names. Clicking the one at 01
        // returns it to the hand and leaves only the spirit 4.
        game.Click("BHV_CARD_PLAY_01");
        Assert.Single(game.Battle.playAreaCards);
        Assert.Equal("spirit", game.Battle.playAreaCards[0].ElementId);

        BattleCardInstance first = game.Battle.hand[0];
        // Dropping a hand card onto another hand card only reorders the hand. The first card
        // leaves index 0 but stays in the hand.
        game.Player.Drag(Game.HandCard(0), Player.FindClickable(Game.HandCard(3)).bounds.center);
        game.Player.Settle();
        Assert.NotSame(first, game.Battle.hand[0]);
        Assert.Contains(first, game.Battle.hand);

        // Clear returns the staged spirit 4, which restores the five-card hand and the general
        // hint.
        game.Click("ClearButton");
        Assert.Empty(game.Battle.playAreaCards);
        Assert.Equal(5, game.Battle.hand.Count);
        Assert.Equal("Выберите 2–5 карт.", Wire.Get<TMPro.TMP_Text>(game.Scene.HandView, "comboHintTmp").text);
    }

    [Fact]
    public void PlayingAPairAnimatesDealsItsDamageAndHandsTheTurnToTheEnemy()
    {
        using Game game = new Game().StartRun();
        game.DrawAndDiscard();
        ClickHand(game, "none", 4);
        ClickHand(game, "spirit", 4);
        // Copied before playing, because the play area is emptied when the combo resolves.
        List<BattleCardInstance> played = new List<BattleCardInstance>(game.Battle.playAreaCards);

        Assert.True(game.Player.Click("PlayButton"));
        // The click only starts the resolution. Damage waits for the animation, so the enemy still
        // has 20 HP here.
        Assert.True(game.Battle.isResolvingCombo);
        Assert.Equal(20, game.Battle.enemyHp);
        game.Player.Settle();

        // 20 − 8 from the pair of fours.
        Assert.Equal(12, game.Battle.enemyHp);
        // Played cards go to the exhausted pile, in the order they were played, and not to the
        // discard.
        Assert.Equal(played, game.Battle.exhaustedCards);
        Assert.Empty(game.Battle.playAreaCards);
        // Three cards remain after two are staged, plus one card drawn when the turn ends; Pass
        // draws one card as well, as shown below.
        Assert.Equal(5 - 2 + 1, game.Battle.hand.Count);
        Assert.Equal(2, game.Battle.turnNumber);
        Assert.Equal(BattlePhase.PlayerDrawChoice, game.Battle.phase);
        Assert.True(game.Battle.playerHp < 30);
        Assert.Contains("12 / 20", game.Player.Screen());
    }

    [Fact]
    public void ChosenJokerOptionResolvesTheCombo()
    {
        // This battle seed opens with joker, none 4, spirit 2, none 5, none 3 and spirit 4 on the deck.
        using Game game = new Game(scene => Wire.Set(scene.BattleManager, "fixedBattleSeed", 4)).StartRun();
        game.DrawAndDiscard();
        // Kept so its state can be checked after the combo, since playing it takes it out of the
        // hand.
        BattleCardInstance joker = game.Battle.hand[HandIndexOf(game, "joker", 0)];
        ClickHand(game, "joker", 0);
        ClickHand(game, "none", 4);
        // Joker plus 4 is not valid yet; the player must choose what the joker becomes.
        Assert.True(game.Battle.currentComboAnalysis.requiresJokerChoice);

        game.Click("PlayButton");
        game.Click("PlayButton");
        // A second Play while the choice waits keeps the dim.
        Assert.NotNull(GameObject.Find("BHV_JOKER_DIM"));
        Assert.True(game.Battle.waitingForJokerChoice);
        string screen = game.Player.Screen();
        // There is one button per element, each with value 4, the only value that makes the pair.
        // Each button name carries the joker's battleUid.
        foreach (string element in new[] { "none", "blood", "bone", "spirit", "ash", "shadow" })
            Assert.Contains("[BHV_JOKER_BTN_" + joker.battleUid + "_" + element + "_4] joker_choice_button \"4\"", screen);

        // Choosing blood 4 makes a pair of fours, which deals 8.
        game.Click("BHV_JOKER_BTN_" + joker.battleUid + "_blood_4");
        Assert.Equal(20 - 8, game.Battle.enemyHp);
        Assert.False(game.Battle.waitingForJokerChoice);
        Assert.DoesNotContain("BHV_JOKER_BTN_", game.Player.Screen());
        // A joker plays once a battle here, and goes back to being a joker.
        Assert.Contains(joker, game.Battle.exhaustedCards);
        Assert.False(joker.hasJokerReplacement);
    }

    [Fact]
    public void PassReturnsThePlayAreaDrawsAndHandsTheTurnToTheEnemy()
    {
        using Game game = new Game().StartRun();
        // Read before any turn so it can be compared after Pass has re-rendered the pile.
        int pileOrder = Player.FindClickable("DrawPile").GetComponent<SpriteRenderer>().sortingOrder;
        game.DrawAndDiscard();
        ClickHand(game, "none", 4);

        // Pass with none 4 staged returns that card to the hand, making 5, and draws one more,
        // making 6. It deals no damage.
        game.Click("PassButton");
        // The pile card keeps its sorting order however often the pile renders.
        Assert.Equal(pileOrder, Player.FindClickable("DrawPile").GetComponent<SpriteRenderer>().sortingOrder);
        Assert.Empty(game.Battle.playAreaCards);
        Assert.Equal(6, game.Battle.hand.Count);
        Assert.Equal(20, game.Battle.enemyHp);
        Assert.Equal(2, game.Battle.turnNumber);
        Assert.Equal(BattlePhase.PlayerDrawChoice, game.Battle.phase);

        // Pass clicked again while the turn ends draws no second card and starts no second turn end.
        game.DrawAndDiscard();
        Assert.True(game.Player.Click("PassButton"));
        Assert.True(game.Battle.isEndingPlayerTurn);
        Assert.True(game.Player.Click("PassButton"));
        game.Player.Settle();
        // 7 is 6 plus one draw: the second click added no card and no turn.
        Assert.Equal(7, game.Battle.hand.Count);
        Assert.Equal(3, game.Battle.turnNumber);
    }

    [Fact]
    public void EnemyTurnDiscardsItsCardAndHitsInItsRange()
    {
        using Game game = new Game().StartRun();
        game.DrawAndDiscard();
        Assert.True(game.Player.Click("PassButton"));
        // After 0.3 s the enemy turn has begun, but its hit has not landed yet.
        game.Player.Wait(0.3f);
        Assert.Equal(BattlePhase.EnemyTurn, game.Battle.phase);
        Assert.Equal(30, game.Battle.playerHp);
        game.Player.Settle();

        // The card the enemy plays is created for this turn and ends on top of the discard.
        BattleCardInstance enemyCard = game.Battle.discardPile[0];
        Assert.Equal("enemy_temporary", enemyCard.runCard.source);
        // 2 to 4 is the default enemy damage range, the same one the roll test in BattleRulesTests
        // sees.
        Assert.InRange(game.Battle.lastEnemyDamage, 2, 4);
        Assert.Equal(30 - game.Battle.lastEnemyDamage, game.Battle.playerHp);
        Assert.Contains((30 - game.Battle.lastEnemyDamage) + " / 30", game.Player.Screen());
        Assert.Contains("in DiscardPile " + enemyCard.ElementId, game.Player.Screen());
    }

    [Fact]
    public void WinningLeadsToRewardsAndLosingEveryAttemptLosesTheRun()
    {
        using (Game game = new Game().StartRun())
        {
            game.StageFours();
            Assert.True(game.Player.Click("PlayButton"));
            // After one second the enemy is at 0 HP but the phase is still action. The win only
            // comes once the animations have settled.
            game.Player.Wait(1f);
            Assert.Equal(0, game.Battle.enemyHp);
            Assert.Equal(BattlePhase.PlayerAction, game.Battle.phase);
            game.Player.Settle();
            Assert.Equal(BattlePhase.Won, game.Battle.phase);
            Assert.Equal(RunFlowMode.RewardSelect, game.Run.flowMode);
            Assert.Contains("Награда", game.Player.Screen());
        }

        using (Game game = new Game().StartRun())
        {
            bool revived = false;
            for (int turn = 0; turn < 60 && !game.Run.isRunLost; turn++)
            {
                // Each turn draws, or takes the discard top once the hand holds 8, then discards
                // the first card and passes. The enemy hits every turn, the player deals nothing,
                // and the loop stops at 60 turns.
                game.Click(game.Battle.hand.Count >= 8 ? "DiscardPile" : "DrawPile");
                game.Click(Game.HandCard(0));
                game.Click("PassButton");
                // Catches the state after the first lethal hit, when one attempt is left and HP is
                // back above 20.
                revived |= game.Run.currentAttempts == 1 && game.Battle.playerHp > 20 && !game.Run.isRunLost;
            }

            Assert.True(revived);
            Assert.True(game.Battle.isBattleLost);
            Assert.Equal(0, game.Run.currentAttempts);
            Assert.Equal(RunFlowMode.RunLost, game.Run.flowMode);
            Assert.Contains("[BTN_Fullscreen_Pass_Generated] pass_button \"Переиграть\"", game.Player.Screen());
        }
    }

    [Fact]
    public void RestartBeginsTheCurrentEncounterAgain()
    {
        using Game game = new Game().StartRun();
        game.DrawAndDiscard();
        game.Click("PassButton");
        Assert.True(game.Battle.playerHp < 30);

        // Restart rebuilds the same encounter from the beginning: turn 1, full HP and a fresh hand
        // of five cards.
        game.Click("RestartButton");
        Assert.Equal(1, game.Battle.turnNumber);
        Assert.Equal(30, game.Battle.playerHp);
        Assert.Equal(5, game.Battle.hand.Count);
        Assert.Equal(BattlePhase.PlayerDrawChoice, game.Battle.phase);
        Assert.Equal("Болотный огонёк", game.Battle.enemyTitle);
        // The start message is logged twice, once for the first start and once for the restart.
        Assert.Equal(2, game.Log.FindAll(line => line.Contains("[OccultBattleManager] Battle started.")).Count);
    }
}
