/*
 * Checks what the battle shows rather than its rules: the HP bars and attempt pips, the enemy
 * sprite's motion, the music sources and the debug log lines. Private fields of the view scripts
 * are read through Wire.Get. Bars, sprites and music change over animations, so each check is
 * timed with Wait, Frames or Settle.
 */
using OccultHost;
using UnityEngine;
using Xunit;

/// <summary>
/// Jobs 19-22: what the battle leaves on screen, in the audio sources and in the log.
/// </summary>
public class DisplayTests
{
    /// <summary>
    /// The fill the bar currently draws, as a fraction of its maximum. It lags behind CurrentHp
    /// while the bar animates.
    /// </summary>
    private static float Shown(HpBar2D bar) => Wire.Get<float>(bar, "shownFill01");

    private static void PlayPairOfFours(Game game)
    {
        game.DrawAndDiscard();
        game.Click(Game.HandCard(game.HandIndex(card => card.ElementId == "none" && card.Value == 4)));
        game.Click(Game.HandCard(game.HandIndex(card => card.ElementId == "spirit" && card.Value == 4)));
        Assert.True(game.Player.Click("PlayButton"));
    }

    [Fact]
    public void HpBarsFollowTheHitsShowAttemptsAndHideTheEnemyAfterTheBattle()
    {
        using Game game = new Game().StartRun();
        // Three attempt pips, of which only the two matching the run's two attempts are active.
        SpriteRenderer[] pips = Wire.Get<SpriteRenderer[]>(game.Scene.HpBars, "attemptSprites");
        Assert.Contains("Болотный огонёк", game.Player.Screen());
        Assert.Equal(new[] { true, true, false }, System.Array.ConvertAll(pips, pip => pip.gameObject.activeSelf));

        PlayPairOfFours(game);
        game.Player.Wait(0.6f);
        Assert.Equal(12, game.Scene.EnemyBar.CurrentHp);
        // At 0.6 s the hit has landed at 12 HP, but the bar still shows full.
        Assert.Equal(1f, Shown(game.Scene.EnemyBar));
        game.Player.Settle();
        // Once settled, the bar shows 12 / 20 = 0.6.
        Assert.Equal(0.6f, Shown(game.Scene.EnemyBar), 3);
        int playerHp = game.Battle.playerHp;
        Assert.True(playerHp < 30);
        Assert.Equal(playerHp / 30f, Shown(game.Scene.PlayerBar), 3);
        string screen = game.Player.Screen();
        Assert.Contains("12 / 20", screen);
        Assert.Contains(playerHp + " / 30", screen);

        // A lethal hit spends an attempt. The first pip stays opaque, the second dims to 0.22
        // alpha, and the player bar refills along with HP.
        game.Scene.BattleManager.ApplyEnemyDamageToPlayer(99);
        game.Player.Settle();
        Assert.Equal(1f, pips[0].color.a);
        Assert.Equal(0.22f, pips[1].color.a, 3);
        Assert.Equal(1f, Shown(game.Scene.PlayerBar), 3);

        game.DrawAndDiscard();
        foreach ((string element, int value) in new[] { ("shadow", 4), ("none", 4), ("none", 5) })
            game.Scene.BattleManager.StageCard(game.Battle.hand.Find(card => card.ElementId == element && card.Value == value) ?? game.Battle.hand[0]);
        game.Battle.enemyHp = 1;
        game.Scene.BattleManager.CommitCurrentCombo();
        game.Player.Settle();
        Assert.Equal(BattlePhase.Won, game.Battle.phase);
        // After the win, the enemy bar and the enemy name are hidden.
        Assert.False(game.Scene.EnemyBar.gameObject.activeSelf);
        Assert.False(Wire.Get<TMPro.TMP_Text>(game.Scene.HpBars, "enemyNameTmp").gameObject.activeSelf);
    }

