using System;
using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;
using UnityEngine.Rendering;
namespace Cyviro
{
    /// <summary>Draws the horde of <see cref="Horde"/> — every living walker as a lurching stick-figure,
    /// and the bodies where the wreck lies — and the sparks that fly as a car shears off a corpse.
    /// One instanced drawcall apiece (<c>Shaders/Walker</c> for the walkers, <c>Shaders/HordeMote</c> for
    /// the sparks): the walk, the fall and the shedding of both are decided on the GPU from the same
    /// seconds, so a rendered body stays where it lands and the sparks fly from where it really is, with
    /// nothing to read back and no per-corpse object. The wreck exists only here; from the simulation's
    /// side a car that hit one carried on, as clean as flung snow.</summary>
    public sealed class HordeView : MonoBehaviour
    {
        /// <summary>
        /// These bound the mote ring, the sparks in a default burst, and how many bodies can lie at
        /// once.
        /// </summary>
        const int MostMotes = 768, MotesABurst = 22, MostFallen = 48;
        // A body hit by a car rides on with it, is flung off along the line it was struck on,
        // rises a little and ashes away.
        const float Carry = 1.02f, Nudge = 2f, NudgeBySpeed = 0.1f, Settle = 4f, Rise = 0.3f;
        const float Lift = 2.6f, Lean = 0.4f, ApartAt = 0.08f, ApartFor = 0.8f, FigureHeight = 1.75f;
        const float Shed = 110f, Blend = 0.25f, NearRange = 28f;

        /// <summary>
        /// A fixed seed gives the same sparks from run to run for the same calls.
        /// </summary>
        readonly System.Random random = new(77);
        readonly Mote[] pool = new Mote[MostMotes];
        readonly Fallen[] fallen = new Fallen[MostFallen];

        PrototypeArena arena;
        Horde horde;
        Mesh figure, quad;
        Material body, glow;
        GraphicsBuffer walkers, motes;
        Vector4[] walkerData, moteData;
        Vector3[] was, now;
        float stepTime;
        MaterialPropertyBlock walkerProps, moteProps;
        int nextMote, nextFallen;
        bool crowded;
        Vector3 eye;

        /// <summary>The crowd rendering's state — null when its assets are missing or the platform does
        /// no skinning, so every walker falls back to <see cref="body"/>'s posed boxes.</summary>
        ZombieCrowd crowd;
        Material skinned;
        GraphicsBuffer crowdBuffer;
        Vector4[] staged, crowdData;
        int[] stagedGroup, groupCount, groupStart;
        MaterialPropertyBlock[] groupProps;
        int slowWalk, walk, lurch, crawl, run, sprint, roar, stomp, rise, thump;
        int leapOn, reachOn, hang, shimmy, hop, bang, bite;
        static readonly int BaseId = Shader.PropertyToID("_Base"),
            MapId = Shader.PropertyToID("_Map"), BonesId = Shader.PropertyToID("_Bones");
        static readonly int WalkersId = Shader.PropertyToID("_Walkers"),
            MotesId = Shader.PropertyToID("_Motes");

        /// <summary>Which prefabs each kind wears, picked among by the walker's seed.</summary>
        static readonly int[][] Cast =
        {
            new[] { 0, 4, 1 }, new[] { 1, 5 }, new[] { 5, 0 }, new[] { 3 }, new[] { 2 }, new[] { 3 }
        };

        bool BuildCrowd()
        {
            crowd = ZombieCrowd.Load();
            var shading = Resources.Load<Shader>("Shaders/WalkerSkinned");
            // When this returns false early, the per-walker arrays are never allocated; crowded
            // then stays false, and every use checks it first.
            if (crowd == null || shading == null || crowd.Characters == null
                || crowd.Characters.Length < 6)
                return false;
            skinned = new Material(shading);
            int room = horde.Walkers.Length + MostFallen;
            // Each instance takes four 16-byte rows: place, frame, state and lean.
            crowdBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, room * 4, 16);
            staged = new Vector4[room * 4];
            crowdData = new Vector4[room * 4];
            stagedGroup = new int[room];
            // A character's near/far pair is one drawcall apiece: instances gather by character and
            // by LOD, each group drawing its own strip of the staged buffer.
            int groups = crowd.Characters.Length * 2;
            groupCount = new int[groups];
            groupStart = new int[groups];
            groupProps = new MaterialPropertyBlock[groups];
            for (int g = 0; g < groups; g++)
            {
                groupProps[g] = new MaterialPropertyBlock();
                var c = crowd.Characters[g / 2];
                if (c.Map != null) groupProps[g].SetTexture(MapId, c.Map);
                if (c.Bones != null) groupProps[g].SetTexture(BonesId, c.Bones);
            }
            int Clip(string name) => crowd.ClipIndex(name);
            int slowWalk = Clip("walking (2)"), walk = Clip("walking"),
                lurch = Clip("zombie walk"), crawl = Clip("zombie crawl"),
                run = Clip("zombie running"), sprint = Clip("Zombie Run");
            int roar = Clip("zombie scream"), stomp = Clip("zombie kicking (2)"),
                rise = Clip("zombie stand up (3)"), thump = Clip("Standing Taunt Chest Thump");
            int leapOn = Clip("Jumping To Hanging"), reachOn = Clip("Idle To Braced Hang"),
                hang = Clip("Hanging Idle"), shimmy = Clip("Braced Hang Shimmy"),
                hop = Clip("Braced Hang Hop Up"), bang = Clip("Banging Fist"),
                bite = Clip("zombie biting");
            (this.slowWalk, this.walk, this.lurch, this.crawl, this.run, this.sprint, this.roar,
                this.stomp, this.rise, this.thump) = (slowWalk, walk, lurch, crawl, run, sprint,
                roar, stomp, rise, thump);
            (this.leapOn, this.reachOn, this.hang, this.shimmy, this.hop, this.bang, this.bite) =
                (leapOn, reachOn, hang, shimmy, hop, bang, bite);
            // What the crowd last drew, per walker: a clip that changes plays its own picture from
            // the top, so the view keeps a picture always on hand to blend out of.
            int n = horde.Walkers.Length;
            stateAt = new float[n]; bornAt = new float[n]; blendAt = new float[n];
            leftRow = new float[n];
            // Headings turn rate-limited, so a walker whose heading snaps half a circle doesn't
            // have its body spin round with it.
            shownHeading = new float[n];
            playing = new int[n];
            lastState = new WalkerState[n];
            wasAlive = new bool[n];
            posedAt = new Vector4[n];
            posedFrame = new Vector4[n];
            posedAs = new int[n];
            Array.Fill(posedAs, -1);
            // Any clip name the crowd lacks returns a negative index, which turns the whole crowd
            // off so the box figures draw instead.
            return Mathf.Min(slowWalk, walk, lurch, crawl, run, sprint, roar, stomp, rise, thump) >= 0
                && Mathf.Min(leapOn, reachOn, hang, shimmy, hop, bang, bite) >= 0;
        }

