using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// What the others see of a car: while its decoy drives on, the ghost is where the car seems to be, and the
    /// flag it carries rides the ghost. And the anchor's weight on a car.
    /// </summary>
    public sealed partial class PrototypeArena : MonoBehaviour
    {
        /// <summary>The live decoy a participant sent, or null.</summary>
        public Decoy DecoyOf(int participantId)
        {
            // Alive reads false for a burst or destroyed ghost, so spent ones drop out here.
            decoys.RemoveAll(decoy => !decoy.Alive);
            return decoys.Find(decoy => decoy.Owner == participantId);
        }

        /// <summary>Where a car seems to be: its decoy while one drives on, else the car.</summary>
        public Transform SeenTransform(VehicleActor car)
        {
            Decoy decoy = car != null ? DecoyOf(car.ParticipantId) : null;
            return decoy != null ? decoy.transform : car != null ? car.transform : null;
        }

        public Vector3 SeenPosition(VehicleActor car)
        {
            Decoy decoy = DecoyOf(car.ParticipantId);
            return decoy != null ? decoy.Position : car.Motor.Body.position;
        }

        /// <summary>What the flag rides: the carrier as it is seen, or null with the flag free.</summary>
        Transform CarrierSeen() =>
            Session.CarrierId is int carrier && carrier >= 0 && carrier < vehicles.Count ? SeenTransform(vehicles[carrier]) : null;

        /// <summary>Sends a car's ghost on along the road ahead, at the car's pace, for as long as the car is hidden.</summary>
        void SendDecoy(VehicleActor car)
        {
            PowerUpEntry entry = EntryFor(PowerUpById(PowerUpCatalog.Decoy));
            float seconds = entry != null && entry.Duration > 0f ? entry.Duration
                : (float)Session.EffectRemaining(car.ParticipantId, EffectTags.Ghost);
            if (seconds <= 0f || Graph == null) return;
            float speed = Mathf.Max(Mathf.Abs(car.Motor.Speed), CruiseDriver.Pace);
            Color colour = entry != null ? entry.Color : ColorOf(car.ParticipantId);
            decoys.Add(Decoy.Send(this, car, DecoyPath(car, speed * seconds), speed, seconds, colour));
        }

        /// <summary>The road ahead of a car for about <paramref name="length"/> metres: from its feet to the
        /// nearest node in front, then at each node the way that turns least.</summary>
        List<Vector3> DecoyPath(VehicleActor car, float length)
        {
            var path = new List<Vector3> { car.transform.position };
            Vector3 heading = Flat(car.transform.forward);
            heading = heading.sqrMagnitude > 0.0001f ? heading.normalized : Vector3.forward;
            Vector3 at = path[0];
            int node = NearestNode(at), from = -1;
            float run = 0f;
            // A node behind the car is passed over: the ghost starts on the way it faces.
            if (Vector3.Dot(Flat(NodePosition(node) - at), heading) < 0f) node = Onward(node, -1, heading);
            while (node >= 0 && run < length && path.Count < 64)
            {
                Vector3 next = NodePosition(node);
                Vector3 leg = Flat(next - at);
                run += leg.magnitude;
                if (leg.sqrMagnitude > 0.01f) heading = leg.normalized;
                path.Add(next);
                at = next;
                int onward = Onward(node, from, heading);
                from = node;
                node = onward;
            }
            return path;
        }

        /// <summary>The node out of <paramref name="node"/> closest to straight on, never straight back; -1 at a dead end.</summary>
        int Onward(int node, int from, Vector3 heading)
        {
            int best = -1;
            float straightest = float.NegativeInfinity;
            foreach (RoadEdge edge in Graph.Outgoing(node))
            {
                if (edge.To == from || edge.To == node) continue;
                Vector3 way = Flat(NodePosition(edge.To) - NodePosition(node));
                if (way.sqrMagnitude < 0.01f) continue;
                float straight = Vector3.Dot(way.normalized, heading);
                if (straight > straightest) { straightest = straight; best = edge.To; }
            }
            return best;
        }

        /// <summary>The anchor: a car with it is three times heavier while it lasts.</summary>
        void Defend(VehicleMotor motor, int id)
        {
            motor.MassScale = Session.Has(id, EffectTags.Anchored) ? 3f : 1f;
        }
    }
}
