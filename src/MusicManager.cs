/*
 * Plays looping background music and swaps in a randomly chosen battle track when the battle
 * manager reports a battle starting. When that battle is won or lost, it crossfades back to the
 * background track. A single instance is kept in a static property, and later copies destroy
 * themselves in Awake. Two child AudioSources are created on demand. Each fade goes through
 * FadeAudioSource, which keeps one tracked coroutine per source so that a new fade cancels the old
 * one. Turning music off stops both sources and their fades, and battle events are ignored while
 * it is off.
 */
using System.Collections;
using UnityEngine;

public class MusicManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance in Awake, and cleared in OnDestroy only while it still points at
    /// this object.
    /// </summary>
    public static MusicManager Instance { get; private set; }

    [Header("Refs")]
    [SerializeField] private OccultBattleManager battleManager;

    [Header("Clips")]
    [SerializeField] private AudioClip backgroundClip;
    /// <summary>
    /// Null slots are skipped when picking, so with two of the three slots filled, each filled clip
    /// has an even chance.
    /// </summary>
    [SerializeField] private AudioClip[] battleClips = new AudioClip[3];

    [Header("Audio Sources")]
    [SerializeField] private AudioSource backgroundSource;
    [SerializeField] private AudioSource battleSource;

    [Header("Settings")]
    [SerializeField] private bool playOnStart = true;
    [SerializeField] private bool musicEnabled = true;


    /// <summary>
    /// These volumes are fade targets. fadeDuration is in seconds of scaled time, and zero or less
    /// applies the target at once.
    /// </summary>
    [SerializeField] private float backgroundVolume = 0.65f;
    [SerializeField] private float battleVolume = 0.75f;
    [SerializeField] private float fadeDuration = 0.75f;

    /// <summary>
    /// Handles to the running fade on each source, so a new fade can stop the previous one instead
    /// of two coroutines fighting over one volume.
    /// </summary>
    private Coroutine backgroundFadeRoutine;
    private Coroutine battleFadeRoutine;

    public bool MusicEnabled => musicEnabled;

    private void Awake()
    {
        // A second manager destroys its own GameObject and returns before creating any sources.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        EnsureSources();
    }

    private void Start()
    {
        // A duplicate's Destroy is deferred, so it neither subscribes nor plays meanwhile.
        if (Instance != this)
        {
            return;
        }

        CacheRefs();
        Subscribe();

        if (playOnStart && musicEnabled)
        {
            StartBackgroundMusic();
        }
    }

    /// <summary>
    /// Unity calls this after Awake but before Start on the first enable. Start repeats CacheRefs
    /// and Subscribe, which picks up a battle manager that could not be found here.
    /// </summary>
    private void OnEnable()
    {
        if (Instance != this)
        {
            return;
        }

        CacheRefs();
        Subscribe();
    }

    /// <summary>
    /// Handlers are removed while disabled so no battle event reaches a disabled manager. OnEnable
    /// adds them back.
    /// </summary>
    private void OnDisable()
    {
        Unsubscribe();
    }

    private void OnDestroy()
    {
        Unsubscribe();

        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// An inspector reference wins. Otherwise this falls back to the static Instance, and while
    /// that is still null, Subscribe and Unsubscribe do nothing.
    /// </summary>
    private void CacheRefs()
    {
        if (battleManager == null)
        {
            battleManager = OccultBattleManager.Instance;
        }
    }

    /// <summary>
    /// Called before each playback step, so a missing source is rebuilt as a child of this object
    /// rather than left null.
    /// </summary>
    private void EnsureSources()
    {
        if (backgroundSource == null)
        {
            GameObject go = new GameObject("BackgroundMusicSource");
            go.transform.SetParent(transform, false);
            backgroundSource = go.AddComponent<AudioSource>();
        }

        if (battleSource == null)
        {
            GameObject go = new GameObject("BattleMusicSource");
            go.transform.SetParent(transform, false);
            battleSource = go.AddComponent<AudioSource>();
        }

        // A source that is not playing is set to 0, so it fades up from silence. A playing one
        // keeps its level, so a fade-out starts from where it is.
        backgroundSource.loop = true;
        backgroundSource.playOnAwake = false;

        if (!backgroundSource.isPlaying)
        {
            backgroundSource.volume = 0f;
        }

        battleSource.loop = true;
        battleSource.playOnAwake = false;

        if (!battleSource.isPlaying)
        {
            battleSource.volume = 0f;
        }
    }

    private void Subscribe()
    {
        if (battleManager == null)
        {
            return;
        }

        // Removing before adding keeps exactly one copy of each handler, even though Subscribe
        // runs from both OnEnable and Start. Removing a delegate that was never added does
        // nothing.
        battleManager.OnBattleStarted -= HandleBattleStarted;
        battleManager.OnBattleWon -= HandleBattleFinished;
        battleManager.OnBattleLost -= HandleBattleFinished;

        battleManager.OnBattleStarted += HandleBattleStarted;
        battleManager.OnBattleWon += HandleBattleFinished;
        battleManager.OnBattleLost += HandleBattleFinished;
    }

    private void Unsubscribe()
    {
        if (battleManager == null)
        {
            return;
        }

        battleManager.OnBattleStarted -= HandleBattleStarted;
        battleManager.OnBattleWon -= HandleBattleFinished;
        battleManager.OnBattleLost -= HandleBattleFinished;
    }

    /// <summary>
    /// The background fades to silence and pauses, keeping its position, while the battle track
    /// starts fresh.
    /// </summary>
    private void HandleBattleStarted(OccultBattleState battle)
    {
        if (!musicEnabled)
        {
            return;
        }

        PauseBackgroundForBattle();
        PlayRandomBattleMusicFresh();
    }

    /// <summary>
    /// Both fades run at the same time over fadeDuration, giving a crossfade.
    /// </summary>
    private void HandleBattleFinished(OccultBattleState battle)
    {
        if (!musicEnabled)
        {
            return;
        }

        FadeOutBattleMusicAndStop();
        ResumeBackgroundOutsideBattle();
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

    /// <summary>
    /// Enabling only brings back background music. Battle music starts again only on the next
    /// battle-start event.
    /// </summary>
    public void SetMusicEnabled(bool enabled)
    {
        musicEnabled = enabled;

        if (!musicEnabled)
        {
            StopAllMusic();
            return;
        }

        StartBackgroundMusic();
    }

    private void StartBackgroundMusic()
    {
        EnsureSources();

        if (backgroundClip == null)
        {
            return;
        }

        backgroundSource.clip = backgroundClip;
        backgroundSource.loop = true;

        if (!backgroundSource.isPlaying)
        {
            backgroundSource.Play();
        }

        FadeAudioSource(backgroundSource, backgroundVolume, fadeDuration, false, false);
    }

    private void PauseBackgroundForBattle()
    {
        EnsureSources();

        if (backgroundSource == null)
        {
            return;
        }

        // pauseAtEnd keeps the playback position so ResumeBackgroundOutsideBattle can continue
        // from there.
        FadeAudioSource(backgroundSource, 0f, fadeDuration, true, false);
    }

    private void ResumeBackgroundOutsideBattle()
    {
        EnsureSources();

        if (backgroundClip == null)
        {
            return;
        }

        if (backgroundSource.clip != backgroundClip)
        {
            backgroundSource.clip = backgroundClip;
        }

        // UnPause continues a paused track from where it stopped. If the source was stopped
        // instead, it is still not playing afterwards, and the next check starts it with Play.
        if (!backgroundSource.isPlaying)
        {
            backgroundSource.UnPause();
        }

        if (!backgroundSource.isPlaying)
        {
            backgroundSource.Play();
        }

        // If the battle ends before the pause fade finishes, this fade cancels it, so the pending
        // Pause never happens and the volume rises from its current level.
        FadeAudioSource(backgroundSource, backgroundVolume, fadeDuration, false, false);
    }

    private void PlayRandomBattleMusicFresh()
    {
        EnsureSources();

        AudioClip clip = PickBattleClip();

        if (clip == null)
        {
            return;
        }

        // Stopping and rewinding makes each battle begin at the track start from silence.
        // FadeAudioSource then cancels any earlier fade-out, so its stop at the end cannot cut off
        // the new track.
        battleSource.Stop();
        battleSource.clip = clip;
        battleSource.loop = true;
        battleSource.time = 0f;
        battleSource.volume = 0f;
        battleSource.Play();

        FadeAudioSource(battleSource, battleVolume, fadeDuration, false, false);
    }

    /// <summary>
    /// Makes two passes: the first counts the non-null clips, and the second walks to the randomly
    /// chosen one. For [A, null, C], validCount is 2 and Random.Range(0, 2) gives 0 or 1, so 1
    /// skips the null and returns C.
    /// </summary>
    private AudioClip PickBattleClip()
    {
        if (battleClips == null || battleClips.Length == 0)
        {
            return null;
        }

        int validCount = 0;

        for (int i = 0; i < battleClips.Length; i++)
        {
            if (battleClips[i] != null)
            {
                validCount++;
            }
        }

        if (validCount <= 0)
        {
            return null;
        }

        int randomIndex = Random.Range(0, validCount);
        int currentValidIndex = 0;

        for (int i = 0; i < battleClips.Length; i++)
        {
            if (battleClips[i] == null)
            {
                continue;
            }

            if (currentValidIndex == randomIndex)
            {
                return battleClips[i];
            }

            currentValidIndex++;
        }

        return null;
    }

    private void FadeOutBattleMusicAndStop()
    {
        if (battleSource == null)
        {
            return;
        }

        FadeAudioSource(battleSource, 0f, fadeDuration, false, true);
    }

    /// <summary>
    /// Fades are cancelled before stopping, otherwise a running fade could raise the volume again
    /// or pause the source afterwards.
    /// </summary>
    private void StopAllMusic()
    {
        if (backgroundFadeRoutine != null)
        {
            StopCoroutine(backgroundFadeRoutine);
        }

        if (battleFadeRoutine != null)
        {
            StopCoroutine(battleFadeRoutine);
        }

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
    }

    private void FadeAudioSource(
        AudioSource source,
        float targetVolume,
        float duration,
        bool pauseAtEnd,
        bool stopAtEnd)
    {
        if (source == null)
        {
            return;
        }

        // Compares object identity to decide which handle to replace. Any other source gets a
        // coroutine that is not tracked.
        if (source == backgroundSource)
        {
            if (backgroundFadeRoutine != null)
            {
                StopCoroutine(backgroundFadeRoutine);
            }

            backgroundFadeRoutine = StartCoroutine(FadeRoutine(source, targetVolume, duration, pauseAtEnd, stopAtEnd));
            return;
        }

        if (source == battleSource)
        {
            if (battleFadeRoutine != null)
            {
                StopCoroutine(battleFadeRoutine);
            }

            battleFadeRoutine = StartCoroutine(FadeRoutine(source, targetVolume, duration, pauseAtEnd, stopAtEnd));
            return;
        }

        StartCoroutine(FadeRoutine(source, targetVolume, duration, pauseAtEnd, stopAtEnd));
    }

    private IEnumerator FadeRoutine(
        AudioSource source,
        float targetVolume,
        float duration,
        bool pauseAtEnd,
        bool stopAtEnd)
    {
        if (source == null)
        {
            yield break;
        }

        // Starting from the current volume lets an interrupted fade carry on smoothly. For
        // example, a background cut off at 0.3 during its fade-out resumes from 0.3 up to 0.65.
        float startVolume = source.volume;

        if (duration <= 0f)
        {
            source.volume = targetVolume;

            if (pauseAtEnd)
            {
                source.Pause();
            }

            if (stopAtEnd)
            {
                source.Stop();
            }

            yield break;
        }

        float elapsed = 0f;

        // With a duration of 0.75 and frames of 0.25, t steps through 1/3, 2/3 and 1, so the loop
        // ends on the frame that reaches the target.
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            source.volume = Mathf.Lerp(startVolume, targetVolume, t);
            yield return null;
        }

        // Sets the exact target in case the last lerp step fell short.
        source.volume = targetVolume;

        // Pause and Stop happen only when the fade runs to completion. A fade stopped through
        // StopCoroutine never reaches them.
        if (pauseAtEnd)
        {
            source.Pause();
        }

        if (stopAtEnd)
        {
            source.Stop();
        }
    }
}