        /// <summary>Notes each walker's arrival and change of state: one that comes alive restarts its
        /// clocks, its clip and its shown heading; a new state restarts the state clock.</summary>
        int[] playing;
        WalkerState[] lastState;
        bool[] wasAlive;
        Vector4[] posedAt, posedFrame;
        int[] posedAs;
        float[] stateAt, bornAt, blendAt, leftRow, shownHeading;
        void Observe(int i, in Walker w)
        {
            if (w.Alive && !wasAlive[i])
            {
                bornAt[i] = stateAt[i] = Time.time;
                playing[i] = -1;
                shownHeading[i] = w.Heading;
            }
            else if (w.State != lastState[i])
                stateAt[i] = Time.time;
            wasAlive[i] = w.Alive;
            lastState[i] = w.State;
        }

        int CharacterOf(WalkerKind kind, float seed)
        {
            // Kinds past the table's end wear the last entry's cast.
            var options = Cast[Mathf.Clamp((int)kind, 0, Cast.Length - 1)];
            // The seed stays below 0.98, so seed × length is below length. The Min still guards
            // the last index.
            return options[Mathf.Min(options.Length - 1, (int)(seed * options.Length))];
        }

        /// <summary>How much the prefab is scaled to read as its kind's — the box figure's size, at
        /// the prefab's own stature.</summary>
        float ScaleOf(WalkerKind kind, float seed, int character)
        {
            var size = Size(kind, seed);
            // For an ogre at seed 0, size.y is 2.5 × 0.9 = 2.25, so the figure stands 3.94 m tall,
            // divided by the prefab's own height.
            return size.y * FigureHeight / crowd.Characters[character].Height;
        }

        /// <summary>A clip's picture at <paramref name="seconds"/>, as <c>_Frame</c> reads it: the two
        /// rows to mix, the mix, and how much the prefab's bones are scaled by.</summary>
        Vector4 Frame(int clip, float seconds, float scale)
        {
            var c = crowd.Clips[clip];
            // Clips are sampled at 20 pictures a second. A looping clip wraps its right row back
            // to row 0; a one-shot clamps to its last row and holds there.
            float f = seconds * 20f;
            int left, right;
            if (c.Loop)
            {
                // For a 30-frame loop at 1.48 s, f = 29.6, so rows 29 and 0 are mixed at 0.6.
                f = Mathf.Repeat(f, c.Frames);
                left = (int)f;
                right = (left + 1) % c.Frames;
            }
            else
            {
                f = Mathf.Clamp(f, 0, c.Frames - 1);
                left = (int)f;
                right = Mathf.Min(left + 1, c.Frames - 1);
            }
            // Rows are offset by the clip's start, since every clip shares one texture of rows.
            return new Vector4(c.Start + left, c.Start + right, f - (int)f, scale);
        }

        /// <summary>The seconds into a walking clip worth <paramref name="gait"/> of itself: its legs
        /// step at <c>gait / (clip.Speed × scale)</c>, so each clip plays at its own pace and the
        /// feet keep time with the ground the walker covers.</summary>
        float Stepped(int clip, float gait, float scale)
            => gait / Mathf.Max(0.05f, crowd.Clips[clip].Speed * scale);

        void Stage(int index, int group, Vector4 place, Vector4 frame, Vector4 state, Vector4 flight)
        {
            stagedGroup[index] = group;
            staged[index * 4] = place;
            staged[index * 4 + 1] = frame;
            staged[index * 4 + 2] = state;
            staged[index * 4 + 3] = flight;
        }

