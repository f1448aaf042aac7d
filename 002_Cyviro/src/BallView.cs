using UnityEngine;
using Cyviro.Core;

namespace Cyviro
{
    /// <summary>
    /// The ball and everything the simulation has no idea about: it spins by its own spin vector, and
    /// says which team hit it last by wearing that team's colour on its paint, ring and trail.
    /// </summary>
    public sealed class BallView : MonoBehaviour
    {
        // Decorations around the ball.
        const float ShadowGrow = 0.08f;     // how fast the shadow widens as the ball climbs
        /// <summary>
        /// Fades linearly: at 11 units of height the ring is at half, and past about 20.9 it falls
        /// under the 0.05 cut and is hidden.
        /// </summary>
        const float RingFade = 22f;         // and how high it can rise before the ring gives up on the floor
        const float TrailFast = 45f;        // the speed at which the streak is at its longest
        const float TrailGlow = 0.7f;       // HDR intensity of the streak

        static readonly Color Cyan = new Color(0f, 0.941f, 1f);
        static readonly Color Magenta = new Color(1f, 0.165f, 0.522f);
        static readonly int AccentId = Shader.PropertyToID("_Accent");
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        PrototypeArena arena;
        Transform ball;
        Transform shadow;
        Transform ring;
        Material paint;
        Material ringMaterial;
        Material trailMaterial;
        TrailRenderer trail;
        /// <summary>
        /// Starts at -2, a value LastTeam is not expected to hold, so the first Update always
        /// paints the ball, ring and trail.
        /// </summary>
        int team = -2;

        /// <summary>What is on screen: the two most recent fixed-step positions, interpolated.</summary>
        Vector3 before, after;
        /// <summary>
        /// Time.fixedTime of the last FixedUpdate; Update measures its interpolation fraction from
        /// here.
        /// </summary>
        float stepAt;
        public Vector3 Drawn => ball != null ? ball.position : transform.position;

        public void Initialize(PrototypeArena owner)
        {
            arena = owner;

            var sphere = PrototypeMeshes.Sphere(24, 48);
            arena.Own(sphere);
            ball = Part("Ball", sphere, Paint()).transform;
            // 4.2 is the diameter, so the radius of 2.1 is what the height, trail width and paint
            // extents below are built on.
            ball.localScale = Vector3.one * 4.2f;

            // No collider on any of these: the ball's collider is the simulation's business, not Unity's.
            var disc = Disc();
            shadow = Part("Ball shadow", disc, arena.PitchSurface(new Color(0f, 0f, 0f, 1f)), shadows: false).transform;

            // Its own copy of the glow material, so the ring can take the colour of the last team.
            ringMaterial = new Material(arena.GlowMaterial(Color.white, 1.4f, 1f));
            arena.Own(ringMaterial);
            ring = Part("Ball ring", RingMesh(), ringMaterial, shadows: false).transform;

            // The trail is tinted in HDR, so once the ball is moving quickly its streak blooms.
            trail = ball.gameObject.AddComponent<TrailRenderer>();
            trail.time = 0.35f;
            trail.minVertexDistance = 0.4f;
            // The ball's radius times 1.4; the width curve tapers it to nothing at the tail.
            trail.widthMultiplier = 2.1f * 1.4f;
            trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
            var trailShader = Shader.Find("Cyviro/LightTrail");
            if (trailShader != null)
            {
                trailMaterial = new Material(trailShader);
                arena.Own(trailMaterial);
                trail.sharedMaterial = trailMaterial;
            }
            else
            {
                trail.enabled = false;   // without its shader there is no trail at all
            }
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Both ends start on the simulation's ball, so the first frames draw it in place and
            // not swept from the origin.
            before = after = PrototypeArena.U(arena.Ball.Position);
        }

