/*
 * Builds a character's starting deck of runtime card instances. First, each card id in the
 * character's starter deck becomes one instance; then a number of random extra cards are rolled
 * from the deck's allowed values and elements. A System.Random seeded with the given seed makes
 * the extras repeatable. Both stages share one counter that numbers the instance uids in deck
 * order. A missing database, character or starter deck logs an error and returns an empty list.
 */
using System.Collections.Generic;

public static class RuntimeDeckBuilder
{
    public static List<RuntimeCardInstance> BuildDeckForCharacter(
        OccultGameDatabase database,
        CharacterData character,
        int seed)
    {
        List<RuntimeCardInstance> deck = new List<RuntimeCardInstance>();

        if (database == null)
        {
            UnityEngine.Debug.LogError("[RuntimeDeckBuilder] Database is null.");
            return deck;
        }

        if (character == null)
        {
            UnityEngine.Debug.LogError("[RuntimeDeckBuilder] Character is null.");
            return deck;
        }

        StarterDeckData starterDeck = database.GetStarterDeck(character.starterDeckId);
        if (starterDeck == null)
        {
            UnityEngine.Debug.LogError("[RuntimeDeckBuilder] Starter deck not found: " + character.starterDeckId);
            return deck;
        }

        // The same seed and the same starter deck data give the same rolls in the same order.
        System.Random random = new System.Random(seed);
        int uidCounter = 0;

        if (starterDeck.cardIds != null)
        {
            foreach (string cardId in starterDeck.cardIds)
            {
                CardData cardData = database.GetCard(cardId);

                // Unknown card ids are skipped without a log and use up no uid number.
                if (cardData == null)
                {
                    continue;
                }

                uidCounter++;

                // Cards can be played once per battle by default; jokers get the deck's
                // jokerPlaysPerBattle when it is positive, otherwise also 1.
                int maxPlays = 1;
                if (cardData.isJoker && starterDeck.jokerPlaysPerBattle > 0)
                {
                    maxPlays = starterDeck.jokerPlaysPerBattle;
                }

                // The format "000" pads the counter, so the seventh card becomes run_card_007;
                // past 999 the number simply grows wider.
                RuntimeCardInstance runtimeCard = new RuntimeCardInstance(
                    "run_card_" + uidCounter.ToString("000"),
                    cardData.id,
                    cardData.elementId,
                    cardData.value,
                    cardData.isJoker,
                    "starter_deck",
                    maxPlays
                );

                deck.Add(runtimeCard);
            }
        }

        // uidCounter is passed by ref so that the extra cards continue the numbering after the
        // starter cards.
        AddRandomExtraCards(database, starterDeck, deck, random, ref uidCounter);

        return deck;
    }

    private static void AddRandomExtraCards(
        OccultGameDatabase database,
        StarterDeckData starterDeck,
        List<RuntimeCardInstance> deck,
        System.Random rng,
        ref int uidCounter)
    {
        if (starterDeck.randomExtraCards == null)
        {
            return;
        }

        // A count of zero or less returns silently, while empty value or element pools log an
        // error.
        if (starterDeck.randomExtraCards.count <= 0)
        {
            return;
        }

        if (starterDeck.randomExtraCards.possibleValues == null || starterDeck.randomExtraCards.possibleValues.Count == 0)
        {
            UnityEngine.Debug.LogError("[RuntimeDeckBuilder] Starter deck " + starterDeck.id + " has randomExtraCards but no possibleValues.");
            return;
        }

        if (starterDeck.randomExtraCards.possibleElementIds == null || starterDeck.randomExtraCards.possibleElementIds.Count == 0)
        {
            UnityEngine.Debug.LogError("[RuntimeDeckBuilder] Starter deck " + starterDeck.id + " has randomExtraCards but no possibleElementIds.");
            return;
        }

        for (int i = 0; i < starterDeck.randomExtraCards.count; i++)
        {
            // The upper bound of Next is exclusive, so both indices stay in range; the value is
            // rolled before the element on every iteration, and this order is part of what the
            // seed reproduces.
            int valueIndex = rng.Next(0, starterDeck.randomExtraCards.possibleValues.Count);
            int elementIndex = rng.Next(0, starterDeck.randomExtraCards.possibleElementIds.Count);

            int rolledValue = starterDeck.randomExtraCards.possibleValues[valueIndex];
            string elementId = starterDeck.randomExtraCards.possibleElementIds[elementIndex];

            // An element id the database does not know skips this roll, but the roll still counts
            // toward count, so fewer extras than count may be added.
            if (database.GetElement(elementId) == null)
            {
                continue;
            }

            uidCounter++;

            // Generated cards get a card id built from the element, value and counter; for
            // example, element e1, value 3 and counter 12 give generated_e1_3_12. They are never
            // jokers and can be played once per battle.
            RuntimeCardInstance extraCard = new RuntimeCardInstance(
                "run_card_" + uidCounter.ToString("000"),
                "generated_" + elementId + "_" + rolledValue + "_" + uidCounter,
                elementId,
                rolledValue,
                false,
                "random_extra",
                1
            );

            deck.Add(extraCard);
        }
    }
}
