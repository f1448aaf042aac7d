/*
 * Builds and runs an animated sea for an arena. Build fixes the sea level and loads two shaders;
 * only if both load does it make the wave spectrum, the wave map, the signed shore distance
 * texture, the ring mesh, the quays along every shore contour and the boat traffic, and hand all
 * of them to shaders as globals. LateUpdate then moves and floats the boats each frame, repaints
 * the wave map from the clock, eases the chop toward the current rain and bakes the sky cubemap
 * one face at a time. Every asset it creates goes through Own, so OnDestroy can release it.
 */
using System.Collections.Generic;
using UnityEngine;
using Cyviro.World;
using Random = System.Random;

namespace Cyviro
{
    /// <summary>
    /// The sea. A spectrum of waves is rendered every frame into a tiling wave map, drawn on a ring mesh that reaches
    /// the horizon, with a shore distance texture so the shader knows where the coast is, stone quays along every
    /// shore line, and traffic floating on the same waves. Built only where the bake measured water
    /// (<see cref="In"/>).
    /// </summary>
    public sealed class Sea : MonoBehaviour
    {
        // Sea state. Wavelengths fall geometrically from the longest to the shortest, headings scatter round the wind
        // with a triangular spread, and each height is a fixed steepness of its own wavelength, so the lumpiness is a
        // fact about the spectrum rather than an amplitude knob.
        private const int Waves = 48;
        /// <summary>
        /// Side in texels of the square wave map. It is a power of two because the map is
        /// mip-mapped.
        /// </summary>
        private const int TileSize = 512;
        /// <summary>
        /// Side in metres of the square patch the wave map covers. MakeWaves rounds each wave to a
        /// whole number of cycles over this length, so the map repeats without a seam.
        /// </summary>
        private const float Tile = 192f;
        private const float Longest = 30f;        // the longest wavelength, in metres
        private const float Shortest = 1.2f;
        /// <summary>
        /// Height per metre of wavelength before the length bias and random factor in MakeWaves.
        /// For the 30 m wave this gives about 0.066 m.
        /// </summary>
        private const float Steepness = 0.0022f;
        private const float Wind = 35f;           // the mean heading of the waves, in degrees
        /// <summary>
        /// Half-width in degrees of the heading spread. Headings therefore fall between Wind -
        /// Spread and Wind + Spread, that is -20° to 90°.
        /// </summary>
        private const float Spread = 55f;
        private const float StormChop = 1.4f;     // extra chop at full rain
        public const float Under = 2.2f;
        /// <summary>
        /// World height of the still water surface. Build sets it from the arena's base elevation,
        /// and the shaders, the quay and the floating hulls all read it.
        /// </summary>
        public float Level { get; private set; }

        // --- Geometry ----------------------------------------------------------------------------------------------
        // Resolution tracks distance: a fine grid of unit rings round the centre, coarsening outwards so the far
        // water costs little.
        private const int Spokes = 160;
        /// <summary>
        /// Number of rings one metre apart before the spacing starts growing by Growth.
        /// </summary>
        private const int NearRings = 44;
        private const float Growth = 1.045f;      // each ring past the near ones 4.5% further out
        private const float Reach = 9000f;        // the radius of the outermost ring

        // --- Reflection ---------------------------------------------------------------------------------------------
        private const int SkySize = 128;
        private const float SkyEvery = 20f;       // seconds between full bakes of the sky cubemap, one face a frame

        /// <summary>
        /// Material that paints the wave map. It holds the spectrum arrays written by MakeWaves and
        /// the clock written each LateUpdate.
        /// </summary>
        private Material drawing;
        /// <summary>
        /// The wave map. It stays null when Build stops early, and LateUpdate checks it to know
        /// whether the sea was built.
        /// </summary>
        private RenderTexture map;
        private RenderTexture sky;
        private Camera skyEye;
        private PrototypeArena owner;
        /// <summary>
        /// Unscaled time before which no sky face is baked. It starts at zero, so the first bake
        /// begins on the first frame.
        /// </summary>
        private float nextSky;
        /// <summary>
        /// Index, 0 to 5, of the next cube face to bake.
        /// </summary>
        private int skyFace;

        /// <summary>
        /// Shader property IDs are looked up once here, so per-frame calls skip the string lookup.
        /// </summary>
        private static readonly int WaveId = Shader.PropertyToID("_SeaWave");
        private static readonly int PhaseId = Shader.PropertyToID("_SeaWavePhase");
        private static readonly int ClockId = Shader.PropertyToID("_SeaClock");
        private static readonly int TileId = Shader.PropertyToID("_SeaTile");
        private static readonly int MapId = Shader.PropertyToID("_SeaWaveMap");
        private static readonly int LevelId = Shader.PropertyToID("_SeaLevel");
        private static readonly int ShoreId = Shader.PropertyToID("_SeaShore");
        private static readonly int BoxId = Shader.PropertyToID("_SeaShoreBox");
        private static readonly int ChopId = Shader.PropertyToID("_SeaChop");
        private static readonly int SkyId = Shader.PropertyToID("_SeaSky");

        /// <summary>
        /// True where one of this arena's landmark sources is a baked shore mask, decided by the prefix, not the name.
        /// </summary>
        public static bool In(ArenaData arena)
        {
            // Ordinal prefix match on each landmark source string. A null arena counts as having
            // no sea.
            return arena != null && arena.Sources.Exists(source => source.StartsWith(Mark, System.StringComparison.Ordinal));
        }

        /// <summary>The landmark <c>Source</c> prefix that makes a landmark's polygons a build-time mask.</summary>
        public const string Mark = "Shore: ";

