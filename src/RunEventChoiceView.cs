/*
 * Shows the run's current event while the run is in Event flow mode, rebuilding the whole layout
 * from the run state after each run start or change event. Refresh fills in the texts. It then
 * lays out one frame per card option, with the cards looked up in the player deck, plus element
 * frames for element-upgrade events and an offer card for exchange events. Last, it scales the
 * selected frames and wires the confirm button. Clicks never change the view directly: they pass
 * the chosen uid or element id to the flow manager, and the view redraws on the next change the
 * run manager reports.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class RunEventChoiceView : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private OccultRunManager runManager;
    [SerializeField] private OccultRunFlowManager flowManager;

    [Header("Root")]
    [SerializeField] private GameObject rootOverride;

    [Header("Frames")]
    [SerializeField] private GameObject frameButtonPrefab;
    [SerializeField] private Transform cardFrameParent;
    [SerializeField] private Transform elementFrameParent;

    [Header("Confirm")]
    [SerializeField] private SceneButton2D confirmButton;

    [Header("Card")]
    [SerializeField] private CardView cardPrefab;
    [SerializeField] private Transform exchangeOfferParent;

    [Header("Text")]
    [SerializeField] private TMP_Text titleTmp;
    [SerializeField] private TMP_Text descriptionTmp;
    [SerializeField] private TMP_Text offerTmp;

    [SerializeField] private string cardAnchorName = "CardAnchor";
    [SerializeField] private Vector3 cardLocalPosition = Vector3.zero;
    [SerializeField] private Vector3 cardLocalScale = Vector3.one;

    [Header("Layout")]
    [SerializeField] private float cardSpacing = 2.35f;
    [SerializeField] private float elementSpacing = 2.0f;
    [SerializeField] private float selectedScaleMultiplier = 1.08f;

    /// <summary>
    /// Spawned card frames in option order. Index i here, in spawnedCardBaseScales and in
    /// ev.cardOptionUids always refers to the same option, with null entries for options whose card
    /// was not found.
    /// </summary>
    private readonly List<GameObject> spawnedCardFrames = new List<GameObject>();
    /// <summary>
    /// Scale each frame had when spawned. Selection scaling multiplies this stored value, so
    /// repeated refreshes never compound the enlargement.
    /// </summary>
    private readonly List<Vector3> spawnedCardBaseScales = new List<Vector3>();

    /// <summary>
    /// Paired with spawnedElementBaseScales and indexed like ev.elementOptions. Every element
    /// option gets a frame, so no null slots are added here.
    /// </summary>
    private readonly List<GameObject> spawnedElementFrames = new List<GameObject>();
    private readonly List<Vector3> spawnedElementBaseScales = new List<Vector3>();

    /// <summary>
    /// The single exchange offer card, or null. ClearOfferCard destroys it before each rebuild.
    /// </summary>
    private GameObject spawnedOfferCard;

    private void OnEnable()
    {
        CacheRefs();
        Subscribe();
        Refresh();
    }

    private void OnDisable()
    {
        // Destroys every spawned frame and the offer card; the next OnEnable rebuilds them through
        // Refresh.
        ClearSpawned();
    }

    /// <summary>
    /// With no root override the view hides itself by deactivating, so it stays subscribed while
    /// disabled: the run's next change shows it again. The handlers go when it is destroyed.
    /// </summary>
    private void OnDestroy()
    {
        Unsubscribe();
    }

    private void CacheRefs()
    {
        // Fields left empty in the inspector fall back to the singletons and to this transform;
        // filled fields are never overwritten.
        if (runManager == null)
        {
            runManager = OccultRunManager.Instance;
        }

        if (flowManager == null)
        {
            flowManager = OccultRunFlowManager.Instance;
        }

        if (cardFrameParent == null)
        {
            cardFrameParent = transform;
        }

        if (elementFrameParent == null)
        {
            elementFrameParent = transform;
        }
    }

    private void Subscribe()
    {
        if (runManager == null)
        {
            return;
        }

        // Removing first keeps a single handler per event even when OnEnable runs again while
        // still subscribed, since removing a handler that is not attached does nothing.
        runManager.OnRunStarted -= HandleRunChanged;
        runManager.OnRunChanged -= HandleRunChanged;

        runManager.OnRunStarted += HandleRunChanged;
        runManager.OnRunChanged += HandleRunChanged;
    }

    private void Unsubscribe()
    {
        if (runManager == null)
        {
            return;
        }

        runManager.OnRunStarted -= HandleRunChanged;
        runManager.OnRunChanged -= HandleRunChanged;
    }

    private void HandleRunChanged(OccultRunState run)
    {
        Refresh();
    }

    [ContextMenu("Refresh Event View")]
    public void Refresh()
    {
        // Run again here because Refresh can be reached from the context menu or an event before
        // OnEnable has cached anything.
        CacheRefs();

        OccultRunState run = runManager != null ? runManager.CurrentRun : null;
        bool visible = run != null && run.flowMode == RunFlowMode.Event && run.currentEvent != null;

        // With no root override, hiding deactivates this object, which runs OnDisable and clears
        // the spawned objects. Showing the same way runs OnEnable, whose nested Refresh builds
        // everything once; this call then builds again, and each rebuild clears its own previous
        // objects first.
        SetRootActive(visible);

        if (!visible)
        {
            return;
        }

        RunEventState ev = run.currentEvent;

        if (titleTmp != null)
        {
            titleTmp.text = ev.title;
        }

        if (descriptionTmp != null)
        {
            descriptionTmp.text = ev.description;
        }

        // Selection visuals must come after the rebuilds because they read the freshly filled
        // frame and base-scale lists.
        RebuildCardFrames(run, ev);
        RebuildElementFrames(ev);
        RebuildOfferCard(ev);
        RefreshSelectionVisuals(run, ev);
        RefreshConfirmButton();
    }

    private void RebuildCardFrames(OccultRunState run, RunEventState ev)
    {
        ClearCardFrames();

        if (run == null || ev == null || ev.cardOptionUids == null)
        {
            return;
        }

        if (frameButtonPrefab == null)
        {
            Debug.LogError("[RunEventChoiceView] frameButtonPrefab is not assigned.");
            return;
        }

        // Frames are centred on the parent's origin. With three options and spacing 2.35, startX
        // is -2.35 and frames sit at x = -2.35, 0 and 2.35. With no options the loop does not run.
        int count = ev.cardOptionUids.Count;
        float startX = -cardSpacing * (count - 1) * 0.5f;

        for (int i = 0; i < count; i++)
        {
            string uid = ev.cardOptionUids[i];
            RuntimeCardInstance card = FindCard(run, uid);

            if (card == null)
            {
                // An empty slot keeps each later frame at its option's index.
                spawnedCardFrames.Add(null);
                spawnedCardBaseScales.Add(Vector3.one);
                continue;
            }

            GameObject frame = Instantiate(frameButtonPrefab, cardFrameParent);
            frame.name = "EventCard_" + card.uid;
            frame.transform.localPosition = new Vector3(startX + cardSpacing * i, 0f, 0f);
            frame.transform.localRotation = Quaternion.identity;

            spawnedCardFrames.Add(frame);
            spawnedCardBaseScales.Add(frame.transform.localScale);

            SceneButton2D button = frame.GetComponent<SceneButton2D>();

            if (button != null)
            {
                button.SetTitle(GetCardTitle(card));

                // Copied to a local so the click handler keeps this frame's uid.
                string capturedUid = card.uid;

                button.SetClickAction(() =>
                {
                    if (flowManager != null)
                    {
                        flowManager.SelectEventCard(capturedUid);
                    }
                }, true);
            }

            // The card is parented inside the frame, so the frame's selection scaling also
            // enlarges the card.
            SpawnCardInsideFrame(frame.transform, card);
        }
    }

    private void RebuildElementFrames(RunEventState ev)
    {
        ClearElementFrames();

        // Element frames exist only for element-upgrade events; for other types the cleared lists
        // stay empty.
        if (ev == null || ev.eventType != RunPathNodeType.ElementUpgrade)
        {
            return;
        }

        if (ev.elementOptions == null)
        {
            return;
        }

        // Unlike the card frames, a missing prefab here is skipped without a log.
        if (frameButtonPrefab == null)
        {
            return;
        }

        int count = ev.elementOptions.Count;
        // Two options at spacing 2.0 give startX = -1, so frames at x = -1 and 1.
        float startX = -elementSpacing * (count - 1) * 0.5f;

        for (int i = 0; i < count; i++)
        {
            string elementId = ev.elementOptions[i];

            GameObject frame = Instantiate(frameButtonPrefab, elementFrameParent);
            frame.name = "Element_" + elementId;
            frame.transform.localPosition = new Vector3(startX + elementSpacing * i, 0f, 0f);
            frame.transform.localRotation = Quaternion.identity;

            spawnedElementFrames.Add(frame);
            spawnedElementBaseScales.Add(frame.transform.localScale);

            SceneButton2D button = frame.GetComponent<SceneButton2D>();

            if (button != null)
            {
                button.SetTitle(GetElementTitle(elementId));

                string capturedElement = elementId;

                button.SetClickAction(() =>
                {
                    if (flowManager != null)
                    {
                        flowManager.SelectEventElement(capturedElement);
                    }
                }, true);
            }
        }
    }

    private void RebuildOfferCard(RunEventState ev)
    {
        ClearOfferCard();

        // Cleared first so an earlier exchange's label does not stay on a later non-exchange
        // event.
        if (offerTmp != null)
        {
            offerTmp.text = "";
        }

        if (ev == null || ev.eventType != RunPathNodeType.Exchange || ev.exchangeOffer == null)
        {
            return;
        }

        if (offerTmp != null)
        {
            // The label is set even when the offer card cannot be spawned below.
            offerTmp.text = "Получишь:";
        }

        if (exchangeOfferParent == null || cardPrefab == null)
        {
            return;
        }

        CardView card = Instantiate(cardPrefab, exchangeOfferParent);
        card.name = "ExchangeOfferCard";
        card.transform.localPosition = cardLocalPosition;
        card.transform.localRotation = Quaternion.identity;
        card.transform.localScale = cardLocalScale;

        // The offer is drawn from its element id, value and joker flag, not from a deck card.
        card.RenderFace(
            ev.exchangeOffer.elementId,
            ev.exchangeOffer.value,
            ev.exchangeOffer.isJoker);

        spawnedOfferCard = card.gameObject;
    }

    private void SpawnCardInsideFrame(Transform frameTransform, RuntimeCardInstance card)
    {
        if (cardPrefab == null || frameTransform == null || card == null)
        {
            return;
        }

        // Falls back to the frame itself when no anchor child is found, so the card always ends up
        // inside the frame.
        Transform anchor = FindAnchor(frameTransform);

        CardView spawned = Instantiate(cardPrefab, anchor);
        spawned.name = "Card_" + card.uid;
        // Position and scale are relative to the anchor, so the same cardLocalPosition and
        // cardLocalScale serve both frame cards and the offer card.
        spawned.transform.localPosition = cardLocalPosition;
        spawned.transform.localRotation = Quaternion.identity;
        spawned.transform.localScale = cardLocalScale;

        spawned.Render(card);
    }

    private Transform FindAnchor(Transform root)
    {
        if (root == null)
        {
            return transform;
        }

        if (!string.IsNullOrWhiteSpace(cardAnchorName))
        {
            // Transform.Find checks only direct children or a slash-separated path; deeper anchors
            // are found by the recursive search below.
            Transform found = root.Find(cardAnchorName);

            if (found != null)
            {
                return found;
            }
        }

        Transform recursive = FindChildByName(root, cardAnchorName);

        if (recursive != null)
        {
            return recursive;
        }

        return root;
    }

    private Transform FindChildByName(Transform parent, string childName)
    {
        if (parent == null || string.IsNullOrWhiteSpace(childName))
        {
            return null;
        }

        // Depth-first in child order: each child is checked, then its whole subtree, before the
        // next sibling, so the first match in that order wins.
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);

            if (child.name == childName)
            {
                return child;
            }

            Transform nested = FindChildByName(child, childName);

            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Frame index i is matched to option index i. An option uid with no card holds an empty slot,
    /// so later frames keep their index.
    /// </summary>
    private void RefreshSelectionVisuals(OccultRunState run, RunEventState ev)
    {
        if (run == null || ev == null)
        {
            return;
        }

        for (int i = 0; i < spawnedCardFrames.Count; i++)
        {
            GameObject go = spawnedCardFrames[i];

            // Slots for options whose card was missing are null and left alone.
            if (go == null)
            {
                continue;
            }

            bool selected = false;

            if (ev.cardOptionUids != null && i < ev.cardOptionUids.Count)
            {
                // Only the option equal to selectedCardUid is enlarged. With base scale (1,1,1)
                // and multiplier 1.08, that frame becomes 1.08, and every other frame is reset to
                // its base scale.
                selected = ev.selectedCardUid == ev.cardOptionUids[i];
            }

            // Falls back to unit scale if the two lists ever differ in length.
            Vector3 baseScale = i < spawnedCardBaseScales.Count
                ? spawnedCardBaseScales[i]
                : Vector3.one;

            go.transform.localScale = selected
                ? baseScale * selectedScaleMultiplier
                : baseScale;
        }

        for (int i = 0; i < spawnedElementFrames.Count; i++)
        {
            GameObject go = spawnedElementFrames[i];

            if (go == null)
            {
                continue;
            }

            bool selected = false;

            if (ev.elementOptions != null && i < ev.elementOptions.Count)
            {
                selected = ev.selectedElementId == ev.elementOptions[i];
            }

            Vector3 baseScale = i < spawnedElementBaseScales.Count
                ? spawnedElementBaseScales[i]
                : Vector3.one;

            go.transform.localScale = selected
                ? baseScale * selectedScaleMultiplier
                : baseScale;
        }
    }

    private void RefreshConfirmButton()
    {
        if (confirmButton == null)
        {
            return;
        }

        // Title, interactable state and click action are all set again on every refresh.
        confirmButton.SetTitle("подтвердить");

        // Whether confirming is allowed is sampled only here, so it changes only when a later
        // Refresh runs.
        bool canConfirm = flowManager != null && flowManager.CanConfirmCurrentEvent();

        confirmButton.SetInteractable(canConfirm);

        confirmButton.SetClickAction(() =>
        {
            if (flowManager != null)
            {
                flowManager.ConfirmCurrentEvent();
            }
        }, true);
    }

    private RuntimeCardInstance FindCard(OccultRunState run, string uid)
    {
        if (run == null || run.playerDeck == null)
        {
            return null;
        }

        // Linear search returning the first deck card with a matching uid. When none matches it
        // returns null, which leaves an empty slot in RebuildCardFrames.
        for (int i = 0; i < run.playerDeck.Count; i++)
        {
            RuntimeCardInstance card = run.playerDeck[i];

            if (card != null && card.uid == uid)
            {
                return card;
            }
        }

        return null;
    }

    private string GetCardTitle(RuntimeCardInstance card)
    {
        if (card == null)
        {
            return "Карта";
        }

        // Jokers are titled without element or value. Other cards combine the element title with
        // the value, separated by a space.
        if (card.isJoker)
        {
            return "Джокер";
        }

        return GetElementTitle(card.elementId) + " " + card.value.ToString();
    }

    private string GetElementTitle(string elementId)
    {
        switch (elementId)
        {
            case "blood":
                return "Кровь";
            case "bone":
                return "Кость";
            case "spirit":
                return "Дух";
            case "ash":
                return "Пепел";
            case "shadow":
                return "Тень";
            case "none":
                return "Нет";
            default:
                // Unknown ids, including null, come back unchanged as the title.
                return elementId;
        }
    }

    private void ClearSpawned()
    {
        ClearCardFrames();
        ClearElementFrames();
        ClearOfferCard();
    }

    private void ClearCardFrames()
    {
        for (int i = 0; i < spawnedCardFrames.Count; i++)
        {
            if (spawnedCardFrames[i] != null)
            {
                // Destroy takes effect at the end of the frame, but the lists are emptied at once
                // so later code never indexes these frames.
                Destroy(spawnedCardFrames[i]);
            }
        }

        spawnedCardFrames.Clear();
        spawnedCardBaseScales.Clear();
    }

    private void ClearElementFrames()
    {
        for (int i = 0; i < spawnedElementFrames.Count; i++)
        {
            if (spawnedElementFrames[i] != null)
            {
                Destroy(spawnedElementFrames[i]);
            }
        }

        spawnedElementFrames.Clear();
        spawnedElementBaseScales.Clear();
    }

    private void ClearOfferCard()
    {
        if (spawnedOfferCard != null)
        {
            Destroy(spawnedOfferCard);
        }

        spawnedOfferCard = null;
    }

    private void SetRootActive(bool value)
    {
        GameObject target = rootOverride != null ? rootOverride : gameObject;

        // SetActive is called only when the state actually differs.
        if (target.activeSelf != value)
        {
            target.SetActive(value);
        }
    }
}
