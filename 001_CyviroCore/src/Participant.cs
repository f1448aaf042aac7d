/*
 * One match slot with its team and controller type, validated on construction and unchanged
 * afterwards.
 */
using System;

namespace Cyviro.Core {
    public sealed class Participant {
        /// <summary>A slot in the match.</summary>
        public int ParticipantId { get; }
        public int TeamId { get; }
        public ControllerType Controller { get; }

        public Participant(int participantId, int teamId, ControllerType controller) {
            // Zero is a valid slot and team; only negative values and undefined controller values
            // throw.
            if (participantId < 0 || teamId < 0) throw new ArgumentOutOfRangeException(nameof(participantId));
            if (!Enum.IsDefined(typeof(ControllerType), controller)) throw new ArgumentOutOfRangeException(nameof(controller));
            ParticipantId = participantId;
            TeamId = teamId;
            Controller = controller;
        }
    }
}
