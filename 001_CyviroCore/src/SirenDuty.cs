namespace Cyviro.Core
{
    /// <summary>
    /// When the siren may sound: while it is wanted, for a turn of at most <see cref="On"/>
    /// seconds, fading out over its last <see cref="Fade"/> seconds; after a turn it rests for at
    /// least <see cref="Rest"/> seconds before it may sound again.
    /// </summary>
    public struct SirenDuty
    {
        /// <summary>The most the siren may sound for in one turn, in seconds.</summary>
        public const float On = 10f;
        /// <summary>The least time between turns, in seconds.</summary>
        public const float Rest = 20f;
        /// <summary>The drop to silence, so the level slides rather than cutting.</summary>
        public const float Fade = 0.8f;

        private float since;
        private float restUntil;
        private bool sounding;

        /// <summary>The audible gain at <paramref name="now"/>, from 0 to 1.</summary>
        public float Gain(float now, bool wanted)
        {
            // A turn ends when it is no longer wanted or has run its full 10 s; the rest counts
            // from that moment, so this same call cannot restart it.
            if (sounding && (!wanted || now - since >= On))
            {
                sounding = false;
                restUntil = now + Rest;
            }

            if (!sounding && wanted && now >= restUntil)
            {
                sounding = true;
                since = now;
            }

            if (!sounding) return 0f;
            // Linear, clamped: 1 until the turn's final `Fade` seconds, then down to 0 at its end.
            float remaining = (since + On - now) / Fade;
            return remaining >= 1f ? 1f : remaining <= 0f ? 0f : remaining;
        }
    }
}