        /// <summary>
        /// Builds the wave map, the shore texture, the surface, the quays, the traffic and the sky reflection.
        /// </summary>
        public void Build(PrototypeArena owner, ArenaData arena, WorldLook look)
        {
            this.owner = owner;
            // The sea sits where world height zero was before the arena was shifted and scaled.
            // For example, BaseElevation 3 and WorldScale 1 give a level of -3.
            Level = -arena.BaseElevation * arena.WorldScale;
            Shader surface = Resources.Load<Shader>("Shaders/Sea");
            Shader painter = Resources.Load<Shader>("Shaders/SeaWaves");
            // Without either shader, nothing else is built and map stays null. LateUpdate then
            // does nothing, and Height has only an empty spectrum to sum.
            if (surface == null || painter == null)
            {
                return;
            }

            // The painter material has to exist first, because MakeWaves writes its arrays into
            // it.
            drawing = Own(new Material(painter) { name = "Sea waves" });
            MakeWaves();
            // Half-float linear storage keeps signed values. Repeat wrapping together with the
            // whole-cycle waves gives seamless tiling, and automatic mips with trilinear and
            // anisotropic filtering keep the far, grazing water from shimmering.
            map = Own(new RenderTexture(TileSize, TileSize, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
            {
                name = "Sea waves",
                useMipMap = true,
                autoGenerateMips = true,
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 8,
            });
            map.Create();
            // These are globals, so any material sampling the sea sees the same map, tile size,
            // level and chop. Chop starts at calm (1) until LateUpdate begins easing it.
            Shader.SetGlobalTexture(MapId, map);
            Shader.SetGlobalFloat(TileId, Tile);
            Shader.SetGlobalFloat(LevelId, Level);
            Shader.SetGlobalFloat(ChopId, 1f);

            // The shore: signed metres to the coast per terrain cell, positive out on the water.
            HeightField ground = arena.Terrain;
            // One texel per terrain cell. RFloat holds the signed distance unclamped, and clamp
            // wrapping stops the far edges bleeding into each other.
            Texture2D shore = Own(new Texture2D(ground.Columns, ground.Rows, TextureFormat.RFloat, false, true)
            {
                name = "Sea shore",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            });
            // ShoreMetres also returns the flooded-sea mask, which the quay builder reuses below.
            shore.SetPixelData(ShoreMetres(ground, Level, out bool[] sea), 0, 0);
            shore.Apply(false, true);
            Shader.SetGlobalTexture(ShoreId, shore);
            // Packs the grid origin and the reciprocal of the grid extent, so the shader can turn
            // world x and z into 0–1 texture coordinates. For example, 257 columns of 2 m cells
            // span 512 m, which stores 1/512.
            Shader.SetGlobalVector(BoxId, new Vector4(ground.OriginX, ground.OriginZ,
                1f / ((ground.Columns - 1) * ground.CellSize), 1f / ((ground.Rows - 1) * ground.CellSize)));

            // The ring mesh is centred on this object's origin and sits flat at y 0. Its vertices
            // are never moved on the CPU.
            GameObject water = new GameObject("Sea surface", typeof(MeshFilter), typeof(MeshRenderer));
            water.transform.SetParent(transform, false);
            // Water and quay renderers have their shadows and probes turned off here.
            water.GetComponent<MeshFilter>().sharedMesh = Own(Rings());
            MeshRenderer waterRenderer = water.GetComponent<MeshRenderer>();
            waterRenderer.sharedMaterial = Own(new Material(surface) { name = "Sea" });
            waterRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            waterRenderer.receiveShadows = false;
            waterRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            waterRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            // Quays need the level set above and the sea mask from ShoreMetres. Traffic needs the
            // world scale to size its hulls.
            BuildQuay(owner, arena.Terrain, sea);
            BuildTraffic(owner, look, arena.WorldScale);
            Shader.SetGlobalColor(FoamId, Foam(look));

            // The reflection: a camera that sees nothing but the sky, baked into a small cubemap.
            skyEye = new GameObject("Sea sky", typeof(Camera)).GetComponent<Camera>();
            skyEye.transform.SetParent(transform, false);
            skyEye.enabled = false;
            // A culling mask of 0 renders no objects, so each face holds only the clear: the
            // skybox if the look has one, or else the flat sky colour.
            skyEye.cullingMask = 0;
            // The camera is disabled, so it renders only when LateUpdate calls RenderToCubemap.
            skyEye.clearFlags = look.SkyBox != null ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
            skyEye.backgroundColor = look.Sky;
            skyEye.farClipPlane = 10f;
            // A 128-texel cube render target with a depth buffer and automatic mips. Blurrier mip
            // levels can then stand in for rougher reflections.
            sky = Own(new RenderTexture(SkySize, SkySize, 16, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
            {
                name = "Sea sky",
                dimension = UnityEngine.Rendering.TextureDimension.Cube,
                useMipMap = true,
                autoGenerateMips = true,
                filterMode = FilterMode.Trilinear,
            });
            sky.Create();
            Shader.SetGlobalTexture(SkyId, sky);
        }

        private static Color Foam(WorldLook look)
        {
            // Foam brightness follows the scene light: the ambient plus 60% of the key light, all
            // scaled to 70%. A black ambient with a white key light at intensity 1 gives 0.42
            // grey.
            return (look.Ambient + look.KeyLight * look.KeyIntensity * 0.6f) * 0.7f;
        }

        private void LateUpdate()
        {
            // Nothing was built, because the shaders were missing or Build has not run yet.
            if (map == null)
            {
                return;
            }

            // Boats move first, so the wake array the shader reads this frame matches the hull
            // positions.
            Sail();
            drawing.SetFloat(ClockId, Time.time);
            drawing.SetFloat(TileId, Tile);
            // A full-screen pass with no source texture. The painter shader fills the whole wave
            // map from the spectrum and the clock, and the mips regenerate automatically.
            Graphics.Blit(null, map, drawing);

            Weather weather = owner.Weather;
            // Chop heads toward 1 + rain × 1.4 at 0.05 per second. Going from calm 1 to full-rain
            // 2.4 therefore takes 28 seconds, so a sudden downpour roughens the sea gradually.
            chop = Mathf.MoveTowards(chop, 1f + (weather != null ? weather.RainAmount : 0f) * StormChop, Time.deltaTime * 0.05f);
            Shader.SetGlobalFloat(ChopId, chop);

            // Unscaled time keeps the sky bakes running while the game is paused or slowed.
            if (Time.unscaledTime < nextSky)
            {
                return;
            }
            // The face mask 1 << skyFace renders a single face. Spreading the six faces over six
            // frames keeps the per-frame cost to one small render.
            skyEye.RenderToCubemap(sky, 1 << skyFace);
            // After the sixth face the cycle resets and waits SkyEvery seconds before starting
            // again.
            if (++skyFace < 6)
            {
                return;
            }
            skyFace = 0;
            nextSky = Time.unscaledTime + SkyEvery;
        }

        /// <summary>The spectrum, seeded so every run draws the same sea. Each wave makes a whole number of cycles
        /// across the tile so the map repeats without a seam.</summary>
        private void MakeWaves()
        {
            // A fixed seed gives the same headings, heights and phases on every run. The draws
            // happen in a fixed order per wave: two for heading, one for height, one for phase.
            Random random = new Random(1453);
            for (int k = 0; k < Waves; k++)
            {
                // Geometric fall from Longest at k = 0 to Shortest at k = 47. Each step multiplies
                // by (1.2 / 30)^(1/47), about 0.934.
                float length = Longest * Mathf.Pow(Shortest / Longest, k / (Waves - 1f));
                // The sum of two uniform draws minus one is triangular on -1..1 and peaks at 0.
                // Headings therefore cluster round the wind and thin out toward ±Spread.
                float heading = (Wind + ((float)random.NextDouble() + (float)random.NextDouble() - 1f) * Spread) * Mathf.Deg2Rad;
                // The wave vector is snapped to whole cycles across the tile. For the 30 m wave at
                // 35°: 192/30 = 6.4, and 6.4 × cos 35° = 5.24, which rounds to 5; 6.4 × sin 35° =
                // 3.67, which rounds to 4. The true wavelength then becomes 192/√41, about 29.98
                // m.
                float cyclesX = Mathf.Round(Tile / length * Mathf.Cos(heading));
                float cyclesZ = Mathf.Round(Tile / length * Mathf.Sin(heading));
                // Both components rounding to zero would give a wave with no wavelength, so one
                // cycle along x is forced instead.
                if (cyclesX == 0f && cyclesZ == 0f)
                {
                    cyclesX = 1f;
                }
                // Turns cycles per tile into a wave number in radians per metre.
                Vector2 number = new Vector2(cyclesX, cyclesZ) * (2f * Mathf.PI / Tile);
                // Height is steepness × length, lifted by (length / Longest)^-0.28 so short waves
                // keep relatively more height, then scaled by a random 0.7–1.3. The 1.2 m wave
                // gets a lift of about 2.46 and a base height near 0.0065 m.
                float height = Steepness * length * Mathf.Pow(length / Longest, -0.28f) * ((float)random.NextDouble() * 0.6f + 0.7f);
                // Packs the wave-number x, the wave-number z, the height, and the deep-water
                // angular speed √(g·|k|). The 30 m wave runs at about 1.43 rad/s.
                waves[k] = new Vector4(number.x, number.y, height, Mathf.Sqrt(9.81f * number.magnitude));
                phases[k] = (float)random.NextDouble() * 2f * Mathf.PI;
            }
            drawing.SetVectorArray(WaveId, waves);
            drawing.SetFloatArray(PhaseId, phases);
        }

        /// <summary>Signed metres from every terrain cell to the shore, positive on the water. The sea is what floods
        /// in from the map's edges below <paramref name="level"/>; an enclosed hole below it is land.</summary>
        public static float[] ShoreMetres(HeightField ground, float level, out bool[] sea)
        {
            int columns = ground.Columns, rows = ground.Rows;
            // The out-parameter and the local name the same array, so the flood below fills the
            // caller's mask directly.
            bool[] water = sea = new bool[columns * rows];
            Stack<int> open = new Stack<int>();

            // Floods a cell at most once, and only if it is below the level and not yet marked.
            void Try(int cell)
            {
                if (!water[cell] && ground.Heights[cell] < level)
                {
                    water[cell] = true;
                    open.Push(cell);
                }
            }

            // Every border cell below the level seeds the flood. Only water connected to the map
            // edge counts as sea.
            for (int column = 0; column < columns; column++)
            {
                Try(column);
                Try((rows - 1) * columns + column);
            }
            for (int row = 0; row < rows; row++)
            {
                Try(row * columns);
                Try(row * columns + columns - 1);
            }
            // Depth-first flood over the four side neighbours. Diagonal contact alone does not
            // join two pools.
            while (open.Count > 0)
            {
                int cell = open.Pop();
                int column = cell % columns, row = cell / columns;
                if (column > 0)
                {
                    Try(cell - 1);
                }
                if (column + 1 < columns)
                {
                    Try(cell + 1);
                }
                if (row > 0)
                {
                    Try(cell - columns);
                }
                if (row + 1 < rows)
                {
                    Try(cell + columns);
                }
            }

            // Cells beside the other kind start at zero, and two chamfer passes carry the distance everywhere else.
            float[] metres = new float[water.Length];
            // Cells with a side neighbour of the other kind are the zero band, on both sides of
            // the coast. All other cells start at an effectively infinite 1e6.
            for (int cell = 0; cell < metres.Length; cell++)
            {
                int column = cell % columns, row = cell / columns;
                bool edge = (column > 0 && water[cell - 1] != water[cell])
                    || (row > 0 && water[cell - columns] != water[cell])
                    || (column + 1 < columns && water[cell + 1] != water[cell])
                    || (row + 1 < rows && water[cell + columns] != water[cell]);
                // If the grid is all land or all water, no cell is an edge. Every value then stays
                // at 1e6 cells and comes out scaled as ±1e6 × CellSize.
                metres[cell] = edge ? 0f : 1e6f;
            }
            // Forward chamfer pass from the top-left. Each cell takes the least of its left, up,
            // up-left and up-right neighbours plus 1 for a straight step or 1.414 for a diagonal
            // one.
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    int cell = row * columns + column;
                    if (column > 0)
                    {
                        metres[cell] = Mathf.Min(metres[cell], metres[cell - 1] + 1f);
                    }
                    if (row > 0)
                    {
                        metres[cell] = Mathf.Min(metres[cell], metres[cell - columns] + 1f);
                    }
                    if (column > 0 && row > 0)
                    {
                        metres[cell] = Mathf.Min(metres[cell], metres[cell - columns - 1] + 1.414f);
                    }
                    if (column + 1 < columns && row > 0)
                    {
                        metres[cell] = Mathf.Min(metres[cell], metres[cell - columns + 1] + 1.414f);
                    }
                }
            }
            // Backward pass from the bottom-right with the mirrored neighbours. Together the two
            // passes approximate Euclidean cell distance. For example, a cell two cells straight
            // out from the edge band ends at 2.
            for (int row = rows - 1; row >= 0; row--)
            {
                for (int column = columns - 1; column >= 0; column--)
                {
                    int cell = row * columns + column;
                    if (column + 1 < columns)
                    {
                        metres[cell] = Mathf.Min(metres[cell], metres[cell + 1] + 1f);
                    }
                    if (row + 1 < rows)
                    {
                        metres[cell] = Mathf.Min(metres[cell], metres[cell + columns] + 1f);
                    }
                    if (column + 1 < columns && row + 1 < rows)
                    {
                        metres[cell] = Mathf.Min(metres[cell], metres[cell + columns + 1] + 1.414f);
                    }
                    if (column > 0 && row + 1 < rows)
                    {
                        metres[cell] = Mathf.Min(metres[cell], metres[cell + columns - 1] + 1.414f);
                    }
                }
            }
            // Converts cells to metres and applies the sign: water positive, land negative. Two
            // cells of 4 m give +8 m at sea or -8 m ashore.
            for (int cell = 0; cell < metres.Length; cell++)
            {
                metres[cell] *= ground.CellSize * (water[cell] ? 1 : -1);
            }
            return metres;
        }

