// Stand-in for Unity: Rigidbody. Forces, torques and velocity changes gather until the next physics step, which
// integrates them under gravity with damping, constraints and the inertia worked out from the colliders.
using System;

namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        float bodyMass = 1f;
        Vector3? comSet, inertiaSet;
        Quaternion inertiaRotation = Quaternion.identity;
        internal Vector3 force, torque, velocityChange, spinChange;
        internal Vector3? movePosition;
        internal Vector3 solveCom, solveInverse;
        internal Quaternion solveAxes = Quaternion.identity;
        internal Matrix4x4 solveInertia;
        internal float solveInverseMass;
        internal Quaternion? moveRotation;

        internal override void Attached() { PhysicsWorld.bodies.Add(this); Broad.BodyChanged(this); }
        internal override void Detached() { PhysicsWorld.bodies.Remove(this); Broad.BodyChanged(this); }
        internal bool Live => !destroyed && owner != null && owner.activeInHierarchy;
        internal bool Dynamic => !isKinematic && Live;

        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get => bodyMass; set => bodyMass = Mathf.Max(1e-7f, value); }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDrag { get => angularDamping; set => angularDamping = value; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        /// <summary>
        /// Setting it moves the transform at once; in Unity the body moves in the physics scene and
        /// the transform follows after the next simulation step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>In the body's local space; by default the centre of its colliders' bounds.</summary>
        public Vector3 centerOfMass { get => comSet ?? AutoFrame().center; set => comSet = value; }
        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;
        /// <summary>By default that of a solid box the size of the colliders' bounds.</summary>
        public Vector3 inertiaTensor
        {
            // Unity derives the default tensor and centre of mass from each collider's own shape,
            // so spheres, capsules and meshes give other values than this box of the bounds.
            get
            {
                if (inertiaSet is Vector3 set) return set;
                Vector3 s = AutoFrame().size;
                float k = bodyMass / 12f;
                return new Vector3(k * (s.y * s.y + s.z * s.z), k * (s.x * s.x + s.z * s.z), k * (s.x * s.x + s.y * s.y)) + Vector3.one * 1e-4f;
            }
            set => inertiaSet = value;
        }
        public Quaternion inertiaTensorRotation { get => inertiaRotation; set => inertiaRotation = value; }
        public void ResetCenterOfMass() => comSet = null;
        public void ResetInertiaTensor() { inertiaSet = null; inertiaRotation = Quaternion.identity; }
        /// <summary>
        /// Mass here is density times the volume of the bounds box, with a floor of 0.001; Unity
        /// uses the volumes of the colliders themselves.
        /// </summary>
        public void SetDensity(float d) { Vector3 s = AutoFrame().size; mass = Mathf.Max(1e-3f, d * s.x * s.y * s.z); }

        Bounds frame;
        (int, int) frameKey = (-1, -1);

        /// <summary>
        /// The colliders of the body (its own and its children's without their own body) as a box in the body's
        /// space; kept for a physics step, worked out again when colliders come or go.
        /// </summary>
        Bounds AutoFrame()
        {
            var key = (PhysicsWorld.steps, PhysicsWorld.colliders.Count);
            if (key == frameKey) return frame;
            frameKey = key;
            bool any = false;
            Bounds b = new(Vector3.zero, Vector3.one);
            Quaternion inverse = Quaternion.Inverse(transform.rotation);
            foreach (Collider c in GetComponentsInChildren<Collider>(true))
            {
                if (c is WheelCollider || c.isTrigger || c.attachedRigidbody != this) continue;
                Shape s = c.ShapeAt(inverse * (c.transform.position - transform.position), inverse * c.transform.rotation);
                if (s == null) continue;
                if (!any) { b = s.bounds; any = true; } else b.Encapsulate(s.bounds);
            }
            return frame = b;
        }

        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxDepenetrationVelocity { get; set; } = 10f;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public float sleepThreshold { get; set; } = 0.005f;
        public bool detectCollisions { get; set; } = true;

        public void AddForce(Vector3 f) => AddForce(f, ForceMode.Force);
        public void AddForce(Vector3 f, ForceMode m)
        {
            switch (m)
            {
                case ForceMode.Force: force += f / bodyMass; break;
                case ForceMode.Acceleration: force += f; break;
                case ForceMode.Impulse: velocityChange += f / bodyMass; break;
                default: velocityChange += f; break;
            }
        }
        public void AddForceAtPosition(Vector3 f, Vector3 p) => AddForceAtPosition(f, p, ForceMode.Force);
        public void AddForceAtPosition(Vector3 f, Vector3 p, ForceMode m)
        {
            AddForce(f, m);
            AddTorque(Vector3.Cross(p - worldCenterOfMass, f), m);
        }
        public void AddTorque(Vector3 t) => AddTorque(t, ForceMode.Force);
        public void AddTorque(Vector3 t, ForceMode m)
        {
            switch (m)
            {
                case ForceMode.Force: torque += InverseInertia(t); break;
                case ForceMode.Acceleration: torque += t; break;
                case ForceMode.Impulse: spinChange += InverseInertia(t); break;
                default: spinChange += t; break;
            }
        }
        public void AddRelativeForce(Vector3 f, ForceMode m) => AddForce(transform.rotation * f, m);
        public void AddRelativeTorque(Vector3 f, ForceMode m) => AddTorque(transform.rotation * f, m);

        /// <summary>The world inverse inertia applied to a world vector.</summary>
        internal Vector3 InverseInertia(Vector3 v)
        {
            Quaternion r = transform.rotation * inertiaRotation;
            Vector3 local = Quaternion.Inverse(r) * v, i = inertiaTensor;
            return r * new Vector3(local.x / Mathf.Max(i.x, 1e-6f), local.y / Mathf.Max(i.y, 1e-6f), local.z / Mathf.Max(i.z, 1e-6f));
        }

        public void MovePosition(Vector3 p) => movePosition = p;
        public void MoveRotation(Quaternion q) => moveRotation = q;
        public Vector3 GetPointVelocity(Vector3 p) => linearVelocity + Vector3.Cross(angularVelocity, p - worldCenterOfMass);
        public Vector3 GetRelativePointVelocity(Vector3 p) => GetPointVelocity(transform.TransformPoint(p));
        public void Sleep() { linearVelocity = Vector3.zero; angularVelocity = Vector3.zero; }
        /// <summary>
        /// Does nothing, and IsSleeping always reports false, so bodies here never sleep, unlike
        /// Unity, which puts slow bodies to sleep below the sleep threshold.
        /// </summary>
        public void WakeUp() { }
        public bool IsSleeping() => false;
        public Vector3 ClosestPointOnBounds(Vector3 p)
        {
            Bounds? all = null;
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c.attachedRigidbody != this || !c.Live) continue;
                if (all is Bounds b) { b.Encapsulate(c.bounds); all = b; } else all = c.bounds;
            }
            return all?.ClosestPoint(p) ?? position;
        }

        public bool SweepTest(Vector3 d, out RaycastHit h, float m) => PhysicsWorld.Sweep(this, d, m, out h);
    }
}
