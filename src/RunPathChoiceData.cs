/// <summary>
/// One selectable path node: a uid, display text and its node type.
/// </summary>
[System.Serializable]
public class RunPathChoiceData
{
    public string uid;
    
    public string title;
    public string description;
    
    public RunPathNodeType nodeType;
}