        /// <summary>The surface: rings of spokes round the origin, a metre apart near it and widening outwards.</summary>
        private static Mesh Rings()
        {
            // Radius 0 repeats one point for every spoke, so the innermost band collapses into a
            // fan of triangles round the centre.
            List<float> radii = new List<float> { 0f };
            for (int ring = 1; ring <= NearRings; ring++)
            {
                radii.Add(ring);
            }
            // Past the near rings each radius is 4.5% larger than the last. Starting from 44 it
            // takes 121 steps to pass 9000, which gives 166 rings in all.
            float radius = NearRings;
            while (radius < Reach)
            {
                radius *= Growth;
                radii.Add(radius);
            }

            // Vertices are laid out ring by ring and spoke by spoke, so index = ring × Spokes +
            // spoke.
            Vector3[] vertices = new Vector3[radii.Count * Spokes];
            for (int ring = 0; ring < radii.Count; ring++)
            {
                for (int spoke = 0; spoke < Spokes; spoke++)
                {
                    float angle = spoke * 2 * Mathf.PI / Spokes;
                    vertices[ring * Spokes + spoke] = new Vector3(Mathf.Cos(angle) * radii[ring], 0f, Mathf.Sin(angle) * radii[ring]);
                }
            }

            // Two triangles per spoke per band between consecutive rings.
            int[] triangles = new int[(radii.Count - 1) * Spokes * 6];
            int next = 0;
            for (int ring = 0; ring + 1 < radii.Count; ring++)
            {
                for (int spoke = 0; spoke < Spokes; spoke++)
                {
                    int inner = ring * Spokes + spoke;
                    // The modulo wraps the last spoke back to the first, closing each ring without
                    // duplicate vertices.
                    int innerNext = ring * Spokes + (spoke + 1) % Spokes;
                    int outer = inner + Spokes;
                    int outerNext = innerNext + Spokes;
                    // Each band cell is split into two triangles sharing the inner-next and outer
                    // vertices.
                    triangles[next++] = inner;
                    triangles[next++] = outer;
                    triangles[next++] = innerNext;
                    triangles[next++] = innerNext;
                    triangles[next++] = outer;
                    triangles[next++] = outerNext;
                }
            }

            // With 166 × 160 vertices the count fits 16-bit indices, but 32-bit indices are set
            // anyway. The bounds are made huge so culling never drops the surface.
            return new Mesh
            {
                name = "Sea rings",
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                vertices = vertices,
                triangles = triangles,
                bounds = new Bounds(Vector3.zero, Vector3.one * 1e6f),
            };
        }

        // The quay: a walkway from the ground up to a kerb at the water's edge, a wall down past the water line, and
        // a railing along the kerb.
        private const float Coping = 4f, Kerb = 0.4f, KerbWidth = 0.8f, WallFoot = 4f;
        /// <summary>
        /// The kerb line is pushed this far past the smoothed shore line along the station normal.
        /// The walkway then runs back from it by KerbWidth and Coping.
        /// </summary>
        private const float PushOut = 1.5f;       // how far off the shore line the kerb is set out over the water
        private const float QuayTop = 2.4f;       // the walkway's height above the sea level
        private const float Spacing = 3f;         // metres between resampled shore stations
        private const int SmoothReach = 4;        // samples each side averaged over
        private const float RailingHeight = 1.5f; // the railing panels' height

