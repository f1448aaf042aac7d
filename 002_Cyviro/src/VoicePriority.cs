using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    // Sets the priority of every audio source on this object and its
    // children, so a player's own car keeps its sounds when more play than
    // the engine's voice limit allows.
    public sealed class VoicePriority : MonoBehaviour
    {
        /// <summary>
        /// Unity plays a lower priority number first, so 0 is never cut to make room and 32 is cut
        /// only after other sources with higher numbers.
        /// </summary>
        public const int Always = 0;
        public const int Yours = 32;

        // Sources may be added or changed at any time, so they are set
        // again once a second.
        private const float Every = 1f;

        public int Priority = Yours;

        private readonly List<AudioSource> sources = new List<AudioSource>();
        private float next;

        private void Update()
        {
            // Unscaled time keeps the checks running at one a second even when the game is paused
            // or slowed.
            if (Time.unscaledTime < next)
            {
                return;
            }
            next = Time.unscaledTime + Every;

            // Including inactive children means a source switched on later already has its
            // priority. The list is refilled each time, not grown.
            GetComponentsInChildren(true, sources);
            foreach (AudioSource source in sources)
            {
                // The value is written only when it differs.
                if (source.priority != Priority)
                {
                    source.priority = Priority;
                }
            }
        }
    }
}
