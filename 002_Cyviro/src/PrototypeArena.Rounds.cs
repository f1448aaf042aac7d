/*
 * Provides the text for race title cards, times, places and medals, and runs the arena's round
 * logic: putting stuck or fallen vehicles back on the road, detecting falls through the ground and
 * sinking in water, placing the heart objective, and choosing each round's flag origin and
 * destinations. Recover searches road nodes nearest first and checks each against the Throwdown
 * ring, nearby vehicles, ground and free space before moving the body. PrepareInitialFlag chooses
 * the first origin ahead of time, and the first StartRound uses it once; later rounds pick a fresh
 * origin through HeartFlag, CentralObjective or FarthestObjective. Recover, WentUnder and
 * StartRound share LastRecovery, FlagPosition and the node arrays. SetUp runs the SetUpSteps
 * enumerator to its end in one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyviro.Core;
using Cyviro.Net;
using Cyviro.World;
using UnityEngine;

namespace Cyviro
{
    public sealed partial class PrototypeArena : MonoBehaviour
    {
        #region TITLE
        /// <summary>A mode's name for its title card (null for any other mode).</summary>
        public static string RaceTitle(GameMode mode) => mode switch
        {
            GameMode.Sprint => Loc.T("SPRINT"),
            GameMode.Circuit => Loc.T("CIRCUIT"),
            GameMode.Drift => Loc.T("DRIFT"),
            GameMode.Drag => Loc.T("DRAG"),
            _ => null,
        };

        /// <summary>Race time, minutes and tenths of a second.</summary>
        public static string RaceTime(double seconds) =>
            double.IsNaN(seconds) || double.IsInfinity(seconds)
                ? "--:--.-"
                : $"{(int)(Math.Round(seconds * 10, MidpointRounding.AwayFromZero) / 600)}:{Math.Round(seconds * 10, MidpointRounding.AwayFromZero) % 600 / 10:00.0}";

        /// <summary>A finishing place's ordinal name.</summary>
        public static string PlaceName(int place) => place switch
        {
            1 => Loc.T("1ST"),
            2 => Loc.T("2ND"),
            3 => Loc.T("3RD"),
            _ => Loc.F("{0}TH", place),
        };

        /// <summary>A finishing medal's name.</summary>
        public static string MedalName(int medal) => medal switch
        {
            3 => Loc.T("GOLD"),
            2 => Loc.T("SILVER"),
            1 => Loc.T("BRONZE"),
            _ => Loc.T("NO MEDAL"),
        };
        #endregion

        // In Throwdown a body may only land at least 4 m inside the shrinking ring.
        bool MayLand(int candidate) => !Throwdown || Away(NodePosition(candidate)) <= EdgeNow - 4f;

        /// <summary>
        /// Puts an actor back on the road: the preferred node first, then every node by distance, on the
        /// first one with ground below it, no other vehicle within 8 m and room for the car. Returns false
        /// when the match is over, the actor is still on its recovery cooldown, or no spot was found.
        /// </summary>
        public bool Recover(VehicleActor actor, int? preferred = null)
        {
            // Clock and LastRecovery share one time base, so a body recovered at 10 s is refused
            // until 13 s: at 12.5 s the gap is 2.5, which is less than 3.
            if (Session.Phase == MatchPhase.MatchEnded || Clock - actor.LastRecovery < 3f)
            {
                return false;
            }
            // When a ball and an arena are both present, the pitch recovery path replaces the
            // whole road-node search, and the preferred node is not used.
            if (Ball != null && Arena != null)
            {
                return RecoverOnPitch(actor);
            }
            if (preferred == null)
            {
                preferred = RaceRecoverNode(actor);
            }

            // The sqrMagnitude check catches NaN, infinite and overflowing positions, and replaces
            // them with the origin so the distance sort still gets usable numbers.
            Vector3 from = actor.Motor.Body.position;
            if (!float.IsFinite(from.sqrMagnitude))
            {
                from = Vector3.zero;
            }

            // Node indices and their distances from the body are kept in parallel arrays.
            int[] nodes = new int[Graph.Nodes.Count];
            float[] distances = new float[nodes.Length];
            for (int i = 0; i < nodes.Length; i++)
            {
                nodes[i] = i;
                distances[i] = NodeDistance(i, from);
            }
            // Array.Sort uses distances as keys and reorders nodes to match, so nodes then runs
            // from nearest to farthest.
            Array.Sort(distances, nodes);

            // The preferred node is tried ahead of the sorted list, and it can appear a second
            // time in its distance position.
            IEnumerable<int> order = preferred == null ? nodes : new[] { preferred.Value }.Concat(nodes);
            foreach (int fallback in order)
            {
                if (!MayLand(fallback))
                {
                    continue;
                }
                // The landing point is 1 m above the node, which gives the downward ray and the
                // box check below a start that sits clear of the road.
                Vector3 landing = NodePosition(fallback) + Vector3.up;
                bool occupied = false;
                // The loop does not stop at the first hit; any vehicle other than this one within
                // 8 m of the landing point is enough to skip the node.
                foreach (VehicleActor other in vehicles)
                {
                    if (other != actor && Vector3.Distance(landing, other.Motor.Body.position) < 8f) { occupied = true; }
                }

                // The box check is aligned with the node's first outgoing edge. A node with no
                // outgoing edge uses itself as the direction target.
                IReadOnlyList<RoadEdge> ahead = Graph.Outgoing(fallback);
                int toward = ahead.Count > 0 ? ahead[0].To : fallback;
                // The spot needs ground within 3 m below it and an empty car-sized box, 2.4 by 0.9
                // by 4.4 m, around it. Both queries ignore triggers and leave out layer 6.
                if (!occupied && Physics.Raycast(landing, Vector3.down, 3f, ~(1 << 6), QueryTriggerInteraction.Ignore)
                    && !Physics.CheckBox(landing, new Vector3(1.2f, 0.45f, 2.2f),
                        Quaternion.LookRotation(NodePosition(toward) - NodePosition(fallback)), ~(1 << 6)))
                {
                    // If DropFlag reports true, the flag goes to the node nearest the spot the
                    // actor left, not to its new landing point.
                    if (Session.DropFlag(actor.ParticipantId))
                    {
                        FlagPosition = NodePosition(NearestNode(from));
                    }
                    // Face along the route to this actor's goal: the race goal when racing, else its target.
                    int[] route = Graph.FindRoute(fallback,
                        NearestNode(Racing != null ? RaceGoal(actor) : TargetFor(actor.ParticipantId)), out _);
                    // A route of fewer than two nodes means the goal node is the landing node
                    // itself, or it cannot be reached, so the first outgoing edge sets the heading
                    // instead.
                    int next = route.Length > 1 ? route[1] : toward;
                    actor.Motor.Recover(landing, Quaternion.LookRotation(NodePosition(next) - NodePosition(fallback)));
                    // This stamp starts the 3 s cooldown that both Recover and WentUnder check.
                    actor.LastRecovery = Clock;
                    // Listeners receive the position from before recovery, which may be the origin
                    // if the body's position was not finite.
                    Recovered?.Invoke(actor, from);
                    // A wrecked body stays wrecked; any other is put back on the road.
                    if (Wrecking == null || !Wrecking.IsWrecked(actor.ParticipantId))
                    {
                        CarDissolve.BackOnRoad(actor);
                    }
                    return true;
                }
            }
            // Every candidate failed the ring, occupancy, ground or space check.
            return false;
        }

        /// <summary>
        /// True once a body is more than 3 m below the terrain and more than 4 m below the graph's
        /// nearest road node.
        /// </summary>
        private bool FellThrough(Vector3 position)
        {
            // Without an arena, nothing counts as a fall. For example, with terrain at 10 m and a
            // body at 6.5 m, the body is below 7 and moves on to the node test.
            if (Arena == null || position.y > Arena.Terrain.Sample(position.x, position.z) - 3f)
            {
                return false;
            }
            // To continue that example, a nearest node at 12 m gives 6.5 < 8, so the body has
            // fallen through.
            return position.y < NodePosition(NearestNode(position)).y - 4f;
        }

        /// <summary>
        /// True when a body is more than 2.2 m below the water surface and off its recovery cooldown.
        /// </summary>
        private bool WentUnder(VehicleActor actor, Vector3 position)
        {
            // The cooldown here stops a body that has just been recovered near the water from
            // being reported again at once.
            if (Water == null || position.y > Water.Level - 2.2f || Clock - actor.LastRecovery < 3f)
            {
                return false;
            }
            // A burst and a splash cue on the surface above the body.
            Vector3 splash = new Vector3(position.x, Water.Level, position.z);
            // The null-conditional calls skip the effects when there is no feedback, but the body
            // is still reported as under water.
            Feedback?.Fx?.Play(MatchFx.Kind.Geyser, splash);
            Feedback?.PlayCueAt(splash, ProceduralSounds.ConeHit, 1f, 0.5f);
            return true;
        }

        /// <summary>
        /// Places the heart objective. When it has a node, destinations drop only there, and the spawn ring
        /// becomes the nearest reachable nodes around it, at least 18 m apart, if enough of them are found.
        /// </summary>
        private void TakeHeart()
        {
            // A negative node means there is no heart, and dropNodes and spawnNodes are left as
            // they were.
            heartNode = PlaceHeart.Node(Arena);
            if (heartNode < 0)
            {
                return;
            }
            dropNodes = new[] { heartNode };
           // These are graph distances along the roads from the heart; nodes that cannot be
           // reached get infinity.
           float[] away = Graph.Distances(heartNode, float.PositiveInfinity);
           // The ring holds at least 8 nodes, or the current number of spawn nodes if that is
           // larger.
           int ring = Math.Max(8, spawnNodes?.Length ?? 0);
           var chosen = new List<int>();
           // This is a greedy pass over reachable nodes that have outgoing roads, taken nearest
           // first. A node is kept only if it is at least the spacing away, measured on X and Z,
           // from every node already kept, and the pass stops once the ring is full.
           void addSpreadSpawns(float spacingSq)
           {
               foreach (int candidate in Enumerable.Range(0, Graph.Nodes.Count)
                   .Where(n => !float.IsInfinity(away[n]) && Graph.Outgoing(n).Count > 0)
                   .OrderBy(n => away[n]))
               {
                   if (chosen.Count == ring)
                   {
                       break;
                   }
                   // Squared distances are compared, which avoids a square root: 18 m becomes 324.
                   if (!chosen.Any(other => (Graph.Nodes[other].X - Graph.Nodes[candidate].X)
                       * (Graph.Nodes[other].X - Graph.Nodes[candidate].X)
                       + (Graph.Nodes[other].Z - Graph.Nodes[candidate].Z)
                       * (Graph.Nodes[other].Z - Graph.Nodes[candidate].Z) < spacingSq))
                   {
                       chosen.Add(candidate);
                   }
               }
           }

            addSpreadSpawns(18f * 18f);
            // A ring that is not full is thrown away, and the earlier spawnNodes stay in place.
            if (chosen.Count == ring)
            {
                spawnNodes = chosen.ToArray();
            }
        }

        /// <summary>
        /// Picks at random among the 12 objectives nearest the heart that are reachable and at
        /// least MinDestinationDistance away by road. It returns -1 if no objective qualifies.
        /// </summary>
        private int HeartFlag()
        {
            float[] away = Graph.Distances(heartNode, float.PositiveInfinity);
            var spread = objectiveNodes
                .Where(n => !float.IsInfinity(away[n]) && away[n] >= MinDestinationDistance)
                .OrderBy(n => away[n])
                .Take(12)
                .ToList();
            return spread.Count == 0 ? -1 : spread[random.Next(spread.Count)];
        }

        /// <summary>
        /// If there are no objectives, initialFlagNode is left unchanged.
        /// </summary>
        public void PrepareInitialFlag()
        {
            if (objectiveNodes == null || objectiveNodes.Length == 0) { return; }
            // The random start index spreads tie-breaking in the two scans across different
            // objectives.
            int start = random.Next(objectiveNodes.Length);
            // The order is heart placement first, then centre-of-pack placement, then the farthest
            // objective whenever the earlier choice gives -1.
            initialFlagNode = heartNode >= 0 ? HeartFlag()
                : Placement == FlagPlacement.CentreOfPack ? CentralObjective(start) : -1;
            if (initialFlagNode < 0) { initialFlagNode = FarthestObjective(start); }
            FlagPosition = NodePosition(initialFlagNode);
        }

        private void StartRound()
        {
            int originNode;
            if (initialFlagNode >= 0)
            {
                originNode = initialFlagNode;
                // The prepared origin is used once; resetting it makes later rounds pick a new
                // origin.
                initialFlagNode = -1;
            }
            else
            {
                int start = random.Next(objectiveNodes.Length);
                originNode = heartNode >= 0 ? HeartFlag()
                    : Placement == FlagPlacement.CentreOfPack ? CentralObjective(start) : -1;
                if (originNode < 0) { originNode = FarthestObjective(start); }
            }
            float[] distances = Graph.Distances(originNode, float.PositiveInfinity);
            // Destinations come from the drop nodes when there are any, else from the objectives; failing the
            // minimum distance, the farthest reachable drop node is used.
            List<int> legalDestinations = (dropNodes.Length == 0 ? objectiveNodes : dropNodes)
                .Where(node => distances[node] >= MinDestinationDistance && !float.IsInfinity(distances[node])).ToList();
            // If no drop node passes the minimum distance, the single reachable drop node farthest
            // by road becomes the only destination.
            if (legalDestinations.Count == 0 && dropNodes.Length > 0) { legalDestinations = dropNodes.Where(node => !float.IsInfinity(distances[node])).OrderByDescending(node => distances[node]).Take(1).ToList(); }
            if (legalDestinations.Count == 0) { throw new InvalidOperationException("Arena has no valid destination."); }
            int primaryIndex = random.Next(legalDestinations.Count);
            int primaryNode = legalDestinations[primaryIndex];
            FlagPosition = NodePosition(originNode);
            Destination = NodePosition(primaryNode);
            // A secondary destination must lie at least 65 m from the primary one.
            float minSeparationSq = 4225f;
            List<int> secondCandidates = legalDestinations.Where(node => node != primaryNode
                && (NodePosition(node) - Destination).sqrMagnitude >= minSeparationSq).ToList();
            if (secondCandidates.Count > 0)
            {
                DestinationSecondary = NodePosition(secondCandidates[random.Next(secondCandidates.Count)]);
                HasSecondaryDestination = true;
            }
            else { DestinationSecondary = Destination; HasSecondaryDestination = false; }
            // This applies only at the very start of the match, when elapsed time is at most 0.1
            // s. spawnNodes is indexed by ParticipantId here, so it must have an entry for every
            // id.
            if (Session.Elapsed <= 0.1 && vehicles.Count > 0)
            {
                foreach (VehicleActor racer in vehicles)
                {
                    if (racer == null || racer.Motor == null || racer.Motor.Body == null) continue;
                    int spawnNode = spawnNodes[racer.ParticipantId];
                    Vector3 heading = HeadingTowardsObjective(spawnNode, originNode);
                    // A heading with almost no length, for example when the spawn node is the
                    // origin itself, leaves the rotation as it was.
                    if (heading.sqrMagnitude > 0.01f)
                    {
                        Quaternion aimed = Quaternion.LookRotation(heading);
                        racer.transform.rotation = aimed;
                        racer.Motor.Body.rotation = aimed;
                    }
                }
            }
            DestinationRevealed = false;
            // The destination is hidden before the session begins the round.
            Session.BeginRound();
        }

        /// <summary>
        /// Chooses the objective whose nearest vehicle is farthest away, using spawn nodes when
        /// there are no vehicles. Because the comparison is strict, ties go to the first objective
        /// reached from start. With neither vehicles nor spawns, nearest stays infinite, so
        /// objectiveNodes[start] wins.
        /// </summary>
        private int FarthestObjective(int start)
        {
            int best = objectiveNodes[0];
            float bestDistance = -1f;
            for (int offset = 0; offset < objectiveNodes.Length; offset++)
            {
                int candidate = objectiveNodes[(start + offset) % objectiveNodes.Length];
                float nearest = float.PositiveInfinity;
                if (vehicles != null && vehicles.Count > 0)
                {
                    foreach (VehicleActor racer in vehicles)
                    {
                        nearest = Mathf.Min(nearest, (NodePosition(candidate) - racer.Motor.Body.position).sqrMagnitude);
                    }
                }
                else if (spawnNodes != null && spawnNodes.Length > 0)
                {
                    for (int i = 0; i < spawnNodes.Length; i++)
                    {
                        nearest = Mathf.Min(nearest, (NodePosition(candidate) - NodePosition(spawnNodes[i])).sqrMagnitude);
                    }
                }
                if (nearest > bestDistance)
                {
                    bestDistance = nearest;
                    best = candidate;
                }
            }
            return best;
        }

        /// <summary>
        /// Among objectives at least MinFlagDistance from every vehicle or spawn, picks the one
        /// with the smallest greatest distance, so the flag lands nearest to the pack as a whole.
        /// For example, if MinFlagDistance were 30, the limit would be 900 in squared distance. It
        /// returns -1 when no objective qualifies.
        /// </summary>
        private int CentralObjective(int start)
        {
            int bestIndex = -1;
            float bestSpread = float.PositiveInfinity;
            float minFlagSq = MinFlagDistance * MinFlagDistance;
            for (int offset = 0; offset < objectiveNodes.Length; offset++)
            {
                int candidate = objectiveNodes[(start + offset) % objectiveNodes.Length];
                float nearest = float.PositiveInfinity;
                float farthest = 0f;
                if (vehicles != null && vehicles.Count > 0)
                {
                    foreach (VehicleActor racer in vehicles)
                    {
                        float d = (NodePosition(candidate) - racer.Motor.Body.position).sqrMagnitude;
                        nearest = Mathf.Min(nearest, d);
                        farthest = Mathf.Max(farthest, d);
                    }
                }
                else if (spawnNodes != null && spawnNodes.Length > 0)
                {
                    for (int i = 0; i < spawnNodes.Length; i++)
                    {
                        float d = (NodePosition(candidate) - NodePosition(spawnNodes[i])).sqrMagnitude;
                        nearest = Mathf.Min(nearest, d);
                        farthest = Mathf.Max(farthest, d);
                    }
                }
                if (nearest >= minFlagSq && farthest < bestSpread)
                {
                    bestSpread = farthest;
                    bestIndex = candidate;
                }
            }
            return bestIndex;
        }

        /// <summary>
        /// Pushes every other vehicle near the carrier outward on the horizontal plane. The carrier
        /// and the vehicle that was robbed are left alone.
        /// </summary>
        private void ClearScrum(VehicleActor carrier, VehicleActor robbed)
        {
            Vector3 centre = carrier.Motor.Body.position;
            bool cleared = false;
            foreach (VehicleActor other in vehicles)
            {
                if (other == null || other == carrier || other == robbed || other.Motor == null || other.Motor.Body == null) { continue; }
                Rigidbody rb = other.Motor.Body;
                if (!InReach(centre, rb.position, 8f)) { continue; }
                Vector3 outward = rb.position - centre;
                outward.y = 0f;
                float separation = outward.magnitude;
                // A body sitting exactly on the centre has no outward direction, so it is pushed
                // toward its own right.
                outward = separation > 0.01f ? outward / separation : rb.rotation * Vector3.right;
                // Speed toward the carrier is cancelled, so the kick always sends the body outward.
                float closing = Mathf.Min(0f, Vector3.Dot(rb.linearVelocity, outward));
                // Full push at the carrier, falling to ScrumAtEdge of it at 8 m.
                other.Motor.Knock(outward * (ScrumPush * Mathf.Lerp(1f, ScrumAtEdge, separation / 8f) - closing));
                cleared = true;
            }
            // The burst plays only when at least one body was pushed and this GameObject has a
            // MatchFeedback component.
            if (cleared && TryGetComponent(out MatchFeedback feedback))
            {
                feedback.BurstAt(centre, 8f, null);
            }
        }

        public bool MayRam(VehicleActor hunter, VehicleActor carrier)
        {
            // A hunter whose tag-back is locked may not ram.
            if (Session.TagBackLocked(hunter.ParticipantId)) { return false; }
            // With four vehicles or fewer, any hunter that is not locked may ram.
            if (vehicles.Count <= 4) { return true; }
            // With five or more vehicles, only the two hunters closest to the carrier may ram. Teammates of the
            // carrier and locked hunters are not counted.
            Vector3 mark = carrier.Motor.Body.position;
            float mine = (hunter.Motor.Body.position - mark).sqrMagnitude;
            int closer = 0;
            foreach (VehicleActor other in vehicles)
            {
                if (other == null || other == hunter || other == carrier || other.Motor == null || other.Motor.Body == null) { continue; }
                if (Session.AreTeammates(other.ParticipantId, carrier.ParticipantId)) { continue; }
                if (Session.TagBackLocked(other.ParticipantId)) { continue; }
                // The count stops at the second rival that is strictly closer. With six vehicles,
                // a hunter in third place is refused.
                if ((other.Motor.Body.position - mark).sqrMagnitude < mine && ++closer >= 2) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Each MoveNext runs one setup step, and the yielded values are ignored, so the whole
        /// setup finishes within this call.
        /// </summary>
        private void SetUp(ArenaEntry entry, ArenaData custom, int participants, NetSession.MatchSetup online, float loadStarted)
        {
            var steps = SetUpSteps(entry, custom, participants, online, loadStarted);
            while (steps.MoveNext()) { }   // run to completion
        }
    }
}
