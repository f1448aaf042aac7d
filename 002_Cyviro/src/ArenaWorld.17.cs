using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Cyviro.World;
using UnityEngine;
namespace Cyviro
{
	public static partial class ArenaWorld
	{
		private sealed class Chord
		{
			public readonly List<Vector3> Points = new List<Vector3>();

			public float In;

			public float Out;
		}

		private sealed class Curb
		{
			public readonly List<Vector3> Points = new List<Vector3>();

			public readonly List<bool> Walked = new List<bool>();

			public readonly List<(ArenaWorld.StreetSurface surface, int section, int side, ArenaWorld.JunctionPlate plate, int index)> From = new List<(ArenaWorld.StreetSurface surface, int section, int side, ArenaWorld.JunctionPlate plate, int index)>();

			public bool Closed;

			public void Add(Vector3 point, bool walked, ArenaWorld.StreetSurface surface, int section, int side, ArenaWorld.JunctionPlate plate, int index)
			{
				Points.Add(point);
				Walked.Add(walked);
				From.Add((surface, section, side, plate, index));
			}
		}

		private sealed class Kerbside
		{
			public ArenaWorld.StreetSurface Surface;

			public int From;

			public int To;

			public int Way;

			public ArenaWorld.Kerbside Twin;

			public ArenaWorld.JunctionPlate Plate;

			public (long x, long z) Node;

			public float Angle;

			public bool Used;

			public int Arrival;

			/// <summary>
			/// The kerb column is the second column from the edge the side runs along: 1 for
			/// forward, second-to-last otherwise.
			/// </summary>
			public int Column => Way > 0 ? 1 : Surface.Columns - 2;

			public Vector3 Start => Surface.At(From, Column);

			public Vector3 End => Surface.At(To, Column);

			public Kerbside()
			{
				// -1 marks a kerbside with no arrival yet.
				Arrival = -1;
			}
		}

		public sealed class Palette
		{
			public Material Ground;

			public Material Openings;

			public Material Asphalt;

			public Material Lines;

			public Material Structures;

			public Material Boundary;

			public Material Edges;

			public Material[] Buildings;

			public bool BuildingCoordinates;

			public bool DecoCrowns;

			public ArenaWorld.BuildStage Stage = ArenaWorld.BuildStage.Everything;

			public Material Streets;

			public float SidewalkWidth;

			public bool SmoothGround;
		}

		private readonly struct Part
		{
			public readonly ArenaWorld.MeshData Mesh;

			public readonly ArenaWorld.MeshData Railings;

			public readonly float Seed;

			public readonly float Kind;

			public readonly int Tone;

			public readonly bool Coordinates;

			public readonly ArenaWorld.Facade Facade;

			public readonly int[] Doors;

			public Part(ArenaWorld.MeshData mesh, float seed, float kind, int tone, bool coordinates, ArenaWorld.Facade facade, ArenaWorld.MeshData railings = null, int[] doors = null)
			{
				Mesh = mesh;
				Seed = seed;
				Kind = kind;
				Tone = tone;
				Coordinates = coordinates;
				Facade = facade;
				Railings = railings;
				Doors = doors;
			}
		}

		private sealed class Stacking
		{
			public int[] On;

			public bool[] Carries;
		}

		public readonly struct CityProp
		{
			public readonly string Model;

			public readonly Vector3 Position;

			public readonly Vector3 Facing;

			public readonly Breakables.Kind? Kind;

			public readonly int Run;

			public CityProp(string model, Vector3 position, Vector3 facing, Breakables.Kind? kind, int run = -1)
			{
				Model = model;
				Position = position;
				Facing = facing;
				Kind = kind;
				Run = run;
			}
		}

		private sealed class Junction
		{
			public readonly List<(Vector3 direction, Cyviro.World.ArenaRoad road, float surface)> Arms = new List<(Vector3 direction, Cyviro.World.ArenaRoad road, float surface)>();

			public Vector3 At;

			public bool Main => Arms.Exists(((Vector3 direction, Cyviro.World.ArenaRoad road, float surface) a) => MainStreet(a.road));

			public bool Busy => Arms.FindAll(((Vector3 direction, Cyviro.World.ArenaRoad road, float surface) a) => MainStreet(a.road)).Count >= 2;
		}

		public sealed class FacadeStyle
		{
			public float FloorHeight = 3.4f;

