/// <summary>
/// None is member 0, so an unset field reads as None.
/// </summary>
public enum BattlePhase
{
    None,
    Intro,
    PlayerDrawChoice,
    PlayerDiscardChoice,
    PlayerAction,
    EnemyTurn,
    Won,
    Lost
}
