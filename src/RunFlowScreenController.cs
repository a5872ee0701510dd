/*
 * Switches the scene between a battle root and a movement root according to the run's flow mode,
 * hiding each switch behind a full-screen fade sprite. Run manager events call ShowMode with a
 * fade: a coroutine fades to opaque, swaps the roots, starts a pending battle when entering battle
 * mode, then fades back. Enabling the component shows the current mode at once without a fade. The
 * fade sprite is created lazily as a child and repositioned every LateUpdate so it keeps covering
 * the camera's view.
 */
using System.Collections;
using UnityEngine;

public class RunFlowScreenController : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private OccultRunManager runManager;
    [SerializeField] private OccultRunFlowManager flowManager;
    [SerializeField] private OccultBattleManager battleManager;

    [Header("Roots")]
    [SerializeField] private GameObject battleRoot;
    [SerializeField] private GameObject movementRoot;

    [Header("Auto Fade")]
    [SerializeField] private Camera targetCamera;
    [SerializeField] private Color fadeColor = Color.black;
    [SerializeField] private int fadeSortingOrder = 32000;
    [SerializeField] private string fadeSortingLayerName = "";
    [SerializeField] private float fadeOutDuration = 0.25f;
    [SerializeField] private float fadeInDuration = 0.25f;
    [SerializeField] private float fadeZOffsetFromCamera = 5f;

    [Header("Behaviour")]
    [SerializeField] private bool startWithFadeHidden = true;
    [SerializeField] private bool keepMovementRootActiveBeforeRun = true;

    private SpriteRenderer fadeRenderer;
    private Transform fadeTransform;
    private Coroutine transitionRoutine;
    /// <summary>
    /// Last mode passed to ShowMode; it holds the enum's default value until the first show.
    /// </summary>
    private RunFlowMode currentShownMode;

    private void Awake()
    {
        CacheRefs();
        EnsureFadeObject();

        // With startWithFadeHidden off, the fade keeps fadeColor's own alpha, so the default
        // opaque black covers the screen at start.
        if (startWithFadeHidden)
        {
            SetFadeAlpha(0f);
        }
    }

    private void OnEnable()
    {
        CacheRefs();
        EnsureFadeObject();
        Subscribe();
        RefreshImmediate();
    }

    private void OnDisable()
    {
        Unsubscribe();
    }

    private void LateUpdate()
    {
        UpdateFadeTransform();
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

        if (battleManager == null)
        {
            battleManager = OccultBattleManager.Instance;
        }

        if (targetCamera == null)
        {
            targetCamera = Camera.main;
        }
    }

    private void Subscribe()
    {
        if (runManager == null)
        {
            return;
        }

        runManager.OnRunStarted -= HandleRunChanged;
        runManager.OnRunChanged -= HandleRunChanged;
        // Won and lost events use the same handler, so end-of-run modes also switch roots.
        runManager.OnRunWon -= HandleRunChanged;
        runManager.OnRunLost -= HandleRunChanged;

        runManager.OnRunStarted += HandleRunChanged;
        runManager.OnRunChanged += HandleRunChanged;
        runManager.OnRunWon += HandleRunChanged;
        runManager.OnRunLost += HandleRunChanged;
    }

    private void Unsubscribe()
    {
        if (runManager == null)
        {
            return;
        }

        runManager.OnRunStarted -= HandleRunChanged;
        runManager.OnRunChanged -= HandleRunChanged;
        runManager.OnRunWon -= HandleRunChanged;
        runManager.OnRunLost -= HandleRunChanged;
    }

    private void HandleRunChanged(OccultRunState run)
    {
        // A null run leaves the current screens and fade as they are.
        if (run == null)
        {
            return;
        }

        ShowMode(run.flowMode, false);
    }

    [ContextMenu("Refresh Immediate")]
    public void RefreshImmediate()
    {
        OccultRunState run = runManager != null ? runManager.CurrentRun : null;
        // Without a run, the roots are set as for MapExplore.
        RunFlowMode mode = run != null ? run.flowMode : RunFlowMode.MapExplore;

        ShowMode(mode, true);
    }

    private void ShowMode(RunFlowMode mode, bool immediate)
    {
        // No transition for an unchanged mode, but a battle queued while the battle screen is
        // already up still starts.
        if (currentShownMode == mode && !immediate)
        {
            TryStartPendingBattleIfAlreadyOnBattle();
            return;
        }

        // The first show keeps a screen set to start covered; its first transition fades it in.
        bool keepStartCover = !startWithFadeHidden && currentShownMode == RunFlowMode.None;
        currentShownMode = mode;

        // A fade cut off midway leaves the alpha where it stopped. The next FadeTo starts from
        // that alpha, so there is no jump.
        if (transitionRoutine != null)
        {
            StopCoroutine(transitionRoutine);
            transitionRoutine = null;
        }

        if (immediate)
        {
            ApplyMode(mode);

            if (!keepStartCover)
            {
                SetFadeAlpha(0f);
            }

            // Reached in any mode, but the call returns early unless the run is in Battle mode.
            TryStartPendingBattleIfAlreadyOnBattle();
            return;
        }

        transitionRoutine = StartCoroutine(TransitionRoutine(mode));
    }

    private IEnumerator TransitionRoutine(RunFlowMode mode)
    {
        yield return FadeTo(1f, fadeOutDuration);

        ApplyMode(mode);

        // The battle starts while the screen is fully covered, before fading back in.
        if (mode == RunFlowMode.Battle)
        {
            TryStartPendingBattleIfAlreadyOnBattle();
        }

        yield return FadeTo(0f, fadeInDuration);

        transitionRoutine = null;
    }

    private void ApplyMode(RunFlowMode mode)
    {
        bool battleVisible = mode == RunFlowMode.Battle;

        // MapExplore shows the movement root only when keepMovementRootActiveBeforeRun is on. Any
        // mode not listed here, such as None, hides both roots.
        bool movementVisible =
            (mode == RunFlowMode.MapExplore && keepMovementRootActiveBeforeRun) ||
            mode == RunFlowMode.RewardSelect ||
            mode == RunFlowMode.PathChoice ||
            mode == RunFlowMode.Event ||
            mode == RunFlowMode.RunWon ||
            mode == RunFlowMode.RunLost;

        if (battleRoot != null)
        {
            battleRoot.SetActive(battleVisible);
        }

        if (movementRoot != null)
        {
            movementRoot.SetActive(movementVisible);
        }
    }

    private void TryStartPendingBattleIfAlreadyOnBattle()
    {
        CacheRefs();

        if (flowManager == null || battleManager == null)
        {
            return;
        }

        if (runManager == null || runManager.CurrentRun == null)
        {
            return;
        }

        if (runManager.CurrentRun.flowMode != RunFlowMode.Battle)
        {
            return;
        }

        // Checked last, so ConsumePendingBattleStart is called only after every other condition
        // has passed.
        if (!flowManager.ConsumePendingBattleStart())
        {
            return;
        }

        // Forced active because the same-mode path in ShowMode reaches this without ApplyMode
        // having run.
        if (battleRoot != null && !battleRoot.activeSelf)
        {
            battleRoot.SetActive(true);
        }

        battleManager.BeginBattleFromCurrentRun();
    }

    private IEnumerator FadeTo(float target, float duration)
    {
        EnsureFadeObject();

        float start = GetFadeAlpha();

        if (duration <= 0f)
        {
            SetFadeAlpha(target);
            yield break;
        }

        // Alpha follows elapsed time, not frame count. Fading from 0 to 1 over 0.25 seconds, after
        // 0.1 seconds t is 0.4 and the alpha is 0.4. The final SetFadeAlpha lands exactly on
        // target despite frame-time overshoot.
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            SetFadeAlpha(Mathf.Lerp(start, target, t));
            yield return null;
        }

        SetFadeAlpha(target);
    }

    private void EnsureFadeObject()
    {
        if (fadeRenderer != null)
        {
            return;
        }

        GameObject go = new GameObject("AUTO_RunFlow_Fade");
        // Created once under this object; later calls return early because the renderer exists.
        go.transform.SetParent(transform, false);

        fadeTransform = go.transform;
        fadeRenderer = go.AddComponent<SpriteRenderer>();
        // At one pixel per unit the sprite is one world unit square, so UpdateFadeTransform can
        // scale it directly by the view's width and height in units, as long as this object's own
        // scale is one.
        fadeRenderer.sprite = CreateOnePixelSprite();
        fadeRenderer.color = fadeColor;
        fadeRenderer.sortingOrder = fadeSortingOrder;

        if (!string.IsNullOrWhiteSpace(fadeSortingLayerName))
        {
            fadeRenderer.sortingLayerName = fadeSortingLayerName;
        }

        UpdateFadeTransform();
    }

    private Sprite CreateOnePixelSprite()
    {
        Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        tex.name = "AUTO_RunFlow_Fade_Texture";
        // White, so the renderer's color alone decides the fade's color.
        tex.SetPixel(0, 0, Color.white);
        tex.Apply();

        return Sprite.Create(
            tex,
            new Rect(0f, 0f, 1f, 1f),
            new Vector2(0.5f, 0.5f),
            1f);
    }

    private void UpdateFadeTransform()
    {
        if (fadeRenderer == null || targetCamera == null)
        {
            return;
        }

        if (fadeTransform == null)
        {
            fadeTransform = fadeRenderer.transform;
        }

        if (targetCamera.orthographic)
        {
            // orthographicSize is half the view height. Size 5 with aspect 16/9 gives 10 by about
            // 17.78 units, scaled by 1.2 to 12 by about 21.33 so the edges stay covered.
            float height = targetCamera.orthographicSize * 2f;
            float width = height * targetCamera.aspect;

            Vector3 camPos = targetCamera.transform.position;
            Vector3 camForward = targetCamera.transform.forward;

            fadeTransform.position = camPos + camForward * fadeZOffsetFromCamera;
            fadeTransform.rotation = targetCamera.transform.rotation;
            fadeTransform.localScale = new Vector3(width * 1.2f, height * 1.2f, 1f);
        }
        else
        {
            // Distance is kept at least 0.1 so the sprite stays in front of the camera. The
            // visible height there is 2·d·tan(fov/2): a 60° field of view at 5 units gives about
            // 5.77.
            float distance = Mathf.Max(0.1f, fadeZOffsetFromCamera);
            float fovRad = targetCamera.fieldOfView * Mathf.Deg2Rad;
            float height = 2f * distance * Mathf.Tan(fovRad * 0.5f);
            float width = height * targetCamera.aspect;

            Vector3 camPos = targetCamera.transform.position;
            Vector3 camForward = targetCamera.transform.forward;

            fadeTransform.position = camPos + camForward * distance;
            fadeTransform.rotation = targetCamera.transform.rotation;
            fadeTransform.localScale = new Vector3(width * 1.2f, height * 1.2f, 1f);
        }
    }

    private float GetFadeAlpha()
    {
        if (fadeRenderer == null)
        {
            // No renderer counts as fully clear.
            return 0f;
        }

        return fadeRenderer.color.a;
    }

    private void SetFadeAlpha(float alpha)
    {
        EnsureFadeObject();

        float clamped = Mathf.Clamp01(alpha);
        // RGB always comes from fadeColor; only alpha changes.
        Color c = fadeColor;
        c.a = clamped;

        fadeRenderer.color = c;
        // Deactivated once alpha is at or below 0.001, so a clear fade is not rendered.
        fadeRenderer.gameObject.SetActive(clamped > 0.001f);
    }
}
