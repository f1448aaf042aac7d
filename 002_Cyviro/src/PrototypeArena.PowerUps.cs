using System;
using System.Collections.Generic;
using Cyviro.Core;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    public sealed partial class PrototypeArena : MonoBehaviour
    {
        GameObject Primitive(string title, PrimitiveType type, Vector3 position, Vector3 scale, Material material, bool solid = true)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = title;
            go.transform.SetParent(transform);
            go.transform.position = position;
            go.transform.localScale = scale;

            var rend = go.GetComponent<Renderer>();
            rend.sharedMaterial = material;
            if (!solid)
            {
                var col = go.GetComponent<Collider>();
                col.enabled = false;
                // The collider is disabled before Destroy because Destroy only takes effect at the
                // end of the frame, and until then the collider would still be hit.
                Destroy(col);
            }

            return go;
        }

        /// <summary>
        /// Where this car's signpost points: the deliverer's own drop node while a delivery is running,
        /// otherwise the contested objective — or, in a wreck round, the destination once it is revealed.
        /// </summary>
        public Vector3 TargetFor(int id)
        {
            if (Wrecking != null)
            {
                // Until the destination is revealed, the car's own position comes back, so the
                // signpost has no direction to show.
                return DestinationRevealed ? Destination : vehicles[id].Motor.Body.position;
            }
            if (Session.CarrierId == null)
            {
                return FlagPosition;
            }
            if (Session.CarrierId != id)
            {
                // A chaser aims at the carrier's seen position, not the carrier's body, so what it
                // sees decides its aim.
                return SeenPosition(vehicles[Session.CarrierId.Value]);
            }
            var own = vehicles[id].Motor.Body.position;
            // Of the two drop points, the nearer one in full 3D distance, and the secondary only
            // when one exists.
            var drop = HasSecondaryDestination && (DestinationSecondary - own).sqrMagnitude < (Destination - own).sqrMagnitude
                ? DestinationSecondary
                : Destination;
            var remaining = (float)Session.DeliveryCarryRemaining;
            // Flat offset from the drop, pointing away from it; height is left out so a ramp does
            // not change the direction.
            var toward = new Vector3(own.x - drop.x, 0, own.z - drop.z);
            // The carry case: while the carry still has distance left and the car is nearer the
            // drop than that distance, the arrow points away from the drop. For example, 30 left
            // and 12 from the drop gives a point 50 out along the away direction. Past that, or
            // once the carry is spent, it points at the drop itself.
            return remaining > 0 && toward.magnitude < remaining
                // Still within the carry: the arrow points away from the drop, for as far as the carry has left to run.
                ? own + (toward.sqrMagnitude > 0.01f ? toward.normalized : vehicles[id].transform.forward) * (remaining + 20)
                : drop;
        }

        /// <summary>Node position in the world, taken from the graph.</summary>
        public Vector3 NodePosition(int id)
        {
            var node = Graph.Nodes[id];
            return new Vector3(node.X, node.Height, node.Z);
        }

        /// <summary>Nearest node by Euclidean distance.</summary>
        public int NearestNode(Vector3 position)
        {
            using (NearestMarker.Auto())
            {
                // The index is rebuilt whenever the graph instance changes, so a swapped graph
                // never answers from stale nodes.
                if (nodeIndex == null || nodeIndex.Graph != Graph)
                {
                    nodeIndex = new NodeIndex(Graph, 32);
                }
                return nodeIndex.Nearest(position.x, position.y, position.z);
            }
        }

        /// <summary>
        /// Route searches share one cap of two per fixed step. A caller over the cap keeps its last answer.
        /// </summary>
        public bool TakeSearchTurn()
        {
            // A new fixed step is detected by its fixed time changing. Every call within one step
            // shares the same counter.
            if (Time.fixedTimeAsDouble != searchStep)
            {
                searchStep = Time.fixedTimeAsDouble;
                searchesThisStep = 0;
            }
            // The post-increment counts denied calls as well. The first two calls in a step get
            // true, and every later call in that step gets false.
            return searchesThisStep++ < 2;
        }

        /// <summary>
        /// Nearest node a car can actually see from where it sits: the first of the closest candidates in wide sight,
        /// otherwise the closest candidate, otherwise the nearest node.
        /// </summary>
        public int ReachableNode(Vector3 position)
        {
            if (nodeIndex == null || nodeIndex.Graph != Graph)
            {
                nodeIndex = new NodeIndex(Graph, 32);
            }
            // The candidates come back closest first. Sight is tried in that order, so the nearest
            // visible one wins.
            nodeIndex.Nearest(position.x, position.y, position.z, ReachableCandidates, candidates);
            foreach (var candidate in candidates)
            {
                if (InSight(position, NodePosition(candidate), 0.8f))
                {
                    return candidate;
                }
            }
            // With no candidate in sight the closest candidate is used anyway. With no candidates
            // at all, it falls back to the plain nearest node.
            return candidates.Count > 0 ? candidates[0] : NearestNode(position);
        }

        /// <summary>
        /// A straightforward path between two points on the field: first a down-the-middle cast at chest
        /// height, then, given a width, a sphere cast of that radius at the wide sight height.
        /// </summary>
        public static bool InSight(Vector3 from, Vector3 to, float width = 0)
        {
            // The narrow line at 0.8 up must clear first. The sphere cast only runs when a width
            // above zero is given.
            if (!Clear(from + Vector3.up * 0.8f, to + Vector3.up * 0.8f, 0))
            {
                return false;
            }
            return width <= 0 || Clear(from + Vector3.up * WideSightHeight, to + Vector3.up * WideSightHeight, width);
        }

        /// <summary>Nothing blocking between the two points — a sphere of the given radius for width, a line without.</summary>
        static bool Clear(Vector3 start, Vector3 end, float radius)
        {
            var offset = end - start;
            var distance = offset.magnitude;
            // Two points closer than 0.01 count as clear, which avoids dividing by a near-zero
            // distance.
            if (distance < 0.01f)
            {
                return true;
            }
            var along = offset / distance;
            // Every layer but layer 6; trigger volumes are ignored.
            var hits = radius > 0
                ? Physics.SphereCastNonAlloc(start, radius, along, sightHits, distance, ~(1 << 6),
                    QueryTriggerInteraction.Ignore)
                : Physics.RaycastNonAlloc(start, along, sightHits, distance, ~(1 << 6),
                    QueryTriggerInteraction.Ignore);
            for (var i = 0; i < hits; i++)
            {
                // Surfaces facing up are ground, not obstacles.
                if (sightHits[i].normal.y >= 0.5f)
                {
                    continue;
                }
                // A sphere cast that starts overlapping a collider reports distance 0. Skipping
                // those keeps a car's own surroundings from blocking its sight.
                if (radius > 0 && sightHits[i].distance <= 0)
                {
                    continue; // already in it
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// A route shared by every caller asking for the same pair of nodes on the same graph: the last search is
        /// reused until the graph or either end changes.
        /// </summary>
        public int[] SharedRoute(int from, int to, out float length)
        {
            // Only one pair is cached. Alternating between two different pairs runs a fresh search
            // on every call.
            if (sharedRouteGraph != Graph || from != sharedRouteFrom || to != sharedRouteTo)
            {
                sharedRoute = Graph.FindRoute(from, to, out sharedRouteLength);
                sharedRouteGraph = Graph;
                sharedRouteFrom = from;
                sharedRouteTo = to;
            }
            length = sharedRouteLength;
            return sharedRoute;
        }

        /// <summary>Squared ground distance from a node to a point: vertical counts three times — a road on another deck is not the right one.</summary>
        float NodeDistance(int node, Vector3 position)
        {
            var difference = NodePosition(node) - position;
            // Scaling y by 3 makes a 2 m height gap weigh like a 6 m flat one, nine times as much
            // once squared.
            difference.y *= 3;
            return difference.sqrMagnitude;
        }

        /// <summary>How far a position is from the nearer of the drop points.</summary>
        public float DropDistance(Vector3 position)
        {
            return Mathf.Min(
                Vector3.Distance(position, Destination),
                HasSecondaryDestination ? Vector3.Distance(position, DestinationSecondary) : float.PositiveInfinity);
        }

        public bool FlagOut(out Vector3 at)
        {
            // The position is filled in even when the method returns false, so a caller must check
            // the result before using it.
            at = Session.CarrierId != null ? Vehicles[Session.CarrierId.Value].Motor.Body.position : FlagPosition;
            return Session.InPlay && (Session.Flag == FlagPhase.Available || Session.Flag == FlagPhase.Carried || Session.Flag == FlagPhase.Dropped);
        }

        /// <summary>Horizontal cylinder, so a car up a ramp still counts as covering the road point — y is checked on its own.</summary>
        public static bool InZone(Vector3 carCentre, Vector3 roadPoint, float radius)
        {
            var epsilon = new Vector2(carCentre.x - roadPoint.x, carCentre.z - roadPoint.z);
            // Flat radius on x and z only, with a fixed vertical tolerance of 3 that does not
            // depend on the radius.
            return epsilon.sqrMagnitude < radius * radius && Mathf.Abs(carCentre.y - roadPoint.y) < 3;
        }

        int FocusNode()
        {
            if (!Session.InPlay)
            {
                return -1;
            }
            if (Wrecking != null)
            {
                // -1 means there is no focus node: a hidden destination, a round not in play, or a
                // flag in any phase other than on field or dropped.
                return DestinationRevealed ? NearestNode(Destination) : -1;
            }
            if (Session.CarrierId != null)
            {
                return NearestNode(vehicles[Session.CarrierId.Value].Motor.Body.position);
            }
            return Session.Flag == FlagPhase.Available || Session.Flag == FlagPhase.Dropped
                ? NearestNode(FlagPosition)
                : -1;
        }

        /// <summary>
        /// Rotation taking <c>up</c> onto the road surface while keeping the car pointing where it pointed on the
        /// flat. Falls back to tilting up onto the normal alone when the direction lies along it.
        /// </summary>
        static Quaternion Facing(Vector3 towards, Vector3 up)
        {
            var projected = Vector3.ProjectOnPlane(towards, up);
            // When the heading is nearly parallel to the normal, its projection is too short for
            // LookRotation. Only the tilt is applied then.
            return projected.sqrMagnitude < 0.0001f
                ? Quaternion.FromToRotation(Vector3.up, up)
                : Quaternion.LookRotation(projected, up);
        }

        /// <summary>Fires the power-up held in the given slot; false when there is none or the car is wrecked.</summary>
        public bool ActivatePowerUp(VehicleActor actor, int slot = 0, float charge = 1f)
        {
            if (Wrecking != null && Wrecking.IsWrecked(actor.ParticipantId))
            {
                return false;
            }
            // A request handler that accepts the firing takes it over completely, and none of the
            // local effects below run.
            if (PowerUpRequest != null && PowerUpRequest(actor, slot, charge))
            {
                return true;
            }
            var held = Session.HeldPowerUp(actor.ParticipantId, slot);
            if (held == null)
            {
                return false;
            }

            var entry = EntryFor(held);
            var strength = entry != null ? entry.Strength(charge) : 1f;
            var centre = actor.Motor.Body.position;
            var reach = (float)held.Reach * strength;
            // Cars in reach are gathered from the centre before TryActivate. For a power-up that
            // lands at once, this is the set it lands on.
            CarsInReach(actor, centre, reach, inReach);
            // The scaled strength is passed as the charge, so the session sees the same value the
            // reach was scaled by.
            var powerUp = Session.TryActivate(actor.ParticipantId, slot, strength: strength);
            if (powerUp == null)
            {
                return false;
            }

            if (powerUp.RefillsBoost)
            {
                actor.Motor.RefillBoost();
            }
            if (powerUp.Throws != PowerUpThrow.None && Throws != null)
            {
                Throws.Launch(actor, powerUp, entry);
            }
            if (Wrecking != null)
            {
                WreckPowerUp(actor, powerUp, centre);
            }
            if (powerUp.Id == "Disrupter" || powerUp.Id == "Shield" || powerUp.Id == "Armour"
                || powerUp.Id == "Pulse" || powerUp.Id == "Mirror")
            {
                // These five power-ups clear both a power cut and a spin-out on the user. The
                // callout shows only for the local car, and only if something was cleared.
                var wasCut = actor.Motor.PowerCut || actor.Motor.SpinOut;
                actor.Motor.PowerCut = false;
                actor.Motor.SpinOut = false;
                if (wasCut && actor.ParticipantId == LocalParticipant)
                {
                    GetComponent<PrototypeHud>()?.ShowCallout(Loc.T("CLEANSED!"), new Color(0.3f, 1, 0.5f), true,
                        Loc.T("SYSTEMS RESTORED"));
                }
            }

            GoOff(actor, powerUp, entry, centre, reach);
            // Zero reach ends here: the instant effects in GoOff have already run, and nothing
            // lands on other cars.
            if (reach <= 0) { return true; }

            // A wind-up delays landing. The targets are then collected again when it lands, not
            // taken from the list gathered here.
            if (entry != null && entry.WindUp > 0)
            {
                gathering.Add(new Gathering
                {
                    User = actor, PowerUp = powerUp, At = Time.time + entry.WindUp,
                    Reach = reach, Strength = strength,
                });
            }
            else
            {
                Land(actor, powerUp, centre, reach, strength, inReach);
            }
            return true;
        }

        /// <summary>The part that happens the moment a power-up fires.</summary>
        void GoOff(VehicleActor actor, PowerUpDefinition powerUp, PowerUpEntry entry, Vector3 centre, float reach)
        {
            var fired = actor.ParticipantId == LocalParticipant;
            if (entry != null && entry.Dash > 0)
            {
                Lunge(actor, entry.Dash);
            }
            // The pulse also intercepts projectiles in reach.
            if (powerUp.Id == "Pulse")
            {
                // The deflection callout shows only when at least one projectile was intercepted
                // and the local car fired the pulse.
                if (Throws != null && Throws.InterceptInReach(centre, reach, actor.ParticipantId) > 0 && fired)
                {
                    GetComponent<PrototypeHud>()?.ShowCallout(Loc.T("PROJECTILES DEFLECTED!"), new Color(0.3f, 0.9f, 1), true, Loc.T("PULSE DEFENSE"));
                }
                if (ChaseCamera != null && fired)
                {
                    ChaseCamera.Shake(BounceBack);
                }
            }
            if (powerUp.Id == "Pulse")
            {
                ScorchMarks.For(this).Leave(actor.Motor.Body.position, 4.5f, entry != null ? entry.Color : new Color(0, 0.94f, 1));
            }
            else if (powerUp.Id == "Thrusters")
            {
                var thrusters = actor.GetComponent<CarThrusters>();
                if (thrusters != null)
                {
                    thrusters.Arm();
                }
            }
            else if (powerUp.Id == "Decoy")
            {
                SendDecoy(actor);
            }
        }

        /// <summary>
        /// The dash: a forward kick along the car's flat heading, for a car this machine drives, with a camera punch for the local one.
        /// </summary>
        void Lunge(VehicleActor actor, float speed)
        {
            // A remote car's body is not pushed on this machine.
            if (actor.Remote)
            {
                return;
            }
            var ahead = Vector3.ProjectOnPlane(actor.Motor.Body.rotation * Vector3.forward, Vector3.up);
            // A car pointing almost straight up or down has no usable flat heading, so no dash is
            // given.
            if (ahead.sqrMagnitude < 0.01f)
            {
                return;
            }
            actor.Motor.Body.AddForce(ahead.normalized * speed, ForceMode.VelocityChange);
            if (ChaseCamera != null && actor.ParticipantId == LocalParticipant)
            {
                ChaseCamera.Punch(ahead, 0.45f);
            }
        }

        /// <summary>Fills the scratch list with the other participants inside the reach.</summary>
        void CarsInReach(VehicleActor user, Vector3 centre, float reach, List<int> cars)
        {
            cars.Clear();
            if (reach <= 0) { return; }

            foreach (var other in vehicles)
            {
                if (other != user && InReach(centre, other.Motor.Body.position, reach))
                {
                    cars.Add(other.ParticipantId);
                }
            }
        }

        /// <summary>Lands the wound-up power-ups whose wind-up has run its course.</summary>
        void TickPowerUps()
        {
            // The list is walked backwards so that RemoveAt does not skip the next entry.
            for (var index = gathering.Count - 1; index >= 0; index--)
            {
                var held = gathering[index];
                if (Time.time < held.At)
                {
                    continue;
                }
                // The entry is removed before the checks below, so a cancelled wind-up is never
                // tried again.
                gathering.RemoveAt(index);

                // A gone user or a round no longer in play ends the wind-up with nothing landing.
                if (held.User == null || !Session.InPlay)
                {
                    continue;
                }

                // Everyone in reach when it lands, measured from where the user is now.
                var centre = held.User.Motor.Body.position;
                CarsInReach(held.User, centre, held.Reach, landing);
                Land(held.User, held.PowerUp, centre, held.Reach, held.Strength, landing);
            }
        }

        /// <summary>
        /// What a power-up does when it lands: the session's verdict for each car in reach, the knockback on the
        /// struck ones or back on the user when it is turned back, and power cuts and shoves on traffic in reach.
        /// </summary>
        void Land(VehicleActor user, PowerUpDefinition powerUp, Vector3 centre, float reach, float strength, List<int> cars)
        {
            var push = (float)powerUp.Push * strength;
            foreach (var participant in cars)
            {
                // Each car gets its own verdict. Only Done is knocked back, and Agreed sends the
                // effect back to the user.
                var result = Session.TryReach(user.ParticipantId, participant, powerUp, strength);
                if (result == ReachResult.Hit && push > 0)
                {
                    Thrown(user, vehicles[participant].Motor, powerUp, centre, reach, push);
                }
                else if (result == ReachResult.Reflected)
                {
                    // Turned back: the user takes it instead, pushed away from the car that turned it.
                    var origin = vehicles[participant].Motor.Body.position;
                    // The turned-back verdict is asked for again with the roles swapped. Only if
                    // that lands as Done is the user flung from the turning car's position.
                    if (Session.TryReach(participant, user.ParticipantId, powerUp, strength, turnedBack: true) == ReachResult.Hit && push > 0)
                    {
                        Fling(user.Motor, origin, reach, push);
                    }
                }
            }

            // Traffic in reach takes the longest power cut among the reach effects, and the shove.
            float cut = 0;
            foreach (var effect in powerUp.ReachEffects)
            {
                // Bit test against the power-cut tag. The longest matching duration wins, and 0
                // means traffic gets no cut.
                if (((int)effect.Tags & (int)EffectTags.PoweredDown) != 0) { cut = Mathf.Max(cut, (float)effect.Duration); }
            }
            if (Traffic != null && Traffic.On)
            {
                foreach (var traffic in Traffic.Cars)
                {
                    // Inactive traffic cars are skipped, as are cars whose centre lies outside the
                    // reach sphere.
                    if (!traffic.gameObject.activeSelf || !InReach(centre, traffic.Body.position, reach)) { continue; }
                    if (cut > 0) { traffic.PowerCut(cut); }
                    if (push > 0) { traffic.Throw(Shove(traffic.Body, centre, reach, push)); }
                }
            }
        }

        /// <summary>
        /// A struck car's knockback. A car with the rammer effect, or one already driving hard into the centre, loses the
        /// rammer, takes one and a half times the push and slides.
        /// </summary>
        void Thrown(VehicleActor user, VehicleMotor car, PowerUpDefinition powerUp, Vector3 centre, float reach, float push)
        {
            var struck = car.GetComponent<VehicleActor>().ParticipantId;
            var rammer = Session.Has(struck, EffectTags.SpentOnHit);
            // Already driving hard into the centre of the push.
            var turned = Vector3.Dot(car.Body.linearVelocity, (centre - car.Body.position).normalized) > 8;
            // The pulse also drains most of the struck car's boost.
            if (powerUp.Id == "Pulse")
            {
                // The struck car keeps 30% of its boost.
                car.BoostEnergy *= 0.3f;
                if (ChaseCamera != null && struck == LocalParticipant)
                {
                    ChaseCamera.Shake(BounceBack);
                }
            }
            if (rammer || turned)
            {
                if (rammer)
                {
                    Session.CancelEffect(struck, EffectTags.SpentOnHit);
                }
                // Ramming or a rammer effect gives one and a half times the push. The rammer
                // effect itself is cancelled only when it was present.
                Fling(car, centre, reach, push * 1.5f);
                car.Slide = 0.65f;
                if (user.ParticipantId == LocalParticipant)
                {
                    GetComponent<PrototypeHud>()?.ShowCallout(Loc.T("RAMMER DEFLECTED!"), new Color(1, 0.85f, 0.1f), true, Loc.T("PULSE COUNTER"));
                }
                else if (struck == LocalParticipant)
                {
                    GetComponent<PrototypeHud>()?.ShowCallout(Loc.T("DISARMED!"), new Color(1, 0.6f, 0.25f), true, Loc.T("PULSE DEFLECTION"));
                }
            }
            else
            {
                Fling(car, centre, reach, push);
            }
        }

        /// <summary>A thrown power-up meeting a car: whether it had any effect at all.</summary>
        public bool ThrownHit(int user, VehicleActor car, PowerUpDefinition powerUp, Vector3 along)
        {
            // Any verdict other than None counts as a hit, including a turned-back one.
            return ThrownReach(user, car, powerUp, along) != ReachResult.Missed;
        }

        /// <summary>
        /// <see cref="ThrownHit"/>, but with the session's whole verdict; on a hit the mine reports to the wreck round
        /// and a car left spinning out is spun along the throw.
        /// </summary>
        public ReachResult ThrownReach(int user, VehicleActor car, PowerUpDefinition powerUp, Vector3 along, bool turnedBack = false)
        {
            // Thrown hits always use strength 1, whatever charge the throw had.
            var result = Session.TryReach(user, car.ParticipantId, powerUp, 1, turnedBack);
            if (result != ReachResult.Hit)
            {
                return result;
            }

            if (Wrecking != null && powerUp.Id == "Mine")
            {
                MineHit(user, car);
            }
            if (Session.Has(car.ParticipantId, EffectTags.Spinning))
            {
                // The direction of the throw decides which way the car comes round.
                var side = Vector3.Dot(Vector3.Cross(car.Motor.Body.rotation * Vector3.forward, along), Vector3.up);
                car.Motor.Spin(side >= 0 ? SpinRate : -SpinRate, 0.55f);
                if (TryGetComponent(out MatchFeedback feel))
                {
                    feel.PlayCueAt(car.Motor.Body.position, ProceduralSounds.SpinOut, 0.9f, 1);
                }
            }
            return result;
        }

        /// <summary>Whether a car's centre sits inside a power-up's reach.</summary>
        public static bool InReach(Vector3 centre, Vector3 car, float reach)
        {
            return (car - centre).sqrMagnitude <= reach * reach;
        }

        /// <summary>
        /// The shove from a power-up: straight out from the centre on the flat, weaker towards the edge of the reach,
        /// cancelling any speed the car already has towards the centre, with a small lift.
        /// </summary>
        static Vector3 Shove(Rigidbody body, Vector3 centre, float reach, float push)
        {
            var toward = body.position - centre;
            toward.y = 0;
            var distance = toward.magnitude;
            // A car sitting at the centre is pushed along its own right vector.
            toward = distance > 0.01f ? toward / distance : body.rotation * Vector3.right;
            // Only speed toward the centre is cancelled, because along is clamped to zero or
            // below. Speed already heading away is kept.
            var along = Mathf.Min(0, Vector3.Dot(body.linearVelocity, toward));
            // The push falls off linearly to 70% at the edge. For example, push 20 at half the
            // reach gives 17. The lift is capped at 9.
            var impulse = push * Mathf.Lerp(1, 0.7f, distance / reach);
            return toward * (impulse - along) + Vector3.up * Mathf.Min(9, impulse * 0.3f);
        }

        /// <summary>
        /// The shove knocked into a car, and a twist about up towards the side it was struck from, with a little roll.
        /// </summary>
        static void Fling(VehicleMotor car, Vector3 centre, float reach, float push)
        {
            var body = car.Body;
            car.Knock(Shove(body, centre, reach, push));

            var toward = body.position - centre;
            // Heavier cars take less of the twist.
            var mass = Mathf.Max(1, car.MassScale);
            toward.y = 0;
            var impulse = Mathf.Lerp(1, 0.7f, toward.magnitude / reach);
            toward = toward.sqrMagnitude > 0.0001f ? toward.normalized : body.rotation * Vector3.right;
            var side = Vector3.Dot(Vector3.Cross(body.rotation * Vector3.forward, toward), Vector3.up);
            // A hit almost dead ahead or behind, with the side value within 0.05, defaults to a
            // positive spin of 14.
            var spin = (Mathf.Abs(side) > 0.05f ? Mathf.Sign(side) : 1) * 14;
            body.AddTorque((Vector3.up * spin + Vector3.Cross(Vector3.up, toward) * 4.5f) * (impulse / mass),
                ForceMode.VelocityChange);
        }

        /// <summary>Gives the actor the power-up on a pad, refilling its boost when the power-up says so.</summary>
        public bool CollectPowerUp(VehicleActor actor, PowerUpDefinition powerUp)
        {
            if (Wrecking != null && Wrecking.IsWrecked(actor.ParticipantId))
            {
                return false;
            }
            if (!Session.TryCollect(actor.ParticipantId, powerUp))
            {
                return false;
            }

            if (powerUp.RefillsBoost) { actor.Motor.RefillBoost(); }
            return true;
        }

        /// <summary>The definition with the given id.</summary>
        public PowerUpDefinition PowerUpById(string id)
        {
            if (powerUpDefinitions == null || id == null)
            {
                return null;
            }
            foreach (var definition in powerUpDefinitions)
            {
                if (definition.Id == id)
                {
                    return definition;
                }
            }
            return null;
        }

        /// <summary>Plays out a relayed power-up event on this machine (match mode).</summary>
        public void FeelPowerUp(MatchEvent e)
        {
            var powerUp = PowerUpById(e.Detail);
            // Events with an unknown power-up or a participant index out of range are dropped
            // before anything runs.
            if (powerUp == null || e.ParticipantId == null || e.ParticipantId.Value < 0 || e.ParticipantId.Value >= vehicles.Count)
            {
                return;
            }
            var participant = e.ParticipantId.Value;
            if (Wrecking != null)
            {
                FeelWreckPowerUp(e, powerUp);
            }

            if (e.Kind == MatchEventKind.PowerUpReflected)
            {
                // Only the mirror acts here: it flings the local car away from the participant.
                if (powerUp.Id == "Mirror" && e.OtherParticipantId == LocalParticipant)
                {
                    // The mirror's fling uses a fixed reach of 10 and push of 24, not the
                    // definition's values.
                    Fling(vehicles[LocalParticipant].Motor, vehicles[participant].Motor.Body.position, 10, 24);
                }
                return;
            }
            const float relayedHitStrength = 1f;

            // A relayed value of 0 or less means strength 1.
            var strength = e.Value > 0 ? (float)e.Value : relayedHitStrength;
            if (e.Kind == MatchEventKind.PowerUpActivated)
            {
                var relayEntry = EntryFor(powerUp);
                if (participant == LocalParticipant && powerUp.RefillsBoost)
                {
                    vehicles[participant].Motor.RefillBoost();
                }
                if (participant == LocalParticipant && powerUp.Id == "Thrusters" && vehicles[participant].TryGetComponent(out CarThrusters thrusters))
                {
                    thrusters.Arm();
                }
                // The dash, for the local car only.
                if (participant == LocalParticipant && relayEntry != null && relayEntry.Dash > 0)
                {
                    Lunge(vehicles[participant], relayEntry.Dash);
                }
                if (powerUp.Id == "Decoy")
                {
                    SendDecoy(vehicles[participant]);
                }
                if (powerUp.Throws != PowerUpThrow.None && Throws != null)
                {
                    Throws.Launch(vehicles[participant], powerUp, relayEntry);
                }
                return;
            }
            // A hit is only felt by the local participant, who takes the push away from the other
            // car's position.
            if (e.Kind != MatchEventKind.PowerUpHit || participant != LocalParticipant || e.OtherParticipantId == null || e.OtherParticipantId.Value < 0 || e.OtherParticipantId.Value >= vehicles.Count)
            {
                return;
            }
            var struck = e.OtherParticipantId.Value;

            var body = vehicles[participant].Motor;
            var centre = vehicles[struck].Motor.Body.position;
            if (powerUp.Push > 0)
            {
                Fling(body, centre, (float)powerUp.Reach * strength, (float)powerUp.Push * strength);
            }

            // Only a power-up whose reach effects spin out spins the car.
            var spinsOut = false;
            foreach (var effect in powerUp.ReachEffects)
            {
                spinsOut |= ((int)effect.Tags & (int)EffectTags.Spinning) != 0;
            }
            if (!spinsOut)
            {
                return;
            }

            // A shockwave spins by the car's own velocity; other power-ups spin by the direction
            // away from the hit.
            var along = powerUp.Throws == PowerUpThrow.Trap
                ? body.Body.linearVelocity
                : body.Body.position - centre;
            var side = Vector3.Dot(Vector3.Cross(body.Body.rotation * Vector3.forward, along), Vector3.up);
            body.Spin(side >= 0 ? SpinRate : -SpinRate, 0.55f);
            if (TryGetComponent(out MatchFeedback feel))
            {
                feel.PlayCueAt(body.Body.position, ProceduralSounds.SpinOut, 0.9f, 1);
            }
        }

        /// <summary>Shows the relayed pickups on a remote machine: each pickup's node and kind.</summary>
        public void MirrorPickups(IReadOnlyList<(int Node, string Kind)> shown)
        {
            if (Pickups == null || shown == null)
            {
                return;
            }
            for (var i = 0; i < Pickups.Pickups.Count; i++)
            {
                // Pickups beyond the relayed list are mirrored with node -1 and no power-up.
                Pickups.Mirror(i,
                    i < shown.Count ? shown[i].Node : -1,
                    i < shown.Count ? PowerUpById(shown[i].Kind) : null);
            }
        }

        public PowerUpEntry EntryFor(PowerUpDefinition powerUp)
        {
            var kind = powerUp == null || powerUpDefinitions == null
                ? -1
                : Array.IndexOf(powerUpDefinitions, powerUp);
            // Entries are matched to definitions by index, so the two arrays must stay in the same
            // order.
            return kind >= 0 ? PowerUps.PowerUps[kind] : null;
        }

        void CreatePickups()
        {
            // Nothing is created with no catalog, no create rules for this number of participants,
            // or an empty catalog.
            if (PowerUps == null || PowerUps.CreateRules(Session.Participants.Count).Count == 0
                || PowerUps.PowerUps.Length == 0)
            {
                return;
            }

            // Without a power-up choice, and with at least one entry not shelved, the shelved entries are created shelved.
            var shelve = PowerUpChoice == null && Array.Exists(PowerUps.PowerUps, entry => !PowerUpCatalog.Shelved(entry.Id));
            powerUpDefinitions = Array.ConvertAll(PowerUps.PowerUps, entry => entry.CreateDefinition(shelve && PowerUpCatalog.Shelved(entry.Id)));
            Session.Know(powerUpDefinitions);
            Pickups = new PickupDirector(Graph, objectiveNodes, powerUpDefinitions, PowerUps.CreateRules(Session.Participants.Count),
                PlayerLaunch ? Environment.TickCount : Settings.Seed * 486187739 + 1);
            var clear = PowerUps.ClearRadius * PowerUps.ClearRadius;
            nearVehicle = node =>
            {
                var position = NodePosition(node);
                foreach (var other in vehicles)
                {
                    if ((other.Motor.Body.position - position).sqrMagnitude < clear)
                    {
                        return true;
                    }
                }
                return false;
            };
            // In a throwdown, nodes beyond the safe radius count as well.
            if (Throwdown)
            {
                var spread = nearVehicle;
                // In a throwdown, a node beyond the safe radius counts as near a vehicle even when
                // no car is close, in addition to the usual check.
                nearVehicle = node => spread(node) || Away(NodePosition(node)) > SafeRadius;
            }
            // One marker and one fill material per power-up kind.
            powerUpMaterials = Array.ConvertAll(PowerUps.PowerUps, entry => Marker(entry.Color, Look != null ? Look.MarkerGlow * 0.6f : 1));
            powerUpFills = Array.ConvertAll(PowerUps.PowerUps, entry => Fill(entry.Color));
            // With a look preset the pickups use the hologram shader and get a beam; without one, the plain markers.
            var hologram = Look != null ? Resources.Load<Shader>("Shaders/PickupGlow") : null;
            pickupHolograms = Array.ConvertAll(PowerUps.PowerUps, entry => hologram != null
                ? Hologram(hologram, entry.Color, false)
                : Marker(entry.Color, Look != null ? Look.MarkerGlow * 0.6f : 1));
            pickupBeams = Array.ConvertAll(PowerUps.PowerUps, entry => hologram != null
                ? Hologram(hologram, entry.Color, true)
                : null);
            // One beam mesh, shared by every pickup.
            var beam = hologram != null ? PrototypeMeshes.Tube() : null;
            // The shared beam mesh is added to the owned resources so that it is released along
            // with the other owned resources.
            if (beam != null) { ownedResources.Add(beam); }

            pickupMarkers = new Transform[Pickups.Rules.Count];
            pickupBeamRenderers = new MeshRenderer[pickupMarkers.Length];
            pickupPads = new GroundPad[pickupMarkers.Length];
            pickupLive = new bool[pickupMarkers.Length];
            for (var i = 0; i < pickupMarkers.Length; i++)
            {
                var root = new GameObject("Pickup").transform;
                root.SetParent(transform);

                var token = new GameObject("Token").transform;
                token.SetParent(root, false);
                // Each token holds one symbol for every kind. Which one shows is chosen later.
                for (var kind = 0; kind < powerUpDefinitions.Length; kind++)
                {
                    PowerUpSymbol(kind, LookAhead, pickupHolograms[kind]).transform.SetParent(token, false);
                }

                // Every pad starts with the first kind's materials.
                pickupPads[i] = Pad("Pickup area", PowerUps.PickupRadius, BounceBack, powerUpMaterials[0], powerUpFills[0]);
                pickupPads[i].transform.SetParent(root, false);
                pickupPads[i].gameObject.SetActive(true);

                if (beam != null)
                {
                    var shaft = new GameObject("Beam", typeof(MeshFilter), typeof(MeshRenderer));
                    shaft.transform.SetParent(root, false);
                    shaft.transform.localScale = PickupBeamSize;
                    shaft.GetComponent<MeshFilter>().sharedMesh = beam;
                    var renderer = shaft.GetComponent<MeshRenderer>();
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    pickupBeamRenderers[i] = renderer;
                }
                // Roots start inactive, and nothing shows until a pickup is placed on them.
                root.gameObject.SetActive(false);
                pickupMarkers[i] = root;
            }
        }
    }
}
