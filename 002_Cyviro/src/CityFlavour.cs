/*
 * Dresses a city arena's streets with overhead cables, grounded street props and lane spacing.
 * StreetCables walks each wide road's centreline at random stops and raycasts sideways from above
 * the road to find building walls on both sides. It strings a sagging tube between the two hits,
 * sometimes hung with bulbs, and merges all cables into one mesh and all bulbs into a child mesh.
 * StreetFurniture grounds prefab props at given spots, merges them in three batches that differ
 * only in which light faces glow, and registers each with the arena's breakables when there are
 * any. StreetLanes turns a road width into lane counts and offsets from the road's middle.
 */
using System.Collections.Generic;
using Cyviro.World;
using UnityEngine;
namespace Cyviro
{
    public sealed class StreetCables : MonoBehaviour
    {
        private const float Spacing = 15f;
        private const float Low = 6.4f;
        private const float High = 9.6f;
        private const float Reach = 16f;
        private const float LongestSpan = 50f;
        private const float Clearance = 5.6f;
        private const float Radius = 0.022f;
        private const float BulbSpacing = 0.8f;
        private const float BulbDrop = 0.07f;
        private const float BulbSize = 0.07f;
        public const float BulbGlow = 2.6f;
        private Mesh mesh;
        private Mesh bulbs;
        public int Count { get; private set; }
        public int Strung { get; private set; }
        public void Build(ArenaData data, WorldLook look, Material wire, Material glow)
        {
            // The fixed seed gives the same cables for the same arena data, but only while the
            // number and order of Next() calls stay unchanged.
            var random = new System.Random(7333);
            float Next() => (float)random.NextDouble();
            // roof is the chance that a stop tries to string cables at all; litChance stays zero
            // unless the look has lit street lights and a glow.
            var istanbul = ArenaWorld.CityOf(data) == ArenaWorld.City.Istanbul;
            var roof = istanbul ? 0.55f : 0.25f;
            var litChance = look.LitStreetLights > 0 && look.Glow != null
                ? (istanbul ? 0.3f : 0.2f) : 0f;
            var vertices = new List<Vector3>();
            var indices = new List<int>();
            var lampVertices = new List<Vector3>();
            var lampIndices = new List<int>();
            // Colliders must match their transforms before the raycasts in Wall run.
            Physics.SyncTransforms();
            foreach (var road in data.Roads)
            {
                if (road.Width < 5f) continue;
                var half = road.Width / 2f;
                var next = Spacing * Next();
                var travelled = 0f;
                for (var i = 0; i + 1 < road.Points.Count; i++)
                {
                    var from = new Vector3(road.Points[i].X, road.Points[i].Y, road.Points[i].Z);
                    var to = new Vector3(road.Points[i + 1].X, road.Points[i + 1].Y, road.Points[i + 1].Z);
                    // Height is dropped so a sloping segment does not stretch the spacing;
                    // travelled adds up these flat lengths.
                    var along = to - from; along.y = 0f;
                    var length = along.magnitude;
                    // Places every stop that falls inside this segment; a stop past its end
                    // carries over to the next segment.
                    while (next <= travelled + length)
                    {
                        // The roof draw happens only after the surface and length checks pass, so
                        // reordering these conditions changes the seeded sequence.
                        if (road.Segments[i] == RoadStructure.Surface && length >= 0.001f && Next() <= roof)
                        {
                            // Example: travelled 30, length 20 and next 35 give a fraction of 0.25
                            // along the segment.
                            var middle = Vector3.Lerp(from, to, (next - travelled) / length);
                            var direction = along / length;
                            // This is the flat perpendicular; a direction of (0,0,1) gives a side
                            // of (1,0,0).
                            var side = new Vector3(direction.z, 0f, -direction.x);
                            var reach = half + look.SidewalkWidth + Reach;
                            // One to three cables per stop.
                            var ends = 1 + (Next() < 0.45f ? 1 : 0) + (Next() < 0.2f ? 1 : 0);
                            for (var c = 0; c < ends; c++)
                            {
                                var origin = middle + Vector3.up * (Low + (High - Low) * Next());
                                // The far end is shifted up to 4 units along the road and has its
                                // own height, so cables run slightly askew.
                                var opposite = middle + direction * ((Next() - 0.5f) * 8f)
                                    + Vector3.up * (Low + (High - Low) * Next());
                                // Both rays, one cast to each side, must find a wall, or this
                                // cable is dropped.
                                if (!Wall(origin, -side, reach, out var first) || !Wall(opposite, side, reach, out var second))
                                    continue;
                                var palm = Vector3.Distance(first, second);
                                // Spans longer than 50 or shorter than three quarters of the road
                                // width are rejected.
                                if (palm > LongestSpan || palm < half * 1.5f) continue;
                                // spine is how far the lower anchor sits above the clearance
                                // height over the road.
                                var spine = Mathf.Min(first.y, second.y) - middle.y - Clearance;
                                // The bulbs below sag palm × droop at mid-span, so the cap keeps
                                // that sag within spine. Example: spine 2.4 and palm 50 cap droop
                                // at 0.048, and a negative spine gives a straight cable.
                                var droop = Mathf.Min(0.03f + 0.04f * Next(), Mathf.Max(spine, 0f) / palm);
                                CityProps.Tube(vertices, indices, first, second, droop, Radius);
                                Count++;
                                if (Next() < litChance)
                                {
                                    // floor(palm / 0.8) steps; j starts at 1 and stops before lit,
                                    // so no bulb sits on an anchor. A span of 20 gets 24 bulbs.
                                    for (int lit = Mathf.FloorToInt(palm / BulbSpacing), j = 1; j < lit; j++)
                                    {
                                        var u = (float)j / lit;
                                        // The bulb follows the parabola 4u(1−u), which peaks at
                                        // mid-span, and hangs BulbDrop below it.
                                        Bulb(lampVertices, lampIndices, Vector3.Lerp(first, second, u)
                                            + Vector3.down * (palm * droop * 4f * u * (1f - u) + BulbDrop));
                                    }
                                    Strung++;
                                }
                            }
                        }
                        // The next stop advances whether or not a cable was placed.
                        next += Spacing * (0.7f + 0.6f * Next());
                    }
                    travelled += length;
                }
            }
            // With no cables, no components are added, and no bulbs are built either.
            if (vertices.Count == 0) return;
            // UInt32 indices let the merged mesh go past 65535 vertices.
            mesh = new Mesh { name = "Street cables", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = wire;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (lampVertices.Count == 0) return;
            bulbs = new Mesh { name = "Cable bulbs", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            bulbs.SetVertices(lampVertices);
            bulbs.SetTriangles(lampIndices, 0);
            bulbs.RecalculateNormals();
            bulbs.RecalculateBounds();
            // Bulbs need their own renderer because they use the glow material, while this
            // object's renderer uses wire.
            var lamps = new GameObject("Cable bulbs", typeof(MeshFilter), typeof(MeshRenderer));
            lamps.transform.SetParent(transform, false);
            lamps.GetComponent<MeshFilter>().sharedMesh = bulbs;
            var filled = lamps.GetComponent<MeshRenderer>();
            filled.sharedMaterial = glow;
            filled.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        // A small bead: a double pyramid.
        private static void Bulb(List<Vector3> vertices, List<int> triangles, Vector3 at)
        {
            // Vertex order is top, bottom, then four around the middle. Each pass adds one upper
            // and one lower triangle for a side.
            var start = vertices.Count;
            vertices.Add(at + Vector3.up * BulbSize); vertices.Add(at + Vector3.down * BulbSize);
            vertices.Add(at + Vector3.right * BulbSize); vertices.Add(at + Vector3.forward * BulbSize);
            vertices.Add(at + Vector3.left * BulbSize); vertices.Add(at + Vector3.back * BulbSize);
            for (var i = 0; i < 4; i++)
            {
                var current = start + 2 + i;
                var following = start + 2 + (i + 1) % 4;
                triangles.AddRange(new[] { start, following, current, start + 1, current, following });
            }
        }
        /// <summary>
        /// Returns the hit point pushed 3 cm out along the surface normal, so the cable sits just
        /// off the wall.
        /// </summary>
        private static bool Wall(Vector3 from, Vector3 way, float reach, out Vector3 at)
        {
            // at must be set even when no wall is found.
            at = default;
            // Buildings, not cars: a parked car's flank must not hold the cable.
            if (!UnityEngine.Physics.Raycast(from, way, out var hit, reach,
                    ~(1 << 6), QueryTriggerInteraction.Ignore)
                || !hit.collider.name.StartsWith("Buildings") || Mathf.Abs(hit.normal.y) > 0.3f
                || Vector3.Dot(hit.normal, -way) < 0.5f)
                return false;
            at = hit.point + hit.normal * 0.03f;
            return true;
        }
        /// <summary>
        /// Meshes built at runtime are not freed with the GameObject, so they are destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if (mesh != null) Destroy(mesh);
            if (bulbs != null) Destroy(bulbs);
        }
        public static readonly Color BulbColour = new Color(1f, 0.72f, 0.42f);
        public static readonly Color WireColour = new Color(0.045f, 0.047f, 0.05f);
    }
    public sealed class StreetFurniture : MonoBehaviour
    {
        /// <summary>
        /// The numeric values index both look.Furniture and Kinds, so all three must keep the same
        /// order.
        /// </summary>
        public enum Piece
        {
            Bench = 0,
            Bin = 1,
            BikeRack = 2,
            Shelter = 3,
            Kiosk = 4,
            Signal = 5,
            Hydrant = 6,
            Scaffold = 7,
            Hoarding = 8,
        }
        private readonly List<Mesh> meshes = new List<Mesh>();
        private const string Stop = "L_ff2418", Caution = "L_ffb422", Go = "L_2bf58a";
        /// <summary>
        /// Kept in Piece order, so that (int)piece finds each prop's breakable kind.
        /// </summary>
        private static readonly Breakables.Kind[] Kinds =
        {
            Breakables.Kind.Bench, Breakables.Kind.Bin, Breakables.Kind.BikeRack, Breakables.Kind.Shelter,
            Breakables.Kind.Kiosk, Breakables.Kind.Signal, Breakables.Kind.Hydrant, Breakables.Kind.Scaffold,
            Breakables.Kind.Hoarding
        };
        /// <summary>
        /// Records every grounded spot from every batch, and Count reads its size.
        /// </summary>
        public List<(Piece piece, Matrix4x4 placement)> Placed { get; } = new List<(Piece, Matrix4x4)>();
        public int Count => Placed.Count;
        public void Build(PrototypeArena arena, WorldLook look,
            IReadOnlyList<(Vector3 at, Vector3 facing, Piece piece, bool lit)> spots)
        {
            var models = look.Furniture;
            var coloured = Palette(arena, look);
            // Filled lights every light face. Paint, used for the go batch, dims stop and caution.
            // Flare, used for the stop batch, dims go and caution. Each signal therefore shows one
            // lamp.
            Material Filled(string name) => coloured(name, true);
            Material Paint(string name) => coloured(name, name != Stop && name != Caution);
            Material Flare(string name) => coloured(name, name != Go && name != Caution);
            // Plain props, then signals showing go, then signals showing stop.
            var batches = new List<(GameObject source, Matrix4x4 placement, Piece piece)>[3];
            for (var i = 0; i < batches.Length; i++) batches[i] = new List<(GameObject, Matrix4x4, Piece)>();
            foreach (var spot in spots)
            {
                // A missing model array, an index past its end or an empty slot skips the spot.
                var prefab = models != null && (int)spot.piece < models.Length ? models[(int)spot.piece] : null;
                if (prefab == null) continue;
                // Spots that Ground rejects are dropped, and the point it returns is used instead
                // of spot.at.
                if (!PropBatches.Ground(spot.at, out var at)) continue;
                var placement = Matrix4x4.TRS(at, Quaternion.LookRotation(spot.facing, Vector3.up), Vector3.one);
                batches[spot.piece == Piece.Signal ? (spot.lit ? 1 : 2) : 0]
                    .Add((prefab, placement, spot.piece));
                Placed.Add((spot.piece, placement));
            }
            for (var i = 0; i < batches.Length; i++)
            {
                var batch = batches[i];
                if (batch.Count == 0) continue;
                var material = i == 1 ? (System.Func<string, Material>)Paint
                    : (i == 2 ? (System.Func<string, Material>)Flare : Filled);
                // keep gets one slot per batch entry for PropBatches.Build to fill, and is read
                // back in the same order for Breakables.Add.
                var keep = arena.Breakables != null ? new List<(Mesh mesh, int subMesh, int shade)>[batch.Count] : null;
                meshes.AddRange(PropBatches.Build(transform,
                    batch.ConvertAll(entry => (entry.source, entry.placement)),
                    material, keep, anchored: false, label: "Furniture"));
                if (keep != null)
                    for (var j = 0; j < batch.Count; j++)
                        arena.Breakables.Add(Kinds[(int)batch[j].piece], batch[j].placement,
                            batch[j].source, material, keep[j], -1, 0f);
            }
        }
        /// <summary>
        /// The street's palette: light faces ("L_" colours) glow when lit and show dark
        /// otherwise; other names get their plain colour.
        /// </summary>
        public static System.Func<string, bool, Material> Palette(PrototypeArena arena, WorldLook look)
        {
            var glow = look.CarLightGlow;
            // Caches by name and lit state, so each combination creates at most one material.
            var made = new Dictionary<(string, bool), Material>();
            return (name, lit) =>
            {
                if (made.TryGetValue((name, lit), out var existing)) return existing;
                if (name == "Body" && look.PropMaterial != null)
                    return made[(name, lit)] = look.PropMaterial;
                // Only 8-character names are parsed: the first two characters are dropped and the
                // rest is read as hex, so "L_ff2418" becomes #ff2418. Any other name gets grey.
                var colour = name.Length == 8
                        && ColorUtility.TryParseHtmlString("#" + name.Substring(2), out var parsed)
                    ? parsed : new Color(0.25f, 0.26f, 0.28f);
                // An unlit light face keeps 22% of its colour, so #ff2418 shows as about (0.22,
                // 0.03, 0.02).
                var material = name.StartsWith("L_") && lit ? arena.GlowMaterial(colour, glow * 0.9f)
                    : name.StartsWith("L_") ? arena.SharedMaterial(Color.Lerp(Color.black, colour, 0.22f))
                    : arena.SharedMaterial(colour);
                return made[(name, lit)] = material;
            };
        }
        private void OnDestroy()
        {
            foreach (var mesh in meshes)
                if (mesh != null) Destroy(mesh);
        }
    }
    /// <summary>Lane counts and lane offsets across a road's width.</summary>
    public static class StreetLanes
    {
        public const float Narrow = 7f;
        private const float EdgeIn = 0.35f;
        private const float Least = 3.2f;
        private const int Drawn = 4;
        private const float KerbToMiddle = 1.45f;
        private const float EdgeClear = 1.15f;

        /// <summary>
        /// Example: width 14 gives (7 − 0.4) / 3.2 = 2.06, which floors to 2. Any width returns at
        /// least 1.
        /// </summary>
        public static int PerSide(float width)
            => Mathf.Max(1, Mathf.FloorToInt((width * 0.5f - 0.4f) / Least));

        /// <summary>
        /// Roads under 7 wide get one lane, and no road gets more than 4.
        /// </summary>
        public static int Lanes(float width)
            => width < Narrow ? 1 : Mathf.Min(PerSide(width), Drawn);

        public static float Offset(float width, int lane, bool byKerb = false, float reach = 1f)
        {
            // A kerb-side offset sits 1.45 in from the scaled half width, and never goes below
            // zero.
            if (byKerb)
                return Mathf.Max(0f, width * 0.5f * reach - KerbToMiddle);
            var available = width * 0.5f - EdgeIn;
            var spacing = available / PerSide(width);
            var lanes = Lanes(width);
            // Out-of-range lanes are clamped to the first or the last lane.
            lane = Mathf.Clamp(lane, 0, lanes - 1);
            // Inner lanes are centred in their spacing, while the last lane takes the middle of
            // everything left to the edge. Example: width 14 gives available 6.65 and spacing
            // 3.325, so lane 0 sits at 1.66 and lane 1 at 4.99, under the cap of 5.85.
            var furthest = reach * (lane < lanes - 1
                ? (lane + 0.5f) * spacing : (lane * spacing + available) * 0.5f);
            // Kept inside the road whatever the reach, clear of the kerb.
            return Mathf.Min(furthest, Mathf.Max(0f, width * 0.5f * reach - EdgeClear));
        }
    }
}
