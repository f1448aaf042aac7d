/*
 * An immutable record of one hit between two cars: the attacking car, the car it struck, their
 * closing speed, the outcome, the contact point, an immunity value and whether the victim was
 * carried. Involves lets a caller filter reports by participant.
 */
using UnityEngine;
using Cyviro.Core;

namespace Cyviro
{
    /// <summary>A hit between two cars and its outcome.</summary>
    public readonly struct HitReport
    {
        public readonly VehicleActor Attacker;
        public readonly VehicleActor Victim;
        public readonly float ClosingSpeed;
        public readonly HitOutcome Outcome;
        public readonly Vector3 Point;

        public readonly float Immunity;
        public readonly bool VictimCarried;

        public HitReport(VehicleActor attacker, VehicleActor victim, float closingSpeed, HitOutcome outcome,
            Vector3 point, float immunity, bool victimCarried)
        {
            Attacker = attacker;
            Victim = victim;
            ClosingSpeed = closingSpeed;
            Outcome = outcome;
            Point = point;
            Immunity = immunity;
            VictimCarried = victimCarried;
        }

        /// <summary>
        /// Returns true when the id matches either side, so a report counts for the attacker and
        /// for the victim alike.
        /// </summary>
        public bool Involves(int participantId) => Attacker.ParticipantId == participantId || Victim.ParticipantId == participantId;
    }
}
