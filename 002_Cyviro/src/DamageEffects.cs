using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// Damage dressing: breaking glass plays a shatter and a burst, a detached part snaps off
    /// with a sound and flies away as a loose copy that bounces, settles and shrinks away,
    /// and smoke rises in short columns that darken as the owner is hurt. Purely cosmetic —
    /// every peer computes its own pieces, so this never touches determinism.
    /// </summary>
    [RequireComponent(typeof(PrototypeArena))]
    public sealed class DamageEffects : MonoBehaviour
    {
        /// <summary>
        /// One loose piece in flight or at rest. Kept in a List by value, so Update copies it out,
        /// edits the copy and writes it back.
        /// </summary>
        struct Piece
        {
            public Transform Body;
            public Vector3 Velocity;
            public Vector3 Spin;
            public Vector3 Scale;
            public Quaternion Mounted;
            public float Lift;
            public float Age;
            public bool Resting;
        }

        const int MostPieces = 16;
        const float SmokeScale = 4f, PieceLife = 4f, PieceFade = 0.6f, Bounce = 0.3f;
        /// <summary>
        /// Every layer except layer 6, for both the flight ray and the settle ray.
        /// </summary>
        const int Ground = ~(1 << 6); // anything a bounce could sensibly rest on

        PrototypeArena arena;
        readonly List<Piece> pieces = new List<Piece>();
        readonly AudioSource[] voices = new AudioSource[4];
        int nextVoice;
        static readonly Color LightSmoke = new Color(0.85f, 0.87f, 0.92f);
        static readonly Color DarkSmoke = new Color(0.36f, 0.36f, 0.40f);
        /// <summary>
        /// Fixed seed, so one run repeats the same smoke, spin and pitch sequence. Nothing else
        /// draws from it.
        /// </summary>
        readonly System.Random random = new System.Random(7);

        void Awake()
        {
            arena = GetComponent<PrototypeArena>();
            // A few voices so two sounds at once don't cut each other off.
            for (int i = 0; i < voices.Length; i++)
            {
                var voice = new GameObject("DamageVoice").AddComponent<AudioSource>();
                voice.transform.SetParent(transform);
                voice.playOnAwake = false;
                voice.spatialBlend = 1f;
                voice.minDistance = 10f;
                voice.maxDistance = 120f;
                voice.rolloffMode = AudioRolloffMode.Linear;
                voice.dopplerLevel = 0f;
                voices[i] = voice;
            }
        }

        /// <summary>The one sound path for everything here: follows the mute setting, and
        /// spreads over a round-robin of voices.</summary>
        public void PlaySound(AudioClip clip, Vector3 at, float volume = 1f, float pitch = 1f)
        {
            // The voices[0] check covers calls that arrive before Awake has built the pool.
            if (clip == null || PrototypeArena.Muted || voices[0] == null) return;
            // Round-robin over four voices: a fifth overlapping sound reuses the oldest voice, and
            // PlayOneShot layers on top of what it is already playing.
            AudioSource voice = voices[(nextVoice++) % voices.Length];
            voice.transform.position = at;
            voice.pitch = pitch;
            voice.PlayOneShot(clip, volume);
        }

        /// <summary>A puff of smoke: light grey, more often dark the higher
        /// <paramref name="darkness"/>. Rides the pooled match particles.</summary>
        public void Smoke(Vector3 at, Vector3 carried, float darkness)
        {
            MatchFx fx = arena.Feedback != null ? arena.Feedback.Fx : null;
            if (fx == null) return;
            // Upward speed falls between 1.8 and 3.0 m/s.
            Vector3 lift = Vector3.up * (1.8f + 1.2f * Random());
            Vector3 drift = new Vector3(Random() - 0.5f, 0f, Random() - 0.5f) * 0.8f;
            // A column, not a cloud: two or three pieces, the first one larger, climbing as they fade.
            int count = 2 + (Random() < 0.5f ? 1 : 0);
            for (int i = 0; i < count; i++)
            {
                Vector3 puff = new Vector3(Random() - 0.5f, Random() * 0.5f, Random() - 0.5f) * 0.35f;
                // Base size 0.2 for the first puff and 0.1 for the rest, plus up to 0.12 of noise
                // and up to 0.08 from darkness. Times SmokeScale, the first puff at darkness 1
                // spans 1.6 to 2.08.
                float full = (i == 0 ? 0.2f : 0.1f) + 0.12f * Random() + 0.08f * darkness;
                // The puff offset counts twice: half of it spreads the spawn point, and all of it
                // is added to the speed, so the column fans out.
                fx.Emit(MatchFx.Kind.Smoke, at + puff * 0.5f, carried * 0.2f + drift + lift + puff,
                    full * SmokeScale, 0.8f + 0.7f * Random(),
                    Random() < darkness ? DarkSmoke : (Color?)LightSmoke);
            }
        }

        /// <summary>Shattering glass: a sound and a glass burst scaled by the shard count.</summary>
        public void Glass(Vector3 at, int count)
        {
            PlaySound(ProceduralSounds.GlassShatter, at, 0.85f, 0.95f + 0.1f * Random());
            if (arena.Feedback != null)
                arena.Feedback.Fx?.Play(MatchFx.Kind.Glass, at, size: Mathf.Clamp(count / 8f, 0.5f, 1.5f));
        }

        /// <summary>Copies a part's mesh out of the car as a free piece that flies away.
        /// Returns silently if the part has no mesh of its own (a bare joint).</summary>
        public void Detach(Transform part, Vector3 velocity)
        {
            var filter = part.GetComponent<MeshFilter>();
            var renderer = part.GetComponent<MeshRenderer>();
            if (filter == null || renderer == null || filter.sharedMesh == null) return;
            PlaySound(ProceduralSounds.PartSnap, part.position, 0.9f, 0.92f + 0.15f * Random());
            // Past 16 pieces the oldest is destroyed first. Pieces are added at the end, so index
            // 0 is always the oldest.
            if (pieces.Count >= MostPieces)
            {
                // Bounded: the oldest piece makes room.
                Destroy(pieces[0].Body.gameObject);
                pieces.RemoveAt(0);
            }
            // The shared mesh's bounds are the part's own box, so centring there puts the
            // piece exactly where the part was drawn.
            Bounds bounds = filter.sharedMesh.bounds;
            Vector3 center = bounds.center;
            Transform body = new GameObject(part.name + " (off)").transform;
            body.SetParent(transform, true);
            // TransformPoint includes the part's scale and rotation, so the body lands on the
            // mesh's drawn centre in world space.
            body.SetPositionAndRotation(part.TransformPoint(center), part.rotation);
            // Carry the part's world scale to the copy.
            body.localScale = part.lossyScale;
            // A child, not the mesh's own node: the piece turns around its centre, the shape
            // keeps its place around it.
            var mesh = new GameObject("Mesh", typeof(MeshFilter), typeof(MeshRenderer));
            mesh.transform.SetParent(body, false);
            // The offset is given in the body's scaled space, so -center undoes the centring
            // exactly.
            mesh.transform.localPosition = -center;
            mesh.GetComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            var renderers = mesh.GetComponent<MeshRenderer>();
            renderers.sharedMaterials = renderer.sharedMaterials;
            renderers.shadowCastingMode = renderer.shadowCastingMode;
            // The part's own child meshes travel with it, placed in the part's space.
            foreach (MeshRenderer extra in part.GetComponentsInChildren<MeshRenderer>())
            {
                MeshFilter extraFilter = extra.GetComponent<MeshFilter>();
                // The part's own renderer is already copied above and is skipped here. Disabled
                // renderers and nodes named "Light shell" are left out too.
                if (extra == renderer || !extra.enabled || extraFilter == null
                    || extraFilter.sharedMesh == null || extra.name == "Light shell") continue;
                // Scaled through the whole chain, relative to the part's world scale.
                Transform node = new GameObject(extra.name, typeof(MeshFilter), typeof(MeshRenderer)).transform;
                node.SetParent(mesh.transform, false);
                node.localPosition = part.InverseTransformPoint(extra.transform.position);
                // Rotation relative to the part, because the mesh node under the body has the
                // part's world rotation.
                node.localRotation = Quaternion.Inverse(part.rotation) * extra.transform.rotation;
                Vector3 up = part.lossyScale;
                // This divides by the part's world scale on each axis. A zero-scale axis gives an
                // infinite scale.
                node.localScale = Vector3.Scale(extra.transform.lossyScale,
                    new Vector3(1f / up.x, 1f / up.y, 1f / up.z));
                node.GetComponent<MeshFilter>().sharedMesh = extraFilter.sharedMesh;
                MeshRenderer copy = node.GetComponent<MeshRenderer>();
                copy.sharedMaterials = extra.sharedMaterials;
                copy.shadowCastingMode = extra.shadowCastingMode;
            }
            // Only the world yaw is kept. Pitch and roll go into mountTurn.
            Quaternion flat = Quaternion.Euler(0f, part.rotation.eulerAngles.y, 0f);
            // `Mounted`: the part's orientation relative to its own yaw, which the piece
            // settles back to once it rests.
            Quaternion mountTurn = Quaternion.Inverse(flat) * part.rotation;
            // Lift: how far the copy's centre floats over the ground, from the copy's own
            // extents seen through the stance it will rest in.
            Vector3 e = bounds.extents;
            // Extents scaled into world metres. With mountTurn at identity and extents (0.5, 0.2,
            // 0.3) at unit scale, Lift is 0.2.
            float lift = HalfHeight(mountTurn, Vector3.Scale(e, part.lossyScale));
            pieces.Add(new Piece
            {
                Body = body,
                Velocity = velocity,
                Spin = new Vector3(Random() * 2f - 1f, Random() * 2f - 1f, Random() * 2f - 1f) * 540f,
                Scale = body.localScale,
                Mounted = mountTurn,
                Lift = lift,
            });
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // A paused frame (dt of 0) skips everything: pieces neither age nor move.
            if (dt <= 0f) return;
            // Walks backwards so RemoveAt doesn't skip the next piece.
            for (int i = pieces.Count - 1; i >= 0; i--)
            {
                Piece piece = pieces[i];
                piece.Age += dt;
                // The piece lives 4 s, then shrinks to nothing over the next 0.6 s. At age 4.3 it
                // is drawn at half scale.
                if (piece.Age >= PieceLife + PieceFade)
                {
                    Destroy(piece.Body.gameObject);
                    pieces.RemoveAt(i);
                    continue;
                }
                if (!piece.Resting) Fly(ref piece, dt);
                else Settle(ref piece, dt);
                if (piece.Age > PieceLife)
                    piece.Body.localScale = piece.Scale * (1f - (piece.Age - PieceLife) / PieceFade);
                pieces[i] = piece;
            }
        }

        /// <summary>One step of a loose piece: gravity, one shallow ray of ground, a bounce
        /// that loses most of its speed, and stillness last — cheaper than letting every part
        /// collide.</summary>
        void Fly(ref Piece piece, float dt)
        {
            piece.Velocity += Physics.gravity * dt;
            Vector3 from = piece.Body.position;
            Vector3 step = piece.Velocity * dt;
            // The ray starts Bounce above the piece and reaches Lift plus this step's drop below
            // it, so a fast fall can't pass through the floor in one frame.
            if (Physics.Raycast(from + Vector3.up * Bounce, Vector3.down, out RaycastHit hit,
                Bounce + piece.Lift + Mathf.Max(0f, -step.y),
                Ground, QueryTriggerInteraction.Ignore) && piece.Velocity.y < 0f)
            {
                piece.Body.position = new Vector3(from.x + step.x, hit.point.y + piece.Lift, from.z + step.z);
                // Speed is read before reflecting. Impacts under 1.2 m/s are silent, and volume
                // reaches its 0.45 cap at 6 m/s.
                float punch = Mathf.Abs(piece.Velocity.y); // spent on the bounce itself
                if (punch > 1.2f)
                    PlaySound(ProceduralSounds.PieceBounce, piece.Body.position, Mathf.Clamp01(punch / 6f) * 0.45f,
                        0.85f + Bounce * Random());
                // Reflect, then keep 30% of the speed. The sideways part is cut further to 21%.
                piece.Velocity = Vector3.Reflect(piece.Velocity, hit.normal) * Bounce;
                piece.Velocity.x *= 0.7f;
                piece.Velocity.z *= 0.7f;
                piece.Spin *= 0.5f;
                // The piece rests once its speed drops below about 0.77 m/s. It never flies again
                // after that.
                if (piece.Velocity.sqrMagnitude < 0.6f) piece.Resting = true;
            }
            else
            {
                piece.Body.position = from + step;
                // Spin is in degrees per second, up to 540 on each axis. It only turns the piece
                // in the air, not on the bounce frame.
                piece.Body.Rotate(piece.Spin * dt, Space.World);
            }
        }

        /// <summary>Eases a resting piece back to its mounted orientation under its current
        /// yaw, and onto the ground below it.</summary>
        static void Settle(ref Piece piece, float dt)
        {
            // Keep the current yaw, and turn the rest back to the part's mounted stance.
            Quaternion upright = Quaternion.Euler(0f, piece.Body.rotation.eulerAngles.y, 0f)
                               * piece.Mounted;
            // Eases at a rate of 8 per second, capped at 1, so a long frame snaps straight to the
            // upright pose.
            piece.Body.rotation = Quaternion.Slerp(piece.Body.rotation, upright,
                Mathf.Min(1f, 8f * dt));
            // Comes over to the ground below gradually, not snapped.
            if (Physics.Raycast(piece.Body.position + Vector3.up, Vector3.down, out RaycastHit hit,
                2f, Ground, QueryTriggerInteraction.Ignore))
                piece.Body.position = new Vector3(piece.Body.position.x,
                    Mathf.MoveTowards(piece.Body.position.y, hit.point.y + piece.Lift, 2f * dt),
                    piece.Body.position.z);
        }

        /// <summary>Distance from the centre to the lowest point of a box with these extents
        /// under the given rotation, never less than 0.03.</summary>
        static float HalfHeight(Quaternion turn, Vector3 extents)
        {
            // This is the box's vertical half-extent projected through the rotation. The 0.03
            // floor keeps flat parts from sinking into the ground.
            return Mathf.Max(0.03f,
                Mathf.Abs((turn * Vector3.right).y) * extents.x +
                Mathf.Abs((turn * Vector3.up).y) * extents.y +
                Mathf.Abs((turn * Vector3.forward).y) * extents.z);
        }

        float Random()
        {
            return (float)random.NextDouble();
        }
    }
}
