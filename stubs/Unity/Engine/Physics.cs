// Stand-in for Unity: the Physics queries and settings over the plain physics world, and the values they hand back
// (RaycastHit, Collision, ContactPoint, ModifiableContactPair, PhysicsScene, LayerMask).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Physics
    {
        public const int AllLayers = -1; public const int DefaultRaycastLayers = -5; public const int IgnoreRaycastLayer = 4;

        public static Vector3 gravity { get; set; } = new(0, -9.81f, 0);
        public static bool autoSyncTransforms { get; set; }
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;
        public static float bounceThreshold { get; set; } = 2f;
        public static float defaultContactOffset { get; set; } = 0.01f;
        public static int defaultSolverIterations { get; set; } = 6;
        public static int defaultSolverVelocityIterations { get; set; } = 1;
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesHitBackfaces { get; set; }
        public static float sleepThreshold { get; set; } = 0.005f;
        public static float defaultMaxDepenetrationVelocity { get; set; } = 10f;
        public static bool reuseCollisionCallbacks { get; set; } = true;
        public static bool invokeCollisionCallbacks { get; set; } = true;
        public static PhysicsScene defaultPhysicsScene => new(true);

        static Action<PhysicsScene, Unity.Collections.NativeArray<ModifiableContactPair>> contactModify;
        /// <summary>Raised in each step with the contacts of colliders that have hasModifiableContacts; changes made to the pairs are used.</summary>
        public static event Action<PhysicsScene, Unity.Collections.NativeArray<ModifiableContactPair>> ContactModifyEvent
        {
            add => contactModify += value;
            remove => contactModify -= value;
        }
        internal static bool HasContactModifiers => contactModify != null;
        internal static void RaiseContactModify(ModifiableContactPair[] pairs) =>
            contactModify?.Invoke(defaultPhysicsScene, new Unity.Collections.NativeArray<ModifiableContactPair>(pairs, Unity.Collections.Allocator.Temp));

        static bool First(List<RaycastHit> hits, out RaycastHit h)
        {
            h = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        static int Fill(List<RaycastHit> hits, RaycastHit[] into)
        {
            int n = Math.Min(hits.Count, into.Length);
            for (int i = 0; i < n; i++) into[i] = hits[i];
            return n;
        }
        static int Fill(List<Collider> found, Collider[] into)
        {
            int n = Math.Min(found.Count, into.Length);
            for (int i = 0; i < n; i++) into[i] = found[i];
            return n;
        }

        public static bool Raycast(Vector3 o, Vector3 d) => Raycast(o, d, out _, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 o, Vector3 d, float m) => Raycast(o, d, out _, m, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 o, Vector3 d, float m, int l) => Raycast(o, d, out _, m, l, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 o, Vector3 d, float m, int l, QueryTriggerInteraction q) => Raycast(o, d, out _, m, l, q);
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit h) => Raycast(o, d, out h, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit h, float m) => Raycast(o, d, out h, m, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit h, float m, int l) => Raycast(o, d, out h, m, l, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit h, float m, int l, QueryTriggerInteraction q) => First(PhysicsWorld.Raycast(o, d, m, l, q, false), out h);
        public static bool Raycast(Ray r, out RaycastHit h) => Raycast(r.origin, r.direction, out h);
        public static bool Raycast(Ray r, out RaycastHit h, float m) => Raycast(r.origin, r.direction, out h, m);
        public static bool Raycast(Ray r, out RaycastHit h, float m, int l) => Raycast(r.origin, r.direction, out h, m, l);

        public static RaycastHit[] RaycastAll(Vector3 o, Vector3 d, float m) => PhysicsWorld.Raycast(o, d, m, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal, true).ToArray();
        public static RaycastHit[] RaycastAll(Vector3 o, Vector3 d, float m, int l) => PhysicsWorld.Raycast(o, d, m, l, QueryTriggerInteraction.UseGlobal, true).ToArray();
        public static RaycastHit[] RaycastAll(Vector3 o, Vector3 d, float m, int l, QueryTriggerInteraction q) => PhysicsWorld.Raycast(o, d, m, l, q, true).ToArray();
        public static int RaycastNonAlloc(Vector3 o, Vector3 d, RaycastHit[] h, float m) => RaycastNonAlloc(o, d, h, m, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static int RaycastNonAlloc(Vector3 o, Vector3 d, RaycastHit[] h, float m, int l) => RaycastNonAlloc(o, d, h, m, l, QueryTriggerInteraction.UseGlobal);
        public static int RaycastNonAlloc(Vector3 o, Vector3 d, RaycastHit[] h, float m, int l, QueryTriggerInteraction q) => Fill(PhysicsWorld.Raycast(o, d, m, l, q, true), h);

        public static bool Linecast(Vector3 a, Vector3 b) => Linecast(a, b, out _, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Linecast(Vector3 a, Vector3 b, int l) => Linecast(a, b, out _, l, QueryTriggerInteraction.UseGlobal);
        public static bool Linecast(Vector3 a, Vector3 b, int l, QueryTriggerInteraction q) => Linecast(a, b, out _, l, q);
        public static bool Linecast(Vector3 a, Vector3 b, out RaycastHit h) => Linecast(a, b, out h, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Linecast(Vector3 a, Vector3 b, out RaycastHit h, int l) => Linecast(a, b, out h, l, QueryTriggerInteraction.UseGlobal);
        public static bool Linecast(Vector3 a, Vector3 b, out RaycastHit h, int l, QueryTriggerInteraction q) => Raycast(a, b - a, out h, (b - a).magnitude, l, q);

        static List<RaycastHit> SphereHits(Vector3 o, float r, Vector3 d, float m, int l, QueryTriggerInteraction q) =>
            PhysicsWorld.Cast(off => Shape.Sphere(o + off, r), r * 2f, d, m, l, q);
        public static bool SphereCast(Vector3 o, float r, Vector3 d, out RaycastHit h, float m) => SphereCast(o, r, d, out h, m, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool SphereCast(Vector3 o, float r, Vector3 d, out RaycastHit h, float m, int l) => SphereCast(o, r, d, out h, m, l, QueryTriggerInteraction.UseGlobal);
        public static bool SphereCast(Vector3 o, float r, Vector3 d, out RaycastHit h, float m, int l, QueryTriggerInteraction q) => First(SphereHits(o, r, d, m, l, q), out h);
        public static bool SphereCast(Ray ray, float r, out RaycastHit h, float m, int l) => SphereCast(ray.origin, r, ray.direction, out h, m, l);
        public static int SphereCastNonAlloc(Vector3 o, float r, Vector3 d, RaycastHit[] h, float m, int l) => SphereCastNonAlloc(o, r, d, h, m, l, QueryTriggerInteraction.UseGlobal);
        public static int SphereCastNonAlloc(Vector3 o, float r, Vector3 d, RaycastHit[] h, float m, int l, QueryTriggerInteraction q) => Fill(SphereHits(o, r, d, m, l, q), h);

        static List<RaycastHit> BoxHits(Vector3 c, Vector3 half, Vector3 d, Quaternion o, float m, int l, QueryTriggerInteraction q) =>
            PhysicsWorld.Cast(off => Shape.Box(c + off, o, half), 2f * Mathf.Min(half.x, Mathf.Min(half.y, half.z)), d, m, l, q);
        public static bool BoxCast(Vector3 c, Vector3 h, Vector3 d, out RaycastHit hit, Quaternion o, float m, int l, QueryTriggerInteraction q) => First(BoxHits(c, h, d, o, m, l, q), out hit);
        public static int BoxCastNonAlloc(Vector3 c, Vector3 h, Vector3 d, RaycastHit[] r, Quaternion o, float m, int l, QueryTriggerInteraction q) => Fill(BoxHits(c, h, d, o, m, l, q), r);
        public static bool CapsuleCast(Vector3 a, Vector3 b, float r, Vector3 d, out RaycastHit h, float m, int l, QueryTriggerInteraction q) =>
            First(PhysicsWorld.Cast(off => Shape.Capsule(a + off, b + off, r), r * 2f, d, m, l, q), out h);

        public static Collider[] OverlapSphere(Vector3 p, float r) => OverlapSphere(p, r, AllLayers);
        public static Collider[] OverlapSphere(Vector3 p, float r, int l) => PhysicsWorld.Overlap(Shape.Sphere(p, r), l, QueryTriggerInteraction.UseGlobal).ToArray();
        public static Collider[] OverlapSphere(Vector3 p, float r, int l, QueryTriggerInteraction q) => PhysicsWorld.Overlap(Shape.Sphere(p, r), l, q).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 p, float r, Collider[] c) => OverlapSphereNonAlloc(p, r, c, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static int OverlapSphereNonAlloc(Vector3 p, float r, Collider[] c, int l) => OverlapSphereNonAlloc(p, r, c, l, QueryTriggerInteraction.UseGlobal);
        public static int OverlapSphereNonAlloc(Vector3 p, float r, Collider[] c, int l, QueryTriggerInteraction q) => Fill(PhysicsWorld.Overlap(Shape.Sphere(p, r), l, q), c);
        public static Collider[] OverlapBox(Vector3 c, Vector3 h, Quaternion o, int l, QueryTriggerInteraction q) => PhysicsWorld.Overlap(Shape.Box(c, o, h), l, q).ToArray();
        public static int OverlapBoxNonAlloc(Vector3 c, Vector3 h, Collider[] r, Quaternion o) => OverlapBoxNonAlloc(c, h, r, o, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static int OverlapBoxNonAlloc(Vector3 c, Vector3 h, Collider[] r, Quaternion o, int l) => OverlapBoxNonAlloc(c, h, r, o, l, QueryTriggerInteraction.UseGlobal);
        public static int OverlapBoxNonAlloc(Vector3 c, Vector3 h, Collider[] r, Quaternion o, int l, QueryTriggerInteraction q) => Fill(PhysicsWorld.Overlap(Shape.Box(c, o, h), l, q), r);
        public static bool CheckSphere(Vector3 p, float r) => CheckSphere(p, r, DefaultRaycastLayers);
        public static bool CheckSphere(Vector3 p, float r, int l) => PhysicsWorld.Overlap(Shape.Sphere(p, r), l, QueryTriggerInteraction.UseGlobal).Count > 0;
        public static bool CheckBox(Vector3 c, Vector3 h, Quaternion o, int l) => CheckBox(c, h, o, l, QueryTriggerInteraction.UseGlobal);
        public static bool CheckBox(Vector3 c, Vector3 h, Quaternion o, int l, QueryTriggerInteraction q) => PhysicsWorld.Overlap(Shape.Box(c, o, h), l, q).Count > 0;

        public static void IgnoreCollision(Collider a, Collider b) => IgnoreCollision(a, b, true);
        public static void IgnoreCollision(Collider a, Collider b, bool i) { if (a != null && b != null) PhysicsWorld.Ignore(a, b, i); }
        public static void IgnoreLayerCollision(int a, int b) => IgnoreLayerCollision(a, b, true);
        /// <summary>
        /// Layer numbers are masked to 0–31 in this stub, so 33 acts as 1 and -1 as 31. Unity
        /// reports an error for layers outside that range.
        /// </summary>
        public static void IgnoreLayerCollision(int a, int b, bool i) { PhysicsWorld.ignoredLayers[a & 31, b & 31] = i; PhysicsWorld.ignoredLayers[b & 31, a & 31] = i; }
        public static bool GetIgnoreLayerCollision(int a, int b) => PhysicsWorld.ignoredLayers[a & 31, b & 31];
        /// <summary>Steps the world by hand (the game holds the world with SimulationMode.Script and steps it itself).</summary>
        public static void Simulate(float dt) => PhysicsWorld.Step(dt);
        /// <summary>
        /// Empty in this stub. Unity pushes pending Transform changes into the physics scene here.
        /// </summary>
        public static void SyncTransforms() { }

        public static bool ComputePenetration(Collider a, Vector3 pa, Quaternion ra, Collider b, Vector3 pb, Quaternion rb, out Vector3 d, out float dist)
        {
            d = Vector3.zero; dist = 0;
            Shape sa = a?.ShapeAt(pa, ra), sb = b?.ShapeAt(pb, rb);
            if (sa == null || sb == null || !sa.Contact(sb, out Vector3 n, out float depth, null) || depth <= 0) return false;
            d = n.normalized; dist = depth;
            return true;
        }
    }

    public partial struct PhysicsScene
    {
        readonly bool valid;
        internal PhysicsScene(bool valid) { this.valid = valid; }
        public void Simulate(float dt) => PhysicsWorld.Step(dt);
        public bool Raycast(Vector3 o, Vector3 d, out RaycastHit h, float m, int l, QueryTriggerInteraction q) => Physics.Raycast(o, d, out h, m, l, q);
        public bool IsValid() => valid;
    }

    public partial struct RaycastHit
    {
        internal Collider hitCollider;
        internal int hitTriangle;
        internal Vector2 uv;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Vector3 barycentricCoordinate { get; set; }
        public Collider collider => hitCollider;
        public Rigidbody rigidbody => hitCollider != null ? hitCollider.attachedRigidbody : null;
        public Transform transform => rigidbody != null ? rigidbody.transform : hitCollider != null ? hitCollider.transform : null;
        public int triangleIndex => hitCollider is MeshCollider { convex: false } ? hitTriangle : -1;
        public Vector2 textureCoord => uv;
    }

    public partial class Collision
    {
        readonly Collider other, mine;
        readonly Rigidbody otherBody;
        readonly Vector3 relative, total;
        readonly ContactPoint[] points;
        internal Collision(Collider other, Rigidbody otherBody, Collider mine, Vector3 relative, Vector3 total, ContactPoint[] points)
        {
            this.other = other; this.otherBody = otherBody; this.mine = mine; this.relative = relative; this.total = total; this.points = points;
        }
        public Collider collider => other;
        public Collider otherCollider => mine;
        public Rigidbody rigidbody => otherBody;
        public Component body => otherBody != null ? otherBody : other;
        public Transform transform => otherBody != null ? otherBody.transform : other.transform;
        public GameObject gameObject => otherBody != null ? otherBody.gameObject : other.gameObject;
        public Vector3 relativeVelocity => relative;
        public Vector3 impulse => total;
        public int contactCount => points.Length;
        public ContactPoint[] contacts => (ContactPoint[])points.Clone();
        public ContactPoint GetContact(int i) => points[i];
        public int GetContacts(ContactPoint[] c) { int n = Math.Min(c.Length, points.Length); Array.Copy(points, c, n); return n; }
        public int GetContacts(List<ContactPoint> c) { c.Clear(); c.AddRange(points); return points.Length; }
    }

    public partial struct ContactPoint
    {
        readonly Vector3 at, toward, push;
        readonly Collider self, met;
        readonly float gap;
        internal ContactPoint(Vector3 point, Vector3 normal, Collider self, Collider met, float separation, Vector3 impulse)
        {
            at = point; toward = normal; this.self = self; this.met = met; gap = separation; push = impulse;
        }
        public Vector3 point => at;
        /// <summary>Points away from the other collider, toward the one receiving the message.</summary>
        public Vector3 normal => toward;
        public Collider thisCollider => self;
        public Collider otherCollider => met;
        public float separation => gap;
        public Vector3 impulse => push;
    }

    /// <summary>The contacts between two colliders in a step, open to Physics.ContactModifyEvent. Copies share the contacts.</summary>
    public partial struct ModifiableContactPair
    {
        readonly List<PhysicsWorld.Contact> list;
        internal ModifiableContactPair(List<PhysicsWorld.Contact> contacts) { list = contacts; }
        PhysicsWorld.Contact First => list[0];
        static Rigidbody Moving(Rigidbody b) => b != null && !b.isKinematic ? b : null;

        public int contactCount => list?.Count ?? 0;
        public Vector3 GetNormal(int i) => list[i].normal;
        public Vector3 GetPoint(int i) => list[i].point;
        public float GetSeparation(int i) => -list[i].depth;
        public float GetBounciness(int i) => list[i].bounce;
        public void SetNormal(int i, Vector3 n) => list[i].normal = n.normalized;
        public void SetPoint(int i, Vector3 p) => list[i].point = p;
        public void SetSeparation(int i, float s) => list[i].depth = -s;
        public void IgnoreContact(int i) => list[i].ignored = true;
        public void SetMaxImpulse(int i, float m) => list[i].maxImpulse = m;
        public void SetTargetVelocity(int i, Vector3 v) => list[i].targetVelocity = v;
        public void SetBounciness(int i, float b) => list[i].bounce = b;
        public void SetDynamicFriction(int i, float f) => list[i].friction = f;
        /// <summary>
        /// Ignored in this stub. Unity sets the static friction of that contact.
        /// </summary>
        public void SetStaticFriction(int i, float f) { }

        public EntityId bodyEntityId => Moving(First.a)?.GetEntityId() ?? EntityId.None;
        public EntityId otherBodyEntityId => Moving(First.b)?.GetEntityId() ?? EntityId.None;
        public EntityId colliderEntityId => First.ca.GetEntityId();
        public EntityId otherColliderEntityId => First.cb.GetEntityId();
        public int bodyInstanceID => bodyEntityId; public int otherBodyInstanceID => otherBodyEntityId;
        public int colliderInstanceID => colliderEntityId; public int otherColliderInstanceID => otherColliderEntityId;
        public Vector3 bodyVelocity => First.a != null ? First.a.linearVelocity : Vector3.zero;
        public Vector3 otherBodyVelocity => First.b != null ? First.b.linearVelocity : Vector3.zero;
        public Vector3 bodyAngularVelocity => First.a != null ? First.a.angularVelocity : Vector3.zero;
        public Vector3 otherBodyAngularVelocity => First.b != null ? First.b.angularVelocity : Vector3.zero;
        public Vector3 position => First.a != null ? First.a.position : First.ca.transform.position;
        public Vector3 otherPosition => First.b != null ? First.b.position : First.cb.transform.position;
        public Quaternion rotation => First.a != null ? First.a.rotation : First.ca.transform.rotation;
        public Quaternion otherRotation => First.b != null ? First.b.rotation : First.cb.transform.rotation;
    }

    public partial struct LayerMask
    {
        int mask;
        public int value { get => mask; set => mask = value; }
        public static int GetMask(params string[] n)
        {
            int m = 0;
            foreach (string name in n) { int l = NameToLayer(name); if (l >= 0) m |= 1 << l; }
            return m;
        }
        public static int NameToLayer(string n) => Array.IndexOf(StandIn.LayerNames, n);
        public static string LayerToName(int l) => l >= 0 && l < StandIn.LayerNames.Length ? StandIn.LayerNames[l] ?? "" : "";
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int m) => new() { mask = m };
    }
}