        /// <summary>Called exactly once per simulation step — the body keeps the real timestep.</summary>
        void FixedUpdate()
        {
            if (arena == null || arena.Ball == null)
            {
                return;
            }

            before = after;
            after = PrototypeArena.U(arena.Ball.Position);
            // A teleport is the one time what was is not what is coming, and a trail there is a lie.
            if ((after - before).sqrMagnitude > 25f * 25f)
            {
                // Collapsing both ends to the new position makes Update draw the ball there at
                // once instead of lerping across the jump.
                before = after;
            }
            stepAt = Time.fixedTime;
        }

        void Update()
        {
            if (arena == null || arena.Ball == null)
            {
                return;
            }

            // Between the last step and this frame, which is what keeps a 60Hz view off a 30Hz step.
            float alpha = Mathf.Clamp01((Time.time - stepAt) / Time.fixedDeltaTime);
            var position = Vector3.Lerp(before, after, alpha);
            // The trail would otherwise sweep through the air the one frame the ball jumped.
            if ((position - ball.localPosition).sqrMagnitude > 25f * 25f)
            {
                // Must come before the position is written, so the trail drops its history and
                // does not join the old spot to the new one.
                trail.Clear();
            }
            ball.localPosition = position;

            // Spin is the one thing the ball gets that the car does not: it has no up, so the orientation
            // accumulates, which is the whole reason this is a quaternion and not a heading.
            var spin = PrototypeArena.U(arena.Ball.Spin);
            // Skips near-zero spin, where normalizing the axis would be unstable and the turn is
            // too small to see.
            if (spin.sqrMagnitude > 0.0001f)
            {
                // Spin is read as radians per second about its own direction; premultiplying turns
                // the ball about that axis in its parent's space, not in its own.
                ball.localRotation = Quaternion.AngleAxis(spin.magnitude * Mathf.Rad2Deg * Time.deltaTime, spin.normalized) * ball.localRotation;
            }

            // Height is the whole of the tell: the shadow and the ring widen as the ball rises, and the
            // ring goes away once the ball is high enough.
            float height = Mathf.Max(0f, position.y - 2.1f);
            shadow.localPosition = new Vector3(position.x, 0.03f, position.z);
            // Worked example: at a height of 10 the shadow is 3.57 × 1.24, about 4.43 across; it
            // widens more slowly than the ring.
            shadow.localScale = Vector3.one * (3.57f * (1f + height * ShadowGrow * 0.3f));
            ring.localPosition = new Vector3(position.x, 0.04f, position.z);
            // Worked example: at a height of 10 the ring is 2.1 × 1.9, about 3.99 across.
            ring.localScale = Vector3.one * (2.1f * (1.1f + height * ShadowGrow));

            int lastTeam = arena.Ball.LastTeam;
            // Only touches the materials and trail when the last team changes, not every frame.
            if (lastTeam != team)
            {
                team = lastTeam;
                // Any team other than 0 or 1 falls back to white.
                var hue = team == 0 ? Cyan : team == 1 ? Magenta : Color.white;
                paint.SetColor(AccentId, new Color(hue.r, hue.g, hue.b, 1f));
                ringMaterial.SetVector(BaseColorId, hue.linear * 1.4f);          // HDR, so the ring blooms
                if (trailMaterial != null)
                {
                    trailMaterial.SetVector(BaseColorId, hue.linear * TrailGlow);    // HDR, so the streak blooms
                }
                trail.startColor = hue;
                trail.endColor = new Color(hue.r, hue.g, hue.b, 0f);
            }

            float ringAlpha = Mathf.Clamp01(1f - height / RingFade);
            ring.gameObject.SetActive(ringAlpha > 0.05f);

            // Speed, not spin: the length of the streak is what tells anyone how fast the ball is going.
            float speed = PrototypeArena.U(arena.Ball.Velocity).magnitude;
            // Worked example: at a speed of 22.5 the trail lasts 0.25s; at 45 and above it holds
            // at 0.45s.
            trail.time = Mathf.Lerp(0.05f, 0.45f, Mathf.Clamp01(speed / TrailFast));
        }

