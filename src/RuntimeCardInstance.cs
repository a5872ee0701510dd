/*
 * A card owned by a run. It carries a base element and value plus a current element and value that
 * can drift from them, and the constructor starts both pairs equal.
 */
using System;

[Serializable]
public class RuntimeCardInstance
{
    public string uid;
    public string cardId;

    public string baseElementId;
    public int baseValue;
    
    public string elementId;
    public int value;

    public bool isJoker;

    public string source;
    public int maxPlaysPerBattle;


    public RuntimeCardInstance(
        string uid,
        string cardId,
        string elementId,
        int value,
        bool isJoker,
        string source,
        int maxPlaysPerBattle
    )
    {
        this.uid = uid;
        this.cardId = cardId;

        this.baseElementId = elementId;
        this.baseValue = value;

        this.elementId = elementId;
        this.value = value;

        this.isJoker = isJoker;

        this.source = source;
        this.maxPlaysPerBattle = maxPlaysPerBattle;
    }

    /// <summary>
    /// SetCurrentElement, SetCurrentValue and AddCurrentValue change only the current pair, so
    /// ResetToBase can undo them; the SetBaseAndCurrent methods change both pairs, and ResetToBase
    /// keeps those changes.
    /// </summary>
    public void SetCurrentElement(string newElementId)
    {
        elementId = newElementId;
    }

    public void SetCurrentValue(int newValue)
    {
        value = newValue;
    }

    public void AddCurrentValue(int delta)
    {
        value += delta;
    }

    public void SetBaseAndCurrentElement(string newElementId)
    {
        baseElementId = newElementId;
        elementId = newElementId;
    }

    public void SetBaseAndCurrentValue(int newValue)
    {
        baseValue = newValue;
        value = newValue;
    }

    public void SetBaseAndCurrentStats(string newElementId, int newValue)
    {
        baseElementId = newElementId;
        baseValue = newValue;

        elementId = newElementId;
        value = newValue;
    }

    /// <summary>
    /// For example, base value 3 after AddCurrentValue(2) reads 5, and ResetToBase returns it to 3.
    /// </summary>
    public void ResetToBase()
    {
        elementId = baseElementId;
        value = baseValue;
    }
}
