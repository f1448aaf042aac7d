// Stand-in for Unity: colliders (box, sphere, capsule, mesh, wheel) giving the plain physics their world shapes,
// PhysicsMaterial, and the joints (which keep their values).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        bool on = true;
        Shape cached;
        long cachedAt = long.MinValue;
        int shapeVersion;

        public bool enabled { get => on; set => on = value; }
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public PhysicsMaterial material
        {
            get => sharedMaterial ??= new PhysicsMaterial();
            set => sharedMaterial = value;
        }
        public bool hasModifiableContacts { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public bool providesContacts { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => Shape()?.bounds ?? new Bounds(transform.position, Vector3.zero);

        internal int seen;
        internal long filedAt = long.MinValue;
        internal List<long> filed;
        internal override void Attached() { PhysicsWorld.colliders.Add(this); Broad.Added(this); transform.MarkColliders(); }
        internal override void Detached() => Broad.Removed(this);

        /// <summary>Takes part in physics now: enabled, alive and in an active GameObject.</summary>
        internal bool Live => on && !destroyed && owner != null && owner.activeInHierarchy;

        /// <summary>Changes whenever the world shape may have: the transform chain, the mesh or the collider's settings.</summary>
        internal long Version() => (transform.ChainVersion() * 397 ^ MeshVersion()) * 397 ^ shapeVersion;

        /// <summary>The world shape, cached until it may have changed.</summary>
        internal Shape Shape()
        {
            long at = Version();
            if (cached != null && at == cachedAt) return cached;
            cached = ShapeAt(transform.position, transform.rotation);
            cachedAt = at;
            return cached;
        }

        /// <summary>The shape as last worked out (the broad phase keeps it current for filed colliders).</summary>
        internal Shape Cached => cached;
        internal virtual int MeshVersion() => 0;
        /// <summary>The shape as it would be with the transform at that pose (scale kept).</summary>
        internal virtual Shape ShapeAt(Vector3 position, Quaternion rotation) => null;
        /// <summary>A setting of the shape changed: work it out again and file it again in the broad phase.</summary>
        internal void Invalidate() { shapeVersion++; if (owner != null) Broad.Added(this); }

        public Vector3 ClosestPoint(Vector3 p) => Shape()?.ClosestPoint(p) ?? transform.position;
        public Vector3 ClosestPointOnBounds(Vector3 p) => bounds.ClosestPoint(p);
        public bool Raycast(Ray r, out RaycastHit h, float d)
        {
            h = default;
            return Live && PhysicsWorld.RayAgainst(this, r.origin, r.direction, d, out h);
        }

        protected static float MaxAbs(float a, float b) => Mathf.Max(Mathf.Abs(a), Mathf.Abs(b));
    }

    public partial class BoxCollider : Collider
    {
        Vector3 middle, extent = Vector3.one;
        public Vector3 center { get => middle; set { middle = value; Invalidate(); } }
        public Vector3 size { get => extent; set { extent = value; Invalidate(); } }
        internal override Shape ShapeAt(Vector3 position, Quaternion rotation)
        {
            Vector3 s = transform.lossyScale;
            return UnityEngine.Shape.Box(position + rotation * Vector3.Scale(center, s), rotation, Vector3.Scale(size, s) * 0.5f);
        }
    }

    public partial class SphereCollider : Collider
    {
        Vector3 middle; float reach = 0.5f;
        public Vector3 center { get => middle; set { middle = value; Invalidate(); } }
        public float radius { get => reach; set { reach = value; Invalidate(); } }
        internal override Shape ShapeAt(Vector3 position, Quaternion rotation)
        {
            Vector3 s = transform.lossyScale;
            float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            return UnityEngine.Shape.Sphere(position + rotation * Vector3.Scale(center, s), radius * scale);
        }
    }

    public partial class CapsuleCollider : Collider
    {
        Vector3 middle; float reach = 0.5f, tall = 2f; int axisIndex = 1;
        public Vector3 center { get => middle; set { middle = value; Invalidate(); } }
        public float radius { get => reach; set { reach = value; Invalidate(); } }
        public float height { get => tall; set { tall = value; Invalidate(); } }
        /// <summary>The axis the capsule runs along: 0 x, 1 y, 2 z.</summary>
        public int direction { get => axisIndex; set { axisIndex = value; Invalidate(); } }
        internal override Shape ShapeAt(Vector3 position, Quaternion rotation)
        {
            Vector3 s = transform.lossyScale;
            int d = Math.Clamp(direction, 0, 2);
            float along = Mathf.Abs(s[d]);
            float across = d == 0 ? MaxAbs(s.y, s.z) : d == 1 ? MaxAbs(s.x, s.z) : MaxAbs(s.x, s.y);
            float r = radius * across, half = Mathf.Max(0f, height * along * 0.5f - r);
            Vector3 axis = Vector3.zero; axis[d] = 1f;
            Vector3 c = position + rotation * Vector3.Scale(center, s), w = rotation * axis * half;
            return UnityEngine.Shape.Capsule(c - w, c + w, r);
        }
    }

    public partial class MeshCollider : Collider
    {
        Mesh mesh;
        public Mesh sharedMesh
        {
            get => mesh;
            set
            {
                mesh?.users.Remove(this);
                mesh = value;
                mesh?.users.Add(this);
                Invalidate();
            }
        }
        internal override void Detached() { base.Detached(); mesh?.users.Remove(this); }
        /// <summary>A convex mesh collider collides as the box around its mesh (it may then move with a body).</summary>
        bool isConvex;
        public bool convex { get => isConvex; set { isConvex = value; Invalidate(); } }
        internal override int MeshVersion() => mesh == null ? -1 : mesh.version * 2 + (isConvex ? 1 : 0);
        internal override Shape ShapeAt(Vector3 position, Quaternion rotation)
        {
            if (mesh == null) return null;
            Vector3 s = transform.lossyScale;
            if (convex)
            {
                Bounds b = mesh.bounds;
                // This stub stands the mesh's box in for the hull, while Unity builds a convex
                // hull of the mesh, which can fit far tighter than this box.
                return UnityEngine.Shape.Box(position + rotation * Vector3.Scale(b.center, s), rotation, Vector3.Scale(b.extents, s));
            }
            return UnityEngine.Shape.Mesh(MeshTree.For(mesh), Matrix4x4.TRS(position, rotation, s));
        }
    }

    /// <summary>A wheel keeps its settings; it is not a shape the queries or contacts meet.</summary>
    public partial class WheelCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float suspensionDistance { get; set; } = 0.3f;
    }

    public partial class TerrainCollider : Collider
    {
    }

    public partial class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string n) { name = n; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; } = PhysicsMaterialCombine.Average;
        public PhysicsMaterialCombine bounceCombine { get; set; } = PhysicsMaterialCombine.Average;
    }

    public partial class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        /// <summary>
        /// This and breakTorque are only stored in this stub, while in Unity a joint breaks and is
        /// removed once a force or torque above them acts on it.
        /// </summary>
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public float massScale { get; set; } = 1f;
        public float connectedMassScale { get; set; } = 1f;
    }

    public partial class HingeJoint : Joint
    {
        public bool useLimits { get; set; } public JointLimits limits { get; set; }
        public bool useSpring { get; set; } public JointSpring spring { get; set; }
        public bool useMotor { get; set; } public JointMotor motor { get; set; }
        /// <summary>The angle of the connected body about the hinge axis.</summary>
        public float angle
        {
            get
            {
                // This stub measures against the connected body's rotation, or the world when
                // there is none, while Unity measures the angle from the joint's rest pose when it
                // was set up.
                Quaternion other = connectedBody != null ? connectedBody.rotation : Quaternion.identity;
                (Quaternion.Inverse(other) * transform.rotation).ToAngleAxis(out float a, out Vector3 around);
                return Vector3.Dot(around, axis) < 0 ? -a : a;
            }
        }
        public float velocity
        {
            get
            {
                Rigidbody body = GetComponent<Rigidbody>();
                return body == null ? 0f : Vector3.Dot(body.angularVelocity, transform.TransformDirection(axis).normalized) * Mathf.Rad2Deg;
            }
        }
    }

    public partial struct JointLimits
    {
        public float min { get; set; } public float max { get; set; } public float bounciness { get; set; } public float bounceMinVelocity { get; set; } public float contactDistance { get; set; }
    }

    public partial struct JointSpring
    {
        public float spring, damper, targetPosition;
    }

    public partial struct JointMotor
    {
        public float targetVelocity { get; set; } public float force { get; set; } public bool freeSpin { get; set; }
    }

    public partial class ConfigurableJoint : Joint
    {
    }

    public partial class FixedJoint : Joint
    {
    }
}
