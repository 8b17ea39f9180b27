using UnityEngine;

namespace Solnorel.Features
{
    // Multiplies the slider value into an AudioSource and re-applies it
    // whenever the settings change.
    [RequireComponent(typeof(AudioSource))]
    public sealed class ChannelVolume : MonoBehaviour
    {
        public AudioChannel channel = AudioChannel.Sfx;

        /// <summary>
        /// Negative until first Apply copies the source's authored volume.
        /// </summary>
        [Range(0F, 1F)] public float baseVolume = -1F; // < 0 = take the source's own value

        [SerializeField] private AudioSource source;

        // Reuses a controller already linked to the source, then an unlinked
        // one, and only adds a new component when neither exists.
        public static ChannelVolume Attach(AudioSource source, AudioChannel channel)
        {
            if (!source) return null;
            ChannelVolume owner = null;
            var controllers = source.GetComponents<ChannelVolume>();
            foreach (var controller in controllers)
                if (controller.source == source) { owner = controller; break; }
            if (!owner) foreach (var controller in controllers)
                if (!controller.source) { owner = controller; break; } // uninitialized component
            // Reached only when neither a bound nor an unbound controller exists.
            if (!owner) owner = source.gameObject.AddComponent<ChannelVolume>();
            owner.source = source;
            owner.channel = channel;
            owner.Apply();
            return owner;
        }

        void ResolveSource()
        {
            if (source) return;
            var sources = GetComponents<AudioSource>();
            // With several sources the match is ambiguous, so none is chosen and Apply does
            // nothing until Attach binds one.
            if (sources.Length == 1) source = sources[0];
        }

        void Awake() => ResolveSource();

        void OnEnable()
        {
            GameSettings.Changed += Apply;
            Apply();
        }

        void OnDisable() => GameSettings.Changed -= Apply;

        public void Apply()
        {
            ResolveSource();
            if (!source) return;
            // Captured once; later Apply calls scale from this value, not the already scaled
            // volume.
            if (baseVolume < 0F) baseVolume = source.volume; // first apply fixes the base
            // 1 thus reproduces the previously authored AudioSource.volume.
            source.volume = baseVolume * GameSettings.Volume(channel);
        }
    }
}
