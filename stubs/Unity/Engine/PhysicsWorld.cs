// Stand-in for Unity: the plain physics world. Each fixed step integrates the rigidbodies, finds contacts between their
// colliders and everything else, lets Physics.ContactModifyEvent rewrite them, resolves them with impulses (friction,
// bounce) and pushes bodies out, then sends OnCollisionEnter/Stay/Exit. Also answers the queries (rays, casts, overlaps).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    static class PhysicsWorld
    {
        internal static readonly List<Collider> colliders = new();
        internal static readonly List<Rigidbody> bodies = new();
        internal static int steps;
        internal static readonly HashSet<(int, int)> ignoredPairs = new();
        internal static readonly bool[,] ignoredLayers = new bool[32, 32];
        static Dictionary<(int, int), List<Contact>> touching = new();

        internal sealed class Contact
        {
            public Collider ca, cb;
            public Rigidbody a, b;       // a is dynamic; b may be null (static), kinematic or dynamic
            public Vector3 point, normal; // the normal pushes a away from b
            public float depth, friction, bounce, maxImpulse = float.PositiveInfinity;
            public Vector3 targetVelocity, impulse, relative;
            public float jn, kn;
            public Vector3 friction3, ra, rb;
            public bool ignored;
        }

        static Vector3 Far(float max) => Vector3.one * Mathf.Min(max, 1e6f);

        internal static bool Accepts(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (!c.Live || c is WheelCollider || (mask & (1 << c.gameObject.layer)) == 0) return false;
            if (!c.isTrigger) return true;
            return q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && Physics.queriesHitTriggers;
        }

        // ---- queries ----

        internal static RaycastHit Hit(Collider c, Vector3 point, Vector3 normal, float distance, int triangle = -1, Vector3 bary = default, Shape shape = null)
        {
            var h = new RaycastHit { point = point, normal = normal, distance = distance, barycentricCoordinate = bary };
            h.hitCollider = c;
            h.hitTriangle = triangle;
            if (triangle >= 0 && shape?.tree != null) h.uv = shape.tree.UV(triangle, bary);
            return h;
        }

        internal static bool RayAgainst(Collider c, Vector3 o, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default;
            Shape s = c.Shape();
            if (s == null || d.sqrMagnitude < 1e-12f) return false;
            d = d.normalized;
            // Rays are cut off at a million units here, whereas Unity's default ray length is
            // infinite, so in Unity a ray can hit a collider at any distance.
            max = Mathf.Min(max, 1e6f);
            if (!Bounds.SlabTest(o, d, s.bounds.min, s.bounds.max, out float near, out _) || near > max) return false;
            if (!s.Raycast(o, d, max, Physics.queriesHitBackfaces, out float dist, out Vector3 n, out int tri, out Vector3 bary)) return false;
            hit = Hit(c, o + d * dist, n, dist, tri, bary, s);
            return true;
        }

        internal static List<RaycastHit> Raycast(Vector3 o, Vector3 d, float max, int mask, QueryTriggerInteraction q, bool all)
        {
            var hits = new List<RaycastHit>();
            RaycastHit best = default; bool any = false;
            foreach (Collider c in Broad.Near(Broad.Along(o, d, max, 0.01f)))
            {
                if (!Accepts(c, mask, q) || !RayAgainst(c, o, d, max, out RaycastHit h)) continue;
                if (all) hits.Add(h);
                else if (!any || h.distance < best.distance) { best = h; any = true; }
            }
            if (!all && any) hits.Add(best);
            return hits;
        }

        internal static List<Collider> Overlap(Shape shape, int mask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            foreach (Collider c in Broad.Near(shape.bounds))
            {
                if (!Accepts(c, mask, q)) continue;
                Shape s = c.Shape();
                if (s != null && s.bounds.Intersects(shape.bounds) && shape.Contact(s, out _, out _, null)) found.Add(c);
            }
            return found;
        }

        /// <summary>
        /// Moves a shape along a direction and reports where it first touches each collider (those it overlaps at the
        /// start are left out, as Unity's casts do). The shape is marched in steps of half its smallest size, and the
        /// touching distance found by halving.
        /// </summary>
        internal static List<RaycastHit> Cast(Func<Vector3, Shape> shapeAt, float size, Vector3 d, float max, int mask, QueryTriggerInteraction q, Func<Collider, bool> skip = null)
        {
            var hits = new List<RaycastHit>();
            if (d.sqrMagnitude < 1e-12f) return hits;
            d = d.normalized;
            // Casts stop at 1e5 units here, and the hit is found by stepping and then halving,
            // whereas Unity sweeps the shape exactly along the whole distance it is given.
            max = Mathf.Min(max, 1e5f);
            Shape start = shapeAt(Vector3.zero), end = shapeAt(d * max);
            Bounds swept = start.bounds; swept.Encapsulate(end.bounds);
            float step = Mathf.Max(size * 0.5f, 0.02f);
            var points = new List<Vector3>();
            foreach (Collider c in Broad.Near(swept))
            {
                if (!Accepts(c, mask, q) || skip != null && skip(c)) continue;
                Shape s = c.Shape();
                if (s == null || !s.bounds.Intersects(swept)) continue;
                if (start.Contact(s, out _, out _, null)) continue;
                float free = 0f, touch = -1f;
                for (float t = step; ; t += step)
                {
                    float at = Mathf.Min(t, max);
                    if (shapeAt(d * at).Contact(s, out _, out _, null)) { touch = at; break; }
                    free = at;
                    if (at >= max) break;
                }
                if (touch < 0) continue;
                for (int i = 0; i < 12; i++)
                {
                    float mid = (free + touch) * 0.5f;
                    if (shapeAt(d * mid).Contact(s, out _, out _, null)) touch = mid; else free = mid;
                }
                Shape there = shapeAt(d * touch);
                there.Contact(s, out Vector3 n, out _, points);
                Vector3 p = points.Count > 0 ? points.Aggregate(Vector3.zero, (x, y) => x + y) / points.Count : s.ClosestPoint(there.bounds.center);
                hits.Add(Hit(c, p, n.sqrMagnitude > 0 ? n.normalized : -d, free));
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        internal static bool Sweep(Rigidbody body, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default;
            bool any = false;
            foreach (Collider c in body.GetComponentsInChildren<Collider>())
            {
                if (c.attachedRigidbody != body || !c.Live || c is WheelCollider) continue;
                Vector3 p = c.transform.position; Quaternion r = c.transform.rotation;
                Shape s = c.Shape();
                if (s == null) continue;
                float size = Mathf.Min(s.bounds.size.x, Mathf.Min(s.bounds.size.y, s.bounds.size.z));
                var hits = Cast(off => c.ShapeAt(p + off, r), size, d, max, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore, other => other.attachedRigidbody == body);
                if (hits.Count > 0 && (!any || hits[0].distance < hit.distance)) { hit = hits[0]; any = true; }
            }
            return any;
        }

        internal static bool Ignored(Collider x, Collider y) =>
            ignoredPairs.Contains(Key(x, y)) || ignoredLayers[x.gameObject.layer & 31, y.gameObject.layer & 31];

        static (int, int) Key(Collider x, Collider y) => x.id < y.id ? (x.id, y.id) : (y.id, x.id);
        internal static void Ignore(Collider x, Collider y, bool on) { if (on) ignoredPairs.Add(Key(x, y)); else ignoredPairs.Remove(Key(x, y)); }

        // ---- the step ----

        static float Combine(float x, float y, PhysicsMaterialCombine mx, PhysicsMaterialCombine my)
        {
            static int Rank(PhysicsMaterialCombine m) => m switch { PhysicsMaterialCombine.Minimum => 1, PhysicsMaterialCombine.Multiply => 2, PhysicsMaterialCombine.Maximum => 3, _ => 0 };
            PhysicsMaterialCombine mode = Rank(mx) >= Rank(my) ? mx : my;
            return mode switch
            {
                PhysicsMaterialCombine.Minimum => Mathf.Min(x, y),
                PhysicsMaterialCombine.Maximum => Mathf.Max(x, y),
                PhysicsMaterialCombine.Multiply => x * y,
                _ => (x + y) * 0.5f,
            };
        }

        static Vector3 Frozen(Vector3 v, RigidbodyConstraints c, int shift)
        {
            if (((int)c & (2 << shift)) != 0) v.x = 0;
            if (((int)c & (4 << shift)) != 0) v.y = 0;
            if (((int)c & (8 << shift)) != 0) v.z = 0;
            return v;
        }

        static Vector3 PointVelocity(Rigidbody b, Vector3 p) => b == null ? Vector3.zero : b.linearVelocity + Vector3.Cross(b.angularVelocity, p - b.solveCom);

        /// <summary>Fixes each body's centre of mass and inertia for the step, so the solver need not work them out again.</summary>
        static void Freeze(Rigidbody b)
        {
            b.solveCom = b.worldCenterOfMass;
            b.solveAxes = b.transform.rotation * b.inertiaTensorRotation;
            Vector3 i = b.inertiaTensor;
            b.solveInverse = b.isKinematic ? Vector3.zero : new Vector3(1f / Mathf.Max(i.x, 1e-6f), 1f / Mathf.Max(i.y, 1e-6f), 1f / Mathf.Max(i.z, 1e-6f));
            Matrix4x4 r = Matrix4x4.Rotate(b.solveAxes);
            b.solveInertia = r * Matrix4x4.Scale(b.solveInverse) * r.transpose;
            b.solveInverseMass = b.isKinematic ? 0f : 1f / b.mass;
        }

        static Vector3 InverseInertia(Rigidbody b, Vector3 v) => b.solveInertia.MultiplyVector(v);

        public static void Step(float dt)
        {
            steps++;
            if (dt <= 0f) return;
            Rigidbody[] live = bodies.Where(b => b.Live).ToArray();

            // Velocities from gravity, forces and the changes gathered since the last step.
            foreach (Rigidbody b in live)
            {
                if (b.isKinematic)
                {
                    if (b.movePosition is Vector3 to) b.linearVelocity = (to - b.position) / dt; else b.linearVelocity = Vector3.zero;
                    if (b.moveRotation is Quaternion q)
                    {
                        (q * Quaternion.Inverse(b.rotation)).ToAngleAxis(out float angle, out Vector3 axis);
                        if (angle > 180f) angle -= 360f;
                        b.angularVelocity = axis * (angle * Mathf.Deg2Rad / dt);
                    }
                    else b.angularVelocity = Vector3.zero;
                }
                else
                {
                    Vector3 v = b.linearVelocity + b.force * dt + b.velocityChange;
                    if (b.useGravity) v += Physics.gravity * dt;
                    Vector3 w = b.angularVelocity + b.torque * dt + b.spinChange;
                    v *= 1f / (1f + dt * b.linearDamping);
                    w *= 1f / (1f + dt * b.angularDamping);
                    b.linearVelocity = Frozen(v, b.constraints, 0);
                    w = Frozen(w, b.constraints, 3);
                    b.angularVelocity = w.magnitude > b.maxAngularVelocity ? w.normalized * b.maxAngularVelocity : w;
                    if (b.movePosition is Vector3 to) b.position = to;
                    if (b.moveRotation is Quaternion q) b.rotation = q;
                }
                b.force = b.torque = b.velocityChange = b.spinChange = Vector3.zero;
                b.movePosition = null; b.moveRotation = null;
            }

            foreach (Rigidbody b in live) Freeze(b);
            List<Contact> contacts = FindContacts(live);
            Modify(contacts);
            contacts.RemoveAll(c => c.ignored);

            // Impulses: contacts stop approach (with bounce) and friction resists sliding.
            foreach (Contact c in contacts)
            {
                c.relative = PointVelocity(c.a, c.point) - PointVelocity(c.b, c.point);
                c.ra = c.point - c.a.solveCom;
                c.rb = c.b != null ? c.point - c.b.solveCom : Vector3.zero;
                c.kn = Effective(c.a, c.ra, c.normal) + Effective(c.b, c.rb, c.normal);
            }
            // There are always six solver passes here, and Rigidbody.solverIterations and
            // Physics.defaultSolverIterations are ignored. In Unity those settings choose the
            // count, with six as the default.
            for (int iteration = 0; iteration < 6; iteration++)
            {
                foreach (Contact c in contacts) Solve(c);
            }

            // Positions from velocities; then bodies still inside something are pushed out.
            var moved = new Dictionary<Rigidbody, Vector3>();
            foreach (Rigidbody b in live)
            {
                if (b.isKinematic)
                {
                    if (b.linearVelocity != Vector3.zero) b.position += b.linearVelocity * dt;
                    if (b.angularVelocity != Vector3.zero) b.rotation = Quaternion.AngleAxis(b.angularVelocity.magnitude * dt * Mathf.Rad2Deg, b.angularVelocity) * b.rotation;
                    continue;
                }
                Vector3 com = b.worldCenterOfMass, local = b.centerOfMass;
                Vector3 w = b.angularVelocity;
                Quaternion r = b.rotation;
                if (w.sqrMagnitude > 1e-12f) r = (Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * r).normalized;
                Vector3 shift = b.linearVelocity * dt;
                b.transform.SetPositionAndRotation(com + shift - r * local, r);
                moved[b] = shift;
            }
            PushOut(contacts, moved, dt);
            Report(contacts);
        }

        static bool Solid(Collider c, out Rigidbody body)
        {
            body = null;
            if (!c.Live || c.isTrigger || c is WheelCollider) return false;
            body = c.attachedRigidbody;
            return body == null || body.detectCollisions && body.Live;
        }

        /// <summary>
        /// Contacts come only from overlaps at the positions the bodies hold at the start of the
        /// step, so Rigidbody.collisionDetectionMode has no effect here. In Unity, the continuous
        /// modes keep fast bodies from passing through thin colliders.
        /// </summary>
        static List<Contact> FindContacts(Rigidbody[] live)
        {
            var contacts = new List<Contact>();
            var points = new List<Vector3>();
            foreach (Rigidbody a in live)
            {
                if (a.isKinematic || !a.detectCollisions) continue;
                foreach (Collider ca in a.GetComponentsInChildren<Collider>())
                {
                    if (!Solid(ca, out Rigidbody owner) || owner != a) continue;
                    Shape sa = ca.Shape();
                    if (sa == null) continue;
                    foreach (Collider cb in Broad.Near(sa.bounds))
                    {
                        if (ReferenceEquals(ca, cb) || !Solid(cb, out Rigidbody b) || b == a) continue;
                        if (b != null && !b.isKinematic && b.id < a.id) continue; // each pair of moving bodies once
                        Shape sb = cb.Shape();
                        if (sb == null || sa.kind == ShapeKind.Mesh && sb.kind == ShapeKind.Mesh) continue;
                        if (!sa.bounds.Intersects(sb.bounds) || Ignored(ca, cb)) continue;
                        if (!sa.Contact(sb, out Vector3 n, out float depth, points) || points.Count == 0) continue;
                        PhysicsMaterial ma = ca.sharedMaterial, mb = cb.sharedMaterial;
                        // Only dynamicFriction is used here, for sliding and resting contacts
                        // alike. Unity also uses staticFriction to hold contacts that are not yet
                        // sliding.
                        float friction = Combine(ma?.dynamicFriction ?? 0.6f, mb?.dynamicFriction ?? 0.6f, ma?.frictionCombine ?? 0, mb?.frictionCombine ?? 0);
                        float bounce = Combine(ma?.bounciness ?? 0f, mb?.bounciness ?? 0f, ma?.bounceCombine ?? 0, mb?.bounceCombine ?? 0);
                        foreach (Vector3 p in Spread(points, n))
                        {
                            contacts.Add(new Contact { ca = ca, cb = cb, a = a, b = b, point = p, normal = n, depth = depth, friction = friction, bounce = bounce });
                        }
                    }
                }
            }
            return contacts;
        }

        /// <summary>At most four points of a touching pair: those farthest out across the normal, which hold a resting box as well as all of them.</summary>
        static IEnumerable<Vector3> Spread(List<Vector3> points, Vector3 n)
        {
            if (points.Count <= 4) return points;
            Vector3 t1 = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized, t2 = Vector3.Cross(n, t1);
            Vector3 Far(Func<Vector3, float> along) { Vector3 best = points[0]; float most = along(best); foreach (Vector3 p in points) { float v = along(p); if (v > most) { most = v; best = p; } } return best; }
            return new[] { Far(p => Vector3.Dot(p, t1)), Far(p => -Vector3.Dot(p, t1)), Far(p => Vector3.Dot(p, t2)), Far(p => -Vector3.Dot(p, t2)) }.Distinct();
        }

        static void Modify(List<Contact> contacts)
        {
            if (!Physics.HasContactModifiers) return;
            var pairs = new List<ModifiableContactPair>();
            foreach (var group in contacts.Where(c => c.ca.hasModifiableContacts || c.cb.hasModifiableContacts).GroupBy(c => (c.ca, c.cb)))
            {
                pairs.Add(new ModifiableContactPair(group.ToList()));
            }
            if (pairs.Count > 0) Physics.RaiseContactModify(pairs.ToArray());
        }

        static float Effective(Rigidbody body, Vector3 r, Vector3 n)
        {
            if (body == null || body.isKinematic) return 0f;
            return body.solveInverseMass + Vector3.Dot(n, Vector3.Cross(InverseInertia(body, Vector3.Cross(r, n)), r));
        }

        static void Apply(Rigidbody body, Vector3 r, Vector3 impulse)
        {
            if (body == null || body.isKinematic) return;
            body.linearVelocity = Frozen(body.linearVelocity + impulse * body.solveInverseMass, body.constraints, 0);
            Vector3 w = Frozen(body.angularVelocity + InverseInertia(body, Vector3.Cross(r, impulse)), body.constraints, 3);
            body.angularVelocity = w.magnitude > body.maxAngularVelocity ? w.normalized * body.maxAngularVelocity : w;
        }

        static void Solve(Contact c)
        {
            Vector3 ra = c.ra, rb = c.rb;
            Vector3 rel = PointVelocity(c.a, c.point) - PointVelocity(c.b, c.point) - c.targetVelocity;
            float vn = Vector3.Dot(rel, c.normal);
            float k = c.kn;
            if (k <= 0) return;
            float approach = Vector3.Dot(c.relative, c.normal);
            float goal = approach < -Physics.bounceThreshold ? -c.bounce * approach : 0f;
            float next = Mathf.Clamp(c.jn + (goal - vn) / k, 0f, c.maxImpulse);
            float dj = next - c.jn;
            c.jn = next;
            Vector3 p = c.normal * dj;
            Apply(c.a, ra, p); Apply(c.b, rb, -p);
            c.impulse += p;

            rel = PointVelocity(c.a, c.point) - PointVelocity(c.b, c.point);
            Vector3 slide = rel - c.normal * Vector3.Dot(rel, c.normal);
            float speed = slide.magnitude;
            if (speed < 1e-5f) return;
            Vector3 t = slide / speed;
            float kt = Effective(c.a, ra, t) + Effective(c.b, rb, t);
            if (kt <= 0) return;
            // Friction gathers over the iterations and stays within the cone of the normal impulse.
            Vector3 total = c.friction3 - t * (speed / kt);
            float most = c.friction * c.jn;
            if (total.magnitude > most) total = total.normalized * most;
            Vector3 f = total - c.friction3;
            c.friction3 = total;
            Apply(c.a, ra, f); Apply(c.b, rb, -f);
            c.impulse += f;
        }

        static void PushOut(List<Contact> contacts, Dictionary<Rigidbody, Vector3> moved, float dt)
        {
            var push = new Dictionary<Rigidbody, Vector3>();
            foreach (Contact c in contacts)
            {
                bool both = c.b != null && !c.b.isKinematic;
                float share = both ? 0.5f : 1f;
                Vector3 da = moved.TryGetValue(c.a, out Vector3 ma) ? ma : Vector3.zero;
                Vector3 db = c.b != null && moved.TryGetValue(c.b, out Vector3 mb) ? mb : Vector3.zero;
                float left = c.depth - Vector3.Dot(da - db, c.normal) - 0.005f;
                if (left <= 0) continue;
                Nudge(push, c.a, c.normal, left * 0.8f * share);
                if (both) Nudge(push, c.b, -c.normal, left * 0.8f * share);
            }
            foreach (var (body, by) in push)
            {
                float most = body.maxDepenetrationVelocity * dt;
                body.position += Frozen(by.magnitude > most ? by.normalized * most : by, body.constraints, 0);
            }
        }

        static void Nudge(Dictionary<Rigidbody, Vector3> push, Rigidbody body, Vector3 n, float need)
        {
            push.TryGetValue(body, out Vector3 sofar);
            float more = need - Vector3.Dot(sofar, n);
            if (more > 0) push[body] = sofar + n * more;
        }

        static void Report(List<Contact> contacts)
        {
            var now = new Dictionary<(int, int), List<Contact>>();
            foreach (Contact c in contacts)
            {
                var key = (c.ca.id, c.cb.id);
                if (!now.TryGetValue(key, out var list)) now[key] = list = new List<Contact>();
                list.Add(c);
            }
            var before = touching;
            touching = now;
            foreach (var (key, list) in now)
            {
                bool stay = before.ContainsKey(key);
                Send(list, stay ? m => m.OnCollisionStay : m => m.OnCollisionEnter);
            }
            foreach (var (key, list) in before)
            {
                if (!now.ContainsKey(key) && list[0].ca && list[0].cb) Send(list, m => m.OnCollisionExit, exit: true);
            }
        }

        static void Send(List<Contact> list, Func<Messages, System.Reflection.MethodInfo> pick, bool exit = false)
        {
            Contact first = list[0];
            Vector3 impulse = Vector3.zero;
            foreach (Contact c in list) impulse += c.impulse;
            Vector3 rel = first.relative;
            var mine = new Collision(first.cb, first.b, first.ca, rel, impulse, exit ? Array.Empty<ContactPoint>() : list.Select(c => new ContactPoint(c.point, c.normal, c.ca, c.cb, -c.depth, c.impulse)).ToArray());
            var theirs = new Collision(first.ca, first.a, first.cb, -rel, -impulse, exit ? Array.Empty<ContactPoint>() : list.Select(c => new ContactPoint(c.point, -c.normal, c.cb, c.ca, -c.depth, -c.impulse)).ToArray());
            Deliver(first.ca, first.a, mine, pick);
            Deliver(first.cb, first.b, theirs, pick);
        }

        static void Deliver(Collider c, Rigidbody body, Collision collision, Func<Messages, System.Reflection.MethodInfo> pick)
        {
            if (!c) return;
            PlayerLoop.SendCollision(c.gameObject, pick, collision);
            if (body && body.gameObject != c.gameObject) PlayerLoop.SendCollision(body.gameObject, pick, collision);
        }
    }
}
