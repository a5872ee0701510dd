/// <summary>
/// Battle is member 0, so an unset field reads as Battle.
/// </summary>
public enum RunPathNodeType
{
    Battle,
    ElementUpgrade,
    ValueUpgrade,
    Exchange,
    DestroyForAttempt
}
