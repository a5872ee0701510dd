/*
 * Mirrors the battle and run managers' state onto two HP bars, an enemy name label and a row of
 * attempt sprites. Unassigned references are filled from the managers' static Instance, then
 * handlers are attached. After that, battle events push HP values through ApplyBattle, and run
 * events update attempts and enemy visibility. Refresh pulls the same state on demand: from the
 * context menu, from OnValidate in edit mode, and on enable and start. ShouldShowEnemy decides
 * enemy visibility from the run's flow mode and the battle phase. ApplyEnemyVisibility then
 * toggles either the configured root objects or the bar and label themselves.
 */
using UnityEngine;
using TMPro;

public class BattleHpBars : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private OccultBattleManager battleManager;
    [SerializeField] private OccultRunManager runManager;
    [SerializeField] private HpBar2D playerBar;
    [SerializeField] private HpBar2D enemyBar;
    [SerializeField] private TMP_Text enemyNameTmp;

    [Header("Enemy Visibility")]
    [SerializeField] private bool hideEnemyOutsideBattle = true;
    /// <summary>
    /// Hides the enemy bar and name while the battle phase is Won, Lost or None.
    /// </summary>
    [SerializeField] private bool hideEnemyWhenBattleFinished = true;
    [Tooltip("Если задан, скрывается этот объект. Если не задан, скрывается enemyBar.gameObject.")]
    [SerializeField] private GameObject enemyHpRoot;
    [Tooltip("Если задан, скрывается этот объект. Если не задан, скрывается enemyNameTmp.gameObject.")]
    [SerializeField] private GameObject enemyNameRoot;

    [Header("Attempts Sprites")]
    [SerializeField] private SpriteRenderer[] attemptSprites;
    /// <summary>
    /// Switches the attempts display from one sprite per attempt to a single sprite whose image is
    /// picked from attemptStateImages by the number of spent attempts.
    /// </summary>
    [SerializeField] private bool useAttemptStateImages;
    /// <summary>
    /// In state-image mode, every sprite after the first is deactivated when this is true;
    /// otherwise they stay active in the spent color.
    /// </summary>
    [SerializeField] private bool hideExtraAttemptSpritesInStateMode = true;
    [SerializeField] private Sprite[] attemptStateImages;
    [SerializeField] private Color activeAttemptColor = Color.white;
    [SerializeField] private Color spentAttemptColor = new Color(1f, 1f, 1f, 0.22f);
    [SerializeField] private bool hideSpentAttemptSprites = false;

    [Header("Behaviour")]
    [SerializeField] private bool snapImmediatelyOnBattleStart = true;
    /// <summary>
    /// When true, a missing battle zeroes both bars and blanks the name instead of leaving the last
    /// battle's values on screen.
    /// </summary>
    [SerializeField] private bool clearBarsWhenNoBattle = false;

    private void Awake()
    {
        CacheRefs();
    }

    private void OnEnable()
    {
        CacheRefs();
        // Subscribing before Refresh means events raised from here on update the display, while
        // Refresh covers state that already existed.
        Subscribe();
        Refresh();
    }

    private void Start()
    {
        // Start subscribes and refreshes again so the bars pick up managers whose Instance was set
        // after OnEnable; Subscribe keeps one subscription each.
        CacheRefs();
        Subscribe();
        Refresh();
    }

    private void OnDisable()
    {
        // Unsubscribe uses the references cached now, so a disabled component gets no updates and
        // catches up through Refresh on the next OnEnable.
        Unsubscribe();
    }

    private void OnValidate()
    {
        CacheRefs();

        // In edit mode this shows inspector changes at once; during play, events and explicit
        // Refresh calls drive the display.
        if (!Application.isPlaying)
        {
            Refresh();
        }
    }

    [ContextMenu("Refresh HP Bars")]
    public void Refresh()
    {
        CacheRefs();

        // A manager that reports HasBattle but returns a null CurrentBattle is treated the same as
        // no battle.
        OccultBattleState battle = battleManager != null ? battleManager.CurrentBattle : null;

        if (battleManager == null || !battleManager.HasBattle || battle == null)
        {
            // Attempts still refresh on this path because they come from the run, which can exist
            // without a battle.
            if (clearBarsWhenNoBattle)
                ClearBars();

            ApplyEnemyVisibility(false);
            RefreshAttempts();
            return;
        }

        // Polling always animates; only the started event can snap the bars.
        ApplyBattle(battle, immediate: false);
    }

    private void CacheRefs()
    {
        // Inspector assignments win, and the singleton is only a fallback. It stays null if the
        // manager has not set Instance yet, which is why later calls retry.
        if (battleManager == null)
            battleManager = OccultBattleManager.Instance;

        if (runManager == null)
            runManager = OccultRunManager.Instance;
    }

    private void Subscribe()
    {
        if (battleManager != null)
        {
            // Removing first makes Subscribe repeatable, since removing a delegate that is not
            // attached does nothing; two calls still leave one handler per event.
            battleManager.OnBattleStarted -= HandleBattleStarted;
            battleManager.OnBattleChanged -= HandleBattleChanged;
            // Won and Lost reuse the change handler, so the final HP values are drawn and
            // ShouldShowEnemy sees the finished phase.
            battleManager.OnBattleWon -= HandleBattleChanged;
            battleManager.OnBattleLost -= HandleBattleChanged;

            battleManager.OnBattleStarted += HandleBattleStarted;
            battleManager.OnBattleChanged += HandleBattleChanged;
            battleManager.OnBattleWon += HandleBattleChanged;
            battleManager.OnBattleLost += HandleBattleChanged;
        }

        if (runManager != null)
        {
            runManager.OnRunStarted -= HandleRunChanged;
            runManager.OnRunChanged -= HandleRunChanged;
            runManager.OnRunWon -= HandleRunChanged;
            runManager.OnRunLost -= HandleRunChanged;

            runManager.OnRunStarted += HandleRunChanged;
            runManager.OnRunChanged += HandleRunChanged;
            runManager.OnRunWon += HandleRunChanged;
            runManager.OnRunLost += HandleRunChanged;
        }
    }

    private void Unsubscribe()
    {
        if (battleManager != null)
        {
            battleManager.OnBattleStarted -= HandleBattleStarted;
            battleManager.OnBattleChanged -= HandleBattleChanged;
            battleManager.OnBattleWon -= HandleBattleChanged;
            battleManager.OnBattleLost -= HandleBattleChanged;
        }

        if (runManager != null)
        {
            runManager.OnRunStarted -= HandleRunChanged;
            runManager.OnRunChanged -= HandleRunChanged;
            runManager.OnRunWon -= HandleRunChanged;
            runManager.OnRunLost -= HandleRunChanged;
        }
    }

    private void HandleBattleStarted(OccultBattleState battle)
    {
        ApplyBattle(battle, snapImmediatelyOnBattleStart);
    }

    private void HandleBattleChanged(OccultBattleState battle)
    {
        ApplyBattle(battle, immediate: false);
    }

    private void HandleRunChanged(OccultRunState run)
    {
        // Run events only update attempts and enemy visibility; the HP bars are left to battle
        // events.
        RefreshAttempts();

        if (run == null)
        {
            ApplyEnemyVisibility(false);
            return;
        }

        // This checks the run passed by the event; ShouldShowEnemy repeats the check against
        // runManager.CurrentRun.
        if (hideEnemyOutsideBattle && run.flowMode != RunFlowMode.Battle)
        {
            ApplyEnemyVisibility(false);
            return;
        }

        OccultBattleState battle = battleManager != null ? battleManager.CurrentBattle : null;
        // With no current battle, ShouldShowEnemy returns false, so the enemy stays hidden even in
        // Battle flow mode.
        ApplyEnemyVisibility(ShouldShowEnemy(battle));
    }

    private void ApplyBattle(OccultBattleState battle, bool immediate)
    {
        if (battle == null)
        {
            if (clearBarsWhenNoBattle)
                ClearBars();

            ApplyEnemyVisibility(false);
            RefreshAttempts();
            return;
        }

        if (playerBar != null)
        {
            playerBar.SetHp(
                battle.playerHp,
                battle.playerMaxHp,
                immediate
            );
        }

        if (enemyBar != null)
        {
            enemyBar.SetHp(
                battle.enemyHp,
                battle.enemyMaxHp,
                immediate
            );
        }

        if (enemyNameTmp != null)
        {
            // An empty or whitespace enemyTitle falls back to a fixed default name, so the label
            // is not blank during a battle.
            enemyNameTmp.text = string.IsNullOrWhiteSpace(battle.enemyTitle)
                ? "Монстр"
                : battle.enemyTitle;
        }

        ApplyEnemyVisibility(ShouldShowEnemy(battle));
        RefreshAttempts();
    }

    /// <summary>
    /// With no current run the flow-mode check is skipped, so visibility then depends only on the
    /// battle and its phase.
    /// </summary>
    private bool ShouldShowEnemy(OccultBattleState battle)
    {
        if (battle == null)
            return false;

        OccultRunState run = runManager != null ? runManager.CurrentRun : null;
        if (hideEnemyOutsideBattle && run != null && run.flowMode != RunFlowMode.Battle)
            return false;

        if (hideEnemyWhenBattleFinished)
        {
            if (battle.phase == BattlePhase.Won ||
                battle.phase == BattlePhase.Lost ||
                battle.phase == BattlePhase.None)
            {
                return false;
            }
        }

        return true;
    }

    private void ApplyEnemyVisibility(bool visible)
    {
        // An assigned root object is toggled in place of the bar or label, which lets a larger
        // object containing them be shown and hidden together.
        GameObject hpTarget = enemyHpRoot != null
            ? enemyHpRoot
            : enemyBar != null
                ? enemyBar.gameObject
                : null;

        GameObject nameTarget = enemyNameRoot != null
            ? enemyNameRoot
            : enemyNameTmp != null
                ? enemyNameTmp.gameObject
                : null;

        if (hpTarget != null && hpTarget.activeSelf != visible)
            hpTarget.SetActive(visible);

        if (nameTarget != null && nameTarget.activeSelf != visible)
            nameTarget.SetActive(visible);
    }

    private void RefreshAttempts()
    {
        if (attemptSprites == null || attemptSprites.Length == 0)
            return;

        OccultRunState run = runManager != null ? runManager.CurrentRun : null;

        // Without a run both counts are 0. In pip mode every sprite is then hidden, and in state
        // mode the first image is shown in the spent color.
        int current = run != null ? run.currentAttempts : 0;
        int max = run != null ? run.maxAttempts : 0;

        if (useAttemptStateImages)
        {
            RefreshAttemptStateImage(current, max);
            return;
        }

        RefreshAttemptPips(current, max);
    }

    private void RefreshAttemptPips(int currentAttempts, int maxAttempts)
    {
        for (int i = 0; i < attemptSprites.Length; i++)
        {
            SpriteRenderer sr = attemptSprites[i];

            if (sr == null)
                continue;

            // Example with maxAttempts 3, currentAttempts 1 and four sprites. Index 0 is active in
            // activeAttemptColor. Indices 1 and 2 are spent in spentAttemptColor, unless
            // hideSpentAttemptSprites hides them. Index 3 is hidden as beyond the maximum.
            bool visible = i < maxAttempts;
            bool active = i < currentAttempts;

            sr.gameObject.SetActive(visible && (active || !hideSpentAttemptSprites));
            sr.color = active ? activeAttemptColor : spentAttemptColor;
        }
    }

    private void RefreshAttemptStateImage(int currentAttempts, int maxAttempts)
    {
        // Element 0 is the only renderer that shows the state image; the loop below sets
        // visibility and tint for all elements, and element 0's image and final tint are applied
        // after it.
        SpriteRenderer stateRenderer = attemptSprites[0];

        for (int i = 0; i < attemptSprites.Length; i++)
        {
            SpriteRenderer sr = attemptSprites[i];

            if (sr == null)
                continue;

            bool visible = i == 0 || !hideExtraAttemptSpritesInStateMode;
            sr.gameObject.SetActive(visible);
            sr.color = i == 0 ? activeAttemptColor : spentAttemptColor;
        }

        if (stateRenderer == null)
            return;

        stateRenderer.gameObject.SetActive(true);

        if (attemptStateImages == null || attemptStateImages.Length == 0)
            return;

        // attempts: 3,2,1 -> 0,1,2 ; 0 is a safety state if maxAttempts was not clamped in data.
        int index = Mathf.Clamp(Mathf.Max(0, maxAttempts - currentAttempts), 0, attemptStateImages.Length - 1);
        stateRenderer.sprite = attemptStateImages[index];
        stateRenderer.color = maxAttempts > 0 ? activeAttemptColor : spentAttemptColor;
    }

    private void ClearBars()
    {
        if (playerBar != null)
            playerBar.SetHpImmediate(0, 0);

        if (enemyBar != null)
            enemyBar.SetHpImmediate(0, 0);

        if (enemyNameTmp != null)
            enemyNameTmp.text = "";

        RefreshAttempts();
    }
}