        /// <summary>
        /// Vertex colours for the quay: stone on the wall, a lighter top on the walkway and kerb,
        /// and dark weed low on the wall.
        /// </summary>
        private static readonly Color Stone = new Color(0.62f, 0.60f, 0.55f);
        private static readonly Color Top = new Color(0.74f, 0.72f, 0.67f);
        private static readonly Color Weed = new Color(0.08f, 0.10f, 0.07f);
        private static readonly int ShipsId = Shader.PropertyToID("_SeaShips");
        private static readonly int ShipSizesId = Shader.PropertyToID("_SeaShipSizes");
        private static readonly int ShipCountId = Shader.PropertyToID("_SeaShipCount");
        private static readonly int FoamId = Shader.PropertyToID("_SeaFoam");

        /// <summary>Runs a quay along every shore line read off the sea mask (<see cref="ShoreLines"/>): the walkway
        /// and kerb, the wall fading from stone to weed, and a railing where a railing shader is available.</summary>
        private void BuildQuay(PrototypeArena owner, HeightField ground, bool[] sea)
        {
            // Places a point on a shore station: the station point moved by offset along the
            // outward normal, at the given world height. A negative offset is on the walkway side.
            Vector3 P(Vector2 y, Vector2 outward, float offset, float height)
                => new Vector3(y.x + outward.x * offset, height, y.y + outward.y * offset);

            // All shore lines feed one quay mesh and one railing mesh, so the whole coast costs
            // two renderers.
            QuayMesh mesh = new QuayMesh(), railing = new QuayMesh();

            foreach (List<Vector2> shore in ShoreLines(ground, sea))
            {
                // Contours are first respaced to about 3 m, then averaged, so the grid's stair
                // steps do not show in the wall.
                List<Vector2> smooth = Smoothed(Resampled(shore));
                // Shore lines that come out with fewer than SmoothReach points make no quay.
                if (smooth.Count < SmoothReach)
                {
                    continue;
                }

                // Outward normal per station from the neighbouring means.
                List<(Vector2, Vector2, float)> stations = new List<(Vector2, Vector2, float)>();
                // Each station stores its kerb point, its normal, and the ground height sampled
                // Coping metres back inland plus 5 cm. The walkway's inner edge therefore sits
                // just above the terrain.
                for (int station = 0; station < smooth.Count; station++)
                {
                    // Central difference of the neighbours, clamped at the ends to a one-sided
                    // difference.
                    Vector2 tangent = smooth[Mathf.Min(station + 1, smooth.Count - 1)] - smooth[Mathf.Max(station - 1, 0)];
                    // The tangent turned a quarter turn clockwise. The wall faces this way and the
                    // walkway extends the opposite way.
                    Vector2 outward = new Vector2(tangent.y, -tangent.x).normalized;
                    Vector2 edge = smooth[station] + outward * PushOut, inland = edge - outward * Coping;
                    stations.Add((edge, outward, ground.Sample(inland.x, inland.y) + 0.05f));
                }

                // Strip-by-strip band construction.
                for (int p = 0; p + 1 < stations.Count; p++)
                {
                    (Vector2 a, Vector2 outA, _) = stations[p];
                    (Vector2 b, Vector2 outB, _) = stations[p + 1];

                    // Adds one band between stations a and b, from one offset and height to
                    // another, with the colour going from the first edge to the second.
                    void Strip(float fromOffset, float fromHeight, float toOffset, float toHeight, Color fromColour, Color toColour, Vector3 faces)
                        => mesh.Quad(P(a, outA, fromOffset, fromHeight), P(b, outB, fromOffset, fromHeight),
                            P(b, outB, toOffset, toHeight), P(a, outA, toOffset, toHeight), fromColour, toColour, faces);

                    // The walkway and kerb top are flat at a fixed height above the sea. Only the
                    // walkway's inland edge follows the ground at each station.
                    float groundA = stations[p].Item3, groundB = stations[p + 1].Item3, top = Level + QuayTop;
                    Vector3 facing = new Vector3(outA.x, 0f, outA.y);
                    // The walkway slopes from the inland ground edge up to the kerb's back at
                    // QuayTop above the sea.
                    mesh.Quad(P(a, outA, -Coping, groundA), P(b, outB, -Coping, groundB), P(b, outB, -KerbWidth, top),
                        P(a, outA, -KerbWidth, top), Top, Top, Vector3.up);
                    // The kerb's inner face, the kerb top, then the sea wall in three bands. The
                    // wall is dry stone above Algae, fades from stone to weed down to 0.28 m, and
                    // is weed below that, reaching WallFoot metres under the water line.
                    Strip(-KerbWidth, top, -KerbWidth, top + Kerb, Top, Top, -facing);
                    Strip(-KerbWidth, top + Kerb, 0f, top + Kerb, Top, Top, Vector3.up);
                    Strip(0f, top + Kerb, 0f, Level + Algae, Stone, Stone, facing);
                    Strip(0f, Level + Algae, 0f, Level + 0.28f, Stone, Weed, facing);
                    Strip(0f, Level + 0.28f, 0f, Level - WallFoot, Weed, Weed, facing);

                    float length = Vector2.Distance(a, b);
                    // One railing panel per segment, set 0.4 m back on the kerb top. Its length
                    // goes into the UVs so the shader can space its bars per metre.
                    railing.Panel(P(a, outA, -0.4f, top + Kerb), P(b, outB, -0.4f, top + Kerb),
                        RailingHeight, length);
                }
            }

            GameObject walk = new GameObject("Quay", typeof(MeshFilter), typeof(MeshRenderer));
            walk.transform.SetParent(transform, false);
            Mesh quayMesh = Own(mesh.Finish("Quay"));
            walk.GetComponent<MeshFilter>().sharedMesh = quayMesh;
            // The arena's landmark stone material is used if it gives one; otherwise a shared
            // plain material in the stone colour.
            walk.GetComponent<MeshRenderer>().sharedMaterial = owner.LandmarkStone() ?? owner.SharedMaterial(Stone);
            // The collider uses the same mesh as the renderer, so the walkway and wall can be
            // walked on and bumped into.
            walk.AddComponent<MeshCollider>().sharedMesh = quayMesh;

            // Without the railing shader the quay is kept but no railing object is made.
            Shader railingShader = Resources.Load<Shader>("Shaders/Railing");
            if (railingShader == null)
            {
                return;
            }

            GameObject rail = new GameObject("Quay railing", typeof(MeshFilter), typeof(MeshRenderer));
            rail.transform.SetParent(transform, false);
            rail.GetComponent<MeshFilter>().sharedMesh = Own(railing.Finish("Quay railing"));
            MeshRenderer railRenderer = rail.GetComponent<MeshRenderer>();
            railRenderer.sharedMaterial = Own(new Material(railingShader) { name = "Quay railing" });
            railRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>Every shore line of the sea mask, in shore order per polyline. Each cell's sides where the mask
        /// changes are joined into a marching-squares contour, and each contour comes back as one polyline.</summary>
        private List<List<Vector2>> ShoreLines(HeightField ground, bool[] sea)
        {
            int columns = ground.Columns, rows = ground.Rows;
            // Maps a cell side where the contour leaves a cell to the side where it enters the
            // next cell, together with the two crossing points.
            Dictionary<long, (long from, Vector2 outA, Vector2 outB)> next = new Dictionary<long, (long, Vector2, Vector2)>();

            // Unique id for a cell side: the grid point index times two, plus 1 for the horizontal
            // side to its right or 0 for the vertical side below it. Neighbouring cells therefore
            // agree on the id of a shared side.
            long Side(int row, int column, bool across) => ((long)row * columns + column) * 2 + (across ? 1 : 0);

            // Linear interpolation of where the height crosses the level between two grid points.
            Vector2 Crossing(int from, int to, int r0, int c0, int r1, int c1)
            {
                float fromHeight = ground.Heights[from] - Level, toHeight = ground.Heights[to] - Level;
                // The share is where height minus level reaches zero. For example, +1 and -3 give
                // 1/4 of the way along. Near-equal heights fall back to the midpoint, and the
                // clamp keeps the point on the side.
                float share = Mathf.Abs(fromHeight - toHeight) < 0.001f ? 0.5f : Mathf.Clamp01(fromHeight / (fromHeight - toHeight));
                return Vector2.Lerp(new Vector2(ground.X(c0), ground.Z(r0)), new Vector2(ground.X(c1), ground.Z(r1)), share);
            }

            for (int row = 0; row + 1 < rows; row++)
            {
                for (int column = 0; column + 1 < columns; column++)
                {
                    // Corners are taken clockwise: top-left, top-right, bottom-right, bottom-left.
                    // Side k joins corner k to corner k + 1.
                    int topLeft = row * columns + column, topRight = topLeft + 1, bottomLeft = topLeft + columns, bottomRight = bottomLeft + 1;
                    int[] ring = { topLeft, topRight, bottomRight, bottomLeft };
                    // The four side ids in the same order as the corners: top, right, bottom,
                    // left.
                    long[] side = { Side(row, column, true), Side(row, column + 1, false), Side(row + 1, column, true), Side(row, column, false) };
                    Vector2[] at = { Crossing(topLeft, topRight, row, column, row, column + 1),
                        Crossing(topRight, bottomRight, row, column + 1, row + 1, column + 1),
                        Crossing(bottomLeft, bottomRight, row + 1, column, row + 1, column + 1),
                        Crossing(topLeft, bottomLeft, row, column, row + 1, column) };

                    // A fall is a side going from sea to land in clockwise order, and a rise goes
                    // from land to sea. A cell holds either one of each or, in a diagonal saddle,
                    // two of each.
                    List<int> falls = new List<int>(), rises = new List<int>();
                    for (int k = 0; k < 4; k++)
                    {
                        bool here = sea[ring[k]], there = sea[ring[(k + 1) % 4]];
                        if (here && !there)
                        {
                            falls.Add(k);
                        }
                        if (!here && there)
                        {
                            rises.Add(k);
                        }
                    }
                    // In a saddle with top-left and bottom-right at sea, the top-side fall pairs
                    // with the left-side rise and the bottom-side fall with the right-side rise.
                    // Each sea corner is cut off alone, and land stays joined across the diagonal.
                    for (int k = 0; k < falls.Count && k < rises.Count; k++)
                    {
                        // Two saddle crossings in one cell each pair with their own neighbour.
                        int fell = falls[k], rose = rises[falls.Count == 2 ? (k + 1) % 2 : k];
                        // A shared side is a rise in one cell and a fall in its neighbour, so the
                        // target side here is the key of the next link.
                        next[side[fell]] = (side[rose], at[fell], at[rose]);
                    }
                }
            }

            // Every crossing appears at most once as somebody's target and once as somebody's source, so each contour
            // is a chain rather than a branching graph and this reconstructs them.
            List<List<Vector2>> lines = new List<List<Vector2>>();
            // Keys that no link leads into are where open contours begin, at the map border.
            HashSet<long> downstream = new HashSet<long>(next.Keys);
            foreach ((long from, Vector2 outA, Vector2 outB) value in next.Values)
            {
                downstream.Remove(value.from);
            }

            // Marks sides already walked, so no contour is emitted twice and a closed loop stops
            // when it comes back to its start.
            HashSet<long> used = new HashSet<long>();
            void Walk(long start)
            {
                if (used.Contains(start))
                {
                    return;
                }
                List<Vector2> line = new List<Vector2>();
                long at = start;
                // Follows the links, adding the entry crossing once and then the exit crossing of
                // every link. It stops at a side with no link or at one already walked.
                while (next.TryGetValue(at, out var value) && used.Add(at))
                {
                    if (line.Count == 0)
                    {
                        line.Add(value.outA);
                    }
                    line.Add(value.outB);
                    at = value.from;
                }
                // A walk that added no points, because it started on a used side, is dropped.
                if (line.Count > 1)
                {
                    lines.Add(line);
                }
            }

            // Open chains are walked first from their true starts. Otherwise a walk begun
            // mid-chain would split the chain in two.
            foreach (long start in downstream)
            {
                Walk(start);
            }
            // Whatever is left has no start of its own: the closed loops.
            foreach (long start in next.Keys)
            {
                Walk(start);
            }
            return lines;
        }

        /// <summary>
        /// Respaces a polyline to points about Spacing metres apart along its length, always
        /// keeping the first and last points.
        /// </summary>
        private static List<Vector2> Resampled(List<Vector2> line)
        {
            // carried is the distance walked since the last emitted point. It carries over into
            // the next segment, so the spacing stays even across corners.
            List<Vector2> fine = new List<Vector2> { line[0] };
            float carried = 0f;
            for (int k = 0; k + 1 < line.Count; k++)
            {
                float length = Vector2.Distance(line[k], line[k + 1]);
                // For example, with 2 m carried in and a 5 m segment, samples land at 1 m and 4 m,
                // and 2 m is carried out.
                for (float along = Spacing - carried; along < length; along += Spacing)
                {
                    fine.Add(Vector2.Lerp(line[k], line[k + 1], along / length));
                }
                carried = (carried + length) % Spacing;
            }
            fine.Add(line[line.Count - 1]);
            return fine;
        }

        /// <summary>
        /// Two passes of a moving average over up to SmoothReach points on each side.
        /// </summary>
        private static List<Vector2> Smoothed(List<Vector2> line)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                List<Vector2> eased = new List<Vector2>(line.Count);
                for (int k = 0; k < line.Count; k++)
                {
                    // The window shrinks near the ends, so the first and last points stay in place
                    // and smoothing never reads past the list.
                    int reach = Mathf.Min(SmoothReach, Mathf.Min(k, line.Count - 1 - k));
                    Vector2 sum = Vector2.zero;
                    for (int j = -reach; j <= reach; j++)
                    {
                        sum += line[k + j];
                    }
                    eased.Add(sum / (2 * reach + 1));
                }
                line = eased;
            }
            return line;
        }

