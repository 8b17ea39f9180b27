/*
 * Plays game sound effects. Awake replaces every clip with the one from
 * NaturalAudioProfile.Current, or null when there is no profile, and sets up the one-shot source,
 * the rain ambient and a looping torch-crackle source. OnEnable and OnDisable subscribe and
 * unsubscribe controller events and settings changes. Update keeps the crackle's volume tied to
 * the flame fraction while a level is being played. PlayArrival, PlayHop and PlayBridge are public
 * entry points. openedGates makes each gate sound once per run; it is cleared on load and restart
 * and trimmed on undo.
 */
using System.Collections.Generic;
using Solnorel.Features;
using UnityEngine;

namespace Solnorel
{
    /// <summary>
    /// Звук, привязанный к событиям контроллера. Клипы назначаются в инспекторе — пустые просто молчат,
    /// так что проект собирается и без единого настоящего семпла.
    /// </summary>
    public class Sfx : MonoBehaviour
    {
        /// <summary>
        /// When not assigned, OnEnable looks for the first GameController in the scene.
        /// </summary>
        public GameController controller;
        /// <summary>
        /// Every one-shot effect goes through this source, which falls back to a sibling
        /// AudioSource.
        /// </summary>
        public AudioSource source;
        [Tooltip("Фоновый дождь. Запись и громкость задаются в NaturalAudio.")]
        public AudioSource ambient;
        /// <summary>
        /// Multiplied by GameSettings.Sfx for the one-shot source; the click sound uses it
        /// directly.
        /// </summary>
        [Header("Громкость")][Range(0, 1)] public float volume = 0.8f;

        [Header("Клипы (при запуске берутся из общего NaturalAudio)")]
        public AudioClip step;
        [Header("Клипы (при запуске берутся из общего NaturalAudio)")]
        public AudioClip splash, lampLit, grand, vent, bridge;
        [Header("Клипы (при запуске берутся из общего NaturalAudio)")]
        public AudioClip deny, click, undo, hint, win, fail;
        public AudioClip storm, stormFailed, brazier, key, gate;
        [HideInInspector] public float pitchJitter;

        /// <summary>
        /// May be null. The fire source is created only with a profile, which is why UpdateFire can
        /// read profile.fireVolume after its fire check.
        /// </summary>
        NaturalAudioProfile profile;
        AudioSource fire;
        /// <summary>
        /// Round-robin positions into the step and splash variant arrays. Both reset to 0 in
        /// ResetRun.
        /// </summary>
        int stepIndex;
        int splashIndex;
        /// <summary>
        /// The setting is persisted in ProgressStore, and assigning it reapplies audio settings
        /// immediately.
        /// </summary>
        public static bool Enabled { get => ProgressStore.SoundOn; set { ProgressStore.SoundOn = value; GameSettings.ApplyAudio(); } }

        void Awake()
        {
            if (!source) source = GetComponent<AudioSource>();
            profile = NaturalAudioProfile.Current;
            // Inspector values are replaced here, so without a profile every clip is null and Play
            // stays silent.
            step = profile ? profile.step : null;
            splash = profile ? profile.splash : null;
            lampLit = profile ? profile.lampLit : null;
            grand = profile ? profile.grand : null;
            // The vent clip is taken from the profile's refill clip.
            vent = profile ? profile.refill : null;
            bridge = profile ? profile.bridge : null;
            deny = profile ? profile.deny : null;
            click = profile ? profile.click : null;
            undo = profile ? profile.undo : null;
            hint = profile ? profile.hint : null;
            win = profile ? profile.win : null;
            fail = profile ? profile.fail : null;
            storm = profile ? profile.storm : null;
            stormFailed = profile ? profile.stormFailed : null;
            brazier = profile ? profile.brazier : null;
            key = profile ? profile.key : null;
            gate = profile ? profile.gate : null;
            pitchJitter = 0f;
            if (source)
            {
                // Effects use PlayOneShot, so the source must have no clip of its own and must not
                // autoplay.
                source.Stop();
                source.clip = null;
                source.playOnAwake = false;
                source.pitch = 1f;
            }
            GameSettings.ApplyAudio();
            if (profile)
            {
                profile.ConfigureRain(ambient, false);
                if (profile.fire)
                {
                    // Created as a child so that it is destroyed with this object.
                    var fireObj = new GameObject("Natural torch crackle");
                    fireObj.transform.SetParent(transform, false);
                    fire = fireObj.AddComponent<AudioSource>();
                    fire.clip = profile.fire;
                    fire.playOnAwake = false;
                    fire.loop = true;
                    fire.spatialBlend = 0f;
                    // Starts muted; UpdateFire decides the volume and when to play.
                    fire.volume = 0f;
                    fire.pitch = 1f;
                }
            } else if (ambient) { ambient.Stop(); ambient.clip = null; }
            // Sets the initial volumes and fire state before any settings change arrives.
            ApplyVolume();
        }

        void OnEnable()
        {
            GameSettings.Changed += ApplyVolume;
            if (!controller) controller = FindFirstObjectByType<GameController>();
            // Without a controller only the settings subscription is made, and the fire stays
            // silent.
            if (!controller) return;
            controller.Denied += OnDenied;
            controller.Clicked += OnClicked;
            controller.Undone += OnUndone;
            controller.HintChanged += OnHint;
            controller.Finished += OnFinished;
            controller.LevelLoaded += ResetRun;
            // Both a level load and a restart start a fresh run.
            controller.Restarted += ResetRun;
        }