    [Fact]
    public void EnemySpriteBreathesRecoilsWhenHitAndHidesOutsideBattle()
    {
        using Game game = new Game();
        // Fetched before StartRun, so the same renderer is followed from before the battle to
        // after it.
        SpriteRenderer sprite = Wire.Get<SpriteRenderer>(game.Scene.EnemySprite, "enemySpriteRenderer");
        Transform visual = sprite.transform;
        game.StartRun();
        Assert.True(sprite.enabled);
        Assert.Contains(sprite.sprite.name, new[] { "enemy_1", "enemy_2" });
        Vector3 scale = visual.localScale;
        // Breathing changes the scale over time while the enemy idles.
        game.Player.Wait(0.4f);
        Assert.NotEqual(scale, visual.localScale);

        PlayPairOfFours(game);
        float knockback = 0f;
        // Waits, for at most 60 frames, until the hit lands and HP leaves 20. It then records the
        // largest sideways offset over ten frames.
        for (int i = 0; i < 60 && game.Battle.enemyHp == 20; i++)
            game.Player.Frames(1);
        for (int i = 0; i < 10; i++)
        {
            game.Player.Frames(1);
            knockback = Mathf.Max(knockback, Mathf.Abs(visual.localPosition.x));
        }

        Assert.True(knockback > 0.1f);
        game.Player.Settle();
        // After settling, the recoil returns the sprite to x = 0.
        Assert.Equal(0f, visual.localPosition.x, 2);

        game.LoseBothAttempts();
        // Once the run is lost the battle is over, and the sprite is hidden.
        Assert.False(sprite.enabled);
    }

    [Fact]
    public void MusicLoopsSwitchesForTheBattleAndTheButtonTurnsItOffAndOn()
    {
        using Game game = new Game();
        // Settle lets the background music start before any run.
        game.Player.Settle();
        AudioSource background = Wire.Get<AudioSource>(game.Scene.Music, "backgroundSource");
        AudioSource battle = Wire.Get<AudioSource>(game.Scene.Music, "battleSource");
        Assert.True(background.isPlaying);
        Assert.True(background.loop);
        Assert.Equal("background", background.clip.name);
        Assert.Equal(0.65f, background.volume, 3);
        Assert.False(battle.isPlaying);

        game.StartRun();
        Assert.True(battle.isPlaying);
        Assert.StartsWith("battle_", battle.clip.name);
        Assert.Equal(0.75f, battle.volume, 3);
        // Battle music pauses the background track rather than stopping it.
        Assert.True(background.isPaused);
        // The background time must stay within 3 s of this value after the battle, which shows it
        // did not keep advancing during the battle.
        float pausedAt = background.time;

        // The first click silences both sources, and the second starts the battle music again.
        game.Click("MusicButton");
        Assert.False(battle.isPlaying);
        Assert.False(background.isPlaying);
        game.Click("MusicButton");
        Assert.True(battle.isPlaying);

        // Losing the run brings back the background track at its own volume, in place of the
        // battle music.
        game.LoseBothAttempts();
        Assert.False(battle.isPlaying);
        Assert.True(background.isPlaying);
        Assert.Equal(0.65f, background.volume, 3);
        Assert.True(background.time < pausedAt + 3f);
    }

    [Fact]
    public void DebugPrintoutsLogTheGenerationTheRunAndTheBattle()
    {
        using Game game = new Game().StartRun();
        // Starting a run logs the generation, the run and the first battle, each line under its
        // script's tag.
        Assert.True(game.Logged("[RunGenerationDebug] Generated run. Encounters: 10"));
        Assert.True(game.Logged("LOG ========== ACT 2 =========="));
        Assert.True(game.Logged("[RunStateDebug] Run state: Character: Послушник (base), Seed: 12345"));
        Assert.Equal(10, game.Log.FindAll(line => line.StartsWith("LOG Card ")).Count);
        Assert.True(game.Logged("[BattleStateDebug] Battle: #01 Act 1.1 Болотный огонёк [normal] | Player HP 30/30 | Enemy HP 20/20"));
        Assert.True(game.Logged("[BattleStateDebug] Piles: Draw 10, Hand 5, Discard 1, Exhausted 0"));
        // Hand entries are numbered from 0, and entry 4 is the blood 1 of the seeded opening hand.
        Assert.True(game.Logged("[BattleStateDebug] Hand 4: Кровь 1"));

        // After the log is cleared, each of the three debug entry points prints again on demand,
        // and none logs an error.
        game.Log.Clear();
        game.Scene.BattleDebug.PrintCurrentBattle();
        game.Scene.RunDebug.TryPrintRun();
        game.Scene.GenerationDebug.GenerateFromContextMenu();
        // Entry 0 is the seeded none 4, printed with its value only.
        Assert.True(game.Logged("[BattleStateDebug] Hand 0: 4"));
        Assert.True(game.Logged("[RunStateDebug] Run state:"));
        Assert.True(game.Logged("[RunGenerationDebug] Generated run."));
        Assert.Empty(game.Errors);
    }
}