        // The height above the sea level where the wall's dry stone starts turning to weed.
        private const float Algae = 0.7f;

        // --- Traffic ------------------------------------------------------------------------------------------------
        private const int MostWakes = 8;          // hulls whose wakes the shader is told about
        /// <summary>
        /// A calling ferry slows within 170 m of either side of the start of its track, which is
        /// where it berths.
        /// </summary>
        private const float Ease = 170f;          // metres over which a calling ferry slows into its berth
        private const float Slowest = 0.12f;      // the share of its speed a ferry keeps at the berth
        private const float Berth = 28f;          // seconds a ferry rests at its berth
        private const float SplineStep = 6f;      // metres between points on a track
        private const int HeightWaves = 12;       // the longest waves, the only ones a hull is floated on

        /// <summary>Ferries, launches, fishing boats and a freighter sailing closed tracks, and craft moored in place.
        /// They are drifters only: none of them has a collider.</summary>
        private void BuildTraffic(PrototypeArena owner, WorldLook look, float scale)
        {
            // Maps each original material name to the arena's palette version, with a night
            // variant when headlights are on.
            System.Func<string, bool, Material> palette = StreetFurniture.Palette(owner, look);
            // Headlights above zero count as night for the palette.
            bool night = look.HeadlightIntensity > 0f;

            // Instantiates a hull prefab under the sea, or returns null if the prefab does not
            // load, so missing models skip that boat.
            Transform Launch(string model, string name)
            {
                GameObject prefab = Resources.Load<GameObject>("CityProps/" + model);
                if (prefab == null)
                {
                    return null;
                }
                // Hulls are scaled by the world scale, so their sizes follow the arena's units.
                GameObject hull = Instantiate(prefab, transform);
                hull.name = name;
                hull.transform.localScale = Vector3.one * scale;
                foreach (Renderer part in hull.GetComponentsInChildren<Renderer>())
                {
                    // Renderers whose names start with 04_Name are hidden, and every material is
                    // swapped for its palette version.
                    if (part.name.StartsWith("04_Name"))
                    {
                        part.enabled = false;
                    }
                    Material[] materials = part.sharedMaterials;
                    for (int m = 0; m < materials.Length; m++)
                    {
                        materials[m] = palette(materials[m].name, night);
                    }
                    part.sharedMaterials = materials;
                }
                return hull.transform;
            }

            // Picks the track set by the arena name's prefix, compared ordinally.
            bool kadikoy = owner.Arena.Name.StartsWith("Kadıköy", System.StringComparison.Ordinal);
            (string, float, bool, Vector2[])[] tracks = kadikoy ? KadikoyLines : Lines;
            for (int k = 0; k < tracks.Length; k++)
            {
                (string model, float speed, bool calls, Vector2[] way) line = tracks[k];
                Transform body = Launch(line.model, line.model);
                if (body == null)
                {
                    continue;
                }
                Craft craft = new Craft { Body = body, Speed = line.speed, Calls = line.calls, Way = Spline(line.way) };
                // Along[m] is the distance from the first track point to point m, including the
                // closing segment back to the start. Along therefore has one more entry than the
                // track has points, and its last entry is the loop length.
                craft.Along = new float[craft.Way.Count + 1];
                for (int m = 0; m < craft.Way.Count; m++)
                {
                    craft.Along[m + 1] = craft.Along[m] + Vector2.Distance(craft.Way[m], craft.Way[(m + 1) % craft.Way.Count]);
                }
                craft.Total = craft.Along[craft.Way.Count];
                Bounds box = Bounds(body);
                craft.Length = box.size.z;
                craft.Beam = box.size.x;
                // Track 0 starts at the berth. The others start spread out at k × 0.37 of their
                // loop (0.37, 0.74, 0.11, …), so boats do not begin stacked on their first point.
                craft.At = k == 0 ? 0f : craft.Total * (k * 0.37f % 1f);
                // Track 0 begins resting at the berth for 19.6 s, and its horn sounds when that
                // rest runs out.
                craft.Rest = k == 0 ? 19.6f : 0f;
                fleet.Add(craft);
            }

            // Moored craft get no track, so Sail floats them in place without moving them.
            foreach ((string model, Vector2 spot, float heading) in kadikoy ? KadikoyMoored : Moored)
            {
                Transform body = Launch(model, "Moored " + model);
                if (body == null)
                {
                    continue;
                }
                Bounds box = Bounds(body);
                fleet.Add(new Craft
                {
                    Body = body,
                    Spot = spot,
                    Heading = new Vector2(Mathf.Sin(heading * Mathf.Deg2Rad), Mathf.Cos(heading * Mathf.Deg2Rad)),
                    Length = box.size.z,
                    Beam = box.size.x,
                });
            }
        }