			public float Bay = 3f;

			public float StoreHeight = 4.2f;

			public float TowerHeight = 30f;

			public static ArenaWorld.FacadeStyle From(Material material)
			{
				ArenaWorld.FacadeStyle result = new ArenaWorld.FacadeStyle();
				if (material == null)
				{
					return result;
				}
				if (material.HasProperty("_FloorHeight"))
				{
					result.FloorHeight = Mathf.Max(1f, material.GetFloat("_FloorHeight"));
				}
				if (material.HasProperty("_Bay"))
				{
					result.Bay = Mathf.Max(0.5f, material.GetFloat("_Bay"));
				}
				if (material.HasProperty("_StoreHeight"))
				{
					result.StoreHeight = Mathf.Max(1f, material.GetFloat("_StoreHeight"));
				}
				if (material.HasProperty("_TowerHeight"))
				{
					// Unlike the other properties, tower height is not clamped.
					result.TowerHeight = material.GetFloat("_TowerHeight");
				}
				return result;
			}
		}

		public readonly struct Facade
		{
			public const float ShopCell = 4.5f;

			public const float RoofClear = 0.3f;

			public readonly float FloorHeight;

			public readonly float Bay;

			public readonly float Pier;

			public readonly float StoreHeight;

			public readonly bool Glass;

			public readonly bool Blank;

			public readonly int Material;

			public readonly int Ground;

			public bool Pera
			{
				get
				{
					// Materials 7 and 8 share one window proportion.
					if (Material != 7)
					{
						return Material == 8;
					}
					return true;
				}
			}

			public (float sill, float head, float jamb) Window
			{
				get
				{
					if (Pera)
					{
						return (sill: 0.22f, head: 0.83f, jamb: 0.21f);
					}
					if (Material == 9)
					{
						return (sill: 0.3f, head: MasonryBay, jamb: PilasterWidth);
					}
					return (sill: 0.36f, head: 0.82f, jamb: SlabLift);
				}
			}

			public Facade(float floorHeight, float bay, float pier, float storeHeight, bool glass, bool blank, int material = 0, int ground = 0)
			{
				FloorHeight = floorHeight;
				Bay = bay;
				Pier = pier;
				StoreHeight = storeHeight;
				Glass = glass;
				Blank = blank;
				Material = material;
				Ground = ground;
			}

			private float Usable(float length)
			{
				// Usable length never drops below MeetSlack, so Bays and Shops are always at least
				// 1 and widths stay positive.
				return Mathf.Max(length - 2f * Pier, MeetSlack);
			}

			public int Bays(float length)
			{
				// Example: length 20, pier 1, bay 3 gives usable 18 and 6 bays of width 3.
				return Mathf.Max(1, Mathf.FloorToInt(Usable(length) / Bay));
			}

			public float BayWidth(float length)
			{
				return Usable(length) / (float)Bays(length);
			}

			public int Shops(float length)
			{
				return Mathf.Max(1, Mathf.FloorToInt(Usable(length) / 4.5f));
			}

			public float ShopWidth(float length)
			{
				return Usable(length) / (float)Shops(length);
			}

			public int Rows(float height)
			{
				// 0.9 units above the top floor is kept free; height 15 with store 4.2 and floor
				// 3.4 gives floor(9.9/3.4) = 2 rows.
				return Mathf.Max(0, Mathf.FloorToInt((height - 0.9f - StoreHeight) / FloorHeight));
			}

			public float Sill(int row)
			{
				return StoreHeight + ((float)row + Window.sill) * FloorHeight;
			}

			public float Head(int row)
			{
				return StoreHeight + ((float)row + Window.head) * FloorHeight;
			}

			public float Floor(int row)
			{
				return StoreHeight + (float)row * FloorHeight;
			}

			public int FirstClear(float roof)
			{
				// The small epsilon keeps an exact multiple from rounding up to the next row.
				return Mathf.Max(0, Mathf.CeilToInt((roof + 0.3f - StoreHeight) / FloorHeight - 0.0001f));
			}

			public bool Clear(int row, float rise)
			{
				return ((float)row + Window.sill) * FloorHeight >= rise - 0.15f;
			}

			public Vector4 Grid(float length, float height, int door = -1)
			{
				// Packs several integers into one float by decimal place (units shops, hundreds
				// material, thousands ground, ten-thousands door + 1); each must stay below its
				// place width or the fields overlap.
				return new Vector4(FloorHeight, Bays(length), Shops(length) + 100 * Material + 1000 * Ground + 10000 * (door + 1), (float)Rows(height) + GlassAndStore);
			}

			public Vector4 BayGrid(float height)
			{
				return new Vector4(FloorHeight, -1f, 1 + 100 * Material, (float)Rows(height) + GlassAndStore);
			}

			/// <summary>
			/// Store height is packed in tenths at the ten-thousands place, beside the glass flag
			/// at one thousand.
			/// </summary>
			private float GlassAndStore => (float)(Glass ? 1000 : 0) + 10000f * Mathf.Round(StoreHeight * 10f);
		}

