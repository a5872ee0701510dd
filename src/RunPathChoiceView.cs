/*
 * Shows the current run's path choices as a row of spawned frame buttons while the run's flow mode
 * is PathChoice, and hides itself otherwise. OnEnable fills missing references from the
 * singletons, subscribes to the run manager's start and change events and refreshes. Each later
 * event calls Refresh again, which destroys and respawns every frame, enlarges the selected one
 * and sets up the confirm button. Frame clicks go to the flow manager, which selects a choice by
 * uid and, when confirmOnFrameClick is set, confirms at once. The click handler does not redraw
 * anything itself; the view redraws from the run state on the next Refresh.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public class RunPathChoiceView : MonoBehaviour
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

    [Header("Text")]
    [SerializeField] private TMP_Text titleTmp;
    [SerializeField] private TMP_Text descriptionTmp;

    [Header("Optional Confirm")]
    [SerializeField] private bool confirmOnFrameClick = true;

    [Header("Layout")]
    [SerializeField] private float buttonSpacing = 4f;
    /// <summary>
    /// Multiplies the frame's own spawned scale to mark the selected choice, so 1.08 draws it 8%
    /// larger.
    /// </summary>
    [SerializeField] private float selectedScaleMultiplier = 1.08f;

    /// <summary>
    /// Parallel lists: index i holds the frame and the original local scale for pathChoices[i], or
    /// null and Vector3.one for a null choice.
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
        // The next OnEnable or Refresh rebuilds the frames from the run.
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

    /// <summary>
    /// Fills only unset references, so inspector assignments take precedence over the singletons;
    /// without a parent, frames spawn under this object.
    /// </summary>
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

    [ContextMenu("Refresh Path View")]
    public void Refresh()
    {
        CacheRefs();

        OccultRunState run = runManager != null ? runManager.CurrentRun : null;
        bool visible = run != null && run.flowMode == RunFlowMode.PathChoice;

        // This runs before the early return so that a run leaving PathChoice hides the view;
        // without rootOverride, hiding deactivates this object and its OnDisable destroys the
        // frames.
        SetRootActive(visible);

        if (!visible)
        {
            return;
        }

        if (titleTmp != null)
        {
            titleTmp.text = "Выбор направления";
        }

        if (descriptionTmp != null)
        {
            descriptionTmp.text = "Выбери следующий путь.";
        }

        // Order matters: the selection visuals read the frames that RebuildPathFrames has just
        // filled.
        RebuildPathFrames(run);
        RefreshSelectionVisuals(run);
        RefreshConfirmButton(run);
    }

    private void RebuildPathFrames(OccultRunState run)
    {
        ClearSpawned();

        if (run == null || run.pathChoices == null)
        {
            return;
        }

        if (frameButtonPrefab == null)
        {
            Debug.LogError("[RunPathChoiceView] frameButtonPrefab is not assigned.");
            return;
        }

        int count = run.pathChoices.Count;
        // Worked example: three choices with spacing 4 give startX = -4, so the frames sit at x =
        // -4, 0 and 4; a single choice sits at 0. A null choice keeps its slot, so the gap it
        // leaves stays empty.
        float startX = -buttonSpacing * (count - 1) * 0.5f;

        for (int i = 0; i < count; i++)
        {
            RunPathChoiceData choice = run.pathChoices[i];
            if (choice == null)
            {
                // An empty slot keeps each later frame at its choice's index.
                spawnedFrames.Add(null);
                spawnedBaseScales.Add(Vector3.one);
                continue;
            }

            GameObject frameObject = Instantiate(frameButtonPrefab, frameParent);
            frameObject.name = "Path_" + choice.uid;

            frameObject.transform.localPosition = new Vector3(
                startX + buttonSpacing * i,
                0f,
                0f
            );
            frameObject.transform.localRotation = Quaternion.identity;

            spawnedFrames.Add(frameObject);
            // The prefab's own scale is stored so that the selection scale can be applied relative
            // to it and later restored exactly.
            spawnedBaseScales.Add(frameObject.transform.localScale);

            SceneButton2D sceneButton = frameObject.GetComponent<SceneButton2D>();
            if (sceneButton != null)
            {
                sceneButton.SetTitle(choice.title);

                // The uid is read now, so the delegate sends the value the frame was built with.
                string capturedUid = choice.uid;
                sceneButton.SetClickAction(delegate
                {
                    if (flowManager == null)
                    {
                        return;
                    }

                    // ConfirmPathChoice is given no uid, so it is called only after
                    // SelectPathChoice has set the choice just clicked.
                    flowManager.SelectPathChoice(capturedUid);

                    if (confirmOnFrameClick)
                    {
                        flowManager.ConfirmPathChoice();
                    }
                }, true);
            }
        }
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

            // Frames are matched to choices by list index; a null choice holds an empty slot.
            if (run.pathChoices != null && i < run.pathChoices.Count && run.pathChoices[i] != null)
            {
                // Worked example: if selectedPathChoiceId equals the second choice's uid, only
                // frame 1 becomes baseScale times selectedScaleMultiplier, and every other frame
                // returns to its base scale.
                isSelected = run.selectedPathChoiceId == run.pathChoices[i].uid;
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

        // The button is shown only in two-step mode, where a frame click does not confirm.
        confirmButton.gameObject.SetActive(!confirmOnFrameClick);
        confirmButton.SetTitle("подтвердить");

        // Confirm is enabled as soon as any non-blank choice id is selected.
        bool canConfirm = run != null && !string.IsNullOrWhiteSpace(run.selectedPathChoiceId);
        confirmButton.SetInteractable(canConfirm);

        // The handler is reassigned on every refresh; it only asks the flow manager to confirm.
        confirmButton.SetClickAction(delegate
        {
            if (flowManager != null)
            {
                flowManager.ConfirmPathChoice();
            }
        }, true);
    }

    private void ClearSpawned()
    {
        for (int i = 0; i < spawnedFrames.Count; i++)
        {
            if (spawnedFrames[i] != null)
            {
                // Unity defers Destroy to the end of the frame, while the lists are cleared at
                // once, so a rebuild in the same frame starts from empty lists.
                Destroy(spawnedFrames[i]);
            }
        }

        spawnedFrames.Clear();
        spawnedBaseScales.Clear();
    }

    private void SetRootActive(bool value)
    {
        // With rootOverride set, only that object is toggled and this component keeps running;
        // otherwise this object deactivates itself.
        GameObject target = rootOverride != null ? rootOverride : gameObject;

        if (target.activeSelf != value)
        {
            target.SetActive(value);
        }
    }
}