        /// <summary>
        /// Size of the first child mesh scaled by the hull's own scale, or a 10 m cube when there
        /// is none. The centre is always returned as zero.
        /// </summary>
        private static Bounds Bounds(Transform body)
        {
            MeshFilter filter = body.GetComponentInChildren<MeshFilter>();
            // Mesh z is taken as length and x as beam by the callers.
            Vector3 size = filter != null ? Vector3.Scale(filter.sharedMesh.bounds.size, body.localScale)
                : Vector3.one * 10f;
            return new Bounds(Vector3.zero, size);
        }

        /// <summary>A closed Catmull-Rom track through the waypoints, with a point about every
        /// <see cref="SplineStep"/> metres.</summary>
        private static List<Vector2> Spline(Vector2[] way)
        {
            // Uniform Catmull-Rom through each waypoint pair, using the neighbours on either side.
            // The indices wrap, so the track closes smoothly.
            List<Vector2> line = new List<Vector2>();
            for (int k = 0; k < way.Length; k++)
            {
                Vector2 before = way[(k + way.Length - 1) % way.Length], at = way[k];
                Vector2 to = way[(k + 1) % way.Length], after = way[(k + 2) % way.Length];
                // At least two steps per segment, otherwise about one per 6 m. For example, a 100
                // m segment gives 17 points.
                int steps = Mathf.Max(2, Mathf.CeilToInt(Vector2.Distance(at, to) / SplineStep));
                for (int step = 0; step < steps; step++)
                {
                    // t runs from 0 up to but not including 1, so each segment's end point is
                    // added only as the next segment's start.
                    float t = (float)step / steps;
                    // The standard Catmull-Rom polynomial. It passes through at when t is 0 and
                    // heads toward to.
                    line.Add(0.5f * (2f * at + (to - before) * t
                        + (2f * before - 5f * at + 4f * to - after) * t * t
                        + (3f * at - before - 3f * to + after) * t * t * t));
                }
            }
            return line;
        }