		public readonly struct GroundPiece
		{
			public readonly string Model;

			public readonly Vector3 Position;

			public readonly Vector3 Facing;

			public readonly float Tilt;

			public readonly Breakables.Kind Kind;

			public GroundPiece(string model, Vector3 position, Vector3 facing, Breakables.Kind kind, float tilt = 0f)
			{
				Model = model;
				Position = position;
				Facing = facing;
				Kind = kind;
				Tilt = tilt;
			}
		}

		public readonly struct ParkedCar
		{
			public readonly int Model;

			public readonly int Paint;

			public readonly Vector3 Position;

			public readonly Vector3 Facing;

			public ParkedCar(int model, int paint, Vector3 position, Vector3 facing)
			{
				Model = model;
				Paint = paint;
				Position = position;
				Facing = facing;
			}
		}

		public readonly struct GateSite
		{
			public readonly Vector2 Middle;

			public readonly Vector2 Along;

			public readonly Vector2 Front;

			public GateSite(Vector2 middle, Vector2 along, Vector2 front)
			{
				Middle = middle;
				Along = along;
				Front = front;
			}
		}

		private sealed partial class MeshData
		{
			public readonly List<Vector3> Vertices = new List<Vector3>();

			public readonly List<Vector3> Normals = new List<Vector3>();

			public bool ShareNormals;

			private readonly List<int>[] submeshes;

			private readonly List<Vector4> uv0;

			private readonly List<Vector4> uv1;

			private readonly List<Vector4> uv2;

			private readonly List<Vector4> uv3;

			public MeshData(int submeshCount = 1, bool coordinates = false, bool grid = false)
			{
				submeshes = new List<int>[submeshCount];
				for (int i = 0; i < submeshCount; i++)
				{
					submeshes[i] = new List<int>();
				}
				if (!coordinates)
				{
					return;
				}
				uv0 = new List<Vector4>();
				uv1 = new List<Vector4>();
				if (grid)
				{
					uv2 = new List<Vector4>();
					uv3 = new List<Vector4>();
				}
			}

			public void Coordinates(Vector4 first, Vector4 second)
			{
				Coordinates(first, second, Vector4.zero, default(Vector4));
			}

			public void Coordinates(Vector4 first, Vector4 second, Vector4 third, Vector4 fourth = default(Vector4))
			{
				// Called only on meshes built with coordinates; uv2 and uv3 exist only when grid
				// was also requested, hence the conditional adds.
				uv0.Add(first);
				uv1.Add(second);
				uv2?.Add(third);
				uv3?.Add(fourth);
			}

			public void Triangle(int submesh, int a, int b, int c, Vector3 facing)
			{
				// Degenerate triangles, by repeated index or by near-zero area, are dropped
				// instead of emitted.
				if (a == b || b == c || a == c)
				{
					return;
				}
				Vector3 normal = Vector3.Cross(Vertices[b] - Vertices[a], Vertices[c] - Vertices[a]);
				if (!(normal.sqrMagnitude < 1E-12f))
				{
					// The winding is flipped so the triangle's normal points into the same
					// half-space as facing.
					if (Vector3.Dot(normal, facing) < 0f)
					{
						int swap = c;
						c = b;
						b = swap;
					}
					submeshes[submesh].Add(a);
					submeshes[submesh].Add(b);
					submeshes[submesh].Add(c);
				}
			}

			public void Quad(int submesh, int a, int b, int c, int d, Vector3 facing)
			{
				Triangle(submesh, a, b, c, facing);
				Triangle(submesh, a, c, d, facing);
			}

