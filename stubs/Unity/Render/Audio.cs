// Stand-in for Unity (AudioSource, AudioClip, AudioListener): written from the game's calls; sounds nothing,
// prints one "[audio]" line per clip it starts and plays for the clip's length on the game clock.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Playback here is only a timer that Update advances by unscaled time times pitch. In Unity,
    /// PlayOneShot calls layer over each other; in this stub, each call just resets one shared
    /// countdown to the fixed clip length.
    /// </summary>
    public class AudioClip : Object { }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public class AudioSource : Behaviour
    {
        float vol = 1f, oneShots;
        bool playing;
        public AudioClip clip { get; set; }
        public float volume { get => vol; set => vol = Mathf.Clamp01(value); }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public float spatialBlend { get; set; }
        public float time { get; set; }
        public bool isPlaying => playing || oneShots > 0f;

        const float Clip = 1f; // the length of every clip: the art is missing, clips are blank

        void Announce(AudioClip c, float scale, bool looped) => Console.Out.WriteLine(
            $"[audio] {name}: {c.name} vol={(vol * scale * AudioListener.volume).ToString("0.00", CultureInfo.InvariantCulture)}{(looped ? " loop" : "")}");

        public void Play()
        {
            if (!clip) return;
            if (playing || time >= Clip) time = 0f;
            playing = true;
            Announce(clip, 1f, loop);
        }
        public void PlayOneShot(AudioClip c, float volumeScale = 1f)
        {
            if (!c) return;
            oneShots = Clip;
            Announce(c, volumeScale, false);
        }
        public void Stop() { playing = false; time = 0f; oneShots = 0f; }

        void OnEnable() { if (playOnAwake && clip && !playing) Play(); }
        void OnDisable() => Stop();
        void Update()
        {
            if (AudioListener.pause && !ignoreListenerPause) return;
            float dt = Time.unscaledDeltaTime * Mathf.Abs(pitch);
            oneShots = Mathf.Max(0f, oneShots - dt);
            if (!playing) return;
            if (!clip) { Stop(); return; }
            time += dt;
            if (time < Clip) return;
            if (loop) time %= Clip;
            else { playing = false; time = 0f; }
        }
    }
}
