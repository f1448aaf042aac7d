/*
 * Turns an ArenaData into a scene under a parent transform. DefaultPalette and Tint make one
 * tinted copy of a base material per role and record each copy in the caller's owned list. Build
 * then runs the builders in a fixed order, which depends on the palette stage and on whether
 * sidewalks are wanted. When the stage is non-zero, GroundFromStreets first reshapes the arena
 * terrain around the street surfaces and junction plates: it halves the cell size, keeps each
 * sample between two slopes of 0.5 raised from edge points, smooths the free samples, refits
 * surfaces and plates and cuts holes over tunnels. Banked marks each arena so this reshaping runs
 * once per arena, and with no stage set CatchFloor adds a large flat collider below all roads
 * instead of road edges.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Cyviro.World;
using UnityEngine;
using UnityEngine.Profiling;

namespace Cyviro
{
	public static partial class ArenaWorld
	{
		private const int ChunkCells = 60;
		private const float BuildingChunk = 160f;
		private const float RoadLift = 0.1f;
		private const float LineLift = 0.13f;
		private const float DeckThickness = 0.8f;
		private const float RailHeight = 1.2f;
		private const float RoadEdgeInset = 0.45f;
		private const float RoadEdgeHalfWidth = 0.1f;
		private const float DeckFlare = 1.6f;
		private const float DeckEndRamp = 1.6f;
		private const float TunnelClearance = 5.6f;
		private const float RoofThickness = 0.6f;
		private const float OpeningRoadReach = 15f;
		private const float OpeningFloorDrop = 0.15f;
		private const float OpeningWallMinimum = 0.4f;
		private const float WallSampleSpacing = 2f;
		private const float CrossingHeight = 4f;
		private const int WallEdgeSamples = 4;
		private const float EdgeReach = 2f;
		private const float EdgeDrop = 2f;
		private const float EdgeSampleSpacing = 4f;
		private const float EdgeKerbHeight = 0.55f;
		private const float EdgeKerbThickness = 0.5f;
		private const float BoundaryHeight = 5f;
		private const float BoundaryDeckReach = 8f;
		private const float DeckAboveGround = 0.02f;
		private const float DeckSink = 0.3f;
		private const float DeckSinkLength = 3f;
		/// <summary>
		/// The top face of the catch floor sits this far below the lowest road point.
		/// </summary>
		private const float CatchDrop = 20f;
		private const float CatchMargin = 200f;
		private const float BankGrade = 0.5f;
		private const float EdgeStep = 1f;
		private const float CoverReach = 6f;
		private const float WallBias = 2f;
		private const float Verge = 1.5f;
		/// <summary>
		/// Number of relaxation passes Smooth runs over the unpinned terrain samples.
		/// </summary>
		private const int SmoothPasses = 4;
		/// <summary>
		/// Upper bound on LowerOutOf rounds; it stops sooner once a round lowers nothing.
		/// </summary>
		private const int LowerRounds = 4;
		private const float Underlay = 0.3f;
		private const int Quarters = 4;
		private const float MeetReach = 2f;
		private const float MeetRun = 3f;
		private const float SpikeLength = 2f;
		private const float MeetSlack = 0.01f;
		private const float MeetRise = 1f;
		private const float CutReach = 1.5f;
		public const float PodiumHeight = 11.6f;
		private const float InfillInset = 0.05f;
		private const float InfillDrop = 0.1f;
		private const float InfillStep = 0.04f;
		private const float WallPiece = 4f;
		private const float CornerTurn = 30f;
		private const float CrownFrom = 30f;
		private const float CrownStep = 2.5f;
		private const float CrownTier = 5f;
		private const float StoreHeight = 4.2f;
		private const float StorePier = 0.8f;
		private const float FasciaDepth = 0.95f;
		private const float AwningWidth = 4f;
		private const float AwningRise = 1.27f;
		private const float SignLift = 0.3f;
		private const float SignHeight = 2.4f;
		private const float RenovatedShare = 0.033f;
		private const float ShedLength = 4f;
		/// <summary>
		/// Public integer codes in one sequence from 1 to 9; the street-kind codes below start
		/// again at 0.
		/// </summary>
		public const int Ashlar = 1;
		public const int Stucco = 2;
		public const int BrickOverStucco = 3;
		public const int Clapboard = 4;
		public const int Render = 5;
		public const int OldStone = 6;
		public const int PeraStone = 7;
		public const int PeraRender = 8;
		public const int PostwarRender = 9;
		public const int Shopfronts = 0;
		public const int HomesStreet = 1;
		public const int Garages = 2;
		private const float Pilaster = 0.1f;
		private const float PilasterWidth = 0.32f;
		public const float StairRise = 0.18f;
		public const int MostStairs = 6;
		private const float StairSpan = 2.16f;
		private const float StairLanding = 0.45f;
		private const float StairTread = 0.28f;
		private const float SideWall = 3f;
		private const float Fabric = 100f;
		private const float LowestOld = 2f;
		private const float TallestOld = 9f;
		private const float LargestOld = 800f;
		private const float Storey = 3.2f;
		private const float Dense = 0.45f;
		private const float Row = 0.25f;
		private const float TallestRow = 6.5f;
		private const float Apart = 0.15f;
		private const float Loose = 0.3f;
		private const float LowestBlock = 4f;
		private const float OldShare = 0.75f;
		private const float MixedShare = 0.45f;
		private const float StoneShare = 0.3f;
		private const float HomesShare = 0.15f;
		private const float MasonryFloor = 1.18f;
		private const float MasonryBay = 0.86f;
		private const float MasonryStore = 1.15f;
		private const float PostwarFloor = 0.9f;
		private const float PostwarBay = 1.12f;
		private const float PeraFrieze = 1.2f;
		private const float FurnitureSlot = 26f;
		private const float ShelterSpacing = 220f;
		private const float KioskSpacing = 160f;
		private const float UnderStreet = 0.3f;
		private const float UnderStreetMargin = 0.5f;
		private const float Bank = 0.5f;
		private const float ShoreRail = 12f;
		private const float ShoreRamp = 18f;
		private const float ShoreRailHeight = 1.4f;
		public const float BoundaryModule = 3.6f;
		private const float AreaGap = 1.6f;
		private const float GardenGap = 4.5f;
		private const float GardenDeep = 13f;
		private const float OpenFronts = 0.35f;
		private const int GateEvery = 3;
		private const float LampEvery = 26f;
		private const float BenchEvery = 34f;
		private const float BayFill = 0.5f;
		private const int MaximumParked = 450;
		private const string BerlinGate = "Brandenburg Gate, Berlin";
		private const string Shibuya = "Shibuya Crossing, Tokyo";
		private const float GateHalfLong = 33.25f;
		private const float GateHalfDeep = 6.15f;
		private const float HouseAlong = 25.4f;
		private const float HouseFront = 14.5f;
		private const float HouseFrom = 16f;
		private const float HouseTo = 37f;
		private const float SquareWide = 120f;
		private const float SquareLong = 135f;
		private const float SquareEaves = 22f;
		private const string TimesSquare = "Times Square, New York";
		private static Material screenMaterial;
		private const float ModelLineLift = 0.04999999f;
		private const float PlateMargin = 0.5f;
		private const float PlateReach = 40f;
		private const float ArcStep = 3f;
		private const float PlateEdge = 3f;
		private const float PlateGround = 1.5f;
		private const float RingEdge = 0.75f;
		private const float RingSpacing = 3f;
		private const float MaxFade = 4f;
		private const int ReadAround = 4;
		private const float BayOut = 0.8f;
		private const float CikmaOut = 0.9f;
		private const float Corbel = 0.55f;
		private const float ProjectionInset = 0.1f;
		private const float ProjectionLift = 0.3f;
		private const float BalconyOut = 0.55f;
		private const float SlabThickness = 0.14f;
		private const float SlabLift = 0.2f;
		private const float RailingHeight = 0.95f;
		private const float ConsoleWidth = 0.14f;
		private const float ConsoleDepth = 0.4f;
		private const float ConsoleHeight = 0.28f;
		private const float GuardOut = 0.08f;
		private const float GuardHeight = 0.5f;
		private const float SlabOut = 1.1f;
		private const float BalconyWall = 0.1f;
		private static Material railing;
		private const float MapClear = 0.5f;
		private const float KnownShare = 0.5f;
		private const float MapStreetReach = 6f;
		/// <summary>
		/// Roof kinds are numbered 0 to 5 but stored as floats.
		/// </summary>
		private const float Tar = 0;
		private const float Slate = 1;
		private const float Zinc = 2;
		private const float Tiles = 3;
		private const float ZincDormers = 4;
		private const float Coping = 5;
		private const float Overhang = 0.35f;
		private const float Fascia = 0.18f;
		private const float ParapetHeight = 1.1f;
		private const float ParapetThickness = 0.3f;
		private const float MansardIn = 1.3f;
		private const float MansardUp = 3.5f;
		private const float MansardTopPitch = 16f;
		private const float PitchedTallest = 42f;
		private const float RoofSmallest = 30f;
		private const float RoofLargest = 2400f;
		private const float PartyGap = 0.6f;
		private const float SidewalkEdgeBack = 0.05f;
		private const float SidewalkSlab = 0.3f;
		private const float BoundUnder = 0.02f;
		private const int UnfoldPasses = 8;
		private const float MinStrip = 3f;
		private const float MinWalk = 0.5f;
		private const int NarrowSteps = 6;
		private const float CreepShare = 0.25f;
		private const float CreepStep = 0.03f;
		private const float CreepRun = 1f;
		private const float OuterBell = 2f;
		private const float OuterReach = 6f;
		private const float OuterTilt = 0.06f;
		private const float OuterBlend = 0.3f;
		private const float WeldStep = 0.02f;
		private const float StreetSampling = 2.4f;
		private const float StreetLift = 0.02f;
		private const float SidewalkCurb = 0.15f;
		private const float PlateLiftFade = 6f;
		private const float IslandRise = 0.15f;
		private const float IslandKerb = 0.45f;
		private const float OverTunnel = 2f;
		private const float RoofCover = 0.1f;
		private const float MinClearance = 3.5f;
		private const float ModelClearance = 3f;
		private const float Buried = 7.1f;
		public const float SurfaceLift = 0.03f;
		/// <summary>
		/// Gap that LowerOutOf keeps between each sampled street or plate top and the ground under
		/// it.
		/// </summary>
		private const float SurfaceMargin = 0.08f;
		private const float ApronMargin = 0.03f;
		private const float SurfaceApron = 1f;
		private const float JunctionFull = 8f;
		private const float JunctionFade = 19.428572f;
		private const float ApronReach = 2f;
		private const float MaxSwing = 0.5f;
		private const float RoadwayCell = 16f;
		private const float FootSpan = 4f;
		private const float Parallel = 0.9f;
		private const float BesideGap = 0.6f;
		private const float MinBeside = 2.5f;
		private const float Taper = 0.25f;
		public const float MaxLean = 0.08f;
		private const float CornerBlend = 1f;
		private const float CornerSpan = 2f;
		private const float ThinTolerance = 0.02f;
		private const string HeroWindows = "L_C18D70";
		private const float HeroScreens = 0.4f;
		private const float HeroScreenBody = 0.9f;

		/// <summary>
		/// Makes every material with Tint from the same base, so all share its shader and settings
		/// and differ only in color. Every material lands in owned, so the caller holds all of
		/// them. The four building tones become four separate materials in the Buildings array, in
		/// the order listed.
		/// </summary>
		public static Palette DefaultPalette(Material surface, List<UnityEngine.Object> owned)
		{
			Color[] tones = new Color[]
			{
				new Color(0.3f, 0.34f, 0.42f),
				new Color(0.38f, 0.36f, 0.4f),
				new Color(0.27f, 0.31f, 0.36f),
				new Color(0.44f, 0.42f, 0.38f)
			};
			return new Palette
			{
				Ground = Tint(surface, new Color(0.2f, 0.24f, 0.21f), owned),
				Openings = Tint(surface, new Color(0.12f, 0.13f, 0.14f), owned),
				Asphalt = Tint(surface, new Color(0.09f, 0.1f, 0.12f), owned),
				Lines = Tint(surface, new Color(0.95f, 0.8f, 0.2f), owned),
				Structures = Tint(surface, new Color(0.42f, 0.43f, 0.46f), owned),
				Boundary = Tint(surface, new Color(0.18f, 0.2f, 0.24f), owned),
				Buildings = Array.ConvertAll(tones, tone => Tint(surface, tone, owned))
			};
		}

		/// <summary>
		/// Convenience overload that builds with DefaultPalette, so the materials it creates are
		/// also appended to owned.
		/// </summary>
		public static void Build(ArenaData arena, Transform parent, Material surface, List<UnityEngine.Object> owned)
		{
			Build(arena, parent, DefaultPalette(surface, owned), owned);
		}

		public static void Build(ArenaData arena, Transform parent, Palette palette, List<UnityEngine.Object> owned)
		{
			// Surfaces and plates are computed once here and shared by every later step.
			// GroundFromStreets passes these same lists to Redrape and SetFeet after changing the
			// terrain, so the colliders and road meshes built afterwards see that fitted state.
			List<StreetSurface> surfaces = StreetSurfaces(arena);
			List<JunctionPlate> plates = JunctionPlates(arena);
			// A zero stage skips all terrain shaping, opening floors and the road-edge builder,
			// and uses CatchFloor instead.
			bool shaped = palette.Stage != 0;
			// Sidewalks exist only when the palette has streets and a positive width; a null set
			// changes how the ground and colliders are built below.
			SidewalkSet walks = palette.Streets != null && palette.SidewalkWidth > 0f
				? Sidewalks(arena, surfaces, plates, palette.SidewalkWidth, shaped)
				: null;
			if (shaped)
			{
				// Must run before any ground mesh is built, because it replaces arena.Terrain with
				// a finer height field.
				GroundFromStreets(arena, surfaces, plates, walks);
				// With sidewalks, block ground is built from the walk set. Otherwise the terrain
				// mesh is built from the height field, and the sidewalk width is passed as 0 when
				// the palette has no streets.
				if (walks != null)
				{
					BuildBlockGround(arena.Terrain, walks, parent, palette.Ground, palette.SmoothGround);
				}
				else
				{
					BuildTerrain(arena.Terrain, arena.Roads, palette.Streets != null ? palette.SidewalkWidth : 0f, parent, palette.Ground, palette.SmoothGround);
				}
			}
			BuildSurfaceCollider(surfaces, plates, parent, walks);
			if (walks != null)
			{
				BuildSidewalkCollider(walks, parent);
			}
			if (shaped)
			{
				BuildOpeningFloors(arena, parent, palette.Openings);
			}
			BuildRoads(arena, parent, palette, surfaces, walks);
			BuildStructures(arena, parent, palette.Structures, owned, null);
			if (shaped)
			{
				BuildRoadEdges(arena, parent, palette.Structures);
			}
			else
			{
				CatchFloor(arena, parent);
			}
			// Buildings are added only at the Everything stage; islands and the boundary are built
			// at every stage.
			if (palette.Stage == BuildStage.Everything)
			{
				BuildBuildings(arena, parent, palette.Buildings, palette.BuildingCoordinates, palette.DecoCrowns, palette.Streets != null ? palette.SidewalkWidth : 0f, null);
			}
			BuildIslands(arena, parent, palette.Ground, palette.Structures);
			BuildBoundary(arena, parent, palette.Boundary, owned);
		}

		/// <summary>
		/// Finds the XZ bounding box and the lowest height of all road points, then adds one static
		/// box collider 1 unit thick. Its top lies CatchDrop below that lowest point, and it
		/// overhangs the roads by 200 units on each side. For roads spanning X 0 to 100 with lowest
		/// Y 5, the box is centred at X 50, Y -15.5, is 500 wide, and its top is at -15.
		/// </summary>
		private static void CatchFloor(ArenaData arena, Transform parent)
		{
			float minX = float.MaxValue;
			float maxX = float.MinValue;
			float minZ = float.MaxValue;
			float maxZ = float.MinValue;
			float lowest = float.MaxValue;
			foreach (ArenaRoad road in arena.Roads)
			{
				foreach (Point3 point in road.Points)
				{
					minX = Mathf.Min(minX, point.X);
					maxX = Mathf.Max(maxX, point.X);
					minZ = Mathf.Min(minZ, point.Z);
					maxZ = Mathf.Max(maxZ, point.Z);
					lowest = Mathf.Min(lowest, point.Y);
				}
			}
			// A value still at MaxValue means no road had any point, so there is no extent to
			// cover and nothing is added.
			if (lowest == float.MaxValue)
			{
				return;
			}
			GameObject floor = new GameObject("Catch floor");
			floor.transform.SetParent(parent, false);
			floor.isStatic = true;
			BoxCollider box = floor.AddComponent<BoxCollider>();
			box.center = new Vector3((minX + maxX) / 2f, lowest - CatchDrop - 0.5f, (minZ + maxZ) / 2f);
			box.size = new Vector3(maxX - minX + 400f, 1f, maxZ - minZ + 400f);
		}

		/// <summary>
		/// Copies the base material, so changing the tint never touches surface, and records the
		/// copy in owned.
		/// </summary>
		private static Material Tint(Material surface, Color color, List<UnityEngine.Object> owned)
		{
			Material material = new Material(surface) { color = color };
			owned.Add(material);
			return material;
		}

		/// <summary>
		/// Reshapes arena.Terrain to sit under the streets, and stops later calls for the same
		/// arena from doing it again. Each height is held between a floor and a ceiling derived
		/// from edge points. For an edge point of height 10 and reach 1.5, a sample 5.5 away gets a
		/// ceiling of 10 + 0.5 × 4 = 12 and a floor of 8, so ground at 15 drops to 12.
		/// </summary>
		private static void GroundFromStreets(ArenaData arena, List<StreetSurface> surfaces, List<JunctionPlate> plates, SidewalkSet walks)
		{
			if (arena.Terrain == null || Banked.TryGetValue(arena, out object _))
			{
				return;
			}
			// The arena is marked before any work, so even the early return below leaves it marked
			// and its terrain is never refined twice.
			Banked.Add(arena, new object());
			// Replaces the arena's terrain with a field of half the cell size; every later step
			// reads and edits this new field.
			HeightField terrain = arena.Terrain = Finer(arena.Terrain);
			List<(float, float, float, float)> edges = Edges(surfaces, plates, walks);
			// With no edge points there is nothing to bound, so the refined terrain is kept as is.
			if (edges.Count == 0)
			{
				return;
			}
			// Way 1 gives the lowest ceiling over all edges and way -1 the highest floor. Each
			// reach array holds a sample's distance to the edge point that set its bound, and is
			// infinite where no edge reached the sample.
			var (ceiling, ceilingReach) = Envelope(terrain, edges, 1);
			var (floor, floorReach) = Envelope(terrain, edges, -1);
			var (fill, cut) = Structures(arena, terrain);
			float[] heights = terrain.Heights;
			bool[] pinned = new bool[heights.Length];
			for (int n = 0; n < heights.Length; n++)
			{
				// Samples settled by a structure or by conflicting bounds are pinned so that
				// Smooth cannot move them again.
				pinned[n] = fill[n] || cut[n] || floor[n] > ceiling[n];
				// Fill samples are only raised to the floor and cut samples only lowered to the
				// ceiling, instead of being clamped both ways.
				if (fill[n])
				{
					heights[n] = Mathf.Max(heights[n], floor[n]);
				}
				else if (cut[n])
				{
					heights[n] = Mathf.Min(heights[n], ceiling[n]);
				}
				else if (floor[n] > ceiling[n])
				{
					// Edges disagree when the floor exceeds the ceiling. The floor wins only if
					// its edge is more than 2 units closer than the ceiling's edge: reaches 3 and
					// 6 pick the floor, while 3 and 4 pick the ceiling.
					heights[n] = floorReach[n] + 2f < ceilingReach[n] ? floor[n] : ceiling[n];
				}
				else
				{
					// Unreached samples have a floor of -infinity and a ceiling of +infinity, so
					// the clamp leaves them unchanged.
					heights[n] = Mathf.Clamp(heights[n], floor[n], ceiling[n]);
				}
			}
			// Smoothing also pins every sample near an edge point, so it only evens out ground
			// away from the streets.
			Smooth(terrain, edges, pinned);
			foreach (StreetSurface surface in surfaces)
			{
				// Surfaces and plates are fitted again to the edited terrain.
				Redrape(surface, terrain);
			}
			foreach (JunctionPlate plate in plates)
			{
				SetFeet(terrain, plate, true);
			}
			// Without sidewalks the ground is also pushed below the road tops. Because that push
			// changes the terrain again, the surfaces and plates are fitted once more.
			if (walks == null)
			{
				foreach (StreetSurface surface in surfaces)
				{
					PushGroundUnder(surface, terrain);
				}
				foreach (JunctionPlate plate in plates)
				{
					PushUnder(terrain, plate);
				}
				LowerOutOf(terrain, Tops(surfaces, plates));
				foreach (StreetSurface surface in surfaces)
				{
					Redrape(surface, terrain);
				}
				foreach (JunctionPlate plate in plates)
				{
					SetFeet(terrain, plate, true);
				}
			}
			// Holes are cut last, after all height edits, because Open tests the final corner
			// heights.
			Open(arena, terrain);
		}

		/// <summary>
		/// First pins every sample within an edge point's reach plus one cell, scanning only the
		/// square around each point. It then runs SmoothPasses passes in which each free interior
		/// sample becomes the mean of itself and the average of its four neighbours. The neighbours
		/// are read from a copy of the previous pass, so the visiting order does not matter.
		/// Samples of 4 and 6 with neighbour averages of 4 and 2 both become 4, and samples on the
		/// outer rows and columns never change.
		/// </summary>
		private static void Smooth(HeightField terrain, List<(float, float, float, float)> edges, bool[] pinned)
		{
			int columns = terrain.Columns;
			int rows = terrain.Rows;
			float originX = terrain.OriginX;
			float originZ = terrain.OriginZ;
			float cell = terrain.CellSize;
			foreach ((float, float, float, float) edge in edges)
			{
				float x = edge.Item1;
				float z = edge.Item2;
				float reach = edge.Item4 + cell;
				// The index range is clamped to the grid, so edge points near or past the border
				// pin only samples inside it.
				int firstColumn = Math.Max(0, Mathf.FloorToInt((x - reach - originX) / cell));
				int lastColumn = Math.Min(columns - 1, Mathf.CeilToInt((x + reach - originX) / cell));
				int firstRow = Math.Max(0, Mathf.FloorToInt((z - reach - originZ) / cell));
				int lastRow = Math.Min(rows - 1, Mathf.CeilToInt((z + reach - originZ) / cell));
				for (int row = firstRow; row <= lastRow; row++)
				{
					for (int column = firstColumn; column <= lastColumn; column++)
					{
						float dx = originX + column * cell - x;
						float dz = originZ + row * cell - z;
						if (dx * dx + dz * dz <= reach * reach)
						{
							pinned[row * columns + column] = true;
						}
					}
				}
			}
			float[] heights = terrain.Heights;
			float[] previous = new float[heights.Length];
			for (int pass = 0; pass < SmoothPasses; pass++)
			{
				Array.Copy(heights, previous, heights.Length);
				for (int row = 1; row + 1 < rows; row++)
				{
					for (int column = 1; column + 1 < columns; column++)
					{
						int index = row * columns + column;
						if (!pinned[index])
						{
							float around = (previous[index - 1] + previous[index + 1] + previous[index - columns] + previous[index + columns]) / 4f;
							heights[index] = (previous[index] + around) / 2f;
						}
					}
				}
			}
		}

		/// <summary>
		/// Collects points that must stay above the ground. For each street segment with both ends
		/// on the ground, it takes interior columns 1 to Columns - 2 at the segment start and at
		/// its midpoint, plus the midpoint between each such column and the next interior one. The
		/// outer columns 0 and Columns - 1 are left out. Every outline and inside point of each
		/// junction plate is added as well.
		/// </summary>
		private static List<Vector3> Tops(List<StreetSurface> surfaces, List<JunctionPlate> plates)
		{
			List<Vector3> tops = new List<Vector3>();
			foreach (StreetSurface surface in surfaces)
			{
				int columns = surface.Columns;
				for (int i = 0; i + 1 < surface.Path.Count; i++)
				{
					if (surface.OnGround[i] && surface.OnGround[i + 1])
					{
						for (int column = 1; column < columns - 1; column++)
						{
							foreach (float along in new float[] { 0f, 0.5f })
							{
								Vector3 top = Vector3.Lerp(surface.At(i, column), surface.At(i + 1, column), along);
								tops.Add(top);
								if (column + 1 < columns - 1)
								{
									tops.Add((top + Vector3.Lerp(surface.At(i, column + 1), surface.At(i + 1, column + 1), along)) / 2f);
								}
							}
						}
					}
				}
			}
			foreach (JunctionPlate plate in plates)
			{
				tops.AddRange(plate.Outline);
				tops.AddRange(plate.Inside);
			}
			return tops;
		}

		/// <summary>
		/// For each top whose ground reading is more than 0.001 above top.y - SurfaceMargin, lowers
		/// the four corner samples of the cell under it to that limit and never raises any. Rounds
		/// repeat until one changes nothing, up to LowerRounds. Tops where GroundAt gives no value
		/// are skipped.
		/// </summary>
		private static void LowerOutOf(HeightField terrain, List<Vector3> tops)
		{
			int columns = terrain.Columns;
			int rows = terrain.Rows;
			for (int round = 0; round < LowerRounds; round++)
			{
				bool changed = false;
				foreach (Vector3 top in tops)
				{
					float? ground = GroundAt(terrain, top.x, top.z);
					float limit = top.y - SurfaceMargin;
					if (ground.HasValue && ground.Value > limit + 0.001f)
					{
						// Clamped to Columns - 2 and Rows - 2 so the +1 corner indices stay inside
						// the grid, even for tops past the far edge.
						int column = Mathf.Clamp(Mathf.FloorToInt((top.x - terrain.OriginX) / terrain.CellSize), 0, columns - 2);
						int row = Mathf.Clamp(Mathf.FloorToInt((top.z - terrain.OriginZ) / terrain.CellSize), 0, rows - 2);
						foreach (int index in new int[] { row * columns + column, row * columns + column + 1, (row + 1) * columns + column, (row + 1) * columns + column + 1 })
						{
							if (terrain.Heights[index] > limit)
							{
								terrain.Heights[index] = limit;
								changed = true;
							}
						}
					}
				}
				if (!changed)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Doubles the sampling density while keeping the origin: a 3 × 3 field with cell 4 becomes
		/// 5 × 5 with cell 2, so every coarse sample reappears at even indices. Each new height
		/// comes from GroundAt on the coarse field, falling back to Sample when GroundAt yields no
		/// value.
		/// </summary>
		private static HeightField Finer(HeightField coarse)
		{
			int columns = coarse.Columns * 2 - 1;
			int rows = coarse.Rows * 2 - 1;
			float cell = coarse.CellSize / 2f;
			float[] heights = new float[columns * rows];
			for (int row = 0; row < rows; row++)
			{
				for (int column = 0; column < columns; column++)
				{
					float x = coarse.OriginX + column * cell;
					float z = coarse.OriginZ + row * cell;
					heights[row * columns + column] = GroundAt(coarse, x, z) ?? coarse.Sample(x, z);
				}
			}
			return new HeightField(coarse.OriginX, coarse.OriginZ, cell, columns, rows, heights, null);
		}

		/// <summary>
		/// Marks terrain cells as holes along every tunnel segment, where segment i joins points i
		/// and i + 1. A cell opens when its centre lies within half the road width plus 0.5 of the
		/// segment, and its lowest corner is less than 5 above the road height at the nearest
		/// point. With a road height of 10, a cell whose lowest corner is 14 opens and one at 16
		/// does not.
		/// </summary>
		private static void Open(ArenaData arena, HeightField terrain)
		{
			int columns = terrain.Columns;
			int rows = terrain.Rows;
			foreach (ArenaRoad road in arena.Roads)
			{
				for (int segment = 0; segment < road.Segments.Count; segment++)
				{
					if (road.Segments[segment] == RoadStructure.Tunnel)
					{
						Point3 from = road.Points[segment];
						Point3 to = road.Points[segment + 1];
						float reach = road.Width / 2f + 0.5f;
						int firstColumn = Math.Max(0, Mathf.FloorToInt((Mathf.Min(from.X, to.X) - reach - terrain.OriginX) / terrain.CellSize) - 1);
						// Holes are stored per cell, so the scan stops at Columns - 2 and Rows -
						// 2, and the hole index uses Columns - 1 cells per row. The low side of
						// the range is widened by one extra cell.
						int lastColumn = Math.Min(columns - 2, Mathf.CeilToInt((Mathf.Max(from.X, to.X) + reach - terrain.OriginX) / terrain.CellSize));
						int firstRow = Math.Max(0, Mathf.FloorToInt((Mathf.Min(from.Z, to.Z) - reach - terrain.OriginZ) / terrain.CellSize) - 1);
						int lastRow = Math.Min(rows - 2, Mathf.CeilToInt((Mathf.Max(from.Z, to.Z) + reach - terrain.OriginZ) / terrain.CellSize));
						float dx = to.X - from.X;
						float dz = to.Z - from.Z;
						float lengthSquared = dx * dx + dz * dz;
						for (int row = firstRow; row <= lastRow; row++)
						{
							for (int column = firstColumn; column <= lastColumn; column++)
							{
								float x = terrain.X(column) + terrain.CellSize / 2f;
								float z = terrain.Z(row) + terrain.CellSize / 2f;
								// Projects the cell centre onto the segment and clamps it to the
								// ends; a segment of almost no length uses its start point.
								float along = lengthSquared > 1e-06f ? Mathf.Clamp01(((x - from.X) * dx + (z - from.Z) * dz) / lengthSquared) : 0f;
								float offX = from.X + dx * along - x;
								float offZ = from.Z + dz * along - z;
								float lowestCorner = Mathf.Min(
									Mathf.Min(terrain.Height(column, row), terrain.Height(column + 1, row)),
									Mathf.Min(terrain.Height(column, row + 1), terrain.Height(column + 1, row + 1)));
								if (offX * offX + offZ * offZ < reach * reach && lowestCorner < from.Y + (to.Y - from.Y) * along + 5f)
								{
									terrain.Holes[row * (columns - 1) + column] = true;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Gathers the edge points that bound the ground, as tuples of X, Z, height and reach built
		/// by AddEdge. Sidewalk strips contribute the line through each entry's third point, with
		/// reach 1.5. Each on-ground street segment contributes its column 1 and Columns - 2 lines,
		/// except on a side whose walked flags are set at both ends. Each on-ground street end adds
		/// the line across it. Junction plates add their outline as a closed loop, with the last
		/// point joining the first.
		/// </summary>
		private static List<(float, float, float, float)> Edges(List<StreetSurface> surfaces, List<JunctionPlate> plates, SidewalkSet walks)
		{
			List<(float, float, float, float)> edges = new List<(float, float, float, float)>();
			if (walks != null)
			{
				foreach (List<(Vector3, Vector3, Vector3, Vector3, float)> strip in walks.Strips)
				{
					for (int i = 0; i + 1 < strip.Count; i++)
					{
						AddEdge(edges, strip[i].Item3, strip[i + 1].Item3, i + 2 == strip.Count, 1.5f);
					}
				}
			}
			foreach (StreetSurface surface in surfaces)
			{
				int columns = surface.Columns;
				(bool[], bool[]) walked = walks != null && walks.Walked.TryGetValue(surface, out var sides)
					? sides
					: ((bool[])null, (bool[])null);
				for (int i = 0; i + 1 < surface.Path.Count; i++)
				{
					if (surface.OnGround[i] && surface.OnGround[i + 1])
					{
						if (walked.Item1 == null || !walked.Item1[i] || !walked.Item1[i + 1])
						{
							AddEdge(edges, surface.At(i, 1), surface.At(i + 1, 1), true, 0f);
						}
						if (walked.Item2 == null || !walked.Item2[i] || !walked.Item2[i + 1])
						{
							AddEdge(edges, surface.At(i, columns - 2), surface.At(i + 1, columns - 2), true, 0f);
						}
					}
				}
				foreach (int end in new int[] { 0, surface.Path.Count - 1 })
				{
					if (surface.OnGround[end])
					{
						AddEdge(edges, surface.At(end, 1), surface.At(end, columns - 2), true, 0f);
					}
				}
			}
			foreach (JunctionPlate plate in plates)
			{
				for (int i = 0; i < plate.Outline.Count; i++)
				{
					AddEdge(edges, plate.Outline[i], plate.Outline[(i + 1) % plate.Outline.Count], false, 0f);
				}
			}
			return edges;
		}

		/// <summary>
		/// Approximates, for every sample, the minimum over edges of way × height + 0.5 × max(0,
		/// distance − reach). The bound is therefore flat within an edge's reach and rises 0.5 per
		/// unit beyond it. With way -1 the heights are negated and the result is negated back,
		/// which turns the minimum into the maximum of height − 0.5 × excess. Each sample tries
		/// only the edges that won at its neighbours, spread by two sweeps, and samples no edge
		/// reaches get ±infinity and infinite reach.
		/// </summary>
		private static (float[], float[]) Envelope(HeightField terrain, List<(float, float, float, float)> edges, int way)
		{
			int columns = terrain.Columns;
			int rows = terrain.Rows;
			int count = columns * rows;
			float[] key = new float[count];
			int[] source = new int[count];
			for (int i = 0; i < count; i++)
			{
				key[i] = float.PositiveInfinity;
				source[i] = -1;
			}
			float originX = terrain.OriginX;
			float originZ = terrain.OriginZ;
			float cell = terrain.CellSize;
			float[] xs = new float[edges.Count];
			float[] zs = new float[edges.Count];
			float[] hs = new float[edges.Count];
			float[] vs = new float[edges.Count];

			void Offer(int edge, int column, int row)
			{
				int index = row * columns + column;
				float dx = originX + column * cell - xs[edge];
				float dz = originZ + row * cell - zs[edge];
				// Keeps the offered edge only if it gives a strictly lower value; on a tie the
				// earlier source stays.
				float value = hs[edge] + 0.5f * Math.Max(0f, (float)Math.Sqrt(dx * dx + dz * dz) - vs[edge]);
				if (value >= key[index])
				{
					return;
				}
				key[index] = value;
				source[index] = edge;
			}

			void From(int column, int row, int fromColumn, int fromRow)
			{
				if (fromColumn < 0 || fromRow < 0 || fromColumn >= columns || fromRow >= rows)
				{
					return;
				}
				int edge = source[fromRow * columns + fromColumn];
				if (edge >= 0)
				{
					Offer(edge, column, row);
				}
			}

			for (int i = 0; i < edges.Count; i++)
			{
				xs[i] = edges[i].Item1;
				zs[i] = edges[i].Item2;
				hs[i] = way * edges[i].Item3;
				vs[i] = edges[i].Item4;
			}
			// Seeds the 4 × 4 block of samples from one below to two above the edge point's cell,
			// so each edge starts from samples on every side of it.
			for (int i = 0; i < edges.Count; i++)
			{
				int column = Mathf.FloorToInt((xs[i] - originX) / cell);
				int row = Mathf.FloorToInt((zs[i] - originZ) / cell);
				for (int dc = -1; dc <= 2; dc++)
				{
					for (int dr = -1; dr <= 2; dr++)
					{
						if (column + dc >= 0 && row + dr >= 0 && column + dc < columns && row + dr < rows)
						{
							Offer(i, column + dc, row + dr);
						}
					}
				}
			}
			// Forward sweep: each sample pulls from its already visited left and upper neighbours,
			// then a right-to-left pass pulls from the right neighbour in the same row.
			for (int row = 0; row < rows; row++)
			{
				for (int column = 0; column < columns; column++)
				{
					From(column, row, column - 1, row);
					From(column, row, column - 1, row - 1);
					From(column, row, column, row - 1);
					From(column, row, column + 1, row - 1);
				}
				for (int column = columns - 1; column >= 0; column--)
				{
					From(column, row, column + 1, row);
				}
			}
			// The backward sweep mirrors the forward one, so winning edges spread in every
			// direction.
			for (int row = rows - 1; row >= 0; row--)
			{
				for (int column = columns - 1; column >= 0; column--)
				{
					From(column, row, column + 1, row);
					From(column, row, column + 1, row + 1);
					From(column, row, column, row + 1);
					From(column, row, column - 1, row + 1);
				}
				for (int column = 0; column < columns; column++)
				{
					From(column, row, column - 1, row);
				}
			}
			float[] bound = new float[count];
			float[] reach = new float[count];
			for (int i = 0; i < count; i++)
			{
				// Never reached: the ceiling becomes +infinity and the floor -infinity, which
				// leaves those samples unbounded.
				if (source[i] < 0)
				{
					bound[i] = way * float.PositiveInfinity;
					reach[i] = float.PositiveInfinity;
				}
				else
				{
					// Multiplying by way undoes the negation; reach is measured from the sample to
					// the winning edge point.
					bound[i] = way * key[i];
					float dx = terrain.X(i % columns) - xs[source[i]];
					float dz = terrain.Z(i / columns) - zs[source[i]];
					reach[i] = Mathf.Sqrt(dx * dx + dz * dz);
				}
			}
			return (bound, reach);
		}
	}
}