			private Vector3[] Shared(Vector3[] normals)
			{
				(long x, long y, long z) Key(Vector3 v)
				{
					// Positions are snapped to millimetres so that vertices meant to coincide
					// share a key despite float noise.
					return (x: (long)Math.Round(v.x * 1000f), y: (long)Math.Round(v.y * 1000f), z: (long)Math.Round(v.z * 1000f));
				}
				Dictionary<(long, long, long), Vector3> dictionary = new Dictionary<(long, long, long), Vector3>();
				for (int i = 0; i < Vertices.Count; i++)
				{
					// Only near-horizontal faces (normal y at least 0.7) are merged; walls keep
					// their own normals so vertical edges stay sharp.
					if (!(normals[i].y < 0.7f))
					{
						(long, long, long) key = Key(Vertices[i]);
						dictionary[key] = (dictionary.TryGetValue(key, out var sum) ? (sum + normals[i]) : normals[i]);
					}
				}
				for (int j = 0; j < Vertices.Count; j++)
				{
					if (normals[j].y >= 0.7f)
					{
						// Every qualifying vertex was added to the dictionary in the first pass,
						// so this lookup cannot miss.
						normals[j] = dictionary[Key(Vertices[j])].normalized;
					}
				}
				return normals;
			}
		}

		private static bool AtEnd(float along, ref ArenaWorld.cp scope)
		{
			return scope.ends.Exists((float e) => Mathf.Abs(e - along) < MeetSlack);
		}

		private static bool AtJoin(float along, ref ArenaWorld.cp scope)
		{
			return scope.joins.Exists((float e) => Mathf.Abs(e - along) < MeetSlack);
		}

		private static float BlendAt(Vector3 p, ref ArenaWorld.cs scope)
		{
			return Blend(scope.surfaces, scope.arms, scope.centre, p);
		}

		private static bool Advances(Vector3 p, Vector3 q, ref ArenaWorld.cs scope)
		{
			// A turn of nearly 180 degrees or more means the point went back past the centre,
			// which would fold the outline.
			if (Turn(p - scope.centre, q - scope.centre) < 179.999f)
			{
				return Flat(q - p).sqrMagnitude > 0.0004f;
			}
			return false;
		}

		private static void DropLast(ref ArenaWorld.cs scope)
		{
			// All five lists are kept the same length; removing from one without the others would
			// misalign outline data.
			int last = scope.plate.Outline.Count - 1;
			scope.plate.Outline.RemoveAt(last);
			scope.plate.Feet.RemoveAt(last);
			scope.plate.Aproned.RemoveAt(last);
			scope.plate.Roads.RemoveAt(last);
			scope.ends.RemoveAt(last);
		}

		private static void AppendOutline(Vector3 point, Vector3 foot, bool aproned, bool end, [Optional][DefaultParameterValue(null)] Cyviro.World.ArenaRoad road, ref ArenaWorld.cs scope)
		{
			// Points that fail to advance around the centre are rejected; only an end point may
			// pop earlier non-end points to make room, and it stops at the last end point so ends
			// are never removed.
			while (scope.plate.Outline.Count > 0 && !Advances(scope.plate.Outline[scope.plate.Outline.Count - 1], point, ref scope))
			{
				if (!end)
				{
					return;
				}
				if (scope.ends[scope.ends.Count - 1])
				{
					break;
				}
				DropLast(ref scope);
			}
			scope.plate.Outline.Add(point);
			scope.plate.Feet.Add(foot);
			scope.plate.Aproned.Add(aproned);
			scope.plate.Roads.Add(road);
			scope.ends.Add(end);
		}

		private static Vector3 Shrunk(int i, ref ArenaWorld.cs scope, ref ArenaWorld.cu step)
		{
			return scope.centre + Flat(scope.plate.Outline[i % scope.count] - scope.centre) * step.share;
		}