        Material Paint()
        {
            // The car paint shader, so the ball shares the cars' finish.
            var shader = Resources.Load<Shader>("Shaders/CarPaint");
            // Without the car paint shader the ball falls back to a white pitch-surface copy, and
            // none of the car-only properties below are set.
            paint = shader != null ? new Material(shader) { name = "Ball" } : new Material(arena.PitchSurface(Color.white));
            if (shader != null)
            {
                paint.SetColor(BaseColorId, new Color(0.62f, 0.64f, 0.7f, 1f));
                paint.SetVector("_PaintRect", new Vector4(0f, 0f, 1f, 1f));   // flat: no stripe, so the lot is the sheen
                paint.SetFloat("_PaintSmoothness", 0.8f);
                paint.SetFloat("_Clearcoat", 1f);
                paint.SetFloat("_Hive", 0.55f);
                // The mapping the car builds from its own extents, handed the ball's.
                const float size = 4.2f;
                paint.SetVector(Shader.PropertyToID("_CarX"), new Vector4(size, 0f, 0f, 0f));
                paint.SetVector(Shader.PropertyToID("_CarY"), new Vector4(0f, size, 0f, 0f));
                paint.SetVector(Shader.PropertyToID("_CarZ"), new Vector4(0f, 0f, size, 0f));
                paint.SetVector(Shader.PropertyToID("_CarExtents"), new Vector4(2.1f, 2.1f, 2.1f, 0f));
            }
            arena.Own(paint);
            return paint;
        }

        GameObject Part(string name, Mesh mesh, Material material, bool shadows = true)
        {
            var part = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            part.transform.SetParent(transform, false);
            part.GetComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = part.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            return part;
        }

        Mesh Disc() => Round("Ball shadow", 0f, 1f);

        /// <summary>A ring, not a disc: it has to read through the shadow beneath it.</summary>
        Mesh RingMesh() => Round("Ball ring", 0.9f, 1f);

        Mesh Round(string name, float inner, float outer)
        {
            const int steps = 40;
            var vertices = new Vector3[(steps + 1) * 4];
            var normals = new Vector3[(steps + 1) * 4];
            var triangles = new int[steps * 12];
            for (int i = 0; i <= steps; i++)
            {
                float angle = Mathf.PI * 2f * i / steps;
                var outline = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                for (int face = 0; face < 2; face++)
                {
                    // Vertices are laid out as two copies of the ring, the upper face first; each
                    // angle step holds an inner then an outer vertex.
                    vertices[face * (steps + 1) * 2 + i * 2] = outline * inner;
                    vertices[face * (steps + 1) * 2 + i * 2 + 1] = outline * outer;
                    normals[face * (steps + 1) * 2 + i * 2] = normals[face * (steps + 1) * 2 + i * 2 + 1] = face == 0 ? Vector3.up : Vector3.down;
                }
            }
            for (int i = 0; i < steps; i++)
            {
                // a and b are neighbouring inner vertices on the upper face; c and d are the same
                // two on the lower face.
                int a = i * 2, b = a + 2, c = a + (steps + 1) * 2, d = c + 2;
                int t = i * 12;
                // The upper face and then the lower one, wound the opposite way.
                triangles[t + 0] = a;
                triangles[t + 1] = b;
                triangles[t + 2] = a + 1;
                triangles[t + 3] = a + 1;
                triangles[t + 4] = b;
                triangles[t + 5] = b + 1;
                triangles[t + 6] = c;
                triangles[t + 7] = c + 1;
                triangles[t + 8] = d;
                triangles[t + 9] = c + 1;
                triangles[t + 10] = d + 1;
                triangles[t + 11] = d;
            }
            var mesh = new Mesh { name = name, vertices = vertices, normals = normals, triangles = triangles };
            mesh.RecalculateBounds();
            arena.Own(mesh);
            return mesh;
        }
    }
}
