// Stand-in for Unity: the physics world's broad phase. Colliders are filed in a grid of 8 m cells over x/z, brought up
// to date once per physics step (like Unity, where moved transforms reach the physics at the step) by refiling only
// the colliders under transforms that moved; colliders on bodies, colliders added since and very large ones are
// always handed out as candidates.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    static class Broad
    {
        const float Cell = 8f;
        const int MostCells = 256;
        static readonly Dictionary<long, List<Collider>> cells = new();
        static readonly HashSet<Collider> always = new();
        static readonly List<Collider> added = new();
        static readonly HashSet<Transform> moved = new();
        static readonly List<MeshCollider> meshes = new();
        static int builtAt = int.MinValue;
        static bool everything = true;
        static int query;

        public static void Added(Collider c) { added.Add(c); if (c is MeshCollider m) meshes.Add(m); }
        public static void Removed(Collider c) { Unfile(c); always.Remove(c); added.Remove(c); if (c is MeshCollider m) meshes.Remove(m); }
        /// <summary>A body came or went: the colliders under it are filed again at the next step.</summary>
        public static void BodyChanged(Rigidbody body)
        {
            foreach (Collider c in body.GetComponentsInChildren<Collider>(true)) c.filedAt = long.MinValue;
            moved.Add(body.transform);
        }
        /// <summary>A transform moved: the colliders under it are filed again at the next step.</summary>
        public static void Moved(Transform t) { if (PhysicsWorld.colliders.Count > 0) moved.Add(t); }

        static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

        static void Unfile(Collider c)
        {
            if (c.filed == null) return;
            foreach (long k in c.filed) if (cells.TryGetValue(k, out var list)) list.Remove(c);
            c.filed = null;
        }

        static void File(Collider c)
        {
            long version = c.transform.ChainVersion() * 31 + c.MeshVersion();
            if (version == c.filedAt) return;
            c.filedAt = version;
            Unfile(c);
            always.Remove(c);
            if (c.attachedRigidbody != null) { always.Add(c); return; }
            Shape s = c.Shape();
            if (s == null) { always.Add(c); return; }
            Vector3 lo = s.bounds.min, hi = s.bounds.max;
            if (float.IsInfinity(lo.x) || float.IsNaN(lo.x) || float.IsInfinity(hi.x)) { always.Add(c); return; }
            int x0 = Mathf.FloorToInt(lo.x / Cell), x1 = Mathf.FloorToInt(hi.x / Cell), z0 = Mathf.FloorToInt(lo.z / Cell), z1 = Mathf.FloorToInt(hi.z / Cell);
            if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) > MostCells) { always.Add(c); return; }
            var keys = new List<long>();
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    long k = Key(x, z);
                    if (!cells.TryGetValue(k, out var list)) cells[k] = list = new List<Collider>();
                    list.Add(c);
                    keys.Add(k);
                }
            c.filed = keys;
        }

        static void Ensure()
        {
            if (builtAt == PhysicsWorld.steps) return;
            builtAt = PhysicsWorld.steps;
            if (everything)
            {
                everything = false;
                foreach (Collider c in PhysicsWorld.colliders) { c.filedAt = long.MinValue; File(c); }
            }
            else
            {
                foreach (Transform t in moved)
                {
                    if (t) foreach (Collider c in t.GetComponentsInChildren<Collider>(true)) File(c);
                }
                foreach (Collider c in added) if (c) File(c);
                foreach (MeshCollider c in meshes) File(c);
            }
            moved.Clear();
            added.Clear();
        }

        /// <summary>The colliders that may meet a box (each once); callers still test them exactly.</summary>
        public static List<Collider> Near(Bounds b)
        {
            Ensure();
            var found = new List<Collider>();
            int stamp = ++query;
            void Take(Collider c) { if (c.seen != stamp) { c.seen = stamp; found.Add(c); } }
            foreach (Collider c in always) Take(c);
            foreach (Collider c in added) Take(c);
            Vector3 lo = b.min, hi = b.max;
            if (float.IsInfinity(lo.x) || float.IsInfinity(hi.x) || float.IsInfinity(lo.z) || float.IsInfinity(hi.z) || float.IsNaN(lo.x)
                || (hi.x - lo.x) / Cell * ((hi.z - lo.z) / Cell) > cells.Count)
            {
                foreach (var list in cells.Values) foreach (Collider c in list) Take(c);
                return found;
            }
            int x0 = Mathf.FloorToInt(lo.x / Cell), x1 = Mathf.FloorToInt(hi.x / Cell), z0 = Mathf.FloorToInt(lo.z / Cell), z1 = Mathf.FloorToInt(hi.z / Cell);
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                    if (cells.TryGetValue(Key(x, z), out var list)) foreach (Collider c in list) Take(c);
            return found;
        }

        /// <summary>The box a ray sweeps up to its length (unbounded rays give an infinite box).</summary>
        public static Bounds Along(Vector3 o, Vector3 d, float max, float pad)
        {
            Vector3 e = o + d.normalized * Mathf.Min(max, 1e6f);
            var b = new Bounds(o, Vector3.zero);
            b.Encapsulate(e);
            b.Expand(pad * 2f);
            return b;
        }
    }
}