		private static void AddCut(int k, float t, ref ArenaWorld.da scope)
		{
			int a = k;
			// Clamped so a cut on the last section interpolates within that section instead of
			// indexing past the path.
			int b = Mathf.Min(k + 1, scope.surface.Path.Count - 1);
			scope.path.Add(Vector3.Lerp(scope.surface.Path[a], scope.surface.Path[b], t));
			scope.ground.Add(scope.surface.OnGround[a] && scope.surface.OnGround[b]);
			scope.along.Add(Mathf.Lerp(scope.surface.Along[a], scope.surface.Along[b], t));
			for (int c = 0; c < scope.columns; c++)
			{
				scope.points.Add(Vector3.Lerp(scope.surface.At(a, c), scope.surface.At(b, c), t));
				scope.drape.Add(Mathf.Lerp(scope.surface.DrapeAt(a, c), scope.surface.DrapeAt(b, c), t));
				// A cut point counts as held when either neighbouring section was held, while
				// ground needs both to be on ground.
				scope.held.Add(scope.surface.Held[a * scope.columns + c] || scope.surface.Held[b * scope.columns + c]);
			}
			scope.left.Add(Mathf.Lerp(scope.surface.Left[a], scope.surface.Left[b], t));
			scope.right.Add(Mathf.Lerp(scope.surface.Right[a], scope.surface.Right[b], t));
		}

		private static int NextPoint(int i, ref ArenaWorld.dk scope)
		{
			return (i + 1) % scope.count;
		}

		private static int PreviousPoint(int i, ref ArenaWorld.dk scope)
		{
			return (i + scope.count - 1) % scope.count;
		}

		private static bool Folds(int i, ref ArenaWorld.dk scope)
		{
			Vector3 step = Flat(scope.points[NextPoint(i, ref scope)] - scope.points[i]);
			if (step.sqrMagnitude > 1E-06f)
			{
				// The strip folds when its outer edge runs against the inner edge's direction
				// between consecutive points.
				return Vector3.Dot(Flat(scope.outer[NextPoint(i, ref scope)] - scope.outer[i]), step) < 0f;
			}
			return false;
		}

		private static bool Pinched(int i, ref ArenaWorld.dk scope)
		{
			float run = Flat(scope.points[NextPoint(i, ref scope)] - scope.points[i]).magnitude;
			float drift = Flat(scope.outer[NextPoint(i, ref scope)] - scope.outer[i]).magnitude;
			if (run > 0.001f)
			{
				// Pinched when the outer edge moves less than a quarter of the inner run, or under
				// 0.03 units in absolute terms.
				if (!(drift < 0.25f * run))
				{
					return drift < 0.03f;
				}
				return true;
			}
			return false;
		}

		private static (float y, Vector3 normal) FitPlane(int i, Vector3 at, ref ArenaWorld.dk scope)
		{
			ArenaWorld.dl group = default(ArenaWorld.dl);
			group.at = at;
			group.w = 0.0;
			group.cx = 0.0;
			group.cy = 0.0;
			group.cz = 0.0;
			group.near = new List<(Vector3 point, float weight)>();
			Gather(i, ref scope, ref group);
			int[] array = new int[2] { -1, 1 };
			foreach (int sign in array)
			{
				int k = i;
				float run = 0f;
				for (int n = 1; n < scope.count; n++)
				{
					int next = ((sign > 0) ? NextPoint(k, ref scope) : PreviousPoint(k, ref scope));
					// On an open curb the walk must not wrap from one end to the other, so it
					// stops at index 0 or at the last point.
					if (!scope.closed)
					{
						if (sign > 0) 
						{
							if (k + 1 >= scope.count) 
								break;
						}
						else 
						{
							if (k == 0) 
								break;
						}
					}
					run += Flat(scope.points[next] - scope.points[k]).magnitude;
					// The walk stops after 6 units of flat run, on wrapping back to the start, or,
					// going backwards, once past half the points, so the two directions of a
					// closed loop never gather the same points twice.
					if (run > 6f || next == i || (sign < 0 && n + n > scope.count))
					{
						break;
					}
					k = next;
					Gather(k, ref scope, ref group);
				}
			}
			// The neighbourhood weights need not sum to one, so the weighted centroid is divided
			// by their total; the total is never zero because the point at i always contributes
			// weight 1.
			Vector3 centre = new Vector3((float)(group.cx / group.w), (float)(group.cy / group.w), (float)(group.cz / group.w));
			// Seeding both diagonal sums with a quarter of the total weight keeps the 2x2 system
			// solvable when the gathered points lie on a line or coincide, and pulls the slopes
			// toward flat.
			float sxx = (float)group.w * 0.25f;
			float szz = sxx;
			float sxz = 0f;
			float sx = 0f;
			float sz = 0f;
			foreach (var (point, weight) in group.near)
			{
				Vector3 relative = point - centre;
				sxx += weight * relative.x * relative.x;
				sxz += weight * relative.x * relative.z;
				szz += weight * relative.z * relative.z;
				sx += weight * relative.x * relative.y;
				sz += weight * relative.z * relative.y;
			}
			// Solves the weighted least-squares plane y = c + a x + b z for its two slopes by
			// Cramer's rule on the 2x2 normal equations.
			float det = sxx * szz - sxz * sxz;
			float xSlope = (sx * szz - sz * sxz) / det;
			float zSlope = (sz * sxx - sx * sxz) / det;
			// The returned normal is the upward normal of that plane, so it always has a positive
			// y component.
			return (y: centre.y + xSlope * (group.at.x - centre.x) + zSlope * (group.at.z - centre.z), normal: new Vector3(-xSlope, 1f, -zSlope).normalized);
		}

