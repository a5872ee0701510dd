/*
 * Shows the current run's reward offers while its flow mode is RewardSelect. Each option gets a
 * frame button with a card face rendered inside it, and there is a confirm button. As in the path
 * view, references come from the singletons, the run manager's start and change events trigger
 * Refresh, and each Refresh rebuilds everything. A frame click passes that option's uid to the
 * flow manager's ToggleRewardSelection. The confirm button becomes interactable only when exactly
 * requiredRewardPickCount options are selected, and enlarged frames mirror the run's
 * selectedRewardOptionIds.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public class RunRewardSelectView : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private OccultRunManager runManager;
    [SerializeField] private OccultRunFlowManager flowManager;

    [Header("Root")]
    [SerializeField] private GameObject rootOverride;

    [Header("Buttons")]
    [SerializeField] private GameObject frameButtonPrefab;
    [SerializeField] private Transform frameParent;
    [SerializeField] private SceneButton2D confirmButton;

    [Header("Card")]
    [SerializeField] private CardView cardPrefab;
    /// <summary>
    /// Name of the child inside a frame prefab that the card is parented to; FindAnchor falls back
    /// to the frame itself when no such child exists.
    /// </summary>
    [SerializeField] private string cardAnchorName = "CardAnchor";
    /// <summary>
    /// Card transform relative to its anchor; these values are applied after instantiation and
    /// override the prefab's own.
    /// </summary>
    [SerializeField] private Vector3 cardLocalPosition = Vector3.zero;
    [SerializeField] private Vector3 cardLocalScale = Vector3.one;

    [Header("Text")]
    [SerializeField] private TMP_Text titleTmp;
    [SerializeField] private TMP_Text descriptionTmp;

    [Header("Layout")]
    [SerializeField] private float buttonSpacing = 3f;
    [SerializeField] private float selectedScaleMultiplier = 1.08f;

    /// <summary>
    /// Filled together, one entry per spawned frame, holding the frame and its scale before any
    /// selection enlargement.
    /// </summary>
    private readonly List<GameObject> spawnedFrames = new List<GameObject>();
    private readonly List<Vector3> spawnedBaseScales = new List<Vector3>();

    private void OnEnable()
    {
        // References are resolved first because Subscribe needs runManager.
        CacheRefs();
        Subscribe();
        Refresh();
    }

    private void OnDisable()
    {
        // Cards are children of their frames, so destroying the frames removes the cards as well.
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
        if (runManager == null)
        {
            runManager = OccultRunManager.Instance;
        }

        if (flowManager == null)
        {
            flowManager = OccultRunFlowManager.Instance;
        }

        if (frameParent == null)
        {
            frameParent = transform;
        }
    }

    private void Subscribe()
    {
        if (runManager == null)
        {
            return;
        }

        // Removing before adding leaves one subscription per event even though OnEnable runs on
        // every re-enable.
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

    [ContextMenu("Refresh Reward View")]
    public void Refresh()
    {
        CacheRefs();

        OccultRunState run = runManager != null ? runManager.CurrentRun : null;
        bool visible = run != null && run.flowMode == RunFlowMode.RewardSelect;

        // Without rootOverride, hiding deactivates this object, and its OnDisable clears the
        // spawned frames.
        SetRootActive(visible);

        if (!visible)
        {
            return;
        }

        if (titleTmp != null)
        {
            titleTmp.text = "Награда";
        }

        if (descriptionTmp != null)
        {
            // Worked example: with requiredRewardPickCount 2 and three options, the text shows 2
            // and 3 in its two slots.
            descriptionTmp.text = "Выбери " + run.requiredRewardPickCount + " из " + run.rewardOptions.Count + " карт.";
        }

        // Order matters: the selection visuals and the confirm state read what the rebuild has
        // just spawned.
        RebuildRewardFrames(run);
        RefreshSelectionVisuals(run);
        RefreshConfirmButton(run);
    }

    private void RebuildRewardFrames(OccultRunState run)
    {
        ClearSpawned();

        if (run == null || run.rewardOptions == null)
        {
            return;
        }

        if (frameButtonPrefab == null)
        {
            Debug.LogError("[RunRewardSelectView] frameButtonPrefab is not assigned.");
            return;
        }

        int count = run.rewardOptions.Count;
        // Worked example: spacing 3 with three options gives startX = -3, so the frames sit at x =
        // -3, 0 and 3.
        float startX = -buttonSpacing * (count - 1) * 0.5f;

        for (int i = 0; i < count; i++)
        {
            RunRewardOptionData option = run.rewardOptions[i];
            if (option == null)
            {
                continue;
            }

            GameObject frameObject = Instantiate(frameButtonPrefab, frameParent);
            frameObject.name = "Reward_" + option.uid;

            frameObject.transform.localPosition = new Vector3(
                startX + buttonSpacing * i,
                0f,
                0f
            );
            frameObject.transform.localRotation = Quaternion.identity;

            spawnedFrames.Add(frameObject);
            // The scale is recorded before the card is added; the card is a child, so it grows
            // along with the frame when the frame is selected.
            spawnedBaseScales.Add(frameObject.transform.localScale);

            SceneButton2D sceneButton = frameObject.GetComponent<SceneButton2D>();
            if (sceneButton != null)
            {
                sceneButton.SetTitle(option.title);

                // The uid is read now, so each delegate sends the uid of the option its frame was
                // built for.
                string capturedUid = option.uid;
                sceneButton.SetClickAction(delegate
                {
                    if (flowManager != null)
                    {
                        // The click only passes the uid on; the view redraws from
                        // selectedRewardOptionIds when the run manager next reports a change.
                        flowManager.ToggleRewardSelection(capturedUid);
                    }
                }, true);
            }

            SpawnCardInsideFrame(frameObject.transform, option);
        }
    }

    /// <summary>
    /// Does nothing without a card prefab. Otherwise it names the card from the element id and
    /// value, places it at the configured local pose and draws its face from the option's element,
    /// value and joker flag.
    /// </summary>
    private void SpawnCardInsideFrame(Transform frameTransform, RunRewardOptionData option)
    {
        if (cardPrefab == null || frameTransform == null || option == null)
        {
            return;
        }

        Transform anchor = FindAnchor(frameTransform);

        CardView card = Instantiate(cardPrefab, anchor);
        card.name = "Card_" + option.elementId + "_" + option.value;

        card.transform.localPosition = cardLocalPosition;
        card.transform.localRotation = Quaternion.identity;
        card.transform.localScale = cardLocalScale;

        card.RenderFace(option.elementId, option.value, option.isJoker);
    }

    /// <summary>
    /// Looks first for a direct child with the anchor name (Transform.Find also accepts a
    /// slash-separated path), then searches all descendants, and otherwise uses the frame itself. A
    /// null root falls back to this view's transform.
    /// </summary>
    private Transform FindAnchor(Transform root)
    {
        if (root == null)
        {
            return transform;
        }

        if (!string.IsNullOrWhiteSpace(cardAnchorName))
        {
            Transform directAnchor = root.Find(cardAnchorName);
            if (directAnchor != null)
            {
                return directAnchor;
            }
        }

        Transform nestedAnchor = FindChildByName(root, cardAnchorName);
        if (nestedAnchor != null)
        {
            return nestedAnchor;
        }

        return root;
    }

    /// <summary>
    /// Depth-first and pre-order: each child is tested before its own descendants, and earlier
    /// siblings are searched fully before later ones, so the first match in hierarchy order wins. A
    /// blank name returns null.
    /// </summary>
    private Transform FindChildByName(Transform parent, string childName)
    {
        if (parent == null || string.IsNullOrWhiteSpace(childName))
        {
            return null;
        }

        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);

            if (child.name == childName)
            {
                return child;
            }

            Transform foundInChild = FindChildByName(child, childName);
            if (foundInChild != null)
            {
                return foundInChild;
            }
        }

        return null;
    }

    private void RefreshSelectionVisuals(OccultRunState run)
    {
        if (run == null)
        {
            return;
        }

        for (int i = 0; i < spawnedFrames.Count; i++)
        {
            GameObject frame = spawnedFrames[i];

            if (frame == null)
            {
                continue;
            }

            bool isSelected = false;

            if (run.rewardOptions != null && i < run.rewardOptions.Count && run.rewardOptions[i] != null)
            {
                // A frame counts as selected when its option's uid appears anywhere in
                // selectedRewardOptionIds, so several frames can be enlarged at once.
                isSelected = run.selectedRewardOptionIds != null && run.selectedRewardOptionIds.Contains(run.rewardOptions[i].uid);
            }

            Vector3 baseScale = i < spawnedBaseScales.Count ? spawnedBaseScales[i] : Vector3.one;
            frame.transform.localScale = isSelected ? baseScale * selectedScaleMultiplier : baseScale;
        }
    }

    private void RefreshConfirmButton(OccultRunState run)
    {
        if (confirmButton == null)
        {
            return;
        }

        // This view never hides the confirm button; it only switches whether it can be clicked.
        confirmButton.SetTitle("подтвердить");

        // The count must match exactly: with requiredRewardPickCount 2, one or three selected ids
        // leave the button disabled.
        bool canConfirm =
            run != null &&
            run.selectedRewardOptionIds != null &&
            run.selectedRewardOptionIds.Count == run.requiredRewardPickCount;

        confirmButton.SetInteractable(canConfirm);

        // The handler is reassigned on every refresh and only asks the flow manager to confirm.
        confirmButton.SetClickAction(delegate
        {
            if (flowManager != null)
            {
                flowManager.ConfirmRewardSelection();
            }
        }, true);
    }

    private void ClearSpawned()
    {
        for (int i = 0; i < spawnedFrames.Count; i++)
        {
            if (spawnedFrames[i] != null)
            {
                Destroy(spawnedFrames[i]);
            }
        }

        // The lists are cleared at once, while Unity destroys the objects at the end of the frame,
        // so a rebuild in the same frame starts from empty lists.
        spawnedFrames.Clear();
        spawnedBaseScales.Clear();
    }

    private void SetRootActive(bool value)
    {
        // With rootOverride set, only that object is toggled and this component keeps running.
        GameObject target = rootOverride != null ? rootOverride : gameObject;

        if (target.activeSelf != value)
        {
            target.SetActive(value);
        }
    }
}
