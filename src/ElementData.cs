using System;
using System.Collections.Generic;

[Serializable]
public class ElementData
{
    public string id;
    public string title;
    public string englishTitle;
}

/// <summary>
/// JsonUtility-обертка для elements.json, потому что Unity JsonUtility
/// умеет читать объект верхнего уровня, но не напрямую список в корне.
/// </summary>
[Serializable]
public class ElementsJson
{
    /// <summary>
    /// Initialised so that a missing "elements" key yields an empty list instead of null.
    /// </summary>
    public List<ElementData> elements = new List<ElementData>();
}
