/*
 * Logs a text summary of an OccultBattleManager battle: a header with encounter, enemy, HP, enemy
 * damage range and turn, the pile sizes, and the first hand cards formatted by CardTextFormatter.
 * It prints when a battle starts if printOnBattleStarted is set, at Start when a battle is already
 * running, or on demand from the inspector context menu.
 */
using UnityEngine;

public class BattleStateDebug : MonoBehaviour
{
    [Header("Debug")]
    [SerializeField] private bool printOnBattleStarted = true;
    /// <summary>
    /// Cap on logged hand cards; zero or a negative value prints none.
    /// </summary>
    [SerializeField] private int handCardsToPrint = 8;

    private void Start()
    {
        OccultBattleManager manager = OccultBattleManager.Instance;

        if (manager == null)
        {
            Debug.LogError("[BattleStateDebug] OccultBattleManager.Instance is null.");
            return;
        }

        // Subscribes only here; if the manager is missing at Start, no later attempt is made.
        manager.OnBattleStarted += HandleBattleStarted;

        if (manager.HasBattle && printOnBattleStarted)
            PrintBattle(manager.CurrentBattle);
    }

    private void OnDestroy()
    {
        // Unsubscribes through the instance that exists at destroy time.
        if (OccultBattleManager.Instance != null)
            OccultBattleManager.Instance.OnBattleStarted -= HandleBattleStarted;
    }

    private void HandleBattleStarted(OccultBattleState battle)
    {
        if (!printOnBattleStarted)
            return;

        PrintBattle(battle);
    }

    /// <summary>
    /// Runs from the component's inspector menu and logs an error instead when there is no manager
    /// or no battle.
    /// </summary>
    [ContextMenu("Print Current Battle")]
    public void PrintCurrentBattle()
    {
        OccultBattleManager manager = OccultBattleManager.Instance;

        if (manager == null)
        {
            Debug.LogError("[BattleStateDebug] OccultBattleManager.Instance is null.");
            return;
        }

        if (!manager.HasBattle)
        {
            Debug.LogError("[BattleStateDebug] No active battle.");
            return;
        }

        PrintBattle(manager.CurrentBattle);
    }

    private void PrintBattle(OccultBattleState battle)
    {
        if (battle == null)
        {
            Debug.LogError("[BattleStateDebug] Battle is null.");
            return;
        }

        OccultGameDatabase database = OccultGameDatabase.Instance;

        Debug.Log(
            "[BattleStateDebug] Battle: " +
            $"#{battle.encounterIndex:00} Act {battle.actIndex}.{battle.encounterInAct} " +
            $"{battle.enemyTitle} [{battle.enemyKind}] | " +
            $"Player HP {battle.playerHp}/{battle.playerMaxHp} | " +
            $"Enemy HP {battle.enemyHp}/{battle.enemyMaxHp} | " +
            $"Enemy DMG {battle.enemyDamageMin}-{battle.enemyDamageMax} | " +
            $"Turn {battle.turnNumber}"
        );

        Debug.Log(
            "[BattleStateDebug] Piles: " +
            $"Draw {battle.drawPile.Count}, " +
            $"Hand {battle.hand.Count}, " +
            $"Discard {battle.discardPile.Count}, " +
            $"Exhausted {battle.exhaustedCards.Count}"
        );

        // Limits the loop to the cards actually in hand, so a small hand is never read out of
        // range.
        int count = Mathf.Min(handCardsToPrint, battle.hand.Count);

        for (int i = 0; i < count; i++)
        {
            BattleCardInstance card = battle.hand[i];
            Debug.Log($"[BattleStateDebug] Hand {i}: {CardTextFormatter.Format(card.runCard, database)}");
        }
    }
}
