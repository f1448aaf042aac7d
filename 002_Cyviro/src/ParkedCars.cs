using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// The parked cars that can be pushed about. Each stands as a resting body drawn in its
    /// group's merged batch; once a hit knocks it from its place it is let loose: its part of the
    /// batch is folded away and a copy of its own model rides on the body from then on.
    /// </summary>
    public sealed class ParkedCars : MonoBehaviour
    {
        /// <summary>Whether parked cars are bodies that can be pushed, rather than fixed
        /// boxes: kept off phones, where hundreds of loose bodies cost too much.</summary>
        public static bool Movable => !Application.isMobilePlatform;

        // Moved this far, turned this many degrees or going this fast from where it was parked,
        // a car has been knocked loose.
        const float Shifted = 0.25f, Turned = 6f, Rolling = 0.8f;

        sealed class Car
        {
            public Rigidbody Body;
            public GameObject Model;
            public Func<string, Material> Shared;
            public Vector3 At;
            public Quaternion Facing;
            public List<(Mesh mesh, int slot, int part)> Parts;
        }

        readonly List<Car> standing = new List<Car>();
        readonly Dictionary<Rigidbody, Car> byBody = new Dictionary<Rigidbody, Car>();
        readonly List<Rigidbody> free = new List<Rigidbody>();
        // The batches' own vertices, read once and written back as cars leave them.
        readonly Dictionary<Mesh, Vector3[]> vertices = new Dictionary<Mesh, Vector3[]>();

        /// <summary>The cars knocked loose, whose bodies now move.</summary>
        public IReadOnlyList<Rigidbody> Free => free;

        /// <summary>Makes the parked car at the spot a body of the given mass, resting until
        /// something pushes it; the model and its materials draw it once it is loose.</summary>
        public Rigidbody Add(GameObject spot, float mass, GameObject model, Func<string, Material> shared)
        {
            var body = spot.AddComponent<Rigidbody>();
            body.mass = mass;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.Sleep();
            var car = new Car
            {
                Body = body, Model = model, Shared = shared,
                At = spot.transform.position, Facing = spot.transform.rotation,
            };
            standing.Add(car);
            byBody[body] = car;
            return body;
        }

        /// <summary>Where the car's vertices lie in the merged batches: each part's mesh, its
        /// first vertex and its count. Null where the batch could not say, and the car is then
        /// left drawn where it was parked.</summary>
        public void Drawn(Rigidbody body, List<(Mesh mesh, int slot, int part)> parts)
        {
            if (body != null && byBody.TryGetValue(body, out Car car)) car.Parts = parts;
        }

        void FixedUpdate()
        {
            if (PrototypeArena.WorldHeld) return;
            for (int i = standing.Count - 1; i >= 0; i--)
            {
                Car car = standing[i];
                if (car.Body == null) { standing.RemoveAt(i); continue; }
                Rigidbody body = car.Body;
                bool loose = (body.position - car.At).sqrMagnitude > Shifted * Shifted
                    || Quaternion.Angle(body.rotation, car.Facing) > Turned
                    || body.linearVelocity.sqrMagnitude > Rolling * Rolling;
                if (!loose) continue;
                standing.RemoveAt(i);
                Release(car);
            }
        }

        void Release(Car car)
        {
            free.Add(car.Body);
            // Without its place in the batch known, the batch goes on drawing it where it stood;
            // a copy on the body as well would show the car twice.
            if (car.Parts == null || car.Model == null) return;
            foreach ((Mesh mesh, int first, int count) in car.Parts) Fold(mesh, first, count);
            GameObject shown = Instantiate(car.Model, car.Body.transform);
            shown.name = "Model";
            shown.transform.localPosition = Vector3.zero;
            shown.transform.localRotation = Quaternion.identity;
            foreach (Renderer renderer in shown.GetComponentsInChildren<Renderer>())
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                    materials[i] = car.Shared(materials[i] != null ? materials[i].name : "");
                renderer.sharedMaterials = materials;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // The copy draws; its own colliders would fight the body's box.
            foreach (Collider collider in shown.GetComponentsInChildren<Collider>()) Destroy(collider);
        }

        // Collapses a car's vertices in a batch onto one point, so its triangles draw nothing.
        void Fold(Mesh mesh, int first, int count)
        {
            if (mesh == null || count <= 0) return;
            if (!vertices.TryGetValue(mesh, out Vector3[] points)) vertices[mesh] = points = mesh.vertices;
            if (points == null || first < 0 || first + count > points.Length) return;
            Vector3 point = points[first];
            for (int v = first; v < first + count; v++) points[v] = point;
            mesh.vertices = points;
        }
    }
}
