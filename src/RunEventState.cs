/*
 * Holds the current path event: its text and node type, the card and element options offered, the
 * player's current picks, and an optional exchange offer.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class RunEventState
{
    public string uid;

    public string title;
    public string description;
    public RunPathNodeType eventType;

    public List<string> cardOptionUids = new List<string>();
    public List<string> elementOptions = new List<string>();

    public string selectedCardUid;
    public string selectedElementId;

    public RunRewardOptionData exchangeOffer;

    /// <summary>
    /// Resets both picks to empty strings rather than null.
    /// </summary>
    public void ClearSelection()
    {
        selectedCardUid = "";
        selectedElementId = "";
    }
}