		private static void Gather(int k, ref ArenaWorld.dk scope, ref ArenaWorld.dl group)
		{
			// Gaussian falloff on flat distance: a point 4 units away gets weight exp(-16/8),
			// about 0.135.
			float near = Mathf.Exp(-Flat(scope.points[k] - group.at).sqrMagnitude / 8f);
			group.near.Add((point: scope.points[k], weight: near));
			group.w += near;
			group.cx += near * scope.points[k].x;
			group.cy += near * scope.points[k].y;
			group.cz += near * scope.points[k].z;
		}

		private static bool Uncovered(float share, ref ArenaWorld.dk scope, ref ArenaWorld.dm edge)
		{
			return !scope.set.Cover.Covers(Vector3.Lerp(edge.inner, edge.full, share), edge.road, edge.from.Item4);
		}

		private static void DrawPoint(int i, ref ArenaWorld.dk scope)
		{
			scope.drawn[i] = true;
			Vector3 top = scope.points[i] + Vector3.up * 0.15f;
			scope.strip.Add((scope.points[i], top, scope.outer[i], scope.outer[i] + Vector3.down * 0.3f, scope.along));
			scope.stripNormals.Add(scope.normals[i]);
			var source = scope.curb.From[i];
			if (source.surface != null && scope.set.Walked.TryGetValue(source.surface, out var walked))
			{
				(source.side < 0 ? walked.Item1 : walked.Item2)[source.section] = true;
			}
			if (source.plate != null)
			{
				scope.set.Corners.Add((source.plate, source.index));
			}
		}

		private static void EmitVertex(Vector3 point, float across, float along, [Optional] Vector3 normal, ref ArenaWorld.dn scope)
		{
			scope.mesh.Vertices.Add(point);
			scope.mesh.Coordinates(new Vector4(across, along, scope.set.Width, scope.seams), new Vector4(1f, normal.x, normal.y, normal.z));
		}

		private static bool TurnsOff(Cyviro.World.Junction at, int side, ref ArenaWorld.dq scope, ref ArenaWorld.dr step)
		{
			int c = step.i;
			// Steps up to 8 units along the path on the given side to find the arm that this
			// stretch of road leaves by.
			while (c + side >= 0 && c + side < scope.path.Count && Mathf.Abs(scope.along[c] - scope.along[step.i]) < 8f)
			{
				c += side;
			}
			if (c == step.i)
			{
				return false;
			}
			JunctionArm arm = JunctionPlan.ArmTowards(at, scope.path[c].x, scope.path[c].z);
			if (arm != null && arm.Road == scope.surface.Road)
			{
				if (arm.Rule != ArmRule.Through)
				{
					return arm.Rule == ArmRule.Bend;
				}
				return true;
			}
			return false;
		}

		private static Vector3 Sunk(float distance, float below, ref ArenaWorld.dy scope)
		{
			Vector3 vector = scope.from + scope.direction * distance;
			vector.y = scope.terrain.Sample(vector.x, vector.z) - below;
			return vector;
		}

