using System;
using System.Collections.Generic;
using System.Linq;
using Cyviro.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    /// <summary>
    /// Neon sign letters along the walls of the street loop, shining into it.
    /// </summary>
    public sealed class NeonSigns : MonoBehaviour
    {
        /// <summary>Height a wall sign grows per letter (metres).</summary>
        const float Row = 0.5f;

        const float Margin = 0.26f;

        /// <summary>How high above the road a wall sign's bottom hangs (metres).</summary>
        const float Above = 4.7f;

        /// <summary>The clear space between the wall and a sign (metres).</summary>
        const float Gap = 0.15f;

        /// <summary>Panel depth (metres).</summary>
        const float Thickness = 0.16f;

        /// <summary>How close two signs may stand (metres).</summary>
        const float Apart = 7;

        /// <summary>Line height of a hanging sign (metres).</summary>
        const float LineHeight = 0.36f;

        const float MarginX = 0.18f;
        const float MarginY = 0.16f;

        /// <summary>How high above the road a hanging sign's bottom hangs (metres).</summary>
        const float HangingAbove = 3.9f;

        /// <summary>How far a hanging sign's arm rises above its face (metres).</summary>
        const float ArmRise = 0.22f;

        /// <summary>A hanging sign's share of the signs; the wall takes the rest.</summary>
        const float HangingShare = 0.45f;

        /// <summary>How often the lamps nearest the viewer are picked anew (seconds).</summary>
        const float SortInterval = 0.25f;

        /// <summary>Range of one lamp (metres).</summary>
        const float LightRange = 9;

        /// <summary>How far out from the road a sign looks for its wall (metres).</summary>
        const float WallReach = 18;

        /// <summary>Mark bits laid over a letter's strokes.</summary>
        public const int Dots = 1 << 14;
        public const int Dot = 1 << 15;
        public const int Cedilla = 1 << 16;
        public const int Breve = 1 << 17;

        Mesh mesh;
        Transform viewer;
        int lit;
        float nextSort;

        /// <summary>Stroke masks of the letters A to Z, one bit per stroke.</summary>
        static readonly int[] Letters = {
            0x0F7, // A
            0x128F, // B
            0x039, // C
            0x120F, // D
            0x079, // E
            0x071, // F
            0x0BD, // G
            0x0F6, // H
            0x1209, // I
            0x001E, // J
            0x2470, // K
            0x0038, // L
            0x0536, // M
            0x2136, // N
            0x003F, // O
            0x00F3, // P
            0x203F, // Q
            0x20F3, // R
            0x00ED, // S
            0x1201, // T
            0x003E, // U
            0, // V
            0x2836, // W
            0x2D00, // X
            0x1500, // Y
            0x0C09, // Z
        };

        public NeonSigns()
        {
        }

        static readonly string[] Words =
        {
            "HOTEL", "BAR", "LIQUOR", "NOODLE", "JAZZ", "DINER", "CLUB", "MOTEL", "OPEN",
            "CAFE", "PAWN", "TATTOO", "BOOKS", "RAMEN", "LOUNGE", "POOL", "DANCE", "PIZZA",
            "SUSHI", "BLUES", "ROOMS", "DELI", "HEART", "LUCKY", "EAT", "BAKERY", "CINEMA",
            "GIN", "SALOON", "RADIO", "PHOTO", "HAIR", "NAILS", "TACOS", "PHO", "POLK",
            "GRILL", "MUSIC", "DRINKS", "SODA",
        };

        /// <summary>The wall words of the Istanbul arenas, with their marked letters.</summary>
        static readonly string[] TurkishWords =
        {
            "OTEL", "BAR", "KEBAP", "BERBER", "ECZANE", "MARKET", "TEKEL", "BALIK", "KAFE",
            "MEZE", "TOST", "HAMAM", "KASAP", "FIRIN", "GAZETE", "EMLAK", "PLAK", "BANKA",
            "SPOR", "HOSTEL", "TATLI", "BURGER", "LOKMA", "OCAK", "SAHAF", "TAKI", "PERDE",
            "HALI", "PASAJ", "SAHNE", "DÖNER", "BÜFE", "ÇAY", "PİDE", "SİMİT", "KÖFTE",
            "BÖREK", "SİNEMA", "MÜZİK", "KUAFÖR", "ÇİÇEK", "ŞEKER", "MÜZE", "OYUN", "KÜNEFE",
        };

        /// <summary>The hanging signs' phrases, one or two lines each.</summary>
        static readonly string[][] Phrases =
        {
            new[] { "OPEN", "24" }, new[] { "NOODLE", "BAR" }, new[] { "HOT", "DOGS" },
            new[] { "PAWN", "SHOP" }, new[] { "LIQUOR" }, new[] { "DINER" }, new[] { "MOTEL" },
            new[] { "TATTOO" }, new[] { "PIZZA" }, new[] { "JAZZ", "CLUB" }, new[] { "DONUTS" },
            new[] { "COFFEE" }, new[] { "BEER" }, new[] { "RAMEN", "BAR" }, new[] { "OPEN" },
            new[] { "BURGER", "BAR" },
        };

        /// <summary>The hanging signs' phrases of the Istanbul arenas.</summary>
        static readonly string[][] TurkishPhrases =
        {
            new[] { "DÖNER", "KEBAP" }, new[] { "ÇAY", "OCAĞI" }, new[] { "24", "SAAT" },
            new[] { "BÜFE" }, new[] { "PİDE", "SALONU" }, new[] { "BALIK", "EKMEK" },
            new[] { "SİMİT" }, new[] { "KÖFTE" }, new[] { "MEZE", "BAR" }, new[] { "OTEL" },
            new[] { "TEKEL" }, new[] { "BERBER" }, new[] { "ECZANE" }, new[] { "KUAFÖR" },
            new[] { "BÖREK" }, new[] { "TOST", "BÜFE" }, new[] { "LOKMA" }, new[] { "KÜNEFE" },
            new[] { "ÇİÇEK" }, new[] { "HAMAM" }, new[] { "SAHAF" },
        };

        /// <summary>Stroke masks of the digits 0 to 9.</summary>
        static readonly int[] Digits = {
            0x0C3F, // 0
            0x0006, // 1
            0x00DB, // 2
            0x008F, // 3
            0x00E6, // 4
            0x00ED, // 5
            0x00FD, // 6
            0x0007, // 7
            0x00FF, // 8
            0x00EF, // 9
        };

        /// <summary>
        /// Arena names ending in "Istanbul" use the Turkish word lists; a null name uses the
        /// default lists.
        /// </summary>
        static bool InIstanbul(string arenaName) =>
            arenaName != null && arenaName.EndsWith("Istanbul", StringComparison.Ordinal);

        public static string[] WordsFor(string arenaName) =>
            InIstanbul(arenaName) ? TurkishWords : Words;

        public static string[][] PhrasesFor(string arenaName) =>
            InIstanbul(arenaName) ? TurkishPhrases : Phrases;

        /// <summary>
        /// The stroke mask of a character: letters, digits and the marked Turkish capitals;
        /// zero for whatever the signs cannot draw.
        /// </summary>
        public static int Glyph(char c)
        {
            // Only plain ASCII capitals and digits index the tables; anything else falls through
            // to the switch.
            if (c >= 'A' && c <= 'Z') return Letters[c - 'A'];
            if (c >= '0' && c <= '9') return Digits[c - '0'];
            switch (c)
            {
                // A marked Turkish capital is its base letter's strokes plus one mark bit above
                // the stroke bits.
                case 'Ç': return Letters['C' - 'A'] | Cedilla;
                case 'Ş': return Letters['S' - 'A'] | Cedilla;
                case 'Ğ': return Letters['G' - 'A'] | Breve;
                case 'Ö': return Letters['O' - 'A'] | Dots;
                case 'Ü': return Letters['U' - 'A'] | Dots;
                case 'İ': return Letters['I' - 'A'] | Dot;
                default: return 0;
            }
        }

        /// <summary>Whether a word fits a sign: six letters at most, each one drawable.</summary>
        public static bool Drawable(string word) =>
            !string.IsNullOrEmpty(word) && word.Length <= 6 && word.All(c => Glyph(c) != 0);

        /// <summary>
        /// Walks every wide road of the arena, casts out to the buildings on either side and
        /// puts wall and hanging signs where there is room, then builds one mesh of them all.
        /// </summary>
        public void Build(ArenaData arena, WorldLook look, Transform camera)
        {
            viewer = camera;
            lit = look.LitSigns;
            Jumble jumble;
            Color[] colors = look.SignColors != null && look.SignColors.Length != 0
                ? look.SignColors
                : new[] { Color.magenta };
            // A fixed seed gives the same signs in the same places on every build of the same
            // arena.
            jumble.random = new System.Random(6151);
            string[] words = WordsFor(arena.Name);
            string[][] phrases = PhrasesFor(arena.Name);
            var panels = new Panels();
            var placed = new List<Vector3>();
            // Placement casts against colliders that may have moved since the last physics step;
            // without a sync the rays and box checks can miss buildings or hit stale positions.
            Physics.SyncTransforms();
            foreach (ArenaRoad road in arena.Roads)
            {
                // Roads narrower than 6 metres get no signs.
                if (road.Width < 6) continue;
                float half = road.Width / 2;
                // The first sign lands somewhere within one spacing of the road's start, so roads
                // do not all begin with a sign at the same distance.
                float next = look.SignSpacing * Unit(ref jumble);
                float travelled = 0;
                for (int m = 0; m + 1 < road.Points.Count; m++)
                {
                    Vector3 from = new Vector3(road.Points[m].X, road.Points[m].Y, road.Points[m].Z);
                    Vector3 to = new Vector3(road.Points[m + 1].X, road.Points[m + 1].Y, road.Points[m + 1].Z);
                    Vector3 step = to - from;
                    step.y = 0;
                    float length = step.magnitude;
                    while (next <= travelled + length)
                    {
                        // Only ground segments take signs, and a segment too short to divide by is
                        // skipped, but the spacing still advances so the loop always ends.
                        if (road.Segments[m] == RoadStructure.Surface && !(length < 0.001f))
                        {
                            Vector3 spot = Vector3.Lerp(from, to, (next - travelled) / length);
                            Vector3 along = step / length;
                            foreach (int side in new[] { -1, 1 })
                                PlaceSign(look, ref jumble, colors, words, phrases, panels, placed, spot, along, side, half);
                        }
                        // Each next gap is between 0.7 and 1.3 times the spacing; with a spacing
                        // of 20 the gap falls between 14 and 26 metres.
                        next += look.SignSpacing * (0.7f + 0.6f * Unit(ref jumble));
                    }
                    travelled += length;
                }
            }
            // No sign placed means no mesh, renderer or lamps; Update then sees an empty lamp
            // array and does nothing.
            if (panels.Vertices.Count == 0) return;
            mesh = panels.Mesh();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = look.NeonSign;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            BuildLights(look);
        }

        /// <summary>One sign on one side of the road, if a building wall is there and has room.</summary>
        void PlaceSign(
            WorldLook look,
            ref Jumble jumble,
            Color[] colors,
            string[] words,
            string[][] phrases,
            Panels panels,
            List<Vector3> placed,
            Vector3 spot,
            Vector3 along,
            int side,
            float half)
        {
            if (Unit(ref jumble) > look.SignShare) return;
            // Perpendicular to the road on the flat; side picks left (-1) or right (1).
            Vector3 outward = new Vector3(along.z, 0, -along.x) * side;
            // The ray starts past the kerb and sidewalk, 5.7 m up, skips layer 6 and triggers, and
            // only counts a hit on a collider whose name starts with "Buildings" and whose face is
            // close to upright.
            if (!Physics.Raycast(
                    spot + outward * (half + look.SidewalkWidth * 0.5f) + Vector3.up * 5.7f,
                    outward,
                    out RaycastHit wall,
                    WallReach,
                    ~(1 << 6),
                    QueryTriggerInteraction.Ignore)
                || !wall.collider.name.StartsWith("Buildings")
                || Mathf.Abs(wall.normal.y) > 0.3f)
                return;
            Vector3 facing = wall.normal;
            facing.y = 0;
            facing.Normalize();
            Vector3 point = wall.point;
            // The wall must face back toward the road within about 53 degrees, and no other sign
            // may stand within Apart metres of this one.
            if (Vector3.Dot(facing, -outward) < 0.6f
                || placed.Exists(other => (other - point).sqrMagnitude < Apart * Apart))
                return;
            // The point is claimed before the later checks, so a spot rejected by the box test
            // still keeps others Apart metres away.
            placed.Add(point);

            Color color = colors[jumble.random.Next(colors.Length)];
            bool hanging = Unit(ref jumble) < HangingShare;
            string[] lines = hanging
                ? phrases[jumble.random.Next(phrases.Length)]
                : new[] { words[jumble.random.Next(words.Length)] };
            int longest = lines.Max(line => line.Length);
            // Depth runs out from the wall; a hanging sign grows with its longest line, e.g. six
            // letters give 0.36 + 6 × 0.36 × 0.78 ≈ 2.04 m.
            float depth = hanging
                ? LineHeight + longest * LineHeight * 0.78f
                : 0.85f + 0.3f * Unit(ref jumble);
            // A wall word stacks its letters upward: five letters give 0.52 + 5 × 0.5 = 3.02 m.
            float height = hanging
                ? 0.32f + lines.Length * LineHeight
                : 0.52f + lines[0].Length * Row;
            float bottom = spot.y + (hanging ? HangingAbove : Above);
            Vector3 centre = new Vector3(point.x, bottom + height / 2, point.z) + facing * (Gap + depth / 2);
            float arm = hanging ? 0.32f : 0;
            // The box reaches half a metre lower and the arm's height higher than the sign, so a
            // sign is also refused when something sits just below it or where its arm would go.
            if (Physics.CheckBox(
                    centre - Vector3.up * 0.5f + Vector3.up * (arm / 2),
                    new Vector3(depth, height + 1 + arm, Thickness) * 0.5f,
                    Quaternion.LookRotation(Vector3.Cross(facing, Vector3.up), Vector3.up),
                    ~(1 << 6),
                    QueryTriggerInteraction.Ignore))
                return;

            Color glow = color.linear * look.SignGlow;
            // The alpha channel carries a per-sign random value in 0 to 1 for the material.
            Vector4 tint = new Vector4(glow.r, glow.g, glow.b, Unit(ref jumble));
            panels.Add(
                centre, facing, new Vector3(depth, height, Thickness), tint,
                lines[0], lines.Length > 1 ? lines[1] : "", hanging, true);
            if (hanging)
            {
                // The arm runs from the wall to just past the face's far edge.
                float reach = Gap + depth + 0.08f;
                float top = bottom + height;
                panels.Add(
                    new Vector3(point.x, top + ArmRise, point.z) + facing * (reach / 2), facing,
                    new Vector3(reach, 0.05f, 0.05f), tint, "", "", true, false);
                // Two thin rods drop from the arm to the face, at 15% and 85% of its depth.
                foreach (float across in new[] { 0.15f, 0.85f })
                    panels.Add(
                        new Vector3(point.x, top + 0.11f, point.z) + facing * (Gap + depth * across), facing,
                        new Vector3(0.03f, ArmRise, 0.03f), tint, "", "", true, false);
            }
            // Lamps are queued here and only created in BuildLights once the mesh exists.
            lights.Add((centre, color));
        }

        /// <summary>One point lamp per sign, all off until they are among the nearest.</summary>
        void BuildLights(WorldLook look)
        {
            // A LitSigns of zero or less makes no lamps at all.
            if (lit <= 0) return;
            lamps = new Light[lights.Count];
            for (int i = 0; i < lights.Count; i++)
            {
                Light lamp = new GameObject("Sign light", typeof(Light)).GetComponent<Light>();
                lamp.transform.SetParent(transform, false);
                lamp.transform.position = lights[i].Item1;
                lamp.type = LightType.Point;
                lamp.color = lights[i].Item2;
                lamp.intensity = look.SignLightIntensity;
                lamp.range = LightRange;
                lamp.shadows = LightShadows.None;
                lamp.enabled = false;
                lamps[i] = lamp;
            }
            distances = new float[lamps.Length];
            order = new int[lamps.Length];
        }

        /// <summary>Every so often, lights the lamps nearest the viewer and darkens the rest.</summary>
        void Update()
        {
            // Unscaled time keeps the lamp choice turning over while the game is paused or slowed.
            if (viewer == null || lamps.Length == 0 || Time.unscaledTime < nextSort) return;
            nextSort = Time.unscaledTime + SortInterval;
            Vector3 at = viewer.position;
            for (int i = 0; i < lamps.Length; i++)
            {
                distances[i] = (lights[i].Item1 - at).sqrMagnitude;
                order[i] = i;
            }
            // Sorting the distances carries the indices along, so order ends up nearest first.
            Array.Sort(distances, order);
            for (int i = 0; i < order.Length; i++)
                lamps[order[i]].enabled = i < lit;
        }

        /// <summary>
        /// The stroke masks of up to six letters of a line: the first four, then the fifth,
        /// the sixth and the letter count.
        /// </summary>
        static (Vector4, Vector4) Strokes(string word)
        {
            float[] masks = new float[6];
            // Letters past the sixth are ignored; unknown characters give mask zero.
            for (int i = 0; i < word.Length && i < 6; i++)
                masks[i] = Glyph(word[i]);
            return (
                new Vector4(masks[0], masks[1], masks[2], masks[3]),
                new Vector4(masks[4], masks[5], Mathf.Min(word.Length, 6), 0));
        }

        void OnDestroy()
        {
            if (mesh != null) Destroy(mesh);
        }

        readonly List<(Vector3, Color)> lights = new List<(Vector3, Color)>();
        Light[] lamps = Array.Empty<Light>();
        float[] distances = Array.Empty<float>();
        int[] order = Array.Empty<int>();

        /// <summary>
        /// All randomness goes through the one seeded generator, so the order of calls decides the
        /// layout; adding or removing a draw shifts every later sign.
        /// </summary>
        static float Unit(ref Jumble random) => (float)random.random.NextDouble();

        /// <summary>The boxes of all signs, gathered into one mesh.</summary>
        sealed class Panels
        {
            public readonly List<Vector3> Vertices = new List<Vector3>();
            readonly List<Vector4> uv0 = new List<Vector4>();
            readonly List<Vector4> uv1 = new List<Vector4>();
            readonly List<Vector4> uv2 = new List<Vector4>();
            readonly List<Vector4> uv3 = new List<Vector4>();
            readonly List<Vector4> uv4 = new List<Vector4>();
            readonly List<Vector4> uv5 = new List<Vector4>();
            readonly List<int> triangles = new List<int>();

            /// <summary>
            /// A box of six faces: the two broad ones carry the letters when lettered, the
            /// rest are plain. Size is measured out from the wall, up, and along it.
            /// </summary>
            public void Add(
                Vector3 centre,
                Vector3 facing,
                Vector3 size,
                Vector4 color,
                string first,
                string second,
                bool hanging,
                bool lettered)
            {
                // Faces point along the wall, out from it, and up; size.x runs out from the wall,
                // size.y up, size.z along it.
                Vector3 along = Vector3.Cross(Vector3.up, facing);
                Vector3 up = Vector3.up;

                float Extent(Vector3 axis) =>
                    Mathf.Abs(Vector3.Dot(axis, facing)) * size.x
                    + Mathf.Abs(Vector3.Dot(axis, up)) * size.y
                    + Mathf.Abs(Vector3.Dot(axis, along)) * size.z;

                (Vector4 firstMasks, Vector4 firstRest) = Strokes(first);
                (Vector4 secondMasks, Vector4 secondRest) = Strokes(second);
                // Only the two faces turned along the road carry letters; the edge, top and bottom
                // faces stay plain.
                var faces = new[]
                {
                    (along, facing, up, lettered),
                    (-along, -facing, up, lettered),
                    (facing, -along, up, false),
                    (-facing, along, up, false),
                    (up, along, facing, false),
                    (-up, along, -facing, false),
                };
                foreach ((Vector3 normal, Vector3 u, Vector3 v, bool letters) in faces)
                {
                    float width = Extent(u);
                    float tall = Extent(v);
                    float offset = Extent(normal) / 2;
                    int start = Vertices.Count;
                    for (int corner = 0; corner < 4; corner++)
                    {
                        float x = corner == 1 || corner == 2 ? 1 : 0;
                        float y = corner >= 2 ? 1 : 0;
                        Vertices.Add(centre + normal * offset + u * ((x - 0.5f) * width) + v * ((y - 0.5f) * tall));
                        // Face coordinates in metres plus the face's full size, so the shader can
                        // lay out letters without stretching.
                        uv0.Add(new Vector4(x * width, y * tall, width, tall));
                        uv1.Add(color);
                        uv2.Add(firstMasks);
                        // The w flags whether this face shows letters.
                        uv3.Add(new Vector4(firstRest.x, firstRest.y, firstRest.z, letters ? 1 : 0));
                        uv4.Add(secondMasks);
                        // The w flags a hanging sign, whose lines run across instead of down.
                        uv5.Add(new Vector4(secondRest.x, secondRest.y, secondRest.z, hanging ? 1 : 0));
                    }
                    triangles.Add(start);
                    triangles.Add(start + 2);
                    triangles.Add(start + 1);
                    triangles.Add(start);
                    triangles.Add(start + 3);
                    triangles.Add(start + 2);
                }
            }

            public Mesh Mesh()
            {
                // 32-bit indices, since one mesh holds every sign and can pass 65535 vertices.
                var result = new Mesh { name = "Neon signs", indexFormat = IndexFormat.UInt32 };
                result.SetVertices(Vertices);
                result.SetUVs(0, uv0);
                result.SetUVs(1, uv1);
                result.SetUVs(2, uv2);
                result.SetUVs(3, uv3);
                result.SetUVs(4, uv4);
                result.SetUVs(5, uv5);
                result.SetTriangles(triangles, 0);
                result.RecalculateBounds();
                return result;
            }
        }

        struct Jumble
        {
            public System.Random random;
        }
    }
}
