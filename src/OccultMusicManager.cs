/*
 * Plays looping background music and swaps it for a randomly picked battle track while a battle
 * runs, as a single scene-wide instance. It listens to the battle manager's start, win and loss
 * events: a start fades the background to a pause and starts a battle clip from zero, and a finish
 * fades the battle clip out and resumes the background where it stopped. Each of the two child
 * AudioSources has at most one tracked volume-fade coroutine, so a new fade on a source cancels
 * the previous one. Turning music on or off goes through SetMusicEnabled, which checks the battle
 * phase to decide which track should sound.
 */
using System;
using System.Collections;
using UnityEngine;

public class OccultMusicManager : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private OccultBattleManager battleManager;

    [Header("Clips")]
    [SerializeField] private AudioClip backgroundClip;
    /// <summary>
    /// Null entries are allowed and are skipped when a battle clip is picked.
    /// </summary>
    [SerializeField] private AudioClip[] battleClips = new AudioClip[3];

    [Header("Audio Sources")]
    [SerializeField] private AudioSource backgroundSource;
    [SerializeField] private AudioSource battleSource;

    [Header("Settings")]
    [SerializeField] private bool playOnStart = true;
    [SerializeField] private bool musicEnabled = true;

    [SerializeField] private float backgroundVolume = 0.65f;
    [SerializeField] private float battleVolume = 0.75f;

    [Tooltip("Fade используется только при входе в бой и выходе из боя.")]
    [SerializeField] private float battleTransitionFadeDuration = 0.75f;

    [Header("Debug")]
    [SerializeField] private bool logMusic = false;

    /// <summary>
    /// Set in Awake by the first instance to wake and cleared in OnDestroy; later instances destroy
    /// their own GameObject.
    /// </summary>
    public static OccultMusicManager Instance { get; private set; }
    public bool MusicEnabled => musicEnabled;

    private Coroutine backgroundFadeRoutine;
    private Coroutine battleFadeRoutine;

    /// <summary>
    /// Guards against adding the handlers twice, since both OnEnable and Start call Subscribe.
    /// </summary>
    private bool subscribed;
    /// <summary>
    /// True between a battle start and its finish; while set, resuming the background leaves its
    /// volume alone instead of fading it up.
    /// </summary>
    private bool battleMusicActive;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        // Sources are created here, before OnEnable, so the first playback call always has both
        // AudioSources.
        EnsureSources();
    }

    private void OnEnable()
    {
        // A duplicate's Destroy is deferred, so it neither subscribes nor plays meanwhile.
        if (Instance != this)
            return;

        CacheRefs();
        Subscribe();

        if (playOnStart && musicEnabled)
            StartOrResumeBackgroundWithoutRestart();
    }

    private void Start()
    {
        if (Instance != this)
            return;

        // Repeated from OnEnable because the battle manager's Instance may not exist yet when
        // OnEnable runs; Subscribe and the background start both do nothing if already done.
        CacheRefs();
        Subscribe();

        if (playOnStart && musicEnabled)
            StartOrResumeBackgroundWithoutRestart();
    }

    private void OnDisable()
    {
        Unsubscribe();
    }

    private void OnDestroy()
    {
        Unsubscribe();

        if (Instance == this)
            Instance = null;
    }

    private void CacheRefs()
    {
        if (battleManager == null)
            battleManager = OccultBattleManager.Instance;
    }

    /// <summary>
    /// Any source not assigned in the inspector is created as a child object, and both are forced
    /// to loop without playing on awake.
    /// </summary>
    private void EnsureSources()
    {
        if (backgroundSource == null)
        {
            GameObject bgObj = new GameObject("BackgroundMusicSource");
            bgObj.transform.SetParent(transform, false);
            backgroundSource = bgObj.AddComponent<AudioSource>();
        }

        if (battleSource == null)
        {
            GameObject battleObj = new GameObject("BattleMusicSource");
            battleObj.transform.SetParent(transform, false);
            battleSource = battleObj.AddComponent<AudioSource>();
        }

        backgroundSource.loop = true;
        backgroundSource.playOnAwake = false;

        battleSource.loop = true;
        battleSource.playOnAwake = false;
    }

    private void Subscribe()
    {
        if (subscribed)
            return;

        CacheRefs();

        if (battleManager == null)
            return;

        // Removing the handlers before adding them keeps each one registered at most once on the
        // manager.
        battleManager.OnBattleStarted -= HandleBattleStarted;
        battleManager.OnBattleWon -= HandleBattleFinished;
        battleManager.OnBattleLost -= HandleBattleFinished;

        battleManager.OnBattleStarted += HandleBattleStarted;
        battleManager.OnBattleWon += HandleBattleFinished;
        battleManager.OnBattleLost += HandleBattleFinished;

        subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!subscribed)
            return;

        // The flag is cleared even if the manager is gone, so a later Subscribe can register
        // again.
        if (battleManager != null)
        {
            battleManager.OnBattleStarted -= HandleBattleStarted;
            battleManager.OnBattleWon -= HandleBattleFinished;
            battleManager.OnBattleLost -= HandleBattleFinished;
        }

        subscribed = false;
    }

    private void HandleBattleStarted(OccultBattleState battle)
    {
        if (!musicEnabled)
            return;

        Log("Battle started. Switching to battle music.");
        battleMusicActive = true;
        // The background keeps its clip position because it ends paused, not stopped, and so can
        // continue after the battle.
        FadeBackgroundToPause();
        PlayRandomBattleMusicFresh();
    }

    private void HandleBattleFinished(OccultBattleState battle)
    {
        if (!musicEnabled)
            return;

        Log("Battle finished. Returning to background music.");
        battleMusicActive = false;
        FadeOutBattleMusicAndStop();
        ResumeBackgroundAfterBattle();
    }

    public void ToggleMusic()
    {
        SetMusicEnabled(!musicEnabled);
    }

    public void MusicOn()
    {
        SetMusicEnabled(true);
    }

    public void MusicOff()
    {
        SetMusicEnabled(false);
    }

    public void SetMusicEnabled(bool enabled)
    {
        // Turning music off stops both sources at once, with no fade, and cancels any running
        // fades.
        musicEnabled = enabled;

        if (!musicEnabled)
        {
            StopAllMusic();
            return;
        }

        // Enabling during an ongoing battle starts a new random battle clip rather than resuming
        // the background.
        if (IsBattleCurrentlyActive())
        {
            battleMusicActive = true;
            FadeBackgroundToPause();
            PlayRandomBattleMusicFresh();
            return;
        }

        battleMusicActive = false;
        StartOrResumeBackgroundWithoutRestart();
    }

    private bool IsBattleCurrentlyActive()
    {
        CacheRefs();

        if (battleManager == null)
            return false;

        if (!battleManager.HasBattle)
            return false;

        OccultBattleState battle = battleManager.CurrentBattle;
        if (battle == null)
            return false;

        // Intro, Won and Lost count as no battle; every other phase means battle music should
        // play.
        if (battle.phase == BattlePhase.Intro)
            return false;

        if (battle.phase == BattlePhase.Won)
            return false;

        if (battle.phase == BattlePhase.Lost)
            return false;

        return true;
    }

    private void StartOrResumeBackgroundWithoutRestart()
    {
        EnsureSources();

        if (backgroundClip == null)
            return;

        if (backgroundSource.clip != backgroundClip)
            backgroundSource.clip = backgroundClip;

        backgroundSource.loop = true;

        // UnPause continues a source paused by FadeBackgroundToPause from the same spot; if the
        // source was stopped or never started, it stays silent, so Play starts it from the
        // beginning.
        if (!backgroundSource.isPlaying)
        {
            backgroundSource.UnPause();

            if (!backgroundSource.isPlaying)
                backgroundSource.Play();
        }

        // The fade starts from the source's current volume, so after StopAllMusic set it to 0 this
        // is a fade-in up to backgroundVolume.
        if (!battleMusicActive)
            FadeAudioSource(backgroundSource, backgroundVolume, battleTransitionFadeDuration, false, false);
    }

    private void FadeBackgroundToPause()
    {
        EnsureSources();

        if (backgroundSource == null)
            return;

        if (backgroundClip != null && backgroundSource.clip == null)
            backgroundSource.clip = backgroundClip;

        // The background is started if needed so that it ends up paused, at a resumable position,
        // once the fade reaches 0.
        if (backgroundClip != null && !backgroundSource.isPlaying)
            backgroundSource.Play();

        FadeAudioSource(backgroundSource, 0f, battleTransitionFadeDuration, true, false);
    }

    private void ResumeBackgroundAfterBattle()
    {
        EnsureSources();

        if (backgroundClip == null)
            return;

        if (backgroundSource.clip != backgroundClip)
            backgroundSource.clip = backgroundClip;

        backgroundSource.loop = true;
        backgroundSource.UnPause();

        if (!backgroundSource.isPlaying)
            backgroundSource.Play();

        FadeAudioSource(backgroundSource, backgroundVolume, battleTransitionFadeDuration, false, false);
    }

    private void PlayRandomBattleMusicFresh()
    {
        EnsureSources();

        AudioClip clip = PickBattleClip();
        if (clip == null)
            return;

        // Stop, then time 0 and volume 0, make every battle entry restart the clip and fade in
        // from silence.
        battleSource.Stop();
        battleSource.clip = clip;
        battleSource.loop = true;
        battleSource.time = 0f;
        battleSource.volume = 0f;
        battleSource.Play();

        FadeAudioSource(battleSource, battleVolume, battleTransitionFadeDuration, false, false);
    }

    private AudioClip PickBattleClip()
    {
        if (battleClips == null || battleClips.Length == 0)
            return null;

        // Two passes let the random choice be spread evenly over the non-null clips only.
        int validCount = 0;

        for (int i = 0; i < battleClips.Length; i++)
        {
            if (battleClips[i] != null)
                validCount++;
        }

        if (validCount <= 0)
            return null;

        // The int overload's upper bound is exclusive. With clips [A, null, C], validCount is 2,
        // so targetIndex is 0 or 1; for 1 the second pass skips null and returns C.
        int targetIndex = UnityEngine.Random.Range(0, validCount);
        int currentValidIndex = 0;

        for (int i = 0; i < battleClips.Length; i++)
        {
            if (battleClips[i] == null)
                continue;

            if (currentValidIndex == targetIndex)
                return battleClips[i];

            currentValidIndex++;
        }

        return null;
    }

    private void FadeOutBattleMusicAndStop()
    {
        if (battleSource == null)
            return;

        // The clip is stopped, not paused, after reaching 0, so the next battle always starts a
        // fresh clip.
        FadeAudioSource(battleSource, 0f, battleTransitionFadeDuration, false, true);
    }

    private void StopAllMusic()
    {
        if (backgroundFadeRoutine != null)
            StopCoroutine(backgroundFadeRoutine);

        if (battleFadeRoutine != null)
            StopCoroutine(battleFadeRoutine);

        backgroundFadeRoutine = null;
        battleFadeRoutine = null;

        if (backgroundSource != null)
        {
            backgroundSource.Stop();
            backgroundSource.volume = 0f;
        }

        if (battleSource != null)
        {
            battleSource.Stop();
            battleSource.volume = 0f;
        }

        battleMusicActive = false;
    }

    private void FadeAudioSource(AudioSource source, float targetVolume, float duration, bool pauseAtEnd, bool stopAtEnd)
    {
        if (source == null)
            return;

        // Only one fade per source is kept: a new fade stops the old one, so a pause or stop
        // queued by an unfinished fade-out never fires once a fade-in replaces it.
        if (source == backgroundSource)
        {
            if (backgroundFadeRoutine != null)
                StopCoroutine(backgroundFadeRoutine);

            backgroundFadeRoutine = StartCoroutine(FadeRoutine(source, targetVolume, duration, pauseAtEnd, stopAtEnd));
        }
        else if (source == battleSource)
        {
            if (battleFadeRoutine != null)
                StopCoroutine(battleFadeRoutine);

            battleFadeRoutine = StartCoroutine(FadeRoutine(source, targetVolume, duration, pauseAtEnd, stopAtEnd));
        }
        else
        {
            // Fades on any other source are not tracked and cannot be cancelled by later calls.
            StartCoroutine(FadeRoutine(source, targetVolume, duration, pauseAtEnd, stopAtEnd));
        }
    }

    private IEnumerator FadeRoutine(AudioSource source, float targetVolume, float duration, bool pauseAtEnd, bool stopAtEnd)
    {
        if (source == null)
            yield break;

        // Volume is interpolated from the value at the start of the fade, not from 0 or 1, so a
        // fade cut off halfway continues smoothly.
        float startVolume = source.volume;

        // A duration of zero or less applies the target volume and the pause or stop right away,
        // without waiting a frame.
        if (duration <= 0f)
        {
            source.volume = targetVolume;

            if (pauseAtEnd)
                source.Pause();

            if (stopAtEnd)
                source.Stop();

            yield break;
        }

        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // Time.deltaTime follows Time.timeScale, so at timeScale 0 the fade does not progress.
            // For example, from 0 to 0.75 over 0.75 s, after 0.25 s normalized is about 0.33 and
            // volume 0.25.
            float normalized = Mathf.Clamp01(elapsed / duration);
            source.volume = Mathf.Lerp(startVolume, targetVolume, normalized);
            yield return null;
        }

        // Setting the exact target covers any rounding left by the last Lerp step.
        source.volume = targetVolume;

        if (pauseAtEnd)
            source.Pause();

        if (stopAtEnd)
            source.Stop();
    }

    private void Log(string message)
    {
        // Output goes to the Unity console only when logMusic is set in the inspector.
        if (!logMusic)
            return;

        Debug.Log("[OccultMusicManager] " + message);
    }
}
