/*
 * Tests the run rules by calling the flow manager, run manager, encounter builder and deck builder
 * directly rather than by clicking. Most tests start from a Game that has won its fixed-seed first
 * battle and sits on the reward screen. EnterRoom pushes that run into an event room of a chosen
 * type by faking a one-entry path choice and confirming it. The builder tests skip the scene:
 * LoadDatabase reads the data files, optionally rewritten in memory by an edit callback, and
 * OneAct shrinks the rules to one short act with a custom enemy list.
 */
using System;
using System.Collections.Generic;
using OccultHost;
using UnityEngine;
using Xunit;

/// <summary>
/// Rules of OccultRunFlowManager, OccultRunManager, RunEncounterBuilder and RuntimeDeckBuilder,
/// called directly.
/// </summary>
public class RunRulesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test and disposes it afterwards, so this reset also
    /// runs after the database-only tests that never create a Game.
    /// </summary>
    public void Dispose() => EngineLoop.Reset();

    /// <summary>
    /// The tests below rely on the fixed seed giving reward options with the uids reward_0001
    /// onward.
    /// </summary>
    private static Game RewardScreen()
    {
        Game game = new Game().WinFirstBattle();
        return game;
    }

    /// <summary>
    /// Sends the run into an event room of the given type, the way a confirmed path does.
    /// </summary>
    private static RunEventState EnterRoom(Game game, RunPathNodeType type)
    {
        // Forcing PathChoice mode and a single path with a test uid lets the confirm run the same
        // room setup a chosen path would, whatever screen is up. The assert stops the test here if
        // the confirm fails, rather than later on a null event.
        game.Run.flowMode = RunFlowMode.PathChoice;
        game.Run.pathChoices = new List<RunPathChoiceData> { new RunPathChoiceData { uid = "test_path", nodeType = type } };
        game.Scene.FlowManager.SelectPathChoice("test_path");
        Assert.True(game.Scene.FlowManager.ConfirmPathChoice());
        return game.Run.currentEvent;
    }

    [Fact]
    public void RewardPicksStopAtTheRequiredCountToggleOffAndConfirmOnlyAtThatCount()
    {
        using Game game = RewardScreen();
        OccultRunFlowManager flow = game.Scene.FlowManager;
        // One pick is one short of the required two, so the confirm is refused. The third pick and
        // the unknown uid are ignored, leaving the count at 2. Toggling reward_0001 again removes
        // it and keeps the rest in order.
        flow.ToggleRewardSelection("reward_0001");
        Assert.False(flow.ConfirmRewardSelection());
        flow.ToggleRewardSelection("reward_0002");
        flow.ToggleRewardSelection("reward_0003");
        flow.ToggleRewardSelection("no_such_reward");
        Assert.Equal(2, game.Run.selectedRewardOptionIds.Count);
        flow.ToggleRewardSelection("reward_0001");
        Assert.Equal(new List<string> { "reward_0002" }, game.Run.selectedRewardOptionIds);
        flow.ToggleRewardSelection("reward_0003");
        Assert.True(flow.ConfirmRewardSelection());
        // A repeated confirm after a successful one is refused.
        Assert.False(flow.ConfirmRewardSelection());
    }

    [Fact]
    public void RoomsAreOfferedUntilTheRolledCountThenOnlyABattle()
    {
        using Game game = RewardScreen();
        game.Scene.FlowManager.ToggleRewardSelection("reward_0001");
        game.Scene.FlowManager.ToggleRewardSelection("reward_0002");
        game.Scene.FlowManager.ConfirmRewardSelection();
        // Setting the room count directly makes the test independent of the count the seed rolled.
        game.Run.roomsUntilNextBattle = 2;

        // After the first of two rooms, one room remains, so the next choice offers two paths and
        // neither is a battle.
        RunEventState room = EnterRoom(game, RunPathNodeType.DestroyForAttempt);
        game.Scene.FlowManager.SelectEventCard(room.cardOptionUids[0]);
        Assert.True(game.Scene.FlowManager.ConfirmCurrentEvent());
        Assert.Equal(2, game.Run.pathChoices.Count);
        Assert.DoesNotContain(game.Run.pathChoices, path => path.nodeType == RunPathNodeType.Battle);

        room = EnterRoom(game, RunPathNodeType.DestroyForAttempt);
        // Confirming before a card is selected returns false and leaves the room open. Once the
        // second room is done the count is spent, and the only path offered is a battle.
        Assert.False(game.Scene.FlowManager.ConfirmCurrentEvent());
        game.Scene.FlowManager.SelectEventCard(room.cardOptionUids[0]);
        game.Scene.FlowManager.ConfirmCurrentEvent();
        Assert.Single(game.Run.pathChoices);
        Assert.Equal(RunPathNodeType.Battle, game.Run.pathChoices[0].nodeType);
    }

    [Fact]
    public void EachRoomChangesTheDeckAndSacrificeRefillsAttempts()
    {
        using Game game = RewardScreen();
        OccultRunFlowManager flow = game.Scene.FlowManager;
        OccultRunManager runs = game.Scene.RunManager;

        RunEventState power = EnterRoom(game, RunPathNodeType.ValueUpgrade);
        // The value room offers only cards valued 1 to 4. Confirming raises both value and
        // baseValue by one, so a 3 becomes 4 in both.
        Assert.All(power.cardOptionUids, uid => Assert.InRange(runs.FindCardInDeck(uid).value, 1, 4));
        RuntimeCardInstance raised = runs.FindCardInDeck(power.cardOptionUids[0]);
        int before = raised.value;
        flow.SelectEventCard(raised.uid);
        flow.ConfirmCurrentEvent();
        Assert.Equal(before + 1, raised.value);
        Assert.Equal(before + 1, raised.baseValue);

        // The exchanged card leaves the deck and the offered card is appended at its end, so the
        // size is unchanged and the last card carries the offer's element and value.
        RunEventState exchange = EnterRoom(game, RunPathNodeType.Exchange);
        int deckSize = game.Run.playerDeck.Count;
        flow.SelectEventCard(exchange.cardOptionUids[0]);
        flow.ConfirmCurrentEvent();
        Assert.Null(runs.FindCardInDeck(exchange.cardOptionUids[0]));
        Assert.Equal(deckSize, game.Run.playerDeck.Count);
        RuntimeCardInstance offer = game.Run.playerDeck[deckSize - 1];
        Assert.Equal(exchange.exchangeOffer.elementId + exchange.exchangeOffer.value, offer.elementId + offer.value);

        // Spending an attempt first makes the refill visible. The sacrifice takes current from 1
        // to 3 and raises max from the starting 2 to 3, while the deck shrinks by the destroyed
        // card.
        runs.SpendAttempt();
        RunEventState sacrifice = EnterRoom(game, RunPathNodeType.DestroyForAttempt);
        flow.SelectEventCard(sacrifice.cardOptionUids[0]);
        flow.ConfirmCurrentEvent();
        Assert.Null(runs.FindCardInDeck(sacrifice.cardOptionUids[0]));
        Assert.Equal(deckSize - 1, game.Run.playerDeck.Count);
        Assert.Equal(3, game.Run.maxAttempts);
        Assert.Equal(3, game.Run.currentAttempts);
    }

    [Fact]
    public void ElementRoomWithoutAnElementlessCardBecomesASacrifice()
    {
        using Game game = RewardScreen();
        // With every elementless card removed, the element room has nothing to offer, so the run
        // turns it into a sacrifice room with that room's title and a non-empty card list.
        game.Run.playerDeck.RemoveAll(card => card.elementId == "none");
        RunEventState room = EnterRoom(game, RunPathNodeType.ElementUpgrade);
        Assert.Equal(RunPathNodeType.DestroyForAttempt, room.eventType);
        Assert.Equal("Жертва", room.title);
        Assert.NotEmpty(room.cardOptionUids);
    }

    [Fact]
    public void RunManagerAttemptsFlowModeEncountersAndAddedCards()
    {
        using Game game = new Game().StartRun();
        OccultRunManager runs = game.Scene.RunManager;

        // Current starts at the maximum of 2, so gaining three without raising the max leaves it
        // at 2. Passing true raises the max along with current, giving 3 and 3.
        runs.GainAttempt(3, false);
        Assert.Equal(2, game.Run.currentAttempts);
        runs.GainAttempt(1, true);
        Assert.Equal(3, game.Run.currentAttempts);
        Assert.Equal(3, game.Run.maxAttempts);

        // A blank element, a negative value and a null source fall back to element none, value 0,
        // source generated and one play per battle. The uid is numbered 0017, one past the run's
        // 16 deck cards.
        RuntimeCardInstance added = runs.AddCardToDeck("  ", -2, false, null, 0);
        Assert.Equal("none", added.elementId);
        Assert.Equal(0, added.value);
        Assert.Equal("generated", added.source);
        Assert.Equal(1, added.maxPlaysPerBattle);
        Assert.Equal("run_card_0017", added.uid);

        // Standing on the last encounter, moving on returns false and marks the run won. After
        // that SetFlowMode ignores Battle and keeps RunWon.
        game.Run.currentEncounterListIndex = game.Run.encounters.Count - 1;
        Assert.False(runs.MoveToNextEncounter());
        Assert.True(game.Run.isRunWon);
        runs.SetFlowMode(RunFlowMode.Battle);
        Assert.Equal(RunFlowMode.RunWon, game.Run.flowMode);

        // A new run starts again at 2 attempts. Two spends reach 0 and mark the run lost, a third
        // spend does not go below 0, and the flow mode stays RunLost.
        runs.BeginNewRun("base");
        for (int i = 0; i < 2; i++)
            runs.SpendAttempt();
        Assert.True(game.Run.isRunLost);
        Assert.Equal(0, game.Run.currentAttempts);
        runs.SpendAttempt();
        Assert.Equal(0, game.Run.currentAttempts);
        runs.SetFlowMode(RunFlowMode.PathChoice);
        Assert.Equal(RunFlowMode.RunLost, game.Run.flowMode);
    }

    /// <summary>
    /// Each field and file pair in OccultScene.DataFiles is read from the default directory. The
    /// text passes through edit with the file's base name, for example enemies for enemies.json,
    /// and is assigned to the field as a TextAsset before LoadAll parses everything. The reset
    /// first clears objects left by an earlier load.
    /// </summary>
    private static OccultGameDatabase LoadDatabase(Func<string, string, string> edit)
    {
        EngineLoop.Reset();
        OccultGameDatabase database = new GameObject("Database").AddComponent<OccultGameDatabase>();
        foreach ((string field, string file) in OccultScene.DataFiles)
        {
            string text = Wire.Data(OccultScene.DefaultDataDirectory, file).text;
            Wire.Set(database, field, new TextAsset(edit(System.IO.Path.GetFileNameWithoutExtension(file), text)));
        }

        database.LoadAll();
        return database;
    }

    /// <summary>
    /// Builds one act-1 enemy as JSON, using the id as its title too. It can appear from encounter
    /// from to encounter to of the act, with the given weight.
    /// </summary>
    private static string Enemy(string id, int weight, int from, int to, string kind = "normal") =>
        $"{{\"id\":\"{id}\",\"title\":\"{id}\",\"actIndex\":1,\"kind\":\"{kind}\",\"weight\":{weight},\"minEncounterInAct\":{from},\"maxEncounterInAct\":{to}}}";

    /// <summary>
    /// The rule rewrites are exact text replacements: one act, two normal fights, three encounters.
    /// They take effect only if the shipped file contains those strings with exactly the spacing
    /// shown.
    /// </summary>
    private static OccultGameDatabase OneAct(params string[] enemies) => LoadDatabase((file, text) =>
        file == "enemies" ? "{\"enemies\":[" + string.Join(",", enemies) + "]}" :
        file == "battle_rules" ? text.Replace("\"actsCount\": 2", "\"actsCount\": 1").Replace("\"normalFightsPerAct\": 4", "\"normalFightsPerAct\": 2").Replace("\"totalEncounters\": 10", "\"totalEncounters\": 3") :
        text);

    [Fact]
    public void EncounterBuilderFillsSlotsByActAndWeightAndSkipsEmptySlots()
    {
        // With seed 7 the shipped data gives two acts of five encounters, the second ending in a
        // boss. The tenth encounter's hp is expected to be 20 + 9 * 4 + 10 = 66. Building with the
        // same seed again yields the same ids.
        OccultGameDatabase shipped = LoadDatabase((file, text) => text);
        List<RunEncounterData> run = RunEncounterBuilder.BuildRunEncounters(shipped, 7);
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 1, 2, 3, 4, 5 }, run.ConvertAll(e => e.encounterInAct).ToArray());
        Assert.Equal(new[] { "normal", "normal", "normal", "normal", "boss" }, run.GetRange(5, 5).ConvertAll(e => e.kind).ToArray());
        Assert.Equal(20 + 9 * 4 + 10, run[9].hp);
        Assert.Equal(run.ConvertAll(e => e.id), RunEncounterBuilder.BuildRunEncounters(shipped, 7).ConvertAll(e => e.id));

        // Weights 3 and 1 give heavy an expected share of 3/4, so about 300 of 400 seeds. The
        // range 260 to 340 allows for seed variation.
        OccultGameDatabase weighted = OneAct(Enemy("heavy", 3, 1, 2), Enemy("light", 1, 1, 2), Enemy("boss", 1, 3, 3, "boss"));
        int heavyFirst = 0;
        for (int seed = 0; seed < 400; seed++)
        {
            if (RunEncounterBuilder.BuildRunEncounters(weighted, seed)[0].id == "heavy")
                heavyFirst++;
        }

        Assert.InRange(heavyFirst, 260, 340);

        // Both normal enemies fit only encounter 1, so slot 2 has no candidate and is dropped.
        // What remains is encounter 1 and the boss at encounter 3.
        OccultGameDatabase gap = OneAct(Enemy("early", 1, 1, 1), Enemy("also_early", 1, 1, 1), Enemy("boss", 1, 3, 3, "boss"));
        List<RunEncounterData> skipped = RunEncounterBuilder.BuildRunEncounters(gap, 1);
        Assert.Equal(2, skipped.Count);
        Assert.Equal(new[] { 1, 3 }, skipped.ConvertAll(e => e.encounterIndex).ToArray());
    }

    [Fact]
    public void DeckBuilderSkipsUnknownCardsAndSeedsItsExtras()
    {
        // The joker entry is renamed to an unknown id and skipped, leaving 10 starter cards plus 5
        // extras and no joker. The first extra, at index 10, gets uid run_card_011.
        OccultGameDatabase database = LoadDatabase((file, text) => file == "starter_decks" ? text.Replace("\"joker\"", "\"no_such_card\"") : text);
        CharacterData character = database.GetCharacter("base");
        List<RuntimeCardInstance> deck = RuntimeDeckBuilder.BuildDeckForCharacter(database, character, 5);
        Assert.Equal(10 + 5, deck.Count);
        Assert.DoesNotContain(deck, card => card.isJoker);
        Assert.Equal("run_card_011", deck[10].uid);

        // The same seed gives the same element and value sequence, and no extra is elementless.
        List<RuntimeCardInstance> again = RuntimeDeckBuilder.BuildDeckForCharacter(database, character, 5);
        Assert.Equal(deck.ConvertAll(c => c.elementId + c.value), again.ConvertAll(c => c.elementId + c.value));
        Assert.All(deck.GetRange(10, 5), card => Assert.NotEqual("none", card.elementId));
    }
}
