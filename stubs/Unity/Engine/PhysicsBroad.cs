// Stand-in for Unity: the physics world's broad phase. Colliders are filed in a grid of 8 m cells over x/z; before a
// query, the colliders added and those under transforms that moved since are filed again. Very large colliders are
// always handed out as candidates.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    static class Broad
    {
        const float Cell = 8f;
        const int MostCells = 256;
        static readonly Dictionary<long, HashSet<Collider>> cells = new();
        static readonly HashSet<Collider> always = new();
        static readonly List<Collider> added = new();
        static readonly HashSet<Transform> moved = new();
        static bool everything = true;
        static int query;

        public static void Added(Collider c) => added.Add(c);
        public static void Removed(Collider c) { Unfile(c); always.Remove(c); added.Remove(c); }
        /// <summary>A body came or went: the colliders under it are filed again at the next step.</summary>
        public static void BodyChanged(Rigidbody body)
        {
            foreach (Collider c in body.GetComponentsInChildren<Collider>(true)) c.filedAt = long.MinValue;
            moved.Add(body.transform);
        }
        /// <summary>A transform moved: the colliders under it are filed again at the next step.</summary>
        public static void Moved(Transform t) { if (t.collidersBelow) moved.Add(t); }

        /// <summary>Files the colliders under a transform, going only down branches that hold colliders.</summary>
        static void FileBelow(Transform t)
        {
            if (!t.collidersBelow) return;
            foreach (Component c in t.gameObject.components) if (c is Collider collider) File(collider);
            foreach (Transform child in t.children) FileBelow(child);
        }

        static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

        static void Unfile(Collider c)
        {
            if (c.filed == null) return;
            foreach (long k in c.filed) if (cells.TryGetValue(k, out var list)) list.Remove(c);
            c.filed = null;
        }

        static void File(Collider c)
        {
            long version = c.Version();
            if (version == c.filedAt) return;
            c.filedAt = version;
            Unfile(c);
            always.Remove(c);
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
                    if (!cells.TryGetValue(k, out var list)) cells[k] = list = new HashSet<Collider>();
                    list.Add(c);
                    keys.Add(k);
                }
            c.filed = keys;
        }

        static void Ensure()
        {
            if (everything)
            {
                everything = false;
                foreach (Collider c in PhysicsWorld.colliders) { c.filedAt = long.MinValue; File(c); }
                moved.Clear();
                added.Clear();
            }
            if (moved.Count > 0)
            {
                foreach (Transform t in moved)
                {
                    if (t) FileBelow(t);
                }
                moved.Clear();
            }
            if (added.Count > 0)
            {
                foreach (Collider c in added) if (c) File(c);
                added.Clear();
            }
        }

        /// <summary>The colliders whose bounds meet a box (each once); callers still test them exactly.</summary>
        public static List<Collider> Near(Bounds b)
        {
            Ensure();
            var found = new List<Collider>();
            int stamp = ++query;
            Vector3 qlo = b.min, qhi = b.max;
            void Take(Collider c)
            {
                if (c.seen == stamp) return;
                c.seen = stamp;
                Shape s = c.Cached;
                if (s == null) return;
                Vector3 lo = s.bounds.min, hi = s.bounds.max;
                if (lo.x <= qhi.x && hi.x >= qlo.x && lo.y <= qhi.y && hi.y >= qlo.y && lo.z <= qhi.z && hi.z >= qlo.z) found.Add(c);
            }
            foreach (Collider c in always) Take(c);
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
