/*
 * Plays one looping theme per kind of scene from a single object that survives scene loads. Two
 * audio sources take turns: a new theme starts on one while the other fades out, and mix splits
 * the level between them. The level is trackVolume times the Music setting, and it is reapplied on
 * every settings change.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Solnorel.Features
{
    /// <summary>Живёт между сценами: меню, обучение и ночь звучат без стыков, со своей темой на каждую.</summary>
    public sealed class MusicPlayer : MonoBehaviour
    {
        static MusicPlayer instance;
        AudioSource current, fading;            // пара источников под плавную смену темы
        AudioClip menu, night, tutorial;
        [Range(0f, 1f)] public float trackVolume = .55f;
        public float fadeSeconds = 1.6f;
        Coroutine fade;

        public static void Ensure()
        {
            // There is at most one player; it is created on the first call and kept across scenes.
            if (instance) return;
            var host = new GameObject("Music (persistent)");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<MusicPlayer>();
        }

        void Awake()
        {
            current = MakeSource();
            fading = MakeSource();
            // Without an audio profile every clip is null, so every scene stays silent.
            var profile = NaturalAudioProfile.Current;
            menu = profile ? profile.menuMusic : null;
            night = profile ? profile.nightMusic : null;
            tutorial = profile ? profile.tutorialMusic : null;
            SceneManager.activeSceneChanged += SceneChanged;
            GameSettings.Changed += ApplyVolume;
            PlayFor(SceneManager.GetActiveScene());
        }

        AudioSource MakeSource()
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.loop = true;
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.volume = 0f;
            source.ignoreListenerPause = true;  // пауза не глушит меню и следующую ночь
            return source;
        }

        void SceneChanged(Scene previous, Scene next) => PlayFor(next);

        void PlayFor(Scene scene)
        {
            string path = scene.path ?? "";
            // Paths containing /MainMenu/ select the menu theme, /Tutorial/ selects the tutorial
            // theme, and anything else selects the night theme.
            AudioClip clip = path.Contains("/MainMenu/") ? menu : path.Contains("/Tutorial/") ? tutorial : night;
            Crossfade(clip);
        }

        /// <summary>Сменить тему вне привязки к сценам.</summary>
        public static void Play(AudioClip clip) { if (instance) instance.Crossfade(clip); }

        void Crossfade(AudioClip clip)
        {
            if (!clip) // пустое назначение глушит тишиной, а не цепляет соседскую тему
            {
                if (fade != null) StopCoroutine(fade);
                fade = null;
                current.Stop(); fading.Stop();
                current.clip = fading.clip = null;
                return;
            }
            // Reloading a scene with the same theme keeps that theme playing instead of restarting
            // it.
            if (current.clip == clip && current.isPlaying) return;
            (current, fading) = (fading, current);
            // After the swap, the old theme keeps playing on the fading source while the new one
            // starts from the beginning.
            current.clip = clip;
            current.time = 0f;
            current.Play();
            if (fade != null) StopCoroutine(fade);
            fade = StartCoroutine(Fade());
        }

        float mix = 1f; // доля громкости новой темы; уходящая получает остаток

        IEnumerator Fade()
        {
            mix = 0f;
            while (mix < 1f)
            {
                ApplyVolume();
                yield return null;
                // Advances by unscaled time over fadeSeconds, which is at least 0.05 s, so fades
                // continue during a pause.
                mix += Time.unscaledDeltaTime / Mathf.Max(.05f, fadeSeconds);
            }
            mix = 1f;
            ApplyVolume();
            fading.Stop();
            fade = null;
        }

        void ApplyVolume()
        {
            // With trackVolume .55 and Music .7 the level is .385, so halfway through a fade each
            // source plays at about .19.
            float level = trackVolume * GameSettings.Music;
            if (current) current.volume = level * mix;
            if (fading) fading.volume = level * (1f - mix);
        }

        void OnDestroy()
        {
            SceneManager.activeSceneChanged -= SceneChanged;
            GameSettings.Changed -= ApplyVolume;
            // Clearing the instance lets Ensure create a new player.
            if (instance == this) instance = null;
        }
    }
}