        /// <summary>The point a given distance along a craft's track, found by a binary search of its running
        /// lengths.</summary>
        private static Vector2 PointOn(Craft craft, float at)
        {
            // The distance wraps into the loop length, so negative or overlong distances wrap
            // round the loop.
            at = Mathf.Repeat(at, craft.Total);
            // Binary search for the last running length not past at. hi starts at the point count,
            // so lo always names a real point, and lo + 1 can index the closing entry of Along.
            int lo = 0, hi = craft.Way.Count;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (craft.Along[mid] <= at)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }
            // The fraction along that segment. The 0.001 floor avoids dividing by zero on repeated
            // points.
            float t = (at - craft.Along[lo]) / Mathf.Max(craft.Along[lo + 1] - craft.Along[lo], 0.001f);
            return Vector2.Lerp(craft.Way[lo], craft.Way[(lo + 1) % craft.Way.Count], t);
        }

        /// <summary>A CPU copy of the spectrum the shader draws, so a hull can be floated on the same surface without
        /// reading the map back. It sums only the longest waves, the ones a hull rides on.</summary>
        public float Height(Vector2 at)
        {
            // Sums height × sin(k·x − ω·t + phase) over the first HeightWaves entries, which are
            // the longest since length falls with k. The result is an offset from Level, not a
            // world height.
            float height = 0f;
            for (int k = 0; k < HeightWaves; k++)
            {
                height += waves[k].z * Mathf.Sin(waves[k].x * at.x + waves[k].y * at.y - waves[k].w * Time.time + phases[k]);
            }
            return height;
        }

        /// <summary>Moves the fleet along its tracks, floats every hull on the waves, and hands the moving ones to the
        /// shader for their wakes.</summary>
        private void Sail()
        {
            // Counts moving hulls written into the wake arrays this frame.
            int wakes = 0;
            foreach (Craft craft in fleet)
            {
                float pace = 0f;
                // Only craft with a track move. Moored craft keep their spot and heading.
                if (craft.Way != null)
                {
                    // A resting craft stays at the berth until Rest runs out, then sounds its horn
                    // once at the hull's position.
                    if (craft.Rest > 0f)
                    {
                        craft.Rest -= Time.deltaTime;
                        if (craft.Rest <= 0f)
                        {
                            owner.Feedback?.PlayCueAt(craft.Body.position, ProceduralSounds.ShipHorn, 0.9f, 1f);
                        }
                    }
                    else
                    {
                        float ease = 1f;
                        if (craft.Calls)
                        {
                            // Distance to the berth in either direction along the loop. For
                            // example, 85 m gives 85/170 = 0.5, smoothstep keeps 0.5, and the
                            // speed factor is lerp(0.12, 1, 0.5) = 0.56.
                            float fromBerth = Mathf.Min(craft.At, craft.Total - craft.At);
                            // Easing never reaches zero at the berth: it bottoms out at Slowest,
                            // so the ferry keeps creeping in.
                            ease = Mathf.Lerp(Slowest, 1f, Mathf.SmoothStep(0f, 1f, fromBerth / Ease));
                        }
                        pace = ease;
                        float at = craft.At + craft.Speed * ease * Time.deltaTime;
                        // A calling ferry that reaches the end of its loop snaps to the start and
                        // rests for Berth seconds. Other craft just wrap round the loop.
                        if (craft.Calls && at >= craft.Total)
                        {
                            at = 0f;
                            craft.Rest = Berth;
                        }
                        craft.At = Mathf.Repeat(at, craft.Total);
                    }
                    craft.Spot = PointOn(craft, craft.At);
                    // The heading is the chord between points 0.4 of a hull length ahead and
                    // behind, which smooths turns on the sampled track. A near-zero chord keeps
                    // the previous heading.
                    Vector2 ahead = PointOn(craft, craft.At + craft.Length * 0.4f) - PointOn(craft, craft.At - craft.Length * 0.4f);
                    if (ahead.sqrMagnitude > 0.001f)
                    {
                        craft.Heading = ahead.normalized;
                    }
                }

                // Samples the waves at bow, stern and both beam ends. The hull rides at their
                // average, pitches by the bow-to-stern difference over its length and rolls by the
                // left-to-right difference over its beam.
                Vector2 side = new Vector2(craft.Heading.y, -craft.Heading.x);
                float bow = Height(craft.Spot + craft.Heading * craft.Length * 0.5f);
                float stern = Height(craft.Spot - craft.Heading * craft.Length * 0.5f);
                float right = Height(craft.Spot + side * craft.Beam * 0.5f);
                float left = Height(craft.Spot - side * craft.Beam * 0.5f);
                // LookRotation points the hull's z along the heading, and the Euler tilt then
                // applies pitch about x and roll about z in the hull's frame.
                craft.Body.SetPositionAndRotation(
                    new Vector3(craft.Spot.x, Level + (bow + stern + left + right) * 0.25f, craft.Spot.y),
                    Quaternion.LookRotation(new Vector3(craft.Heading.x, 0f, craft.Heading.y))
                        * Quaternion.Euler(-Mathf.Atan2(bow - stern, craft.Length) * Mathf.Rad2Deg, 0f,
                            Mathf.Atan2(left - right, craft.Beam) * Mathf.Rad2Deg));

                // Only moving craft leave wakes: resting and moored craft have a pace of 0. Past
                // the eighth moving hull, the rest are still floated but leave no wake.
                if (pace > 0f && wakes < MostWakes)
                {
                    ships[wakes] = new Vector4(craft.Spot.x, craft.Spot.y, craft.Heading.x, craft.Heading.y);
                    shipSizes[wakes++] = new Vector4(craft.Length, craft.Beam, pace, 0f);
                }
            }
            // Entries past the count keep old values. The shader is told the count so it uses only
            // the first ones.
            Shader.SetGlobalVectorArray(ShipsId, ships);
            Shader.SetGlobalVectorArray(ShipSizesId, shipSizes);
            Shader.SetGlobalInt(ShipCountId, wakes);
        }

        /// <summary>
        /// Fixed at 8 so the global arrays keep one length every frame. Their size matches
        /// MostWakes.
        /// </summary>
        private readonly Vector4[] ships = new Vector4[8];
        private readonly Vector4[] shipSizes = new Vector4[8];
        /// <summary>
        /// Current chop factor, with 1 meaning calm. LateUpdate moves it toward the rain-driven
        /// target.
        /// </summary>
        private float chop = 1f;

        /// <summary>
        /// One boat. Tracked boats use Way, Along, Total, At and Rest. Moored boats use only Spot
        /// and Heading, plus the sizes.
        /// </summary>
        private sealed class Craft
        {
            public Transform Body;
            /// <summary>
            /// At is the distance along the loop, Rest the seconds left at the berth, and Speed is
            /// in metres per second before easing.
            /// </summary>
            public float Length, Beam, Speed, At, Rest, Sailing;
            public bool Calls;
            public List<Vector2> Way;
            public float[] Along;
            public float Total;
            public Vector2 Spot, Heading;
        }

        /// <summary>Collects quads and railing panels and finishes them into one mesh.</summary>
        private sealed class QuayMesh
        {
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<Vector3> normals = new List<Vector3>();
            private readonly List<Color> colours = new List<Color>();
            private readonly List<Vector4> first = new List<Vector4>();
            private readonly List<Vector4> second = new List<Vector4>();
            private readonly List<int> triangles = new List<int>();

            /// <summary>A flat-shaded quad, wound so it faces along <paramref name="faces"/>, shading from one colour
            /// on its first edge to another on its second.</summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color from, Color to, Vector3 faces)
            {
                // The normal comes from the first three corners' winding. If it points against
                // faces, both the normal and the triangle order are flipped, so the quad faces the
                // requested way whichever way the corners were given.
                Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
                bool flip = Vector3.Dot(normal, faces) < 0f;
                int start = vertices.Count;
                vertices.Add(a);
                vertices.Add(b);
                vertices.Add(c);
                vertices.Add(d);
                // The first edge (a, b) takes from and the second edge (c, d) takes to. The colour
                // then blends across the quad, as in the stone-to-weed band.
                colours.Add(from);
                colours.Add(from);
                colours.Add(to);
                colours.Add(to);
                for (int k = 0; k < 4; k++)
                {
                    normals.Add(flip ? -normal : normal);
                }
                if (flip)
                {
                    triangles.Add(start);
                    triangles.Add(start + 2);
                    triangles.Add(start + 1);
                    triangles.Add(start);
                    triangles.Add(start + 3);
                    triangles.Add(start + 2);
                    return;
                }
                triangles.Add(start);
                triangles.Add(start + 1);
                triangles.Add(start + 2);
                triangles.Add(start);
                triangles.Add(start + 2);
                triangles.Add(start + 3);
            }

            /// <summary>An upright panel from a to b, carrying its own size in its UVs for the railing shader.</summary>
            public void Panel(Vector3 a, Vector3 b, float height, float length)
            {
                int start = vertices.Count;
                // Horizontal normal at right angles to the panel. Panels are single-sided quads
                // and get no flip test.
                Vector3 normal = Vector3.Cross(b - a, Vector3.up).normalized;
                vertices.Add(a);
                vertices.Add(b);
                vertices.Add(b + Vector3.up * height);
                vertices.Add(a + Vector3.up * height);
                // UV0 holds the position along the panel in metres, the height up it, and the full
                // height. UV1 holds the full length.
                first.Add(new Vector4(0f, 0f, height, 0f));
                first.Add(new Vector4(length, 0f, height, 0f));
                first.Add(new Vector4(length, height, height, 0f));
                first.Add(new Vector4(0f, height, height, 0f));
                for (int k = 0; k < 4; k++)
                {
                    // Panel vertices are white, so any tint comes from the railing shader.
                    second.Add(new Vector4(length, 0f, 0f, 0f));
                    normals.Add(normal);
                    colours.Add(Color.white);
                }
                triangles.Add(start);
                triangles.Add(start + 1);
                triangles.Add(start + 2);
                triangles.Add(start);
                triangles.Add(start + 2);
                triangles.Add(start + 3);
            }

            public Mesh Finish(string name)
            {
                Mesh mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                mesh.SetVertices(vertices);
                mesh.SetNormals(normals);
                mesh.SetColors(colours);
                // UVs are set only when every vertex has them, which happens only when the mesh is
                // built from panels alone. The quay's quads therefore carry colours and normals
                // only.
                if (first.Count == vertices.Count)
                {
                    mesh.SetUVs(0, first);
                    mesh.SetUVs(1, second);
                }
                // 32-bit indices above allow a long coast to go past 65535 vertices in one mesh.
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        private readonly List<Craft> fleet = new List<Craft>();
        /// <summary>
        /// The spectrum, filled once by MakeWaves: wave-number x, wave-number z, height and angular
        /// speed for each wave, plus a phase each.
        /// </summary>
        private readonly Vector4[] waves = new Vector4[Waves];
        private readonly float[] phases = new float[Waves];
        /// <summary>
        /// Every material, texture and mesh this sea created, released together on destroy.
        /// </summary>
        private readonly List<Object> owned = new List<Object>();

        /// <summary>
        /// Records the object and returns it unchanged, so creation and registration fit in one
        /// expression.
        /// </summary>
        private T Own<T>(T thing) where T : Object
        {
            owned.Add(thing);
            return thing;
        }

        /// <summary>
        /// Destroys each owned asset when the sea goes.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Object thing in owned)
            {
                Destroy(thing);
            }
        }

        /// <summary>Tracks for every arena but Kadıköy: model, speed, whether it calls at a berth at the end of its
        /// track, and its waypoints.</summary>
        private static readonly (string, float, bool, Vector2[])[] Lines =
        {
            ("SeaFerry", 11f, true, new[]
            {
                new Vector2(714f, -179f), new Vector2(800f, -150f), new Vector2(930f, -190f), new Vector2(1150f, -340f),
                new Vector2(1500f, -900f), new Vector2(1800f, -1700f), new Vector2(1450f, -1800f), new Vector2(1050f, -1200f),
                new Vector2(750f, -620f), new Vector2(560f, -360f), new Vector2(620f, -265f)
            }),
            ("SeaFerry", 10f, true, new[]
            {
                new Vector2(905f, -50f), new Vector2(1040f, -60f), new Vector2(1300f, -260f), new Vector2(1500f, -700f),
                new Vector2(1350f, -1500f), new Vector2(900f, -1900f), new Vector2(800f, -1100f), new Vector2(830f, -500f),
                new Vector2(800f, -160f), new Vector2(850f, -75f)
            }),
            ("SeaFerry", 12f, false, new[]
            {
                new Vector2(-1500f, -1250f), new Vector2(0f, -690f), new Vector2(1000f, -360f), new Vector2(2500f, 180f),
                new Vector2(2700f, -120f), new Vector2(1200f, -700f), new Vector2(-200f, -1200f), new Vector2(-1700f, -1650f)
            }),
            ("SeaLaunch", 14f, false, new[]
            {
                new Vector2(100f, -700f), new Vector2(500f, -560f), new Vector2(900f, -450f), new Vector2(1000f, -620f),
                new Vector2(500f, -800f), new Vector2(120f, -860f)
            }),
            ("SeaLaunch", 12f, false, new[]
            {
                new Vector2(-300f, -800f), new Vector2(-120f, -680f), new Vector2(200f, -640f), new Vector2(150f, -780f),
                new Vector2(-200f, -900f)
            }),
            ("SeaFishingBoat", 4f, false, new[]
            {
                new Vector2(360f, -420f), new Vector2(520f, -390f), new Vector2(620f, -470f), new Vector2(460f, -520f)
            }),
            ("SeaFreighter", 9f, false, new[]
            {
                new Vector2(-2600f, -2400f), new Vector2(600f, -1250f), new Vector2(3600f, -160f), new Vector2(3800f, -700f),
                new Vector2(800f, -1800f), new Vector2(-2500f, -2900f)
            })
        };

        /// <summary>Moored craft: model, position and heading in degrees.</summary>
        private static readonly (string, Vector2, float)[] Moored =
        {
            ("SeaFishingBoat", new Vector2(552f, -238f), 66f), ("SeaFishingBoat", new Vector2(588f, -218f), 62f),
            ("SeaFishingBoat", new Vector2(628f, -198f), 58f),
            ("SeaFishingBoat", new Vector2(722f, -100f), 40f), ("SeaFishingBoat", new Vector2(748f, -72f), 44f),
            ("SeaLaunch", new Vector2(782f, -50f), 40f),
            ("SeaFishingBoat", new Vector2(980f, -30f), 96f), ("SeaFishingBoat", new Vector2(1006f, -22f), 90f)
        };

        // Kadıköy's tracks, in the same form.
        private static readonly (string, float, bool, Vector2[])[] KadikoyLines =
        {
            ("SeaFerry", 11f, true, new[]
            {
                new Vector2(-1022f, 1251f), new Vector2(-1130f, 1290f), new Vector2(-1400f, 1420f), new Vector2(-2000f, 1800f),
                new Vector2(-2900f, 2600f), new Vector2(-3500f, 3300f), new Vector2(-3900f, 2700f), new Vector2(-3000f, 1900f),
                new Vector2(-2100f, 1420f), new Vector2(-1500f, 1290f), new Vector2(-1180f, 1220f)
            }),
            ("SeaFerry", 10f, true, new[]
            {
                new Vector2(-912f, 1454f), new Vector2(-1010f, 1490f), new Vector2(-1300f, 1560f), new Vector2(-1900f, 2000f),
                new Vector2(-2600f, 2900f), new Vector2(-3100f, 3800f), new Vector2(-3600f, 3300f), new Vector2(-2700f, 2300f),
                new Vector2(-1800f, 1640f), new Vector2(-1250f, 1440f), new Vector2(-1000f, 1410f)
            }),
            ("SeaFerry", 12f, false, new[]
            {
                new Vector2(-1600f, -2700f), new Vector2(-1750f, -1000f), new Vector2(-1900f, 300f), new Vector2(-2600f, 1400f),
                new Vector2(-3100f, 1100f), new Vector2(-2500f, 0f), new Vector2(-2300f, -1300f), new Vector2(-2100f, -2900f)
            }),
            ("SeaLaunch", 14f, false, new[]
            {
                new Vector2(-1700f, 1000f), new Vector2(-1500f, 400f), new Vector2(-1550f, -300f), new Vector2(-1800f, -400f),
                new Vector2(-1950f, 300f), new Vector2(-1950f, 900f)
            }),
            ("SeaLaunch", 12f, false, new[]
            {
                new Vector2(-600f, -1550f), new Vector2(-100f, -1500f), new Vector2(300f, -1450f), new Vector2(280f, -1750f),
                new Vector2(-300f, -1850f), new Vector2(-750f, -1750f)
            }),
            ("SeaFishingBoat", 4f, false, new[]
            {
                new Vector2(-1400f, -700f), new Vector2(-1280f, -600f), new Vector2(-1330f, -450f), new Vector2(-1480f, -520f)
            }),
            ("SeaFreighter", 9f, false, new[]
            {
                new Vector2(-5200f, -1500f), new Vector2(-2200f, -3300f), new Vector2(1500f, -5200f), new Vector2(2200f, -5900f),
                new Vector2(-900f, -4300f), new Vector2(-5000f, -2300f)
            })
        };

        /// <summary>Kadıköy's moored craft, in the same form as <see cref="Moored"/>.</summary>
        private static readonly (string, Vector2, float)[] KadikoyMoored =
        {
            ("SeaFishingBoat", new Vector2(-600f, -1000f), 15f), ("SeaFishingBoat", new Vector2(-500f, -1010f), 15f),
            ("SeaLaunch", new Vector2(-760f, -1040f), 30f), ("SeaFishingBoat", new Vector2(-820f, -1080f), 35f),
            ("SeaFishingBoat", new Vector2(560f, -530f), 20f), ("SeaFishingBoat", new Vector2(600f, -560f), 20f),
            ("SeaLaunch", new Vector2(1000f, -1240f), 130f), ("SeaLaunch", new Vector2(1040f, -1225f), 130f),
            ("SeaFishingBoat", new Vector2(1090f, -1235f), 130f), ("SeaLaunch", new Vector2(1140f, -1290f), 130f),
            ("SeaFishingBoat", new Vector2(960f, -1270f), 125f), ("SeaFishingBoat", new Vector2(-1180f, 1180f), 60f),
            ("SeaFishingBoat", new Vector2(-1240f, 1150f), 60f), ("SeaLaunch", new Vector2(-1270f, 1130f), 60f)
        };
    }
}
