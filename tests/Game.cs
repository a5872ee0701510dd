using System;
using System.Collections.Generic;
using OccultHost;
using UnityEngine;

/// <summary>
/// One game for one test: the scene the host builds (fixed seeds from the scripts' own settings),
/// played through the stand-in mouse, with the log captured. Disposing clears the engine.
/// </summary>
public sealed class Game : IDisposable
{
    public readonly OccultScene Scene;
    public readonly Player Player;
    public readonly List<string> Log = new List<string>();

    public Game(Action<OccultScene> configure = null, string dataDirectory = null)
    {
        EngineLoop.Reset();
        Debug.LineLogged += Record;
        Scene = OccultScene.Build(dataDirectory, scene =>
        {
            Wire.Set(scene.RunManager, "useFixedSeed", true);
            Wire.Set(scene.BattleManager, "useFixedBattleSeed", true);
            configure?.Invoke(scene);
        });
        Player = new Player(Scene);
    }

    public OccultRunState Run => Scene.RunManager.CurrentRun;
    public OccultBattleState Battle => Scene.BattleManager.CurrentBattle;

    public List<string> Errors => Log.FindAll(line => !line.StartsWith("LOG "));

    private void Record(string level, string text) => Log.Add(level + " " + text);

    public bool Logged(string fragment) => Log.Exists(line => line.Contains(fragment));

    /// <summary>
    /// Skips the poem by holding the mouse and clicks the pass button through the five rules
    /// pages: the run starts and its first battle is on screen.
    /// </summary>
    public Game StartRun()
    {
        SkipPoem();
        for (int i = 0; i < 5; i++)
        {
            Click("BTN_Fullscreen_Pass_Generated");
        }

        return this;
    }

    public void SkipPoem()
    {
        Player.Settle();
        Player.Hold(1f);
        Player.Settle();
    }

    public void Click(string name)
    {
        if (!Player.Click(name))
            throw new InvalidOperationException("Nothing clickable named " + name + "\n" + Player.Screen());
        Player.Settle();
    }

    /// <summary>
    /// Turns the movement screen off and on again, as a screen switch would.
    /// </summary>
    public void HideAndShowMovementScreen()
    {
        Scene.MovementRoot.SetActive(false);
        Scene.MovementRoot.SetActive(true);
        Player.Frames(5);
    }

    public static string HandCard(int index) => "BHV_CARD_HAND_" + (index + 1).ToString("00");

    public int HandIndex(Predicate<BattleCardInstance> match) => Battle.hand.FindIndex(match);

    /// <summary>
    /// Draws from the deck and discards the last hand card: the action phase.
    /// </summary>
    public void DrawAndDiscard()
    {
        Click("DrawPile");
        Click(HandCard(Battle.hand.Count - 1));
    }

    /// <summary>
    /// Plays the first battle of the seeded run to a win with the four 4s of its opening hand:
    /// the reward screen is up.
    /// </summary>
    public Game WinFirstBattle()
    {
        StartRun();
        StageFours();
        Click("PlayButton");
        return this;
    }

    /// <summary>
    /// Draws, discards and stages the four 4s of the seeded first hand: 24 damage, a lethal combo.
    /// </summary>
    public void StageFours()
    {
        DrawAndDiscard();
        foreach ((string element, int value) in new[] { ("none", 4), ("spirit", 4), ("shadow", 4), ("none", 4) })
            Click(HandCard(HandIndex(card => card.ElementId == element && card.Value == value)));
    }

    /// <summary>
    /// Two lethal enemy hits: the first spends an attempt, the second loses the battle and the run.
    /// </summary>
    public void LoseBothAttempts()
    {
        Scene.BattleManager.ApplyEnemyDamageToPlayer(99);
        Scene.BattleManager.ApplyEnemyDamageToPlayer(99);
        Player.Settle();
    }

    /// <summary>
    /// Replaces the hand with the given cards (element, value; "joker" for a joker), for the rule
    /// tests that call the battle manager directly.
    /// </summary>
    public List<BattleCardInstance> SetHand(params (string element, int value)[] cards)
    {
        Battle.hand.Clear();
        Battle.hand.AddRange(Cards.Make(cards));
        return Battle.hand;
    }

    public void Dispose()
    {
        Debug.LineLogged -= Record;
        EngineLoop.Reset();
    }
}

public static class Cards
{
    private static int counter;

    public static List<BattleCardInstance> Make(params (string element, int value)[] cards)
    {
        List<BattleCardInstance> result = new List<BattleCardInstance>();
        foreach ((string element, int value) in cards)
        {
            counter++;
            RuntimeCardInstance runCard = new RuntimeCardInstance("test_" + counter, element + "_" + value, element, value, element == "joker", "test", 1);
            result.Add(new BattleCardInstance("test_card_" + counter, runCard));
        }

        return result;
    }
}
