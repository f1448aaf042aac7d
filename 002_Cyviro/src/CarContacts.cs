/*
 * Rewrites physics contacts that involve rigidbodies on every simulation step, through Unity's
 * contact modification event. Streets records which colliders belong to road objects. Under,
 * called per car, records the road normal under that car (zero when there is none) and its
 * centre-of-mass height. Flatten sorts each contact pair. Contacts between two bodies get level
 * normals and points moved to a shared height. Contacts between a body and static geometry have
 * wall-like points moved to the car's centre height, and near-level normals snapped to the road
 * normal when the car is fast. Listen hooks Flatten up before any scene loads.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Cyviro
{
    public static class CarContacts
    {
        const float FlatFrom = 8f;

        /// <summary>
        /// A contact counts as a wall when its normal is more than about 70 degrees from the car's
        /// road normal, since the absolute dot product is then below 0.35.
        /// </summary>
        const float Wall = 0.35f;
        const float RoadCone = 0.951f; // 18 degrees off level
        const float SurfaceCone = 0.5f; // 60 degrees

        /// <summary>
        /// Keyed by rigidbody id, this holds the last road normal and centre-of-mass height passed
        /// to Under. A zero normal makes both handlers leave that car's contacts untouched.
        /// </summary>
        static readonly Dictionary<EntityId, (Vector3 normal, float height)> cars = new();
        /// <summary>
        /// Holds the colliders on direct children of the world whose names start with "Road ".
        /// Contacts with these get the wider 60-degree cone instead of the 18-degree one.
        /// </summary>
        static readonly HashSet<EntityId> surfaces = new();

        public static void Streets(Transform world)
        {
            surfaces.Clear();
            foreach (Transform child in world)
            {
                if (!child.name.StartsWith("Road ", System.StringComparison.Ordinal)) { continue; }
                foreach (Collider collider in child.GetComponents<Collider>())
                {
                    surfaces.Add(collider.GetEntityId());
                }
            }
        }

        public static void Under(Rigidbody car, Vector3? road)
        {
            // A null road is stored as a zero normal, which marks the car as having no road under
            // it.
            cars[car.GetEntityId()] = (road ?? Vector3.zero, car.worldCenterOfMass.y);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Listen()
        {
            // Removing the handler before adding it keeps a single subscription if this
            // registration runs more than once.
            Physics.ContactModifyEvent -= Flatten;
            Physics.ContactModifyEvent += Flatten;
        }

        static void Flatten(PhysicsScene scene, NativeArray<ModifiableContactPair> pairs)
        {
            for (int i = 0; i < pairs.Length; i++)
            {
                ModifiableContactPair pair = pairs[i];
                // A valid body id means that side of the pair has a rigidbody. Pairs with bodies
                // on both sides go to Level. Pairs with a body on one side go to KeepToRoad, along
                // with the collider on the other side. Pairs with no body on either side are left
                // alone.
                bool carA = pair.bodyEntityId.IsValid();
                bool carB = pair.otherBodyEntityId.IsValid();
                if (carA && carB) { Level(pair); }
                else if (carA) { KeepToRoad(pair, pair.bodyEntityId, pair.otherColliderEntityId, pair.bodyVelocity); }
                else if (carB) { KeepToRoad(pair, pair.otherBodyEntityId, pair.colliderEntityId, pair.otherBodyVelocity); }
            }
        }

        static void Level(ModifiableContactPair pair)
        {
            bool a = cars.TryGetValue(pair.bodyEntityId, out (Vector3 normal, float height) lowA);
            bool b = cars.TryGetValue(pair.otherBodyEntityId, out (Vector3 normal, float height) lowB);
            // If either car is known and has no road under it, the whole pair keeps its normal
            // contacts.
            if (a && lowA.normal == Vector3.zero || b && lowB.normal == Vector3.zero) { return; }

            // A side with no entry falls back to its own position's height. For example, recorded
            // heights of 0.6 and 0.8 move every contact point to 0.7.
            float height = ((a ? lowA.height : pair.position.y) + (b ? lowB.height : pair.otherPosition.y)) / 2f;
            Vector3 sideways = pair.bodyVelocity - pair.otherBodyVelocity;
            sideways.y = 0f;
            for (int c = 0; c < pair.contactCount; c++)
            {
                Vector3 normal = pair.GetNormal(c);
                Vector3 push = new(normal.x, 0f, normal.z);
                // When the horizontal part of the normal is shorter than 0.05, the normal is
                // replaced by the opposite of the relative horizontal velocity. If that is also
                // near zero, the contact is left as it was.
                if (push.sqrMagnitude < 0.0025f) { push = -sideways; }
                if (push.sqrMagnitude < 1e-6f) { continue; }
                pair.SetNormal(c, push.normalized);
                pair.SetPoint(c, Level(pair.GetPoint(c), height));
            }
        }

        static Vector3 Level(Vector3 point, float height) => new(point.x, height, point.z);

        static void KeepToRoad(ModifiableContactPair pair, EntityId car, EntityId met, Vector3 velocity)
        {
            if (!cars.TryGetValue(car, out (Vector3 normal, float height) low) || low.normal == Vector3.zero) { return; }

            // The threshold of 64 is 8 squared, so it compares the squared speed without a square
            // root.
            bool hasForce = velocity.sqrMagnitude >= 64f; // 8 m/s
            float cone = surfaces.Contains(met) ? SurfaceCone : RoadCone;
            for (int i = 0; i < pair.contactCount; i++)
            {
                float s = Vector3.Dot(pair.GetNormal(i), low.normal);
                // Moving a wall-like contact point to centre-of-mass height makes a level push act
                // at the height of the car's centre.
                if (Mathf.Abs(s) < Wall) { pair.SetPoint(i, Level(pair.GetPoint(i), low.height)); }
                else if (hasForce && Mathf.Abs(s) >= cone) { pair.SetNormal(i, low.normal * Mathf.Sign(s)); }
            }
        }
    }
}
