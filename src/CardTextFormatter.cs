/*
 * Turns a runtime card into display text, either a spaced label or a compact colon-joined one. The
 * element id is mapped to a title from the game database. Jokers return fixed text and "none"
 * cards return just their value; a null database or an unknown element falls back to the raw id.
 */
using UnityEngine;

public static class CardTextFormatter
{
    public static string Format(RuntimeCardInstance card, OccultGameDatabase database)
    {
        if (card == null)
            return "NULL_CARD";

        if (card.isJoker || card.elementId == "joker")
            return "Джокер";

        string elementTitle = GetElementTitle(card.elementId, database);

        if (card.elementId == "none")
            return card.value.ToString();

        // For example, an element whose title is T with value 7 gives "T 7" here and "T:7" from
        // FormatCompact.
        return string.Format("{0} {1}", elementTitle, card.value);
    }

    public static string FormatCompact(RuntimeCardInstance card, OccultGameDatabase database)
    {
        if (card == null)
            return "NULL";

        if (card.isJoker || card.elementId == "joker")
            return "JOKER";

        if (card.elementId == "none")
            return card.value.ToString();

        string elementTitle = GetElementTitle(card.elementId, database);

        return string.Format("{0}:{1}", elementTitle, card.value);
    }

    public static string GetElementTitle(string elementId, OccultGameDatabase database)
    {
        // Blank or whitespace ids return "none" before the database is touched, so a null id never
        // reaches GetElement.
        if (string.IsNullOrWhiteSpace(elementId))
            return "none";

        if (database == null)
            return elementId;

        ElementData data = database.GetElement(elementId);

        if (data == null)
            return elementId;

        return data.title;
    }
}
