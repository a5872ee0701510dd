/// <summary>
/// None is member 0, so an unset field reads as None.
/// </summary>
public enum RunFlowMode
{
    None,
    MapExplore,
    Battle,
    RewardSelect,
    PathChoice,
    Event,
    RunWon,
    RunLost
}