        /// <summary>One walker's picture for the crowd: its character, clip and frame — blended across
        /// a change of clip — where it stands, which way it faces, and the fuse a jumper holds.</summary>
        void StageWalker(int index, in Walker w, int id, Vector3 at, float heading, float flash, Vector3 eye, Vector3 roof, Vector3 road)
        {
            float seed = SeedOf(id);
            int character = CharacterOf(w.Kind, seed);
            float scale = ScaleOf(w.Kind, seed, character);
            float age = Time.time - stateAt[id];
            int clip;
            float seconds;
            Vector4 frame;
            if (w.State == WalkerState.Latched)
            {
                // A climb opens on its leap clip; after that the body hangs by a clip its grip and
                // seed choose — a weak grip hops, the rest hang, shimmy, bang or bite.
                int leap = seed < 0.5f ? leapOn : reachOn;
                clip = age < crowd.Clips[leap].Seconds ? leap
                    : w.Grip < 0.35f ? hop
                    : seed < Lean ? hang
                    : seed < 0.7f ? shimmy
                    : seed < 0.85f ? bang : bite;
                // Past the leap, a hold runs on the global clock offset by the seed, so it never
                // restarts when the clip changes.
                seconds = clip == leap ? age : Time.time + seed * 7; // every hold breathes apart from its neighbours
                var picture = crowd.Clips[clip];
                var away = new Vector3(Mathf.Sin(heading), 0, Mathf.Cos(heading));
                // Banging and biting stand on the road just below the slot; the rest hang from the
                // roof by the clip's reach. Both sit off the wall by the clip's lean.
                at = clip == bang || clip == bite
                    ? new Vector3(at.x, road.y - 0.15f, at.z) - away * (picture.Lean * scale)
                    : roof - Vector3.up * (picture.Reach * scale) - away * (picture.Lean * scale);
                shownHeading[id] = heading;
            }
            else
            {
                // The shown heading turns at a limited rate, so a sudden about-face doesn't snap
                // the figure round in a single frame.
                shownHeading[id] = Mathf.MoveTowardsAngle(shownHeading[id] * Mathf.Rad2Deg, heading * Mathf.Rad2Deg,
                    TurnRate * 180f / Mathf.PI * Time.deltaTime) * Mathf.Deg2Rad;
                heading = shownHeading[id];
                // A freshly spawned ogre first plays its stand-up, then its chest thump, timed
                // from its arrival.
                if (w.Kind == WalkerKind.Behemoth && Time.time - bornAt[id] < crowd.Clips[rise].Seconds + crowd.Clips[thump].Seconds)
                {
                    float ogreAge = Time.time - bornAt[id];
                    (clip, seconds) = ogreAge < crowd.Clips[rise].Seconds
                        ? (rise, ogreAge) : (thump, ogreAge - crowd.Clips[rise].Seconds);
                }
                else if (w.State == WalkerState.Rushing || w.State == WalkerState.Fleeing || w.Kind == WalkerKind.Runner)
                    (clip, seconds) = (seed < 0.5f ? run : sprint, Stepped(seed < 0.5f ? run : sprint, w.Gait, scale));
                else if (w.Kind == WalkerKind.Behemoth && w.Since < crowd.Clips[stomp].Seconds)
                    (clip, seconds) = (stomp, w.Since);
                else if (w.Kind == WalkerKind.Brute && w.Since < crowd.Clips[roar].Seconds)
                    (clip, seconds) = (roar, w.Since);
                else
                {
                    clip = w.Kind == WalkerKind.Behemoth ? slowWalk
                        : w.Kind == WalkerKind.Shambler && seed > 0.9f ? crawl
                        : seed < 0.3f ? slowWalk : seed < 0.6f ? walk : lurch;
                    seconds = Stepped(clip, w.Gait, scale);
                }
            }
            frame = Frame(clip, seconds, scale);
            if (clip != playing[id])
            {
                // The picture changed under it: the rows on screen carry into the new clip across
                // a quarter second, each next to the frame whose bend it was drawn at.
                if (playing[id] >= 0)
                    (leftRow[id], blendAt[id]) =
                        (posedFrame[id].z < 0.5f ? posedFrame[id].x : posedFrame[id].y, Time.time);
                else
                    blendAt[id] = -Blend;
                playing[id] = clip;
            }
            float mix = (Time.time - blendAt[id]) / Blend;
            if (mix < 1)
                frame = new Vector4(leftRow[id], frame.z < 0.5f ? frame.x : frame.y,
                    Mathf.SmoothStep(0, 1, mix), scale);
            var posed = new Vector4(at.x, at.y, at.z, heading);
            posedAt[id] = posed;
            posedFrame[id] = frame;
            posedAs[id] = character;
            float fuse = w.Kind == WalkerKind.Bomber && w.State == WalkerState.Rushing && w.Ready > 0
                ? 1f - w.Ready / 0.9f : 0f;
            if (fuse > 0)
            {
                // The sine's argument grows with fuse squared, so the flicker quickens as the fuse
                // burns down.
                flash = fuse * (0.5f + 0.5f * Mathf.Sin(fuse * fuse * 90f));
                Fizz(Placed(id, crowd.Characters[character].Valve), fuse);
            }
            // This is the NearRange distance squared. Near figures take the even group of each
            // character and far ones the odd.
            bool near = (at - eye).sqrMagnitude < 28 * 28;
            // The kind and seed are packed into one float: the integer part is the kind and the
            // fraction the seed.
            Stage(index, character * 2 + (near ? 0 : 1), posed, frame,
                new Vector4((int)w.Kind + seed, flash, 0, fuse), Vector4.zero);
        }

        /// <summary>A model-local point where a walker last rendered, as the world places it.</summary>
        Vector3 Placed(int id, Vector3 local)
        {
            var posed = posedAt[id];
            return new Vector3(posed.x, posed.y, posed.z)
                + Quaternion.Euler(0, posed.w * Mathf.Rad2Deg, 0) * (local * posedFrame[id].w);
        }

        /// <summary>Where a walker's tank is, world-space — the interior, where a round should meet
        /// the body rather than the boots. Before the crowd's first frame, or without it, a fixed
        /// standing height above the feet.</summary>
        public Vector3 TankOf(int walker, Vector3 at)
        {
            // posedAs holds -1 until a walker is first staged. It is only allocated once the crowd
            // builds, so crowded is checked first.
            if (!crowded || walker < 0 || walker >= posedAs.Length || posedAs[walker] < 0)
                return at + Vector3.up * 1.3f;
            var c = crowd.Characters[posedAs[walker]];
            return c.Tank == Vector3.zero ? at + Vector3.up * 1.3f : Placed(walker, c.Tank);
        }

