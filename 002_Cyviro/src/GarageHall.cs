using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace Cyviro
{
    /// The hall that holds the garage: a ring of ribs, six steel towers
    /// throwing beams of light, a floor, a lit rig at the top, and a drifting
    /// veil of motes between the ribs.
    ///
    /// Every part is built in code at 1u = 1m.
    public sealed class GarageHall
    {
        public const float Radius    = 20f;   // across the hall, centre to inner face
        public const float TableRadius = 3.45f;

        // The board's picture is painted, off screen, into this target and
        // applied to the wall's material as an ordinary texture. It is laid
        // out landscape at an 8:1 ratio.
        private const int BoardWidth  = 2048;
        private const int BoardHeight = 256;
        private RenderTexture boardShot;
        private GameObject boardPanel;
        private PanelSettings boardSettings;
        private Label boardWord;
        private string boardName;
        public const float Height    = 13.2f;
        public const int   Ribs      = 40;

        const float WallRadius = 24.5f;         // the screen behind the ribs
        const float Knee  = 6.4f;               // where the wall turns into the arc
        const float Eye   = 6.2f;               // the centre of the top arc
        const float TowerRadius = 13.5f;
        const float TowerHeight = 6.6f;
        const float TintSeconds = 0.45f;        // a hue's ease into the next one
        // How fast the barrier's arrival spreads, and how fast the pulse that
        // answers an engine turning on runs out and fades.
        const float RevealSpeed = 17f;
        const float PulseSpeed = 30f;
        const float PulseFades = 1.1f;
        const float Farthest = 46f;             // where the arrival stops
        const float ShaftGlow = 0.09f;          // a menu's beams are a note, not a feature

        static readonly float[] TowerAngles = { 22f, 78f, 134f, 196f, 252f, 318f };

        static readonly HallPaint Steel     = HallPaint.Solid(0.050f, 0.050f, 0.068f, 0.9f, 0.66f);
        static readonly HallPaint DarkSteel = HallPaint.Solid(0.018f, 0.018f, 0.026f, 0.75f, 0.5f);
        static readonly HallPaint Black     = HallPaint.Solid(0.006f, 0.006f, 0.009f, 0.2f, 0.3f);

        readonly List<Mesh> meshes = new List<Mesh>();
        readonly List<Material> materials = new List<Material>();
        readonly Transform root;
        readonly Renderer floor;            // kept, for FloorRenderer
        readonly Transform[] shafts = new Transform[6];

        Transform scanner;
        Material sheet, board;

        Color accent = new Color(0f, 0.94f, 1f);
        Color accent2 = new Color(1f, 0.16f, 0.52f);
        float reached = Farthest;

        // The car's heading as cosine and sine, the table's turn in radians,
        // and the table's radius.
        private Vector4 carTurn = new Vector4(1f, 0f, 0f, TableRadius);

        /// Makes the texture the board is painted into, hands it to the
        /// wall's material, and sets up the panel that paints the name.
        void BuildBoard(Transform keeper)
        {
            boardShot = new RenderTexture(BoardWidth, BoardHeight, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                name = "Garage hall board",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear,
                useMipMap = true,
                autoGenerateMips = true,
                anisoLevel = 4,
                hideFlags = HideFlags.DontSave,
            };
            boardShot.Create();
            // The board material is null when its shader is missing; the texture is still made and
            // later released.
            board?.SetTexture("_Board", boardShot);

            var baked = Resources.Load<PanelSettings>("UI/CyviroPanelSettings");
            // Without panel settings there is no panel, and the board stays as it was last
            // cleared.
            if (baked == null) { return; }

            // Its own copy of the panel settings, drawing into the board's
            // texture at one pixel per unit.
            boardSettings = UnityEngine.Object.Instantiate(baked);
            boardSettings.hideFlags = HideFlags.DontSave;
            // The panel's output goes to the board's texture, not to the screen.
            boardSettings.targetTexture = boardShot;
            boardSettings.scaleMode = PanelScaleMode.ConstantPixelSize;
            boardSettings.scale = 1f;
            // A transparent clear, so nothing is left over between frames.
            boardSettings.clearColor = true;
            boardSettings.colorClearValue = Color.clear;

            boardPanel = new GameObject("Garage hall board UI");
            boardPanel.transform.SetParent(keeper, false);
            var document = boardPanel.AddComponent<UIDocument>();
            document.panelSettings = boardSettings;

            var browser = document.rootVisualElement;
            browser.pickingMode = PickingMode.Ignore;
            browser.style.position = Position.Absolute;
            browser.style.left = 0;
            browser.style.top = 0;
            browser.style.width = BoardWidth;
            browser.style.height = BoardHeight;
            browser.style.alignItems = Align.Center;
            browser.style.justifyContent = Justify.Center;
            var tokens = Resources.Load<StyleSheet>("UI/SynthwaveTokens");
            if (tokens != null) { browser.styleSheets.Add(tokens); }
            boardWord = new Label { pickingMode = PickingMode.Ignore };
            boardWord.AddToClassList("f-logo");
            boardWord.style.color = Color.white;
            boardWord.style.unityTextAlign = TextAnchor.MiddleCenter;
            boardWord.style.whiteSpace = WhiteSpace.NoWrap;
            browser.Add(boardWord);
        }

        /// Paints the word on the board. The size is derived from the
        /// word's length so a long name still fits the board's width:
        /// capitals run about 0.74 em apiece.
        public void Name(string word)
        {
            // Re-painting is skipped for the same word. When no panel settings were found,
            // boardWord is null and naming does nothing.
            if (word == boardName || boardWord == null) { return; }
            boardName = word;
            boardWord.text = word;

            const float MaxWidth = 1860f;
            const float Caps = 0.74f;
            // For example, an eight-letter name gives 1860 / 8 / 0.74 ≈ 314, which is capped at
            // 200, and a fifteen-letter name gives about 168. Max(1, …) keeps an empty word from
            // dividing by zero.
            var size = Mathf.Min(200f, MaxWidth / Mathf.Max(1, word.Length) / Caps);
            boardWord.style.fontSize = size;
            boardWord.style.letterSpacing = size * 0.06f;
        }

        void ReleaseBoard()
        {
            if (boardPanel != null) { UnityEngine.Object.Destroy(boardPanel); }
            if (boardSettings != null) { UnityEngine.Object.Destroy(boardSettings); }
            if (boardShot != null)
            {
                // The GPU memory is released before the texture object is destroyed.
                boardShot.Release();
                UnityEngine.Object.Destroy(boardShot);
            }
        }

        // The cross-section that is swept round the axis: straight up from
        // the floor to knee height, then a quarter ellipse over to the top.
        private static List<Vector2> RibLine()
        {
            var line = new List<Vector2>();

            // The straight foot of the wall.
            for (var i = 0; i < 4; i++)
            {
                // The loop stops short of Knee, since the arc below begins exactly there. At angle
                // 0 the arc is at x = 6.2 + 13.8 = 20 = Radius, and at 90° it tops out at y = 6.4
                // + 6.8 = 13.2 = Height, so the profile is continuous and ends at the hall's
                // height.
                line.Add(new Vector2(Radius, Knee * i / 4f));
            }
            for (var i = 0; i <= 16; i++)
            {
                var angle = i * Mathf.PI * 0.5f / 16f;
                line.Add(new Vector2(Eye + 13.8f * Mathf.Cos(angle), Knee + 6.8f * Mathf.Sin(angle)));
            }
            return line;
        }

        /// The shell: the ribs, the brim, the parts at the top, the towers
        /// and the rig, all in one mesh.
        private static Mesh Shell()
        {
            var mesh = new HallMesh();
            var line = RibLine();
            var strip = HallPaint.Lit(HallPaint.Box, 3.2f);
            for (var rib = 0; rib < Ribs; rib++) { Rib(mesh, line, rib, strip); }

            // The brim: a ring with a lit strip printed across it.
            mesh.Band(18.5f, 6.08f, 6.72f, 80, Steel);
            mesh.Annulus(18.5f, 20.2f, 6.08f, 80, true, DarkSteel);
            mesh.Band(18.46f, 6.1f, 6.15f, 80, HallPaint.Lit(HallPaint.Strip, 2.4f));

            mesh.Annulus(0f, TowerHeight, 13.25f, 48, true, Black);
            mesh.Ring(12.95f, 6f, 0.1f, 72, 6, HallPaint.Lit(HallPaint.Box, 3f));

            Towers(mesh);
            Rig(mesh);
            return mesh.Finish("Garage hall");
        }

        /// One rib: a tapering plank along the cross-section, with a lit
        /// strip printed down its inner face.
        private static void Rib(HallMesh mesh, List<Vector2> line, int rib, HallPaint strip)
        {
            // The ribs are 9° apart.
            var angle = rib * Mathf.PI * 2f / 40f;
            var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));

            Vector3 At(Vector2 point) { return outward * point.x + Vector3.up * point.y; }
            Vector3 Inward(int p)
            {
                // The tangent is a central difference, clamped to one-sided differences at the two
                // ends of the line.
                var tangent = line[Mathf.Min(p + 1, line.Count - 1)] - line[Mathf.Max(p - 1, 0)];
                return (outward * -tangent.y + Vector3.up * tangent.x).normalized;
            }

            var side = new Vector3(-outward.z, 0f, outward.x);
            const float CloserThickness = 0.26f, FartherThickness = 0.10f;

            Vector3 Back(int t, float s) { return At(line[t]) + Inward(t) * Mathf.Lerp(0.15f, 0.08f, s); }
            Vector3 Face(int u, float s) { return At(line[u]) + Inward(u) * Mathf.Lerp(1.45f, 0.55f, s); }
            for (var i = 0; i + 1 < line.Count; i++)
            {
                // s runs from 0 at the floor to 1 at the top, and drives the taper of both
                // thickness and depth.
                var s = i / (float)(line.Count - 1);
                var next = (i + 1) / (float)(line.Count - 1);

                var a = side * Mathf.Lerp(CloserThickness, FartherThickness, s);
                var b = side * Mathf.Lerp(CloserThickness, FartherThickness, next);

                mesh.Quad(Face(i, s) + a, Face(i + 1, next) + b, Face(i + 1, next) - b, Face(i, s) - a, Steel);

                mesh.Quad(Face(i, s) - a, Face(i + 1, next) - b, Back(i + 1, next) - b, Back(i, s) - a, DarkSteel);
                mesh.Quad(Back(i, s) + a, Back(i + 1, next) + b, Face(i + 1, next) + b, Face(i, s) + a, DarkSteel);

                var printed = Inward(i) * 0.012f;
                var printedNext = Inward(i + 1) * 0.012f;
                // The offset shifts each rib's strip pattern, so the strips do not light in step.
                var along = rib / 40f * 3f;
                mesh.Quad(
                    Face(i, s) + printed + side * 0.03f, Face(i + 1, next) + printedNext + side * 0.03f,
                    Face(i + 1, next) + printedNext - side * 0.03f, Face(i, s) + printed - side * 0.03f,
                    strip, along + s * 1.4f, along + next * 1.4f);
            }
        }

        /// Six towers set back round the hall, each a mast with a
        /// searchlight at its head aimed at the middle.
        private static void Towers(HallMesh mesh)
        {
            foreach (var towerAngle in TowerAngles)
            {
                var angle = towerAngle * Mathf.Deg2Rad;
                var aim = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var foot = aim * TowerRadius;
                var head = foot + Vector3.up * TowerHeight;
                var level = Quaternion.LookRotation(-aim, Vector3.up);

                // The plate the mast stands on, so it reads as a tower and
                // not a flagpole.
                mesh.Box(foot + Vector3.up * 0.03f, new Vector3(0.7f, 0.06f, 0.7f), level, Steel);

                // The mast, with a lit strip down its face.
                mesh.Box(foot + Vector3.up * (TowerHeight * 0.5f), new Vector3(0.16f, TowerHeight, 0.16f), level, DarkSteel);
                mesh.Box(foot + Vector3.up * (TowerHeight * 0.5f) - aim * ShaftGlow, new Vector3(0.03f, 6.1f, 0.01f), level, HallPaint.Lit(HallPaint.Box, 2.2f), towerAngle / 360f);

                // Each head is aimed at a point 0.7 m up at the centre of the hall.
                var aimed = Quaternion.LookRotation((new Vector3(0f, 0.7f, 0f) - head).normalized, Vector3.up);
                mesh.Box(head, new Vector3(1.5f, 0.34f, 0.3f), aimed, DarkSteel);
                mesh.Box(head + aimed * Vector3.forward * 0.155f, new Vector3(1.34f, 0.22f, 0.01f), aimed, HallPaint.Lit(HallPaint.Lamp, 3.2f));
            }
        }

        /// The rig at the top of the hall: a lit purlin ring hung on eight
        /// posts, and three lit bars across the middle.
        private static void Rig(HallMesh mesh)
        {
            const float purlinHeight = 7.2f;
            const float purlinRadius = 6.1f;

            mesh.Ring(purlinHeight, purlinRadius, 0.07f, 96, 6, HallPaint.Lit(HallPaint.Lamp, 6f));
            // A cap over the purlin, so it reads as a member rather than a
            // light in space.
            mesh.Annulus(purlinRadius - 0.22f, purlinRadius + 0.22f, purlinHeight + 0.1f, 72, true, DarkSteel);

            // Eight posts from the purlin up to the roof.
            for (var i = 0; i < 8; i++)
            {
                // The posts are 45° apart and offset by 0.2 rad.
                var angle = i * Mathf.PI / 4f + 0.2f;
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var from = outward * purlinRadius;
                mesh.Post(from + Vector3.up * purlinHeight, from + Vector3.up * Height, 0.02f, DarkSteel);
            }

            // Three bars across the top, each lit along its underside and
            // hung on two posts.
            foreach (var bar in new[] { -2.1f, 0f, 2.1f })
            {
                mesh.Box(new Vector3(bar, 6.57f, 0f), new Vector3(0.42f, 0.14f, 10f), Quaternion.identity, DarkSteel);
                mesh.Box(new Vector3(bar, 6.49f, 0f), new Vector3(0.34f, 0.01f, 9.9f), Quaternion.identity, HallPaint.Lit(HallPaint.Lamp, 5f));

                foreach (var across in new[] { -4f, 4f })
                {
                    mesh.Post(new Vector3(bar, TowerHeight, across), new Vector3(bar, Height, across), 0.02f, DarkSteel);
                }
            }
        }

        /// The reflector bands, meshed on their own so they can be drawn on
        /// a layer of their own.
        private static Mesh Reflectors()
        {
            var mesh = new HallMesh();
            // Seven pairs of arcs round the hall.
            for (var i = 0; i < 7; i++)
            {
                // The pairs are about 51.4° apart.
                var angle = i * 360f / 7f;

                // The upper band, 38 degrees long.
                Arc(mesh, 17f, angle, 38f, 3.1f, 4.9f, HallPaint.Lit(HallPaint.Lamp, 2.6f));

                // The lower band, 30.4 degrees long, offset from the upper one.
                Arc(mesh, 17f, angle + 25f, 30.4f, 1f, 1.35f, HallPaint.Lit(HallPaint.Box, 2f));
            }
            return mesh.Finish("Garage hall reflectors");
        }

        private static void Arc(HallMesh mesh, float radius, float from, float span, float low, float high, HallPaint paint)
        {
            const int steps = 8; // fine enough that no chord reads as a seam in the bloom
            for (var step = 0; step < steps; step++)
            {
                var a = (from + span * step / steps) * Mathf.Deg2Rad;
                var b = (from + span * (step + 1) / steps) * Mathf.Deg2Rad;
                var innerA = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
                var innerB = new Vector3(Mathf.Cos(b), 0f, Mathf.Sin(b)) * radius;
                mesh.Quad(
                    innerB + Vector3.up * low, innerB + Vector3.up * high,
                    innerA + Vector3.up * high, innerA + Vector3.up * low,
                    paint, 0f, 0f);
            }
        }

        /// The screen behind the ribs the board is drawn on: one strip
        /// round the hall, its texture wrapped once round it.
        private static Mesh Wall()
        {
            const int Step = 128;
            const float WallHeight = 14.2f;

            var positions = new List<Vector3>();
            var uvs = new List<Vector2>();
            var windings = new List<int>();
            // Step + 1 columns are built so that the seam has its own vertices at u = 1; the
            // texture then wraps once without smearing back across.
            for (var i = 0; i <= Step; i++)
            {
                var angle = i * Mathf.PI * 2f / Step;
                var foot = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * WallRadius;
                positions.Add(foot);
                positions.Add(foot + Vector3.up * WallHeight);
                uvs.Add(new Vector2(i / (float)Step, 0f));
                uvs.Add(new Vector2(i / (float)Step, 1f));
            }
            for (var i = 0; i < Step; i++)
            {
                var a = i * 2;
                windings.AddRange(new[] { a + 2, a + 3, a + 1, a + 2, a + 1, a });
            }

            var mesh = new Mesh { name = "Garage hall wall", hideFlags = HideFlags.DontSave };
            mesh.SetVertices(positions);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(windings, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// A flat square under the whole hall, also used for the scanner's
        /// sheet.
        private static Mesh Floor()
        {
            const float far = 25.5f;
            var mesh = new Mesh { name = "Garage hall floor", hideFlags = HideFlags.DontSave };
            mesh.SetVertices(new List<Vector3>
            {
                new Vector3(-far, 0f, -far), new Vector3(-far, 0f, far),
                new Vector3(far, 0f, far), new Vector3(far, 0f, -far),
            });
            mesh.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// The beam: a cone of ten rings with 28 sides each, one unit long,
        /// widening from its base to its tip. It is scaled out to reach.
        private static Mesh Shaft()
        {
            const int Rings = 10, Sides = 28;
            const float LongBase = 0.26f, LongTip = 2.5f;

            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector4>();
            var indices = new List<int>();
            for (var i = 0; i <= Rings; i++)
            {
                var fraction = i / (float)Rings;
                var radius = Mathf.Lerp(LongBase, LongTip, fraction);
                // Sides + 1 vertices per ring duplicate the seam for the same reason, letting u
                // reach 1.
                for (var j = 0; j <= Sides; j++)
                {
                    var angle = j * Mathf.PI * 2f / Sides;
                    var sides = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                    vertices.Add(sides * radius + Vector3.forward * fraction);
                    normals.Add(sides);
                    // x runs round the beam, y along it.
                    uvs.Add(new Vector4(j / (float)Sides, fraction, 0f, 0f));
                }
            }
            for (var i = 0; i < Rings; i++)
            {
                for (var j = 0; j < Sides; j++)
                {
                    // Each ring holds Sides + 1 vertices, so b is the same corner one ring further
                    // along.
                    var a = i * (Sides + 1) + j;
                    var b = a + Sides + 1;
                    indices.Add(a);
                    indices.Add(b);
                    indices.Add(a + 1);
                    indices.Add(a + 1);
                    indices.Add(b);
                    indices.Add(b + 1);
                }
            }

            var mesh = new Mesh { name = "Garage hall shaft", hideFlags = HideFlags.DontSave };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// Seven hundred motes, a quad each whose corners are spread in the
        /// shader, seeded so the hall looks the same on every run.
        private static Mesh Motes()
        {
            // The fixed seed gives the same mote layout on every run; changing it moves every
            // mote.
            var random = new System.Random(7);
            var vertices = new List<Vector3>();
            var uvs = new List<Vector4>();
            var indices = new List<int>();
            for (var i = 0; i < 700; i++)
            {
                var angle = (float)random.NextDouble() * Mathf.PI * 2f;
                // The square root spreads the motes evenly over the area of the ring rather than
                // bunching them near the middle.
                var radius = Mathf.Lerp(1f, 15f, Mathf.Sqrt((float)random.NextDouble()));
                var center = new Vector3(Mathf.Cos(angle) * radius, (float)random.NextDouble() * 6.5f, Mathf.Sin(angle) * radius);
                var side = (float)random.NextDouble();
                var size = Mathf.Lerp(0.008f, 0.03f, (float)random.NextDouble());

                var at = vertices.Count;
                foreach (var corner in new[] { (-1, -1), (-1, 1), (1, 1), (1, -1) })
                {
                    vertices.Add(center);
                    uvs.Add(new Vector4(corner.Item1, corner.Item2, side, size));
                }
                indices.AddRange(new[] { at, at + 1, at + 2, at, at + 2, at + 3 });
            }

            var mesh = new Mesh { name = "Garage hall motes", hideFlags = HideFlags.DontSave };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(indices, 0);
            // Every vertex sits at its mote's centre and the shader spreads the corners, so bounds
            // computed from the vertices would be too small. This box covers y from −1 to 9 and
            // ±20 across, enough for radii up to 15 and heights up to 6.5.
            mesh.bounds = new Bounds(new Vector3(0f, 4f, 0f), new Vector3(40f, 10f, 40f));
            return mesh;
        }

        public Renderer FloorRenderer { get { return floor; } }

        /// The first accent, as it stands now.
        public Color Paint { get { return accent; } }

        /// The second accent, as it stands now.
        public Color Second { get { return accent2; } }

        /// True while a hue is still easing into the next — after `Tint` and
        /// before `Step` has carried the change.
        public bool Tinting { get { return accent != aimAccent || accent2 != aimAccent2; } }

        public GarageHall(Transform parent, Transform keeper, int layer, int reflectorLayer)
        {
            root = new GameObject("Hall").transform;
            root.SetParent(parent, false);
            // The aims start equal to the hues, so Tinting is false until the first Tint.
            aimAccent = accent;
            aimAccent2 = accent2;

            var material = Material("Shaders/GarageHall");

            Part("Shell", Shell(), material, layer, true);
            Part("Reflectors", Reflectors(), material, reflectorLayer, false);

            // The wall carries the board with the lot's name.
            board = Material("Shaders/GarageBoard");
            Part("Wall", Wall(), board, layer, false);
            floor = Part("Floor", Floor(), Material("Shaders/GarageFloor"), layer, false);

            var tint = Material("Shaders/GarageBeam");
            if (tint != null) { tint.SetFloat("_Strength", ShaftGlow); }
            // One set of geometry repeated round the ring: it is the same
            // shaft at each tower, placed at the tower's head and aimed at
            // the middle of the hall.
            var shaftMesh = Shaft();
            // The shared shaft mesh is registered once here and passed as not owned below, so
            // Release destroys it only once.
            meshes.Add(shaftMesh); // shared across the six towers below
            for (var i = 0; i < shafts.Length; i++)
            {
                var angle = TowerAngles[i] * Mathf.Deg2Rad;
                var head = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * TowerRadius + Vector3.up * TowerHeight;
                var toward = new Vector3(0f, 0.5f, 0f) - head;

                var shaft = Part("Shaft", shaftMesh, tint, layer, false, false);
                shafts[i] = shaft.transform;
                shafts[i].localPosition = head;
                shafts[i].localRotation = Quaternion.LookRotation(toward.normalized, Vector3.up);
                // The beam is stretched to 1.3× the distance to its aim point, so it runs on past
                // the middle.
                shafts[i].localScale = new Vector3(1f, 1f, toward.magnitude * 1.3f);
            }
            var motes = Material("Shaders/GarageBeam");
            if (motes != null) { motes.SetFloat("_Motes", 1f); motes.SetFloat("_Strength", 1.3f); }
            Part("Motes", Motes(), motes, layer, false);

            BuildScanner(layer);
            BuildBoard(keeper);
            Publish();
        }

        Material Material(string shader)
        {
            var found = Resources.Load<Shader>(shader);
            if (found == null) { return null; }
            // A null return here flows on into renderers and material setters, which is why the
            // callers check before setting properties.
            var mat = new Material(found) { hideFlags = HideFlags.DontSave };
            materials.Add(mat);
            return mat;
        }

        Renderer Part(string name, Mesh mesh, Material material, int layer, bool mirrors, bool owned = true)
        {
            // Meshes passed as not owned are destroyed elsewhere, never here.
            if (owned) { meshes.Add(mesh); }
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer)) { layer = layer };
            go.transform.SetParent(root, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            // Only the shell takes reflection probes; every part skips shadows and light probes.
            renderer.reflectionProbeUsage = mirrors ? ReflectionProbeUsage.BlendProbes : ReflectionProbeUsage.Off;
            return renderer;
        }

        // Where the hall's hues are headed.
        Color aimAccent, aimAccent2;

        // The underglow as it stands, and where it is headed.
        Color glow, aimGlow;

        /// Names the team's two accents and its underglow for the next
        /// change. They are eased towards rather than applied, so a garage
        /// of a different colour fades in instead of repainting at once.
        public void Tint(Color paint, Color second, Color underglow) { aimAccent = Full(paint); aimAccent2 = Full(second); aimGlow = underglow; }

        static Color Full(Color colour)
        {
            // The brightest channel is raised to one and the rest are scaled
            // with it, so only the hue is kept.
            var most = Mathf.Max(colour.maxColorComponent, 0.01f);
            return new Color(colour.r / most, colour.g / most, colour.b / most);
        }

        /// Starts the barrier's arrival from the middle outwards, settling
        /// the hues at once.
        public void Reveal()
        {
            // Restarting from zero replays the arrival even if one is already under way; the hues
            // skip their ease.
            reached = 0f;
            accent = aimAccent;
            accent2 = aimAccent2;
            glow = aimGlow;
        }

        /// Answers an engine turning on with a pulse of light, on top of the
        /// barrier's own arrival.
        public void Pulse(float strength = 1f)
        {
            // The pulse starts at the table's edge, not at the centre.
            pulseFront = TableRadius;
            // Max keeps a stronger pulse that is still running from being weakened by a weaker
            // one.
            pulseLeft = Mathf.Max(pulseLeft, strength);
        }

        void BuildScanner(int layer)
        {
            scanner = new GameObject("Scanner").transform;
            scanner.SetParent(root, false);

            var mesh = new HallMesh();
            mesh.Ring(0f, 3.39f, 0.018f, 96, 5, HallPaint.Lit(HallPaint.Lamp, 9f));
            Part("Scanner ring", mesh.Finish("Garage hall scanner"), Material("Shaders/GarageHall"), layer, false).transform.SetParent(scanner, false);

            sheet = Material("Shaders/GarageBeam");
            if (sheet != null) { sheet.SetFloat("_Sheet", 1f); sheet.SetFloat("_Strength", 0.5f); }
            Part("Scanner sheet", Floor(), sheet, layer, false).transform.SetParent(scanner, false);
            scanner.gameObject.SetActive(false);
        }

        /// Moves the scanner to a height and sets how strongly its sheet
        /// shows.
        public void Scan(float height, float strength)
        {
            if (scanner == null) { return; }
            // Off entirely while it has no strength, so it costs nothing.
            var active = strength > 0.01f;
            // SetActive is called only on a change, not on every frame.
            if (scanner.gameObject.activeSelf != active) { scanner.gameObject.SetActive(active); }
            if (!active) { return; }
            scanner.localPosition = Vector3.up * height;
            // The sheet's shader strength is half the strength passed in, and it is updated only
            // while the scanner is shown.
            sheet?.SetFloat("_Strength", strength * 0.5f);
        }

        /// Where the car's footprint lands: its centre and half-extents
        /// across the floor, the car's heading in degrees, and the table's
        /// turn in degrees.
        public void Car(Vector2 middle, Vector2 half, float degrees, float table)
        {
            var radians = degrees * Mathf.Deg2Rad;
            car = new Vector4(middle.x, middle.y, half.x, half.y);
            // The table's radius travels in w, alongside the heading's cosine and sine and the
            // table's turn in radians.
            carTurn = new Vector4(Mathf.Cos(radians), Mathf.Sin(radians), table * Mathf.Deg2Rad, TableRadius);
        }

        /// Advances the transition by the frame time; call once per frame,
        /// not once per camera.
        ///
        /// `dt` is taken as it stands, so a change ignores the time scale: UI
        /// motion does too, and a hue that froze with the menu would read as
        /// the thing that was paused rather than the thing that was eased.
        public void Step(float dt)
        {
            clock += dt;
            // The ease is frame-rate independent: its time constant is TintSeconds × 0.3 = 0.135
            // s, so a 1/60 s frame moves about 11.6% of the remaining gap and two 1/120 s frames
            // end at the same place. Roughly 95% of a change is done after 0.4 s.
            var ease = 1f - Mathf.Exp(-dt / (TintSeconds * 0.3f));
            accent = Near(accent, aimAccent, ease);
            accent2 = Near(accent2, aimAccent2, ease);
            // The underglow is eased the same way.
            glow = Near(glow, aimGlow, ease);

            // The arrival is clamped at Farthest. From zero at 17 m/s, it takes about 2.7 s to
            // reach 46 m.
            reached = Mathf.Min(reached + RevealSpeed * dt, Farthest);
            if (pulseLeft > 0f)
            {
                pulseFront += PulseSpeed * dt;
                // A full-strength pulse runs out in 1.1 s. The front keeps moving only while some
                // strength is left.
                pulseLeft = Mathf.Max(0f, pulseLeft - dt / PulseFades);
            }
            Publish();
        }

        static Color Near(Color from, Color to, float ease)
        {
            var moved = Color.Lerp(from, to, ease);
            // Snapped once within an imperceptible step rather than trailing
            // on forever at a diminishing `ease`.
            return (moved - to).sqrMagnitude < 1e-5f ? to : moved;
        }

        void Publish(float light = -1f)
        {
            Shader.SetGlobalColor(AccentId, accent);
            Shader.SetGlobalColor(Accent2Id, accent2);
            // The pulse's remaining strength is squared, so its fade tails off softly instead of
            // stopping on a straight line. The clock is wrapped at an hour to keep float precision
            // for shader time.
            Shader.SetGlobalVector(StateId, new Vector4(light >= 0f ? light : reached, pulseFront, pulseLeft * pulseLeft, clock % 3600f));
            Shader.SetGlobalVector(CarId, car);
            Shader.SetGlobalVector(CarTurnId, carTurn);
            // The underglow's strength goes in w: on while it has any alpha,
            // off otherwise.
            var strength = glow.a > 0f ? 0.55f : 0f;
            Shader.SetGlobalVector(GlowId, new Vector4(glow.r, glow.g, glow.b, strength));
        }

        static readonly int AccentId = Shader.PropertyToID("_HallAccent");
        static readonly int Accent2Id = Shader.PropertyToID("_HallAccent2");
        static readonly int StateId = Shader.PropertyToID("_HallState");
        static readonly int CarId = Shader.PropertyToID("_HallCar");
        static readonly int CarTurnId = Shader.PropertyToID("_HallCarTurn");
        static readonly int GlowId = Shader.PropertyToID("_HallGlow");

        float pulseFront, pulseLeft, clock;
        Vector4 car;

        /// Carries the current hues, the reveal radius, the pulse and the
        /// car's footprint into a camera before it renders.
        ///
        /// A reflection camera is told the arrival has ended.
        public void ForCamera(Camera camera)
        {
            // Reflections always see the finished hall, never a half-spread arrival.
            Publish(camera.cameraType == CameraType.Reflection ? Farthest : -1f);
        }

        public void Release()
        {
            ReleaseBoard();
            // Entries that are already destroyed are skipped. The lists are cleared afterwards, so
            // a second Release does nothing more.
            foreach (var mesh in meshes) { if (mesh != null) { UnityEngine.Object.Destroy(mesh); } }
            foreach (var material in materials) { if (material != null) { UnityEngine.Object.Destroy(material); } }
            meshes.Clear();
            materials.Clear();
        }
    }
}
