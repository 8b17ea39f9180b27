/*
 * Plays short interface sounds through one AudioSource that is created on the first Play call and
 * kept across scene loads. Click and Menu fetch the profile's clips and pass them to Play at fixed
 * gains; if the profile or a clip is missing, nothing plays.
 */
using UnityEngine;

namespace Solnorel.Features
{
    public sealed class NaturalUiAudio : MonoBehaviour
    {
        private static NaturalUiAudio instance;
        private AudioSource source;

        /// <summary>
        /// Clearing the static at subsystem registration keeps a destroyed object from a previous
        /// play session from being reused when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetInstance() => instance = null;

        public static void Play(AudioClip clip, float gain = 1f)
        {
            if (!Application.isPlaying || !clip) return;
            if (!instance)
            {
                GameObject go = new GameObject("Natural UI recordings");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<NaturalUiAudio>();
                instance.source = go.AddComponent<AudioSource>();
                instance.source.playOnAwake = false;
                instance.source.spatialBlend = 0f;
                instance.source.pitch = 1f;
                instance.source.volume = 1f;
                // Ignoring listener pause lets clicks sound in a paused game.
                instance.source.ignoreListenerPause = true;
                ChannelVolume.Attach(instance.source, AudioChannel.Sfx);
            }
            // PlayOneShot lets quick clicks overlap instead of cutting each other off; the gain is
            // clamped, so 1.5 plays at 1 and -0.2 at 0.
            instance.source.PlayOneShot(clip, Mathf.Clamp01(gain));
        }

        public static void Click()
        {
            NaturalAudioProfile profile = NaturalAudioProfile.Current;
            if (profile) Play(profile.click, 0.6f);
        }

        public static void Menu(bool entering)
        {
            NaturalAudioProfile profile = NaturalAudioProfile.Current;
            if (profile) Play(entering ? profile.menuEnter : profile.menuExit, 0.65f);
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the static, so destroying some other copy of
            // this component does not drop the live one.
            if (instance == this) instance = null;
        }
    }
}
