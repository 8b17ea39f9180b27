/*
 * Holds the recorded ambience, event, step, interface and music clips in one asset, together with
 * inspector volumes for rain and fire. Other code reaches it through Current, which loads it by
 * name from Resources. ConfigureRain prepares an AudioSource as a looping rain bed whose level
 * goes through a ChannelVolume on the Sfx channel.
 */
using UnityEngine;

namespace Solnorel.Features
{
    [CreateAssetMenu(menuName = "Фонарщик/Аудио/Записи", fileName = "NaturalAudio")]
    public sealed class NaturalAudioProfile : ScriptableObject
    {
        [Header("Записи окружения")]
        public AudioClip rain;
        public AudioClip fire;
        [Range(0f, 1f)] public float menuRainVolume = 0.4f;
        [Range(0f, 1f)] public float levelRainVolume = 0.65f;
        [Range(0f, 1f)] public float fireVolume = 0.22f;

        [Header("События уровня")]
        public AudioClip lampLit;
        public AudioClip grand;
        public AudioClip storm;
        public AudioClip stormFailed;
        public AudioClip refill;
        public AudioClip brazier;
        public AudioClip bridge;
        public AudioClip key;
        public AudioClip gate;

        [Header("Шаги — основной клип и чередуемые варианты")]
        public AudioClip step;
        [Tooltip("Если список пуст, используется основной клип шага. Высота тона не меняется.")]
        public AudioClip[] stepVariants = new AudioClip[0];
        public AudioClip splash;
        public AudioClip[] splashVariants = new AudioClip[0];

        [Header("Интерфейс и результат")]
        public AudioClip click;
        public AudioClip undo;
        public AudioClip hint;
        public AudioClip deny;
        public AudioClip win;
        public AudioClip fail;
        public AudioClip speech;
        public AudioClip menuEnter;
        public AudioClip menuExit;

        [Header("Музыка из присланного набора")]
        public AudioClip menuMusic;
        public AudioClip nightMusic;
        public AudioClip tutorialMusic;

        /// <summary>
        /// Looks the asset named "NaturalAudio" up in a Resources folder on every access instead of
        /// keeping a reference; it yields null when no such asset exists, so callers check the
        /// result.
        /// </summary>
        public static NaturalAudioProfile Current => Resources.Load<NaturalAudioProfile>("NaturalAudio");

        /// <summary>
        /// Stopping first lets the same source be reconfigured between menu and level. The menu
        /// flag sets ignoreListenerPause, so menu rain keeps playing while AudioListener.pause is
        /// set, and it also picks menuRainVolume or levelRainVolume as the ChannelVolume base
        /// before Apply.
        /// </summary>
        public void ConfigureRain(AudioSource source, bool menu)
        {
            if (!source) return;
            source.Stop();
            source.clip = rain;
            source.loop = true;
            source.playOnAwake = false;
            source.pitch = 1f;
            source.spatialBlend = 0f;
            source.ignoreListenerPause = menu;
            ChannelVolume volume = ChannelVolume.Attach(source, AudioChannel.Sfx);
            volume.baseVolume = menu ? menuRainVolume : levelRainVolume;
            volume.Apply();
            // With no rain clip assigned, the source is left stopped but still configured.
            if (rain) source.Play();
        }
    }
}
