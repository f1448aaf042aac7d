/*
 * Nested helper types for the partial ArenaWorld class. They hold curb, chord, kerb-side and
 * junction data and the outputs of a build (props, ground pieces, parked cars, gate sites).
 * FacadeStyle reads wall measures from a material, and Facade uses those measures to work out
 * bays, shops and window rows along a wall and to pack the layout into Vector4 values. MeshData
 * collects vertices, normals, triangle indices for each submesh and optional UV channels. Each
 * Coordinates call adds one entry to every enabled UV list, so those lists line up with Vertices
 * only if it is called once per vertex.
 */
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

			/// <summary>
			/// Adds to the three parallel lists together, so Points, Walked and From stay the same
			/// length and index i in each refers to the same point.
			/// </summary>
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
			/// A positive Way picks column 1 and any other Way picks the second-to-last column.
			/// With Surface.Columns = 6, Way 1 gives column 1 and Way -1 gives column 4; Start and
			/// End read that column at rows From and To.
			/// </summary>
			public int Column => Way > 0 ? 1 : Surface.Columns - 2;

			public Vector3 Start => Surface.At(From, Column);

			public Vector3 End => Surface.At(To, Column);

			public Kerbside()
			{
				// A new Kerbside holds -1 in Arrival rather than the default 0.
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

			/// <summary>
			/// Railings and doors default to null, so callers without them can leave them off.
			/// </summary>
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

			/// <summary>
			/// Run defaults to -1 when it is not given.
			/// </summary>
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

			/// <summary>
			/// Main is true when any arm's road passes MainStreet. Busy needs at least two such
			/// arms, so every Busy junction is also Main.
			/// </summary>
			public bool Main => Arms.Exists(((Vector3 direction, Cyviro.World.ArenaRoad road, float surface) a) => MainStreet(a.road));

			public bool Busy => Arms.FindAll(((Vector3 direction, Cyviro.World.ArenaRoad road, float surface) a) => MainStreet(a.road)).Count >= 2;
		}

		public sealed class FacadeStyle
		{
			public float FloorHeight = 3.4f;

			public float Bay = 3f;

			public float StoreHeight = 4.2f;

			public float TowerHeight = 30f;

			/// <summary>
			/// Starts from the defaults and overrides a value only when the material has the
			/// matching property; a null material returns the defaults. FloorHeight and StoreHeight
			/// are clamped to at least 1 and Bay to at least 0.5, while TowerHeight is taken as
			/// read.
			/// </summary>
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
					result.TowerHeight = material.GetFloat("_TowerHeight");
				}
				return result;
			}
		}

		public readonly struct Facade
		{
			/// <summary>
			/// Equals the literal 4.5 that Shops divides by; RoofClear equals the 0.3 margin used
			/// in FirstClear.
			/// </summary>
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

			/// <summary>
			/// True only for Material 7 or 8.
			/// </summary>
			public bool Pera
			{
				get
				{
					if (Material != 7)
					{
						return Material == 8;
					}
					return true;
				}
			}

			/// <summary>
			/// Sill and head are fractions of one floor height, because Sill and Head add them to
			/// the row index before scaling. Material 9 takes its head and jamb from MasonryBay and
			/// PilasterWidth.
			/// </summary>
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

			/// <summary>
			/// Takes a pier off each end and never drops below MeetSlack; length 20 with Pier 1
			/// leaves 18.
			/// </summary>
			private float Usable(float length)
			{
				return Mathf.Max(length - 2f * Pier, MeetSlack);
			}

			/// <summary>
			/// At least one bay, and the bays stretch to fill the wall. With 9.5 usable and Bay 3,
			/// this gives 3 bays, and BayWidth returns 9.5/3 ≈ 3.17.
			/// </summary>
			public int Bays(float length)
			{
				return Mathf.Max(1, Mathf.FloorToInt(Usable(length) / Bay));
			}

			public float BayWidth(float length)
			{
				return Usable(length) / (float)Bays(length);
			}

			/// <summary>
			/// Works like Bays but uses the fixed 4.5 cell: 9.5 usable gives 2 shops, each 4.75
			/// wide.
			/// </summary>
			public int Shops(float length)
			{
				return Mathf.Max(1, Mathf.FloorToInt(Usable(length) / 4.5f));
			}

			public float ShopWidth(float length)
			{
				return Usable(length) / (float)Shops(length);
			}

			/// <summary>
			/// Counts whole floors above the store level after keeping 0.9 back at the top. Height
			/// 20, StoreHeight 4.2 and FloorHeight 3.4 give (20-0.9-4.2)/3.4 ≈ 4.38, so 4 rows;
			/// walls lower than StoreHeight+0.9 give 0.
			/// </summary>
			public int Rows(float height)
			{
				return Mathf.Max(0, Mathf.FloorToInt((height - 0.9f - StoreHeight) / FloorHeight));
			}

			/// <summary>
			/// Measured from the ground: row 0 with StoreHeight 4.2, FloorHeight 3.4 and sill 0.36
			/// gives 4.2+0.36·3.4 = 5.424.
			/// </summary>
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

			/// <summary>
			/// Returns the first row whose floor sits at least 0.3 above roof. Roof 7.3 with
			/// StoreHeight 4.2 and FloorHeight 3.4 gives (7.6-4.2)/3.4 = 1, and subtracting 0.0001
			/// keeps that exact case at row 1 instead of rounding up to 2.
			/// </summary>
			public int FirstClear(float roof)
			{
				return Mathf.Max(0, Mathf.CeilToInt((roof + 0.3f - StoreHeight) / FloorHeight - 0.0001f));
			}

			/// <summary>
			/// Compares the row's sill height above the store level with rise, allowing 0.15 of
			/// slack.
			/// </summary>
			public bool Clear(int row, float rise)
			{
				return ((float)row + Window.sill) * FloorHeight >= rise - 0.15f;
			}

			/// <summary>
			/// Packs several integers into z. Two shops, Material 3, Ground 0 and door 1 give
			/// 2+300+20000 = 20302; door -1 adds nothing. W holds rows, plus 1000 for glass, plus
			/// 10000·round(StoreHeight·10), so 4 rows, glass and StoreHeight 4.2 give 421004.
			/// </summary>
			public Vector4 Grid(float length, float height, int door = -1)
			{
				return new Vector4(FloorHeight, Bays(length), Shops(length) + 100 * Material + 1000 * Ground + 10000 * (door + 1), (float)Rows(height) + GlassAndStore);
			}

			/// <summary>
			/// Uses -1 for the bay count, and its z holds only 1 plus the material, with no ground
			/// or door.
			/// </summary>
			public Vector4 BayGrid(float height)
			{
				return new Vector4(FloorHeight, -1f, 1 + 100 * Material, (float)Rows(height) + GlassAndStore);
			}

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

			/// <summary>
			/// The UV lists stay null unless the constructor gets coordinates true, and uv2 and uv3
			/// also need grid true.
			/// </summary>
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

			/// <summary>
			/// Call this only on a MeshData built with coordinates, since uv0 and uv1 are otherwise
			/// null. The ?. calls skip uv2 and uv3 when grid was off.
			/// </summary>
			public void Coordinates(Vector4 first, Vector4 second)
			{
				Coordinates(first, second, Vector4.zero, default(Vector4));
			}

			public void Coordinates(Vector4 first, Vector4 second, Vector4 third, Vector4 fourth = default(Vector4))
			{
				uv0.Add(first);
				uv1.Add(second);
				uv2?.Add(third);
				uv3?.Add(fourth);
			}

			/// <summary>
			/// Drops triangles with a repeated index or near-zero area, where the cross product's
			/// squared length is below 1e-12. It swaps b and c when the winding normal points away
			/// from facing, so every stored triangle faces that way.
			/// </summary>
			public void Triangle(int submesh, int a, int b, int c, Vector3 facing)
			{
				if (a == b || b == c || a == c)
				{
					return;
				}
				Vector3 normal = Vector3.Cross(Vertices[b] - Vertices[a], Vertices[c] - Vertices[a]);
				if (!(normal.sqrMagnitude < 1E-12f))
				{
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
				// Split into a-b-c and a-c-d, each checked on its own, so one degenerate half
				// leaves the other half in place.
				Triangle(submesh, a, b, c, facing);
				Triangle(submesh, a, c, d, facing);
			}

			/// <summary>
			/// Averages the normals of vertices whose normal y is at least 0.7, grouping them by
			/// position rounded to 1/1000. Upward-facing faces that meet at a point share one
			/// normalized sum, while steeper normals are neither summed nor changed. It writes into
			/// the passed array and returns that same array.
			/// </summary>
			private Vector3[] Shared(Vector3[] normals)
			{
				(long x, long y, long z) Key(Vector3 v)
				{
					// A position of 1.23449 scales to 1234.49 and rounds to 1234, so points within
					// about half a thousandth of each other share a key.
					return (x: (long)Math.Round(v.x * 1000f), y: (long)Math.Round(v.y * 1000f), z: (long)Math.Round(v.z * 1000f));
				}
				Dictionary<(long, long, long), Vector3> dictionary = new Dictionary<(long, long, long), Vector3>();
				for (int i = 0; i < Vertices.Count; i++)
				{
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
						normals[j] = dictionary[Key(Vertices[j])].normalized;
					}
				}
				return normals;
			}
		}

		internal static Vector3 LerpAt(Vector3 a, Vector3 b, float ta, float tb, float t)
		{
			// Maps t from the span ta..tb onto a..b without clamping: t = ta gives a, t = tb gives
			// b, and values outside the span extrapolate.
			return Vector3.LerpUnclamped(a, b, (t - ta) / (tb - ta));
		}

		internal static Vector3 Lowered(Vector3 foot, Vector3 edge)
		{
			// Keeps foot's x and z and takes the lower of the two heights.
			return new Vector3(foot.x, Mathf.Min(foot.y, edge.y), foot.z);
		}
	}
}
