using UnityEngine;

namespace Cyviro
{
    /// <summary>The one control over how loud the mix gets — over everything
    /// playing in the game, engines, crowd, stabs, horn and music alike.
    ///
    /// The music player's own clip gain is a writer's trim, not a safety. This
    /// puts a ceiling on the summed mix itself, so any future addition is held
    /// too.</summary>
    [RequireComponent(typeof(AudioListener))]
    public sealed class MixLimiter : MonoBehaviour
    {
        /// <summary>A little under full scale: there is headroom for the
        /// limiter to act rather than only chase the one sample that already
        /// went past it.</summary>
        public const float Ceiling = 0.89f;

        /// <summary>A flat trim below that, under everything: a park of cars
        /// near the listener and their horns should not run the card hot, and
        /// headroom here costs nothing the player ever notices.</summary>
        public const float Trim = 0.7f;

        /// <summary>Attack is instant (see <see cref="Limit"/>), release is not:
        /// a level that snapped back the moment a peak passed would pulse
        /// instead of holding.</summary>
        private const float ReleaseSeconds = 0.08f;

        private float release;
        private float gain = 1f;

        private void Awake()
        {
            // Per-sample decay for the release; at 48 kHz, 0.08 s gives about 0.99974 per sample.
            release = Mathf.Exp(-1f / (ReleaseSeconds * AudioSettings.outputSampleRate));
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            Limit(data, channels, ref gain, release, Trim);
        }

        /// <summary>The gate itself, kept separate from the filter callback so
        /// it can be tested without an audio device. <paramref name="trim"/> is
        /// a flat scale applied under the gain.
        ///
        /// The level follows the single loudest sample in the block, immediately
        /// downward and by the release time upward. Per-channel limiting would
        /// skew the image; instant attack means nothing over the ceiling ever
        /// leaves this filter, which is the whole point.</summary>
        public static void Limit(float[] data, int channels, ref float gain, float release,
            float trim = 1f)
        {
            // A trailing partial frame is left as it is rather than read past the end.
            for (int i = 0; i + channels <= data.Length; i += channels)
            {
                float peak = 0f;
                for (int c = 0; c < channels; c++)
                    peak = Mathf.Max(peak, Mathf.Abs(data[i + c] *= trim));
                float target = peak > Ceiling ? Ceiling / peak : 1f;
                // Drops straight to a lower target; rises back toward a higher one only by the
                // release factor per frame.
                gain = target < gain ? target : target + (gain - target) * release;
                for (int c = 0; c < channels; c++) data[i + c] *= gain;
            }
        }
    }
}
