/*
 * Covers the run flow between battles through the scene: reward selection after a win, the path
 * choice, the rooms it opens, the next battle and the end screens. Game.WinFirstBattle gives a run
 * on the reward screen. TakeFirstTwoRewards picks the first two offers and confirms, which reaches
 * the first path choice. Clickable objects are named after option ids, with the prefixes Reward_,
 * Path_, EventCard_ and Element_, so the tests click by id.
 */
using System.Collections.Generic;
using OccultHost;
using Xunit;

/// <summary>
/// Jobs 15-18 through the scene. With the scripts' fixed seed the first rewards are Тень 4,
/// Кость 1, Кость 1 and the first path choice offers Обмен and Стихия with one room to go.
/// </summary>
public class BetweenBattlesTests
{
    private static void TakeFirstTwoRewards(Game game)
    {
        game.Click("Reward_reward_0001");
        game.Click("Reward_reward_0002");
        game.Click("BTN_Pass_Generated");
    }

    [Fact]
    public void RewardsAllowTwoPicksAndConfirmAddsThemBeforeThePathChoice()
    {
        using Game game = new Game().WinFirstBattle();
        Assert.Equal(3, game.Run.rewardOptions.Count);
        game.Click("Reward_reward_0001");
        game.Click("Reward_reward_0002");
        // A third pick is ignored while two are already selected.
        game.Click("Reward_reward_0003");
        Assert.Equal(new List<string> { "reward_0001", "reward_0002" }, game.Run.selectedRewardOptionIds);

        // Unselecting the second pick leaves only one. Confirm then does nothing, and the flow
        // stays on rewards.
        game.Click("Reward_reward_0002");
        game.Click("BTN_Pass_Generated");
        Assert.Equal(RunFlowMode.RewardSelect, game.Run.flowMode);

        // Back to two picks, now the first and the third offers.
        game.Click("Reward_reward_0003");
        game.Click("BTN_Pass_Generated");
        List<RuntimeCardInstance> added = game.Run.playerDeck.FindAll(card => card.source == "reward");
        // reward_0001 and reward_0003 are the shadow 4 and a bone 1 from the seeded rewards, added
        // in pick order.
        Assert.Equal(new[] { "shadow4", "bone1" }, added.ConvertAll(card => card.elementId + card.value).ToArray());
        Assert.Equal(1, game.Run.completedBattleCount);
        Assert.Equal(1, game.Run.currentEncounterListIndex);
        Assert.Equal(RunFlowMode.PathChoice, game.Run.flowMode);
        Assert.Contains("[Path_path_0001] frame \"Обмен\"", game.Player.Screen());
    }

    [Fact]
    public void ClickingAPathFrameEntersTheRoomItNames()
    {
        using Game game = new Game().WinFirstBattle();
        TakeFirstTwoRewards(game);

        game.Click("Path_path_0001");
        Assert.Equal(RunFlowMode.Event, game.Run.flowMode);
        Assert.Equal(RunPathNodeType.Exchange, game.Run.currentEvent.eventType);
        string screen = game.Player.Screen();
        Assert.Contains("Обмен", screen);
        Assert.Contains("[ExchangeOfferCardView]", screen);
    }

    [Fact]
    public void ElementRoomGivesTheChosenElementThenTheBattlePathLeadsToTheNextBattle()
    {
        using Game game = new Game().WinFirstBattle();
        TakeFirstTwoRewards(game);
        game.Click("Path_path_0002");

        RunEventState room = game.Run.currentEvent;
        Assert.Equal(RunPathNodeType.ElementUpgrade, room.eventType);
        // The room offers deck cards by uid. The first one is an element-less none card.
        string cardUid = room.cardOptionUids[0];
        Assert.Equal("none", game.Scene.RunManager.FindCardInDeck(cardUid).elementId);
        game.Click("EventCard_" + cardUid);
        game.Click("Element_ash");
        // A screen hidden during the change animation shows the room again, ready to confirm.
        Assert.True(game.Player.Click("BTN_Pass_Generated"));
        game.HideAndShowMovementScreen();
        game.Player.Settle();
        Assert.Null(UnityEngine.GameObject.Find("FloatingChangeText"));
        // The interrupted confirm left the card as none, so the card and element are chosen and
        // confirmed again.
        Assert.Equal("none", game.Scene.RunManager.FindCardInDeck(cardUid).elementId);
        game.Click("EventCard_" + cardUid);
        game.Click("Element_ash");
        game.Click("BTN_Pass_Generated");

        Assert.Equal("ash", game.Scene.RunManager.FindCardInDeck(cardUid).elementId);
        Assert.Equal(RunFlowMode.PathChoice, game.Run.flowMode);
        // One path remains, and it leads into the next battle.
        Assert.Single(game.Run.pathChoices);
        game.Click("Path_path_0003");
        Assert.Equal(RunFlowMode.Battle, game.Run.flowMode);
        // encounterIndex counts from 1, so 2 is the second battle.
        Assert.Equal(2, game.Battle.encounterIndex);
        Assert.Equal(BattlePhase.PlayerDrawChoice, game.Battle.phase);
        Assert.True(game.Scene.BattleRoot.activeSelf);
    }

    [Fact]
    public void WinScreenAfterTheLastBattleAndTheLoseScreenStartsANewRun()
    {
        // With a target of one battle, confirming the first rewards wins the run instead of
        // opening the path choice.
        using (Game game = new Game(scene => Wire.Set(scene.RunManager, "targetBattleCount", 1)).WinFirstBattle())
        {
            TakeFirstTwoRewards(game);
            Assert.True(game.Run.isRunWon);
            string screen = game.Player.Screen();
            Assert.Contains("Ран завершён", screen);
            Assert.Contains("Что ждёт героя за древним холмом", screen);
            Assert.False(game.Scene.BattleRoot.activeSelf);
        }

        using (Game game = new Game().StartRun())
        {
            game.LoseBothAttempts();
            OccultRunState lost = game.Run;
            Assert.Contains("Переиграть", game.Player.Screen());

            // The lose screen's button makes a new run object with both attempts and the first
            // encounter. The new battle plays normally from its draw choice.
            game.Click("BTN_Fullscreen_Pass_Generated");
            Assert.NotSame(lost, game.Run);
            Assert.Equal(2, game.Run.currentAttempts);
            Assert.Equal(1, game.Battle.encounterIndex);
            Assert.Equal(30, game.Battle.playerHp);
            Assert.Equal(BattlePhase.PlayerDrawChoice, game.Battle.phase);
            game.DrawAndDiscard();
            Assert.Equal(BattlePhase.PlayerAction, game.Battle.phase);
        }
    }
}