        void OnDisable()
        {
            GameSettings.Changed -= ApplyVolume;
            // Silences the loop while disabled; Update resumes it once the component is enabled
            // again.
            if (fire) fire.Stop();
            if (!controller) return;
            controller.Denied -= OnDenied;
            controller.Clicked -= OnClicked;
            controller.Undone -= OnUndone;
            controller.HintChanged -= OnHint;
            controller.Finished -= OnFinished;
            controller.LevelLoaded -= ResetRun;
            controller.Restarted -= ResetRun;
        }

        void ApplyVolume()
        {
            if (source) source.volume = volume * GameSettings.Sfx;
            UpdateFire();
        }

        void Update() => UpdateFire();

        void UpdateFire()
        {
            if (!fire) return;
            // The crackle plays only on the play screen, during a running level, with a flame
            // above zero.
            bool play = controller && controller.Screen == GameScreen.Play && controller.State != null
                && controller.Status == GameStatus.Playing && controller.State.flame > 0;
            // The volume scales from 35% at an empty flame to 100% at a full one, times the
            // profile volume and the Sfx setting.
            fire.volume = play ? profile.fireVolume * Mathf.Lerp(0.35f, 1f, controller.FlameFrac) * GameSettings.Sfx : 0f;
            // The crackle is not started while the AudioListener is paused.
            if (play && !fire.isPlaying && !AudioListener.pause) fire.Play();
            else if (!play && fire.isPlaying) fire.Stop();
        }

        public void Play(AudioClip clip, float vol = 1f)
        {
            if (!clip || !source) return;
            // Resets any pitch change so that every effect plays at its natural pitch.
            source.pitch = 1f;
            source.PlayOneShot(clip, vol);
        }

        public void PlayArrival(StepEvents ev, int node = -1)
        {
            // Every arrival has a footstep at 0.8 gain, a splash when the Puddle flag is set.
            PlayFootstep((ev & StepEvents.Puddle) != 0, 0.8f);
            // Из бури, большого фонаря и фонаря звучит только самое важное.
            if ((ev & StepEvents.Storm) != 0) Play(storm);
            else if ((ev & StepEvents.Grand) != 0) Play(grand);
            else if ((ev & StepEvents.Lamp) != 0) Play(lampLit);
            // These flags are checked independently, so they stack on top of the sound chosen
            // above.
            if ((ev & StepEvents.StormFailed) != 0) Play(stormFailed);
            if ((ev & StepEvents.Vent) != 0) Play(vent);
            if ((ev & StepEvents.Brazier) != 0) Play(brazier);
            if ((ev & StepEvents.Key) != 0) Play(key);
            if ((ev & StepEvents.Gate) != 0)
            {
                // Without an explicit node, the player's current position stands in for the gate.
                if (node < 0 && controller && controller.State != null) node = controller.State.pos;
                // Звук только на первое открытие ворот; повторный проход через них молчит.
                if (node < 0 || !openedGates.ContainsKey(node))
                {
                    Play(gate);
                    // Stores the move count at opening so that OnUndone can tell which openings
                    // were undone; with no state, 0 is stored.
                    if (node >= 0) openedGates[node] = controller && controller.State != null ? controller.State.moves : 0;
                }
            }
        }

        void PlayFootstep(bool wet, float gain)
        {
            var variants = profile ? (wet ? profile.splashVariants : profile.stepVariants) : null;
            var clip = wet ? splash : step;
            int idx = wet ? splashIndex : stepIndex;
            // Picks the next non-null variant in turn. For example, with [a, null, c] and index 1,
            // slot 1 is skipped, c plays and the index wraps to 0. If every slot is null, the
            // single clip is used.
            if (variants != null && variants.Length > 0)
                for (int i = 0; i < variants.Length; i++)
                {
                    int current = idx % variants.Length;
                    idx = (current + 1) % variants.Length;
                    if (!variants[current]) continue;
                    clip = variants[current];
                    break;
                }
            // Only the array that was used advances, so steps and splashes cycle independently.
            if (wet) splashIndex = idx; else stepIndex = idx;
            Play(clip, gain);
        }

        /// <summary>
        /// A hop is a quiet dry step at 0.35 gain.
        /// </summary>
        public void PlayHop() => PlayFootstep(false, 0.35f);
        public void PlayBridge() => Play(bridge);

        void OnDenied() => Play(deny, 0.7f);
        /// <summary>
        /// The click goes through NaturalUiAudio instead of this source, scaled by volume.
        /// </summary>
        void OnClicked() { NaturalUiAudio.Play(click, 0.6f * volume); }

        // Ворота, чей звук уже сыграл: узел → номер хода, на котором они открылись.
        // Сбрасывается при загрузке и перезапуске уровня, откатывается отменой хода.
        readonly Dictionary<int, int> openedGates = new Dictionary<int, int>();

        void ResetRun()
        {
            openedGates.Clear();
            stepIndex = splashIndex = 0;
            // Cuts off any effect still sounding from the previous run.
            if (source) source.Stop();
        }

        // Ход назад разомкнул свою дверь — открытие снова настоящее.
        void OnUndone()
        {
            int now = controller && controller.State != null ? controller.State.moves : -1;
            // The keys are copied because entries are removed during the loop. For example, a gate
            // opened on move 5 is forgotten when undo returns to move 4, while one opened on move
            // 4 stays.
            foreach (var node in new List<int>(openedGates.Keys))
                if (openedGates[node] > now) openedGates.Remove(node);
            if (source) source.Stop();
            Play(undo, 0.8f);
        }

        void OnHint()
        {
            // Пустая подсказка — без звука.
            if (controller && controller.HintPath.Count > 0) Play(hint, 0.8f);
        }

        /// <summary>
        /// Any status other than Won plays the fail clip.
        /// </summary>
        void OnFinished(GameStatus s) => Play(s == GameStatus.Won ? win : fail);
    }
}