		private static Vector2 NearestOnRoad(Vector3 at, int segment, ref ArenaWorld.dz scope)
		{
			float single = float.PositiveInfinity;
			Vector2 vector = new Vector2(at.x, at.z);
			for (int i = Mathf.Max(0, segment - 1); i <= Mathf.Min(scope.road.Segments.Count - 1, segment + 1); i++)
			{
				if (scope.road.Segments[i] == Cyviro.World.RoadStructure.Regular)
				{
					StreetField.Piece piece = new StreetField.Piece(scope.road, i);
					float single2 = piece.Distance(at.x, at.z, out var T);
					if (!(single2 >= single))
					{
						single = single2;
						vector = new Vector2(piece.AX + (piece.BX - piece.AX) * T, piece.AZ + (piece.BZ - piece.AZ) * T);
					}
				}
			}
			return vector;
		}

		private static void HoldSlope(int index, int inside, ref ArenaWorld.dz scope)
		{
			// Collapsed points past the first row of columns keep their height.
			if (index < scope.columns || !scope.collapsed[index])
			{
				// Limits the grade to 8 percent of the flat distance to the inner point; for a
				// 5-unit gap the height may differ by at most 0.4.
				float slack = 0.08f * Flat(scope.points[index] - scope.points[inside]).magnitude;
				float y = Mathf.Clamp(scope.points[index].y, scope.points[inside].y - slack, scope.points[inside].y + slack);
				if (!(Mathf.Abs(y - scope.points[index].y) < MeetSlack))
				{
					scope.points[index].y = y;
					scope.held[index] = true;
				}
			}
		}

		private static float LevelAt(int i, Vector3 at, ref ArenaWorld.dz scope)
		{
			// Base level sits 0.02 below the path level (minus 0.05, plus 0.03).
			float single = scope.level[i] - 0.05f + 0.03f;
			if (scope.pivots.Count == 0)
			{
				return single;
			}
			float single2 = float.PositiveInfinity;
			foreach (Vector3 pivot in scope.pivots)
			{
				single2 = Mathf.Min(single2, Flat(at - pivot).sqrMagnitude);
			}
			float single3 = scope.half * 1f;
			// Beyond one half-width from every pivot, the plain level is used with no blending.
			if (single2 >= single3 * single3)
			{
				return single;
			}
			float num = scope.half + 1f + 2f;
			float sum = 0f;
			float weights = 0f;
			for (int n = 0; n < scope.count; n++)
			{
				float distance = Flat(scope.path[n] - at).sqrMagnitude;
				if (!(distance >= num * num))
				{
					float weight = 1f - Mathf.Sqrt(distance) / num;
					weight = weight * weight;
					sum += weight * scope.level[n];
					weights += weight;
				}
			}
			if (weights <= 0f)
			{
				return single;
			}
			float blended = sum / weights - 0.05f + 0.03f;
			// Blending fades from fully blended at a pivot to the plain level at a half-width
			// away.
			return Mathf.Lerp(single, blended, Mathf.SmoothStep(1f, 0f, Mathf.Sqrt(single2) / single3));
		}

		internal static Vector3 LerpAt(Vector3 a, Vector3 b, float ta, float tb, float t)
		{
			// Unclamped, so t outside ta..tb extrapolates; ta equal to tb divides by zero.
			return Vector3.LerpUnclamped(a, b, (t - ta) / (tb - ta));
		}

		private static Vector3 FootAt(int section, int c, ref ArenaWorld.ed scope, ref ArenaWorld.ee step)
		{
			Vector3 at = scope.surface.At(section, c);
			// Only the outermost columns on walked sides are lowered to the adjacent inner
			// column's height.
			if (step.walked.Item1 == null || (c != 0 && c != step.columns - 1))
			{
				return at;
			}
			if (!((c == 0) ? step.walked.Item1[section] : step.walked.Item2[section]))
			{
				return at;
			}
			return Lowered(at, scope.surface.At(section, (c == 0) ? 1 : (step.columns - 2)));
		}

		private static void PickColumns(int section, bool inStrip, List<int> into, ref ArenaWorld.ee scope)
		{
			into.Clear();
			for (int b = 0; b < scope.columns; b++)
			{
				// Inside a strip, sections not marked whole keep only the two outer columns on
				// each side.
				if (!inStrip || scope.whole[section] || b <= 1 || b >= scope.columns - 2)
				{
					into.Add(b);
				}
			}
		}

		internal static Vector3 Lowered(Vector3 foot, Vector3 edge)
		{
			return new Vector3(foot.x, Mathf.Min(foot.y, edge.y), foot.z);
		}
	}
}
