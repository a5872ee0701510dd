using System;
using System.IO;
using OccultHost;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void ShippedDataLoadsWithoutErrorAndRaisesOnLoaded()
    {
        // Subscribing inside the configure callback hooks OnLoaded before the first frame, so the
        // count includes the initial load, which one frame completes.
        int loadedEvents = 0;
        using Game game = new Game(scene => scene.Database.OnLoaded += () => loadedEvents++);
        game.Player.Frames(1);

        Assert.True(game.Scene.Database.IsLoaded);
        Assert.Equal(1, loadedEvents);
        Assert.True(game.Logged("[OccultGameDatabase] Loaded. Elements: 7, Cards: 31, Characters: 1, StarterDecks: 1, Medals: 0, Challenges: 0, EnemyTemplates: 10"));
        // Errors holds every captured line not at LOG level, so an empty list means the shipped
        // data produced no warnings or errors.
        Assert.Empty(game.Errors);
        Assert.Equal(4, game.Scene.Database.GetEnemyTemplatesForAct(1, "normal").Count);
        Assert.Single(game.Scene.Database.GetEnemyTemplatesForAct(2, "boss"));

        // The context menu's reload fills the same indexes again.
        game.Scene.Database.LoadAll();
        Assert.Equal(2, loadedEvents);
        Assert.Equal(31, game.Scene.Database.CardsById.Count);
    }

    [Fact]
    public void BadFilesAreLoggedAndTheLoadStillFinishes()
    {
        // A unique directory per run keeps tests from sharing files, and the finally block deletes
        // it even when an assert fails.
        string directory = Path.Combine(Path.GetTempPath(), "occult_data_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        foreach (string file in Directory.GetFiles(OccultScene.DefaultDataDirectory))
            File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
        // Each edit triggers one error path: a missing file, a whitespace-only file, truncated
        // JSON, a duplicate card id made by renaming blood_2, and a starter deck pointing at an
        // unknown card.
        File.Delete(Path.Combine(directory, "medals.json"));
        File.WriteAllText(Path.Combine(directory, "challenges.json"), "   ");
        File.WriteAllText(Path.Combine(directory, "characters.json"), "{ \"characters\": [ ");
        string cards = Path.Combine(directory, "cards.json");
        File.WriteAllText(cards, File.ReadAllText(cards).Replace("\"id\": \"blood_2\"", "\"id\": \"blood_1\""));
        string decks = Path.Combine(directory, "starter_decks.json");
        File.WriteAllText(decks, File.ReadAllText(decks).Replace("\"joker\"", "\"no_such_card\""));

        try
        {
            using Game game = new Game(null, directory);
            game.Player.Frames(1);

            Assert.True(game.Scene.Database.IsLoaded);
            Assert.True(game.Logged("ERROR [OccultGameDatabase] JSON TextAsset is not assigned: medals.json"));
            Assert.True(game.Logged("ERROR [OccultGameDatabase] Empty JSON TextAsset: challenges.json"));
            Assert.True(game.Logged("ERROR [OccultGameDatabase] JSON parse error in characters.json"));
            Assert.True(game.Logged("ERROR [OccultGameDatabase] Duplicate card id: blood_1"));
            Assert.True(game.Logged("ERROR [OccultGameDatabase] Starter deck base_deck references missing cardId: no_such_card"));
            // The count drops to 30 cards because the duplicate id is not added, and to 0
            // characters because that file failed to parse.
            Assert.True(game.Logged("[OccultGameDatabase] Loaded. Elements: 7, Cards: 30, Characters: 0"));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void OpeningPoemShowsPairByPairAndHoldingSkipsToTheRules()
    {
        using Game game = new Game();
        // After five frames only the poem's first pair of lines is shown.
        game.Player.Frames(5);
        string first = game.Player.Screen();
        Assert.Contains("Сумрак на ветви тяжелые лег,", first);
        Assert.Contains("И в чащу героя позвал тайный срок.", first);
        Assert.DoesNotContain("Лес затаился", first);

        // After 4.5 seconds the second pair has replaced the first.
        game.Player.Wait(4.5f);
        Assert.Contains("Лес затаился в дыханье глухом,", game.Player.Screen());
        Assert.DoesNotContain("Сумрак на ветви", game.Player.Screen());

        // A half-second hold does not skip the poem. A further full second does, and Settle lets
        // the switch to the first rules page finish, still with no run.
        game.Player.Hold(0.5f);
        Assert.DoesNotContain("Правила", game.Player.Screen());
        game.Player.Hold(1f);
        game.Player.Settle();
        Assert.Contains("Порядок хода:", game.Player.Screen());
        Assert.Null(game.Run);
    }

    [Fact]
    public void RulesPagesEndByStartingARunForTheBaseCharacter()
    {
        using Game game = new Game();
        // A movement screen hidden and shown again shows the poem, and then the rules page, again.
        game.Player.Frames(5);
        game.HideAndShowMovementScreen();
        Assert.Contains("Сумрак на ветви тяжелые лег,", game.Player.Screen());
        game.SkipPoem();
        foreach (string title in new[] { "Правила", "Комбинации", "Урон", "Особые эффекты", "Попытки" })
        {
            // Hiding and showing again on the third page checks that a screen switch keeps the
            // current rules page instead of replaying the poem.
            if (title == "Урон")
                game.HideAndShowMovementScreen();
            Assert.Contains(title, game.Player.Screen());
            Assert.Null(game.Run);
            // The fifth pass click starts the run, so Run stays null on every page before it.
            game.Click("BTN_Fullscreen_Pass_Generated");
        }

        OccultRunState run = game.Run;
        Assert.Equal("base", run.characterId);
        Assert.Equal(30, run.playerMaxHp);
        Assert.Equal(2, run.currentAttempts);
        // Eleven starter cards and five random extras of the five elements.
        Assert.Equal(16, run.playerDeck.Count);
        Assert.Equal(5, run.playerDeck.FindAll(card => card.source == "random_extra").Count);
        // Ten encounters form two acts of five, with the fifth encounter a boss.
        Assert.Equal(10, run.encounters.Count);
        Assert.Equal(new[] { 1, 1, 1, 1, 1, 2, 2, 2, 2, 2 }, run.encounters.ConvertAll(e => e.actIndex).ToArray());
        Assert.Equal("boss", run.encounters[4].kind);
        Assert.True(game.Logged("[OccultRunFlowManager] Battle requested."));
    }

    [Fact]
    public void RunStartSwitchesToTheBattleScreenAndStartsTheBattleOnce()
    {
        using Game game = new Game();
        game.SkipPoem();
        // Only four passes are clicked, so the movement screen is still up and the fifth click
        // below is what starts the switch.
        for (int i = 0; i < 4; i++)
            game.Click("BTN_Fullscreen_Pass_Generated");
        Assert.True(game.Scene.MovementRoot.activeSelf);

        Assert.True(game.Player.Click("BTN_Fullscreen_Pass_Generated"));
        SpriteRenderer fade = game.Scene.ScreenController.transform.Find("AUTO_RunFlow_Fade").GetComponent<SpriteRenderer>();
        // 0.2 seconds into the switch the fade is over half opaque. Once settled, the battle
        // screen is active, the fade is clear, no start is pending and the battle start is logged
        // exactly once.
        game.Player.Wait(0.2f);
        Assert.True(fade.color.a > 0.5f);
        game.Player.Settle();

        Assert.True(game.Scene.BattleRoot.activeSelf);
        Assert.False(game.Scene.MovementRoot.activeSelf);
        Assert.Equal(0f, fade.color.a);
        Assert.False(game.Scene.FlowManager.PendingBattleStart);
        Assert.Single(game.Log.FindAll(line => line.Contains("[OccultBattleManager] Battle started.")));

        // A screen set to start covered keeps the fade until the run's first switch fades it in.
        using Game covered = new Game(scene => Wire.Set(scene.ScreenController, "startWithFadeHidden", false));
        // The cover is at alpha 1 before any input and reaches 0 only once StartRun has switched
        // screens.
        SpriteRenderer cover = covered.Scene.ScreenController.transform.Find("AUTO_RunFlow_Fade").GetComponent<SpriteRenderer>();
        Assert.Equal(1f, cover.color.a);
        covered.StartRun();
        Assert.Equal(0f, cover.color.a);
    }

    [Fact]
    public void BattleBeginsWithTheHandTheOpeningDiscardAndTheDrawChoice()
    {
        using Game game = new Game();
        game.StartRun();

        OccultBattleState battle = game.Battle;
        // The battle opens waiting for the draw choice, with five cards in hand and one opening
        // discard.
        Assert.Equal(BattlePhase.PlayerDrawChoice, battle.phase);
        Assert.Equal(5, battle.hand.Count);
        Assert.Single(battle.discardPile);
        // Of the 16 deck cards, 5 are in hand and the rest are in the draw pile plus the discard.
        // A discard from the enemy is not a deck card, so it is not counted. For a player discard,
        // 10 in the draw pile + 1 = 11.
        Assert.Equal(16 - 5, battle.drawPile.Count + (battle.discardPile[0].runCard.source == "enemy" ? 0 : 1));
        string screen = game.Player.Screen();
        // The screen lists hand slots up to 05 only, shows the draw count on its own line and
        // shows the discard's top card by its element.
        Assert.Contains("[BHV_CARD_HAND_05]", screen);
        Assert.DoesNotContain("[BHV_CARD_HAND_06]", screen);
        Assert.Contains("  " + battle.drawPile.Count + "\n", screen);
        Assert.Contains("[SPAWNED_PILE_TOP_CARD] in DiscardPile " + battle.discardPile[0].ElementId, screen);
        Assert.Contains("Болотный огонёк", screen);
    }
}