        /// <summary>A fuse at the valve: sparks and smoke kicked straight off it, ramping as it nears.</summary>
        void Fizz(Vector3 valve, float fuse)
        {
            // The spark count follows frame time. At 60 fps with the fuse full, 0.0167 × 200 ≈ 3
            // sparks a frame, and never fewer than one.
            var count = Mathf.Max(1, Mathf.RoundToInt(Time.deltaTime * (50 + 150 * fuse)));
            var colour = Color.Lerp(new Color(3f, 1.2f, 0.2f), new Color(3f, 2.4f, 1.4f), fuse);
            float R() => (float)random.NextDouble() * 2 - 1;
            while (count-- > 0)
            {
                // The pool is a ring: a new mote overwrites the oldest slot whether or not it has
                // died.
                ref var p = ref pool[nextMote++ % MostMotes];
                p.At = valve;
                p.Velocity = new Vector3(R() * 1.4f, 2f + 2.5f * (float)random.NextDouble(), R() * 1.4f);
                p.Carried = Vector3.zero; p.Gravity = 7f; p.Drag = 1.5f;
                p.Colour = colour * (0.7f + 0.5f * (float)random.NextDouble());
                p.Age = 0; p.Life = 0.2f + 0.25f * (float)random.NextDouble(); p.Size = 0.04f + 0.05f * (float)random.NextDouble();
            }
        }

        void DrawCrowd(int count, Bounds bounds)
        {
            // The first pass counts instances per group. The second turns those counts into start
            // offsets and zeroes them, so the gather below can reuse them as write cursors.
            Array.Clear(groupCount, 0, groupCount.Length);
            for (int i = 0; i < count; i++) groupCount[stagedGroup[i]]++;
            int sum = 0;
            for (int g = 0; g < groupCount.Length; g++)
            {
                groupStart[g] = sum;
                sum += groupCount[g];
                groupCount[g] = 0;
            }
            // The staged rows, gathered so each group instances from its own strip.
            for (int i = 0; i < count; i++)
            {
                // Counting sort: each row lands at its group's start plus the running count, so a
                // group's instances sit in one contiguous strip. With counts {2,0,3}, the starts
                // are {0,2,2} and the third group fills rows 2–4.
                int g = stagedGroup[i], row = (groupStart[g] + groupCount[g]++) * 4;
                crowdData[row] = staged[i * 4];
                crowdData[row + 1] = staged[i * 4 + 1];
                crowdData[row + 2] = staged[i * 4 + 2];
                crowdData[row + 3] = staged[i * 4 + 3];
            }
            // This runs after the gather, so an empty frame skips both the upload and every draw.
            if (count == 0) return;
            crowdBuffer.SetData(crowdData, 0, 0, count * 4);
            for (int g = 0; g < groupCount.Length; g++)
            {
                if (groupCount[g] == 0) continue;
                var character = crowd.Characters[g / 2];
                var mesh = g % 2 == 0 ? character.Near : character.Far;
                if (mesh == null) continue;
                var props = groupProps[g];
                props.SetBuffer(WalkersId, crowdBuffer);
                // Each group draws from instance 0, so the shader adds this base to find its own
                // strip in the shared buffer.
                props.SetInt(BaseId, groupStart[g]);
                var rp = new RenderParams(skinned)
                {
                    worldBounds = bounds,
                    matProps = props,
                    shadowCastingMode = ShadowCastingMode.Off,
                    receiveShadows = true,
                    layer = gameObject.layer,
                };
                Graphics.RenderMeshPrimitives(in rp, mesh, 0, groupCount[g]);
            }
        }

        /// <summary>The horde drawn for <paramref name="horde"/> on this arena — built on first use, and
        /// its material shared with the arena's look when it has one.</summary>
        public static HordeView For(PrototypeArena arena, Horde horde)
        {
            var view = arena.GetComponent<HordeView>();
            if (view == null) view = arena.gameObject.AddComponent<HordeView>();
            view.arena = arena; view.horde = horde; view.Build();
            return view;
        }

