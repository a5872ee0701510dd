/// <summary>
/// One reward offer; element, value and joker flag describe the card it adds.
/// </summary>
[System.Serializable]
public class RunRewardOptionData
{
    public string uid;
    
    public string title;
    public string description;
    
    public string elementId;
    public int value;
    public bool isJoker;
    
    public string source;
}