        void Build()
        {
            // Build runs only once: a second For call finds the figure mesh already made and keeps
            // the existing buffers.
            if (figure != null) return;
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                enabled = false; return;                        // headless: nothing to draw
            }
            figure = Figure(); quad = Quad();
            var look = arena.Look;
            var shader = Resources.Load<Shader>("Shaders/Walker");
            body = look != null && look.WalkerMaterial != null ? look.WalkerMaterial : shader != null ? new Material(shader) : null;
            var moteShader = Resources.Load<Shader>("Shaders/HordeMote");
            glow = moteShader != null ? new Material(moteShader) : null;
            // Each box instance takes three rows, for live walkers plus the room for bodies.
            var room = (horde.Walkers.Length + MostFallen) * 3;
            walkers = new GraphicsBuffer(GraphicsBuffer.Target.Structured, room, 16);
            motes = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MostMotes * 2, 16);
            walkerData = new Vector4[room];
            moteData = new Vector4[MostMotes * 2];
            was = new Vector3[horde.Walkers.Length]; now = new Vector3[horde.Walkers.Length];
            walkerProps = new MaterialPropertyBlock(); moteProps = new MaterialPropertyBlock();
            crowded = BuildCrowd();
            // Two calls fill both was and now with the current places, since now starts at zero
            // and the first call would otherwise interpolate from the origin.
            Stepped();
            Stepped();
        }

        /// <summary>Remembers each walker's place for the interpolation; the fixed step calls it.</summary>
        public void Stepped()
        {
            if (was == null) return;                            // Build hasn't run
            var all = horde.Walkers;
            for (int i = 0; i < all.Length; i++)
            {
                var at = new Vector3(all[i].X, all[i].Height, all[i].Z);
                // 100 is ten metres squared. A move that far in one step is treated as a respawn,
                // not a walk.
                bool moved = (now[i] - at).sqrMagnitude >= 100f; // a step that is a jump: a fallen lane spawning back in
                // A dead or respawned walker starts both ends at its new place, so it doesn't
                // slide in from the old one.
                was[i] = all[i].Alive && !moved ? now[i] : at; now[i] = at;
                // Clearing wasAlive makes the next Observe treat it as newly arrived, restarting
                // its clocks and clip.
                if (moved && wasAlive != null) wasAlive[i] = false; // and it stands at the new place before it shows
            }
            stepTime = Time.fixedTime;
        }

        /// <summary>Sparks flung out and lifted off a point, dragged a fixed amount on by what hit
        /// them.</summary>
        public void Burst(Vector3 at, float heat, Vector3 carried, int count = MotesABurst)
        {
            var colour = Color.Lerp(new Color(0.35f, Lift, 0.45f), new Color(2.8f, 0.35f, 1.6f), Mathf.Clamp01(heat));
            for (int i = 0; i < count; i++)
            {
                ref var m = ref pool[nextMote++ % MostMotes];
                m.Gravity = 5f; m.Drag = 1.8f;
                var toward = new Vector3(((float)random.NextDouble() * 2 - 1), (float)random.NextDouble() * 1.4f + 0.2f, (float)random.NextDouble() * 2 - 1).normalized;
                m.At = at + Vector3.up * (Lean + 1.2f * (float)random.NextDouble());
                m.Velocity = toward * (2.5f + 5f * (float)random.NextDouble());
                m.Carried = carried * 0.95f;
                m.Colour = colour * (0.6f + 0.6f * (float)random.NextDouble());
                m.Age = 0f; m.Life = 0.45f + 0.55f * (float)random.NextDouble(); m.Size = 0.1f + 0.16f * (float)random.NextDouble();
            }
        }

        void Ash(in Fallen body, Vector3 size, Vector3 lean, float apart, float dt)
        {
            float R() => (float)random.NextDouble() * 2 - 1;
            var ember = Color.Lerp(new Color(Lean, 2.4f, Rise), new Color(2.4f, Rise, 1.3f), Mathf.Clamp01(body.Heat));
            var bone = new Color(0f, 1.9f, 2.2f);                // the fizz the wreck is left hanging in
            var height = size.y * FigureHeight;
            // The shedding band climbs the body: it sits clamped at the feet until apart ≈ 0.28
            // and reaches the head at apart ≈ 0.81.
            var rise = Mathf.Clamp01(Mathf.Lerp(-0.53f, 1.35f, apart)) * height;
            // Every simulated second, not every frame: the shedding's count follows the time step,
            // not the frame rate.
            var count = Mathf.Max(1, Mathf.RoundToInt(dt * Shed));
            while (count-- > 0)
            {
                // The index only advances where the colour is picked, so every third shed mote is
                // bone-coloured.
                ref var m = ref pool[nextMote % MostMotes];
                var along = rise + R() * 0.06f * height;
                var across = new Vector3(R(), 0, R());
                m.At = body.At + Vector3.up * along + lean * (along - height / 2)
                    + Vector3.Scale(across, size) * 0.22f;
                // Flung by where it acted — what the round carried and what the ground answered —
                // and lifted off it, so the shedding reads as a body being spent, not one sliding.
                m.Velocity = body.Nudge * 0.9f + across * 0.9f + Vector3.up * (1.6f + 2f * (float)random.NextDouble());
                m.Carried = body.Drift * 0.85f;
                m.Gravity = -1.8f; m.Drag = 0.6f;
                m.Colour = (nextMote++ % 3 == 0 ? bone : ember) * (0.7f + 0.5f * (float)random.NextDouble());
                m.Age = 0f; m.Life = 0.55f + 0.5f * (float)random.NextDouble();
                m.Size = 0.035f + 0.06f * (float)random.NextDouble();
            }
        }

        /// <summary>The figure's measure at a seed: ogres tower, brutes stand broad, the rest are the
        /// standard figure; the seed varies every one 0.9–1.1.</summary>
        public static Vector3 Size(WalkerKind kind, float seed)
            => (0.9f + 0.2f * seed) * (kind == WalkerKind.Behemoth ? new Vector3(2.9f, 2.5f, 2.7f)
                : kind == WalkerKind.Brute ? new Vector3(1.45f, 1.22f, 1.35f) : Vector3.one);

        /// <summary>A walker's variation seed in [0,0.98) — stable from its index.</summary>
        static float SeedOf(int walker) => walker * 0.6180339f % 1 * 0.98f;

        /// <summary>Lays a body down where it lies: it rides with the car for a <see cref="Carry"/> while
        /// drifting away — a <see cref="Nudge"/> flung further still by <paramref name="at"/>'s offset from
        /// the car times its speed — lifts off the ground as it goes, and ashes away.</summary>
        public void Fall(Vector3 at, WalkerKind kind, int walker, Vector3 carVelocity, Vector3 carAt, float heat)
        {
            var ground = new Vector3(carVelocity.x, 0, carVelocity.z);
            var offset = new Vector3(at.x - carAt.x, 0, at.z - carAt.z);
            // A body struck dead centre is flung along the car's travel instead. If the car is
            // also still, both are zero and the nudge vanishes.
            offset = offset.sqrMagnitude > 1e-4f ? offset.normalized : ground.normalized;
            // Only 48 bodies are kept; the 49th overwrites the oldest, even one still ashing.
            ref var body = ref fallen[nextFallen++ % MostFallen];
            body.Drift = ground * Carry;
            // Flung away from the car along the line it was struck on, harder the faster the car went.
            body.Nudge = offset * (Nudge + NudgeBySpeed * ground.magnitude);
            var wobble = body.Drift + body.Nudge;
            // The body tips back against the way it is thrown.
            body.Lean = wobble.sqrMagnitude > 1e-4f ? -wobble.normalized * Lean : Vector3.zero;
            body.Climb = Rise;              // it starts rising at once, and rises faster as it ashes
            body.Age = 0; body.Seed = SeedOf(walker); body.Heat = heat; body.Kind = kind; body.Walker = walker; body.On = true;
            // The carcass is the last posed figure of the crowd — so it stays the figure that was
            // run over, on the clip it fell into — when the crowd is drawing; without it, the box
            // walk's own place and heading carry on, and the figure keeps the height it stood at.
            int character = crowded && walker >= 0 && walker < posedAs.Length ? posedAs[walker] : -1;
            body.Character = character;
            body.At = character >= 0 ? (Vector3)posedAt[walker] : at;
            body.Heading = character >= 0 ? posedAt[walker].w : walker >= 0 && walker < horde.Walkers.Length ? horde.Walkers[walker].Heading : 0;
            body.Frame = character >= 0 ? posedFrame[walker] : Vector4.zero;
        }

        /// <summary>The wreck of a walker, still in the road: where it lies, and how far it has come
        /// apart.</summary>
        public bool Body(int walker, out Vector3 feet, out float apart)
        {
            // This scans every slot, including those since switched off, and returns the first
            // live match.
            foreach (var f in fallen)
                if (f.On && f.Walker == walker)
                {
                    feet = f.At;
                    // apart stays 0 for the first 0.08 s and reaches 1 at 0.88 s; at an age of
                    // 0.48 s it is 0.5.
                    apart = Mathf.Clamp01((f.Age - ApartAt) / ApartFor);
                    return true;
                }
            feet = default; apart = 0;
            return false;
        }

        /// <summary>A ring of sparks flung sideways from somewhere — the shockwave a mine puts out.</summary>
        public void Ring(Vector3 at, float radius, Color colour)
        {
            const int crown = 40;
            for (int i = 0; i < crown; i++)
            {
                ref var m = ref pool[nextMote++ % MostMotes];
                float angle = i * Mathf.PI * 2 / crown;
                m.At = at + Vector3.up * Rise;
                m.Velocity = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * (radius * 3f);
                m.Carried = Vector3.zero; m.Gravity = 0f; m.Drag = 3f;
                m.Colour = colour * (0.7f + 0.5f * (float)random.NextDouble());
                m.Age = 0f; m.Life = 0.55f; m.Size = 0.28f;
            }
        }

        void LateUpdate()
        {
            if (horde == null || body == null) return;          // not built (headless, or nothing to cast)
            // The bounds are huge so the instanced draws are never culled; the real places live
            // only in the buffers.
            var bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);

            int count = 0;
            var all = horde.Walkers;
            // This is the fraction of a fixed step elapsed since the last Stepped, clamped to
            // [0,1], so positions never run past the latest step.
            float blend = Mathf.Clamp01((Time.time - stepTime) / Mathf.Max(1e-4f, Time.fixedDeltaTime));
            var cars = arena.Vehicles;
            eye = arena.ChaseCamera != null ? arena.ChaseCamera.transform.position
                : Camera.main != null ? Camera.main.transform.position : Vector3.zero;
            for (int i = 0; i < all.Length; i++)
            {
                if (crowded) Observe(i, in all[i]);
                if (all[i].Alive)
                {
                    var w = all[i];
                    Vector3 at, roof = default, road = default;
                    float heading = w.Heading;
                    if (w.State == WalkerState.Latched && w.Car >= 0 && w.Car < cars.Count)
                    {
                        // A climber rides its slot on the car: the body at the slot's height, the
                        // roof above it and the road below, facing out from the car's side.
                        var t = cars[w.Car].transform;
                        var slot = Horde.SlotOffset(w.Slot);
                        // half is minus half the car's body height, so the slot height counts up
                        // from the car's underside.
                        var half = -cars[w.Car].Motor.Tuning.BodySize.y / 2;
                        at = t.TransformPoint(new Vector3(slot.along, half + slot.height, slot.across));
                        roof = t.TransformPoint(new Vector3(slot.along, -half, slot.across));
                        road = t.TransformPoint(new Vector3(slot.along, half, slot.across));
                        var ahead = t.forward;
                        // The climber faces a quarter turn off the car's forward, to one side or
                        // the other depending on whether its slot is behind or ahead of centre.
                        heading = Mathf.Atan2(ahead.x, ahead.z)
                            + (slot.along < 0 ? Mathf.PI / 2 : -Mathf.PI / 2);
                    }
                    else
                    {
                        at = Vector3.LerpUnclamped(was[i], now[i], blend);
                    }
                    // These are the box shader's pose codes: 0 walking, 1 fallen, 2 staggering, 3
                    // climbing.
                    int clip = w.State == WalkerState.Latched ? 3
                        : w.State == WalkerState.Rushing ? 2
                        : w.State == WalkerState.Fleeing ? 1 : 0;
                    if (crowded)
                        StageWalker(count++, in w, i, at, heading,
                            (int)w.Kind >= 3 ? Mathf.Clamp01(1f - w.Since * 2f) : 0f, eye, roof, road);
                    else
                    {
                        walkerData[count * 3] = new Vector4(at.x, at.y, at.z, heading);
                        // Kinds 3 and up flash on arrival, fading over half a second of Since.
                        walkerData[count * 3 + 1] = new Vector4(w.Gait, clip, (int)w.Kind + SeedOf(i), (int)w.Kind >= 3 ? Mathf.Clamp01(1f - w.Since * 2f) : 0f); // brighten on arrival
                        walkerData[count * 3 + 2] = Vector4.zero;
                        count++;
                    }
                }
            }
            count = StepFallen(count, Time.deltaTime);

            if (crowded) DrawCrowd(count, bounds);
            else if (count > 0)
            {
                walkers.SetData(walkerData, 0, 0, count * 3);      // every figure's state
                walkerProps.SetBuffer(WalkersId, walkers);
                var rp = new RenderParams(body) { worldBounds = bounds, matProps = walkerProps, shadowCastingMode = ShadowCastingMode.Off, receiveShadows = true, layer = gameObject.layer };
                Graphics.RenderMeshPrimitives(in rp, figure, 0, count); // a walker or a fallen body: every figure has a head
            }

            DrawMotes(bounds);
        }

        /// <summary>Banks the fallen one step — drifting and lifting off where the car flung it and its
        /// own way on — and stages each for the crowd when one is there to give it a place, as boxes
        /// when it isn't.</summary>
        int StepFallen(int count, float dt)
        {
            for (int f = 0; f < fallen.Length; f++)
            {
                ref var body = ref fallen[f];
                if (!body.On) continue;
                // Climb starts at Rise and grows by Lift each second, so the lift speeds up as the
                // body ashes.
                body.Age += dt; body.Climb += Lift * dt;
                body.At += (body.Drift + body.Nudge + Vector3.up * body.Climb) * dt;
                // The nudge decays by e^(−4t), to about a third of itself after a quarter second.
                body.Nudge *= Mathf.Exp(-Settle * dt);          // the throw tells for an instant, and settles
                float apart = Mathf.Clamp01((body.Age - ApartAt) / ApartFor);
                // A body is dropped once fully apart, 0.88 s after the hit, freeing its slot for
                // reuse.
                if (apart >= 1) { body.On = false; continue; }  // all ash: forget it
                var size = Size(body.Kind, body.Seed);
                // The lean reaches about 75% of itself within 0.1 s.
                var lean = body.Lean * (1 - Mathf.Exp(-body.Age * 14)); // leaning over quickly, then held
                if (apart > 0) Ash(in body, size, lean, apart, dt);
                float sin = Mathf.Sin(body.Heading), cos = Mathf.Cos(body.Heading);
                // The world lean is turned into the figure's own axes, across and along the way it
                // faces.
                float leanAcross = lean.x * sin + lean.z * cos, leanAlong = lean.z * sin - lean.x * cos;
                if (crowded)
                {
                    // A corpse is the figure still led into the fall — its clip carried over as its
                    // own picture, so it lies in the pose it died in rather than snapping to t-pose.
                    if (body.Character >= 0)
                    {
                        bool near = (body.At - eye).sqrMagnitude < 28 * 28;
                        // The second field is a hit flash fading by e^(−9t); the last vector
                        // carries the lean for the shader.
                        Stage(count++, body.Character * 2 + (near ? 0 : 1),
                            new Vector4(body.At.x, body.At.y, body.At.z, body.Heading), body.Frame,
                            new Vector4((int)body.Kind + body.Seed, Mathf.Exp(-body.Age * 9f),
                                apart, body.Heat), new Vector4(leanAlong, leanAcross, 0, 0));
                    }
                }
                else
                {
                    // The box figure's origin is raised by its size, so the lean pivots above the
                    // ground.
                    var origin = body.At + Vector3.up * size.y;
                    walkerData[count * 3] = new Vector4(origin.x, origin.y, origin.z, body.Heading);
                    // The fallen pose code (4) tells the shader this row is a body; lean takes the
                    // gait and flash slots.
                    walkerData[count * 3 + 1] = new Vector4(leanAlong, 4f, (int)body.Kind + body.Seed, leanAcross);
                    // How far it has come apart, and the heat it burns with.
                    walkerData[count * 3 + 2] = new Vector4(apart, body.Heat, 0, 0);
                    count++;
                }
            }
            return count;
        }

        void DrawMotes(Bounds bounds)
        {
            if (glow == null) return;                           // no shader (headless or stripped): the sparks go without
            float dt = Time.deltaTime; int count = 0;
            for (int i = 0; i < pool.Length; i++)
            {
                ref var p = ref pool[i];
                if (p.Life <= 0) continue;
                // A Life of 0 marks a free slot; expiry sets it so the slot is skipped afterwards.
                p.Age += dt; if (p.Age >= p.Life) { p.Life = 0; continue; }
                p.Velocity += Vector3.down * (p.Gravity * dt);
                // The drag factor is floored at zero, so a long frame can't reverse a mote's
                // velocity.
                p.Velocity *= Mathf.Max(0f, 1f - p.Drag * dt);
                p.At += (p.Velocity + p.Carried) * dt;
                // e runs from 1 to 0 over a mote's life: it dims to black and shrinks to half its
                // size.
                float e = 1f - p.Age / p.Life;
                moteData[count * 2] = new Vector4(p.At.x, p.At.y, p.At.z, p.Size * (0.5f + e));
                moteData[count * 2 + 1] = new Vector4(p.Colour.r * e, p.Colour.g * e, p.Colour.b * e, 1f);
                count++;
            }
            if (count == 0) return;
            motes.SetData(moteData, 0, 0, count * 2);
            moteProps.SetBuffer(MotesId, motes);
            var rp = new RenderParams(glow) { worldBounds = bounds, matProps = moteProps, shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false, layer = gameObject.layer };
            Graphics.RenderMeshPrimitives(in rp, quad, 0, count);
        }

        void OnDestroy()
        {
            // The GPU buffers are not collected with the object; they must be released here.
            walkers?.Release(); crowdBuffer?.Release(); motes?.Release(); walkers = motes = null;
            if (figure != null) Destroy(figure);
            if (skinned != null) Destroy(skinned);
            // The body is destroyed only when it is not the arena's own authored material.
            if (quad != null) Destroy(quad);
            // The walker material is destroyed only when this view created it, never the arena's
            // authored one.
            if (arena != null && body != null && (arena.Look == null || body != arena.Look.WalkerMaterial)) Destroy(body);
            if (glow != null) Destroy(glow);
        }

        // How fast a shown heading turns, in radians per second.
        const float TurnRate = 8f;

        /// <summary>The instanced box figure: torso, head, two legs, two arms and the eyes, each box
        /// tagged with its part and joint for the shader.</summary>
        static Mesh Figure()
        {
            var box = new BoxBuilder();
            box.Box(new Vector3(0f, 1.15f, 0), new Vector3(0.40f, 0.58f, 0.22f), 0, new Vector2(0.86f, 0)); // torso
            box.Box(new Vector3(0, 1.6f, 0.03f), new Vector3(0.21f, 0.24f, 0.23f), 1, new Vector2(1.47f, 0)); // head, forward
            box.Box(new Vector3(0.11f, 0.43f, 0), new Vector3(0.15f, 0.86f, 0.17f), 2, new Vector2(0.86f, 0)); // near leg
            box.Box(new Vector3(-0.11f, 0.43f, 0), new Vector3(0.15f, 0.86f, 0.17f), 3, new Vector2(0.86f, 0)); // far leg
            box.Box(new Vector3(0.27f, 1.13f, 0), new Vector3(0.10f, 0.60f, 0.11f), 4, new Vector2(1.42f, 0)); // near arm, swinging at the shoulder
            box.Box(new Vector3(-0.27f, 1.13f, 0), new Vector3(0.10f, 0.60f, 0.11f), 5, new Vector2(1.42f, 0)); // far arm
            box.Box(new Vector3(0.05f, 1.63f, 0.145f), new Vector3(0.05f, 0.028f, 0.02f), 6, new Vector2(1.47f, 0)); // eyes
            box.Box(new Vector3(-0.05f, 1.63f, 0.145f), new Vector3(0.05f, 0.028f, 0.02f), 6, new Vector2(1.47f, 0));
            return box.Mesh("Walker");
        }

        sealed class BoxBuilder
        {
            readonly List<Vector3> positions = new(), normals = new();
            readonly List<Vector4> parts = new();
            readonly List<int> triangles = new();
            static readonly Vector3[] Faces =
            {
                Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back,
            };

            public void Box(Vector3 centre, Vector3 size, int part, Vector2 joint)
            {
                foreach (var normal in Faces)
                {
                    // For up- and down-facing faces, the cross with up would be zero, so those
                    // take right as their tangent.
                    var tangent = normal.y != 0 ? Vector3.right : Vector3.Cross(Vector3.up, normal);
                    var bitangent = Vector3.Cross(normal, tangent);
                    var first = positions.Count;
                    // Corners in a fixed order, so every facet's two triangles share an orientation
                    // whichever way its winding is laid out.
                    foreach (var (a, c) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                    {
                        // Each corner is a unit-cube offset scaled by the box size, so faces stay
                        // flat for any proportions.
                        positions.Add(centre + Vector3.Scale(normal * 0.5f + tangent * (a * 0.5f) + bitangent * (c * 0.5f), size));
                        normals.Add(normal);
                        // The part and joint ride in UV0 so the shader can swing each limb about
                        // its own pivot.
                        parts.Add(new Vector4(part, joint.x, joint.y, 0));
                    }
                    triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
                }
            }

            public Mesh Mesh(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(positions); mesh.SetNormals(normals); mesh.SetUVs(0, parts);
                mesh.SetTriangles(triangles, 0);
                // The bounds are fixed to hold a standing figure, since its vertices are moved on
                // the GPU.
                mesh.bounds = new Bounds(new Vector3(0, 1, 0), new Vector3(2, 3, 2));
                return mesh;
            }
        }

        /// <summary>The mote's quad: four corners, two triangles.</summary>
        static Mesh Quad()
        {
            var mesh = new Mesh { name = "Mote" };
            mesh.SetVertices(new[] { new Vector3(-1, -1, 0), new Vector3(1, -1, 0), new Vector3(1, 1, 0), new Vector3(-1, 1, 0) });
            mesh.SetUVs(0, new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
            // Both triangles wind the same way, with corners taken in the order they were laid.
            mesh.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2);
            return mesh;
        }

        /// <summary>A body struck by a car: the drift and nudge it rides off on, the lean it tips by,
        /// the heading it lies at, how fast it rises, and the picture it died in.</summary>
        struct Fallen
        {
            public Vector3 At, Drift, Nudge, Lean;
            public float Heading, Climb, Seed, Heat, Age;
            public int Walker;
            public int Character;              // the crowd's prefab this body lies as, or -1 —
            public Vector4 Frame;              // the picture it died in, carried over as it lies
            public WalkerKind Kind;
            public bool On;
        }

        struct Mote
        {
            public Vector3 At, Velocity, Carried;
            public Color Colour;
            public float Age, Life, Size, Gravity, Drag;
        }
    }
}
