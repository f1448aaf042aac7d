/*
 * Holds geometry helpers for streets and junction plates, plus the facade projections of buildings
 * and the street-light spots along roads. Corner and Meet cross two corridor edges in the ground
 * plane. Between turns an along-street distance into a segment and fraction, which Section and
 * Slice use to cut interpolated cross-sections out of a StreetSurface. For facades, ProjectionOf
 * chooses per wall, from city, building kind, facade and a seeded hash, whether to add bay
 * windows, balconies, slabs or window guards. Projections collects those choices, while Project
 * recomputes them and emits the mesh through Bay, Balconies, Block and Railing.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Cyviro;
using Cyviro.World;

namespace Cyviro
{
public static partial class ArenaWorld
{
	/// <summary>Where two corridors with known directions cross, and whether both meet within the limit.</summary>
	static bool Corner(Vector3 centre, Arm a, Arm b, float halfA, float halfB, out float alongA, out float alongB)
	{
		// A quarter turn of a.Out in the ground plane, so Out (1,0,0) gives (0,0,1); `width` does
		// the same for b.
		var across = new Vector3(-a.Out.z, 0, a.Out.x);
		var width = new Vector3(-b.Out.z, 0, b.Out.x);
		// Corridor A's edge is shifted halfA to the `across` side, and corridor B's edge halfB to
		// the opposite side of its own perpendicular; alongA and alongB measure in units of each
		// Out.
		var met = Meet(centre + across * halfA, a.Out, centre - width * halfB, b.Out, out alongA, out alongB);
		// The crossing may lie behind the centre by at most the larger half-width, and never less
		// than 1: halfA 3 and halfB 2 allow alongA -2.5 but reject -3.5.
		var limit = Mathf.Max(1f, Mathf.Max(halfA, halfB));
		// Parallel corridors give a null from Meet, and that alone fails the test.
		return met != null && alongA > -limit && alongB > -limit;
	}

	/// <summary>Parameters of intersection: p + u·s = q + v·t.</summary>
	static Vector3? Meet(Vector3 p, Vector3 u, Vector3 q, Vector3 v, out float s, out float t)
	{
		s = t = 0;
		// The 2D cross product in x/z; near zero the lines are parallel, and the outputs stay 0
		// with a null result.
		var cross = u.x * v.z - u.z * v.x;
		if (Mathf.Abs(cross) < 1e-4f) return null;
		var dx = q.x - p.x;
		var dz = q.z - p.z;
		// Cramer's rule: p (0,0), u (1,0), q (2,-3), v (0,1) gives cross 1, s 2, t 3, and the
		// point (2,0,0).
		s = (dx * v.z - dz * v.x) / cross;
		t = (dx * u.z - dz * u.x) / cross;
		// The returned point is built from p and s with y forced to 0, so input heights are
		// dropped.
		return new Vector3(p.x + u.x * s, 0, p.z + u.z * s);
	}

	/// Ground point with no height yet.
	static Vector3 Foot(Vector3 point) => new Vector3(point.x, float.NaN, point.z);

	/// <summary>Corridor points straddling a station along its length, with each transverse column.</summary>
	static (Vector3 centre, Vector3 left, Vector3 right, Vector3 outer, Vector3 inner) Section(
		StreetSurface surface, float along)
	{
		// Past either end, Between clamps to the first or last segment, so the section never
		// extrapolates.
		var (i, t) = Between(surface, along);
		Vector3 Column(int c) => Vector3.Lerp(surface.At(i, c), surface.At(i + 1, c), t);
		var n = surface.Columns;
		// Left and right are the second and second-to-last columns, while outer and inner are the
		// outermost columns at each side.
		return (Vector3.Lerp(surface.Path[i], surface.Path[i + 1], t),
			Column(1), Column(n - 2), Column(0), Column(n - 1));
	}

	/// <summary>Segment and fraction holding the given along-street distance.</summary>
	static (int, float) Between(StreetSurface surface, float along)
	{
		var n = surface.Along.Length;
		// Out-of-range distances clamp to the street's first row or last row instead of
		// extrapolating; Along must be ascending with at least two entries.
		if (along <= surface.Along[0]) return (0, 0);
		if (along >= surface.Along[n - 1]) return (n - 2, 1);
		var i = System.Array.BinarySearch(surface.Along, along);
		// A miss returns the complement of the next larger index, so ~i - 1 is the entry below:
		// Along {0,5,12} with 7 gives i 1 and fraction 2/7.
		if (i < 0) i = ~i - 1;
		// The clamp keeps i + 1 a valid index for the span below.
		i = Mathf.Clamp(i, 0, n - 2);
		var span = surface.Along[i + 1] - surface.Along[i];
		// A zero-length segment yields fraction 0 rather than dividing by zero.
		return (i, span > 1e-6f ? (along - surface.Along[i]) / span : 0f);
	}

	/// <summary>
	/// The part of a street between two along-street positions. Every slice shares the one centreline
	/// and the one transverse layout, so several pieces meet along the same ground.
	/// </summary>
	static StreetSurface Slice(StreetSurface surface, float from, float to, bool start, bool finish,
		bool joinStart, bool joinFinish)
	{
		// Parallel per-row lists; each call to Add appends one row to every list, so they stay
		// aligned with `columns` points per row.
		var columns = surface.Columns;
		var path = new List<Vector3>();
		var ground = new List<bool>();
		var along = new List<float>();
		var points = new List<Vector3>();
		var drape = new List<float>();
		var held = new List<bool>();
		var left = new List<float>();
		var right = new List<float>();

		void Add(int segment, float t)
		{
			// These locals shadow the bool parameters `start` and `finish`, which are used only at
			// the end for the plate flags.
			var start = surface.AnchoredStart!;
			var finish = surface.AnchoredEnd!;
			// With both ends anchored, the reference height is interpolated from the start anchor
			// to the end anchor over the fraction of the street's length; otherwise the flat top is
			// used. Drape stores each point's height above that reference.
			var total = surface.Along[surface.Along.Length - 1] - surface.Along[0];
			// Fraction of the whole street reached at this row: with Along running 0 to 40, a row
			// at 10 gives share 0.25.
			var share = total > 1e-6f
				? (Mathf.Lerp(surface.Along[segment], surface.Along[segment + 1], t) - surface.Along[0]) / total : 0f;
			// This equals Lerp(start.Y, finish.Y, share): Top 10, start 4, finish 8 and share 0.5
			// give 6.
			var span = start != null && finish != null ? surface.Top - (surface.Top - start.Y) * (1 - share)
				- ((surface.Top - finish.Y) * share) : surface.Top;
			path.Add(Vector3.Lerp(surface.Path[segment], surface.Path[segment + 1], t));
			// OnGround and Held come from the segment's starting row rather than being blended.
			ground.Add(surface.OnGround[segment]);
			along.Add(Mathf.Lerp(surface.Along[segment], surface.Along[segment + 1], t));
			var n = columns;
			void Column(int c)
			{
				var point = Vector3.Lerp(surface.At(segment, c), surface.At(segment + 1, c), t);
				points.Add(point);
				drape.Add(point.y - span);
				// Held is stored row-major, `columns` entries per original row.
				held.Add(surface.Held[segment * n + c]);
			}
			Column(0);
			for (int c = 1; c < n - 1; c++) Column(c);
			Column(n - 1);
			left.Add(Mathf.Lerp(surface.Left[segment], surface.Left[segment + 1], t));
			right.Add(Mathf.Lerp(surface.Right[segment], surface.Right[segment + 1], t));
		}

		// Rows are the cut at `from`, each original row strictly inside, then the cut at `to`.
		var (opening, openingT) = Between(surface, from);
		Add(opening, openingT);
		// The 0.05 margin keeps an original row from sitting right beside a cut: Along
		// {0,10,20,30} sliced 5 to 25 gives rows at 5, 10, 20 and 25, but a slice from 9.97 skips
		// the row at 10.
		for (int k = 0; k < surface.Path.Count; k++) if (surface.Along[k] > from + 0.05f && surface.Along[k] < to - 0.05f) Add(k, 0);
		var (ending, endingT) = Between(surface, to);
		Add(ending, endingT);
		// Road and Offsets are shared with the source, while every per-row array is new.
		return new StreetSurface
		{
			Road = surface.Road, Offsets = surface.Offsets, Path = path, OnGround = ground.ToArray(),
			Along = along.ToArray(), Points = points.ToArray(), Drape = drape.ToArray(), Held = held.ToArray(),
			Left = left.ToArray(), Right = right.ToArray(),
			PlateAtStart = start, PlateAtEnd = finish, JoinAtStart = joinStart, JoinAtEnd = joinFinish
		};
	}

	/// <summary>True when a junction plate's feet lie near this street's ground.</summary>
	static bool NearPlate(StreetSurface surface, List<JunctionPlate> plates)
	{
		// The x/z bounding box of the street's points; with no points it stays inverted and no
		// foot can fall inside it.
		var lo = float.MaxValue;
		var hi = float.MinValue;
		var south = float.MaxValue;
		var north = float.MinValue;
		foreach (var p in surface.Points)
		{
			lo = Mathf.Min(lo, p.x);
			hi = Mathf.Max(hi, p.x);
			south = Mathf.Min(south, p.z);
			north = Mathf.Max(north, p.z);
		}
		// The box is widened by 4 on every side before feet are tested.
		const float Reach = 4f;
		foreach (var plate in plates)
		foreach (var f in plate.Feet)
			if (f.x > lo - Reach && f.x < hi + Reach && f.z > south - Reach && f.z < north + Reach)
				return true;
		return false;
	}

	/// <summary>Ground height where this plate lies: its own levels, then the nearest outline edge within the margin.</summary>
	static float? PlateLevel(JunctionPlate plate, float x, float z, float margin)
	{
		// The plate's own level wins; the outline is only a fallback when LevelAt gives null.
		var height = plate.LevelAt(x, z);
		if (height != null) return height;
		var outline = plate.Outline;
		var best = float.MaxValue;
		float? found = null;
		for (int k = 0; k < outline.Count; k++)
		{
			var a = outline[k];
			// The modulo closes the outline by pairing the last corner with the first.
			var b = outline[(k + 1) % outline.Count];
			var seg = Flat(b - a);
			// Projects the query point onto the edge and clamps it to the segment; a degenerate
			// edge uses its first corner.
			var t = seg.sqrMagnitude > 1e-8f
				? Mathf.Clamp01(Vector3.Dot(new Vector3(x - a.x, 0, z - a.z), seg) / seg.sqrMagnitude) : 0f;
			var closest = Vector3.Lerp(a, b, t);
			var gap = Flat(closest - new Vector3(x, 0, z)).magnitude;
			// The height kept is that of the closest point on the nearest edge, interpolated along
			// that edge.
			if (gap < best) { best = gap; found = closest.y; }
		}
		// Beyond the margin, or with an empty outline, there is no level.
		return best <= margin ? found : null;
	}

	/// <summary>Facade treatment of every building's walls.</summary>
	public static List<WallProjection> Projections(ArenaData arena, City city, FacadeStyle style, float sidewalk)
	{
		var list = new List<WallProjection>();
		// One street grid is built here and shared by every wall's check.
		var streets = new SegmentGrid(arena.Roads, 32f);
		for (int index = 0; index < arena.Buildings.Count; index++)
		{
			var building = arena.Buildings[index];
			var facade = FacadeOf(arena, index, style, city);
			// Each footprint vertex starts one wall, and walls that get no treatment are left out.
			for (int wall = 0; wall < building.Footprint.Count; wall++)
			{
				var projection = ProjectionOf(arena, index, wall, facade, city, streets, sidewalk);
				if (projection != null) list.Add(projection);
			}
		}
		return list;
	}

	/// <summary>Treatment of one wall, or null when it gets none.</summary>
	static WallProjection ProjectionOf(ArenaData arena, int index, int wall, Facade facade, City city, SegmentGrid streets, float sidewalk)
	{
		// Other cities, glass facades and blank facades never project.
		if (city == City.Other || facade.Glass || facade.Blank) return null;
		var building = arena.Buildings[index];
		var kind = building.Kind;
		var civic = kind == BuildingKind.Civic;

		// Only civic buildings qualify, or offices when the city is Paris or the facade is Pera.
		if (!civic && !((city == City.Paris || facade.Pera) && kind == BuildingKind.Office)) return null;
		// Buildings without a seed fall back to their index times 7919, so each still gets its own
		// fixed roll.
		var seed = building.Seed != 0 ? building.Seed : index * 7919;
		if (Setback(arena, index) != null) return null;
		if (PartyWalls(arena)[index][wall]) return null;
		// Only walls that StreetWall accepts continue; it also supplies the wall's start,
		// direction and length.
		if (!StreetWall(building, wall, streets, sidewalk, out var start, out var direction, out var outward,
			out var length)) return null;
		var rows = facade.Rows(building.Top - building.Base);
		var end = start + direction * length;
		// The rise of the higher wall end above the building base.
		var floor = Mathf.Max(arena.Terrain.Sample(start.x, start.z), arena.Terrain.Sample(end.x, end.z)) - building.Base;
		int first = FirstRow(arena, index, facade);
		while (first < rows && !facade.Clear(first, floor)) first++;
		var bays = facade.Bays(length);
		// One roll per building, compared against each city's threshold, so a lower threshold
		// skips more buildings.
		var roll = Hash(seed, 4127);
		switch (city)
		{
			case City.SanFrancisco:
				if (!civic || rows > 5 || rows - first < 1 || roll >= 0.8f) return null;
				var bay = new WallProjection(index, wall, Projection.Bay, first, rows - 1);
				// A one-bay wall gets its single bay; otherwise every odd bay does, so 5 bays give
				// bays 1 and 3.
				if (bays == 1)
					bay.Runs.Add((0, 1));
				else
					for (int b = 1; b < bays; b += 2) bay.Runs.Add((b, 1));
				return bay;
			case City.Istanbul:
				// Facade material 9 takes the slab treatment instead, with a slab on every row
				// from `first`.
				if (facade.Material == 9)
				{
					if (rows - first < 2 || roll >= 0.6f) return null;
					var slabs = new WallProjection(index, wall, Projection.Slabs, first, rows - 1);
					for (int s = first; s < rows; s++) slabs.Balconies.Add(s);
					return slabs;
				}
				if (rows > 9 || rows - first < 2 || roll >= (facade.Pera ? 0.8f : 0.65f)) return null;
				// Non-Pera facades always get the çıkma; Pera facades get it only when the roll is
				// under 0.45, otherwise the balcony variant below.
				if (!facade.Pera || roll < 0.45f)
				{
					var cikma = new WallProjection(index, wall, Projection.Cikma, first, rows - 1);
					// The run is centred: 7 bays give span 3 starting at bay 2, and 4 bays give
					// span 2 starting at bay 1.
					int span = bays <= 3 ? 1 : bays <= 5 ? bays - 2 : bays - 4;
					cikma.Runs.Add(((bays - span) / 2, span));
					return cikma;
				}
				var tower = new WallProjection(index, wall, Projection.Balconies, first, rows - 1);
				for (int r = Mathf.Max(1, first); r < rows; r++)
					(r == 1 && rows >= 3 && roll < 0.62f ? tower.Balconies : tower.Guards).Add(r);
				// With fewer than two rows, nothing is added and the wall gets no treatment.
				return tower.Balconies.Count + tower.Guards.Count > 0 ? tower : null;
			case City.Paris:
				if (rows < 3 || roll >= 0.85f) return null;
				var paris = new WallProjection(index, wall, Projection.Balconies, first, rows - 1);
				for (int r = Mathf.Max(1, first); r < rows; r++)
					(r == 1 || r == 4 ? paris.Balconies : paris.Guards).Add(r);
				return paris.Balconies.Count + paris.Guards.Count > 0 ? paris : null;
			case City.London:
				// London only gives civic buildings with a clear ground row a single balcony at
				// row 0.
				if (!civic || rows < 2 || first > 0 || roll >= 0.5f) return null;
				var stoop = new WallProjection(index, wall, Projection.Balconies, 0, rows - 1);
				stoop.Balconies.Add(0);
				return stoop;
		}
		// Cities with no case here get nothing.
		return null;
	}

	/// <summary>True when the sign would cross the rail the projection places across its own bays.</summary>
	static bool SignCrosses(WallProjection projection, Facade facade, float length, float x, float top)
	{
		if (projection == null) return false;
		// For deck kinds, the test height is the underside of the bracket: 0.14 of slab and 0.28
		// of bracket below the deck, as Balconies builds them.
		if (projection.Kind == Projection.Balconies || projection.Kind == Projection.Slabs)
		{
			foreach (var row in projection.Balconies)
			{
				var deck = facade.StoreHeight + row * facade.FloorHeight + SlabLift;
				var rail = deck - 0.14f - 0.28f;
				// A rail lower than 0.15 above the sign's top counts as a crossing.
				if (rail < top + 0.15f) return true;
			}
			return false;
		}
		var width = facade.BayWidth(length);
		foreach (var (bay, count) in projection.Runs)
			if (x > facade.Pier + bay * width - 1 && x < facade.Pier + (bay + count) * width + 1) return true;
		return false;
	}

	/// <summary>Bay windows, balconies and window railings for one wall, in the building's vertex stream.</summary>
	static void Project(Part part, ArenaData arena, int index,
		IReadOnlyList<Point2> outline, float wallTop, RoofPlan roof, City city, SegmentGrid streets, float sidewalk)
	{
		var building = arena.Buildings[index];
		var facade = part.Facade;
		// Treated as flat unless the roof is hipped or mansard, which includes having no roof plan
		// at all.
		var flatRoof = roof is not { Style: RoofStyle.Hipped or RoofStyle.Mansard };
		for (int k = 0; k < outline.Count; k++)
		{
			// Repeats the same choice Projections makes, so the mesh matches the listed
			// projections.
			var projection = ProjectionOf(arena, index, k, facade, city, streets, sidewalk);
			if (projection == null) continue;
			var a = V(outline[k]);
			var b = V(outline[(k + 1) % outline.Count]);
			var length = (b - a).magnitude;
			var along = (b - a) / length;
			// A quarter turn of `along`, so (1,0) gives (0,-1).
			var outward = new Vector2(along.y, -along.x);
			if (projection.Kind == Projection.Balconies || projection.Kind == Projection.Slabs)
			{
				// Deck kinds are built from the building base by Balconies and skip the height
				// checks below.
				Balconies(part, a, along, outward, length, building.Base, projection);
				continue;
			}
			var floor = building.Base;
			var terrain = Mathf.Max(arena.Terrain.Sample(a.x, a.y), arena.Terrain.Sample(b.x, b.y)) - floor;
			// The bay starts 0.3 above the higher of its first row and the shopfront over the
			// terrain rise.
			var top = floor + Mathf.Max(facade.StoreHeight + projection.FirstRow * facade.FloorHeight,
				terrain + facade.StoreHeight) + 0.3f;
			// The clearance below the wall top is 1.25 for Pera facades, 0.85 under a flat roof,
			// and 0.3 otherwise.
			var upper = wallTop - (facade.Pera ? 1.25f : (flatRoof ? 0.85f : 0.3f));
			// Too short a bay is dropped: with a floor height of 3, at least 2.4 is needed.
			if (upper - top < facade.FloorHeight * 0.8f) continue;
			var width = facade.BayWidth(length);
			// Each run spans its bays, inset 0.1 at each end; only Projection.Bay is canted, while
			// the çıkma is a square box.
			foreach (var (bay, count) in projection.Runs)
				Bay(part, a, along, outward, facade.Pier + bay * width + 0.1f, facade.Pier + (bay + count) * width - 0.1f,
					top, upper, projection.Kind == Projection.Bay, floor, wallTop - floor, k);
		}
	}

	/// <summary>Polygonal bay window: three glazed panels cant outward from the reveals, over a panel base.</summary>
	static void Bay(Part part, Vector2 wallStart, Vector2 along, Vector2 outward,
		float from, float to, float y0, float y1, bool canted, float floor, float height, int wall)
	{
		var mesh = part.Mesh;
		// Canted bays project min(0.8, 30% of the width) and pull their corners in by the same
		// amount, giving 45° sides: a width of 2 gives 0.6. Square bays project 0.9 straight out.
		var cut = canted ? Mathf.Min(0.8f, (to - from) * 0.3f) : 0.9f;
		var axial = canted ? cut : 0f;
		var a0 = wallStart + along * from;
		var a1 = wallStart + along * to;
		var c0 = a0 + outward * cut + along * axial;
		var c1 = a1 + outward * cut - along * axial;
		// The plan outline runs wall, outer corner, outer corner, wall, and the three panels are
		// its consecutive pairs.
		var column = new[] { a0, c0, c1, a1 };
		var grid = part.Facade.BayGrid(height);
		for (int k = 0; k < 3; k++)
		{
			var p = column[k];
			var q = column[k + 1];
			var span = (q - p).magnitude;
			var v = mesh.Vertices.Count;
			mesh.Vertices.Add(new Vector3(p.x, y0, p.y));
			mesh.Vertices.Add(new Vector3(p.x, y1, p.y));
			mesh.Vertices.Add(new Vector3(q.x, y1, q.y));
			mesh.Vertices.Add(new Vector3(q.x, y0, q.y));
			if (part.Coordinates)
			{
				// The third component differs for every wall and panel of the building.
				var point = new Vector4(part.Seed, 1, 30064 + wall * 3 + k, part.Kind);
				mesh.Coordinates(new Vector4(0, y0 - floor, span, height), point, grid);
				mesh.Coordinates(new Vector4(0, y1 - floor, span, height), point, grid);
				mesh.Coordinates(new Vector4(span, y1 - floor, span, height), point, grid);
				mesh.Coordinates(new Vector4(span, y0 - floor, span, height), point, grid);
			}
			// The normal is the panel's plan direction turned a quarter, matching `outward` for
			// the front panel.
			mesh.Quad(part.Tone, v, v + 1, v + 2, v + 3, new Vector3(q.y - p.y, 0, p.x - q.x));
		}
		// The top cap is one quad over the four outline points at y1.
		var cap = mesh.Vertices.Count;
		foreach (var p in column)
		{
			mesh.Vertices.Add(new Vector3(p.x, y1, p.y));
			Surface(part, 5f);
		}
		mesh.Quad(part.Tone, cap, cap + 1, cap + 2, cap + 3, Vector3.up);
		// The underside drops 0.55 below y0 at the wall, where it is narrowed by the axial inset,
		// and meets the outer corners at y0.
		var soffit = y0 - 0.55f;
		var q0 = wallStart + along * (from + axial);
		var q1 = wallStart + along * (to - axial);
		var u = mesh.Vertices.Count;
		foreach (var (p, h) in new[] { (q0, soffit), (q1, soffit), (c1, y0), (c0, y0), (a0, y0), (a1, y0) })
		{
			mesh.Vertices.Add(new Vector3(p.x, h, p.y));
			Surface(part, 5f);
		}
		var facing = new Vector3(outward.x, -1, outward.y);
		mesh.Quad(part.Tone, u, u + 1, u + 2, u + 3, facing);
		// Two triangles close the ends between the reveals, the sloped underside and the outer
		// corners.
		mesh.Triangle(part.Tone, u + 4, u + 3, u, new Vector3(-along.x, -0.5f, -along.y));
		mesh.Triangle(part.Tone, u + 2, u + 5, u + 1, new Vector3(along.x, -0.5f, along.y));
	}

	/// <summary>Balcony slabs with their railing, or railing panels recessed into the bay reveals.</summary>
	static void Balconies(Part part, Vector2 wallStart, Vector2 along, Vector2 outward,
		float length, float floor, WallProjection projection)
	{
		var facade = part.Facade;
		var bays = facade.Bays(length);
		var width = facade.BayWidth(length);
		foreach (var row in projection.Balconies)
		{
			var deck = floor + facade.StoreHeight + row * facade.FloorHeight + SlabLift;
			// The deck overruns the outer piers by SlabLift at each end.
			var from = facade.Pier - SlabLift;
			var to = length - facade.Pier + SlabLift;
			if (projection.Kind == Projection.Slabs)
			{
				// Slabs are 1.1 deep and 0.14 thick, with a 0.95-high parapet along the front and
				// 0.1-wide parapets at the ends.
				Block(part, wallStart, along, outward, from, to, 0f, 1.1f, deck - 0.14f, deck, floor);
				Block(part, wallStart, along, outward, from, to, 1f, 1.1f, deck, deck + 0.95f, floor);
				Block(part, wallStart, along, outward, from, from + 0.1f, 0f, 1f, deck, deck + 0.95f, floor);
				Block(part, wallStart, along, outward, to - 0.1f, to, 0f, 1f, deck, deck + 0.95f, floor);
				continue;
			}
			// Otherwise the deck is 0.55 deep and carried by bays + 1 brackets, one at every pier
			// line.
			Block(part, wallStart, along, outward, from, to, 0f, 0.55f, deck - 0.14f, deck, floor);
			for (int k = 0; k <= bays; k++)
			{
				var mullion = facade.Pier + k * width;
				Block(part, wallStart, along, outward, mullion - 0.07f, mullion + 0.07f,
					0f, 0.4f, deck - 0.14f - 0.28f, deck - 0.14f, floor);
			}
			var reach = 0.51f;
			// A front rail at 0.51 out, plus two end rails returning to 0.03 from the wall.
			Railing(part.Railings, wallStart + along * from + outward * reach, wallStart + along * to + outward * reach,
				deck, 0.95f, 0);
			Railing(part.Railings, wallStart + along * from + outward * 0.03f, wallStart + along * from + outward * reach,
				deck, 0.95f, 0);
			Railing(part.Railings, wallStart + along * to + outward * reach, wallStart + along * to + outward * 0.03f,
				deck, 0.95f, 0);
		}
		foreach (var row in projection.Guards)
		{
			var sill = floor + facade.Sill(row);
			for (int k = 0; k < bays; k++)
			{
				// Each guard spans the window opening, given by the jamb fraction of the bay
				// width, plus 0.12 each side, standing 0.08 off the wall with style 1.
				var from = facade.Pier + (k + 0.5f - facade.Window.jamb) * width - 0.12f;
				var to = facade.Pier + (k + 0.5f + facade.Window.jamb) * width + 0.12f;
				Railing(part.Railings, wallStart + along * from + outward * 0.08f,
					wallStart + along * to + outward * 0.08f, sill, 0.5f, 1);
			}
		}
	}

	/// <summary>One extruded box between two along-wall lateral positions and two depths from the wall.</summary>
	static void Block(Part part, Vector2 wallStart, Vector2 along, Vector2 outward,
		float from, float to, float near, float far, float y0, float y1, float floor)
	{
		var mesh = part.Mesh;

		void Face(Vector2 p, float p0, Vector2 q, float q0, Vector2 r, float r0, Vector2 s, float s0, Vector3 facing)
		{
			var v = mesh.Vertices.Count;
			mesh.Vertices.Add(new Vector3(p.x, p0, p.y));
			mesh.Vertices.Add(new Vector3(q.x, q0, q.y));
			mesh.Vertices.Add(new Vector3(r.x, r0, r.y));
			mesh.Vertices.Add(new Vector3(s.x, s0, s.y));
			if (part.Coordinates)
				foreach (var h in new[] { p0, q0, r0, s0 })
					mesh.Coordinates(new Vector4(0, h - floor, 0, -1), new Vector4(part.Seed, 0, 5, part.Kind));
			mesh.Quad(part.Tone, v, v + 1, v + 2, v + 3, facing);
		}

		var a = wallStart + along * from + outward * near;
		var b = wallStart + along * to + outward * near;
		var c = wallStart + along * to + outward * far;
		var d = wallStart + along * from + outward * far;
		var up = new Vector3(outward.x, 0, outward.y);
		var side = new Vector3(along.x, 0, along.y);
		// Five faces are built: top, outer front, bottom and both ends; the face against the wall
		// is left out.
		Face(a, y1, b, y1, c, y1, d, y1, Vector3.up);
		Face(d, y0, c, y0, c, y1, d, y1, up);
		Face(a, y0, b, y0, c, y0, d, y0, Vector3.down);
		Face(a, y0, d, y0, d, y1, a, y1, -side);
		Face(b, y0, c, y0, c, y1, b, y1, side);
	}

	/// <summary>Panel railing between two ground points at a given height.</summary>
	static void Railing(MeshData railings, Vector2 p, Vector2 q, float y, float height, float style)
	{
		// Nothing is emitted when the part has no railing mesh, or for rails shorter than 5 cm.
		if (railings == null) return;
		var length = (q - p).magnitude;
		if (length < 0.05f) return;
		var v = railings.Vertices.Count;
		railings.Vertices.Add(new Vector3(p.x, y, p.y));
		railings.Vertices.Add(new Vector3(p.x, y + height, p.y));
		railings.Vertices.Add(new Vector3(q.x, y + height, q.y));
		railings.Vertices.Add(new Vector3(q.x, y, q.y));
		// Each vertex carries its position along the rail, its height, the full height and the
		// style, and the second vector repeats the total length.
		var o = new Vector4(length, 0, 0, 0);
		railings.Coordinates(new Vector4(0, 0, height, style), o);
		railings.Coordinates(new Vector4(0, height, height, style), o);
		railings.Coordinates(new Vector4(length, height, height, style), o);
		railings.Coordinates(new Vector4(length, 0, height, style), o);
		railings.Quad(0, v, v + 1, v + 2, v + 3, new Vector3(q.y - p.y, 0, p.x - q.x));
	}

	static Material RailingMaterial()
	{
		// Caches the material in the static field; when the shader is missing, the method returns
		// null and leaves the cache empty, so the next call loads again.
		if (railing != null) return railing;
		var shader = Resources.Load<Shader>("Shaders/Railing");
		return shader != null ? railing = new Material(shader) { name = nameof(Railing) } : null;
	}

	/// <summary>
	/// Street-light posts along each roadway at least six metres wide, alternating sides, set back
	/// beyond the edge and facing into the street. Returns ground positions with the direction of the light.
	/// Posts near a crossing street or upon another carriageway are skipped. When mapped points place
	/// the feature, room is made for them and they are added; posts within a roadway are removed.
	/// </summary>
	public static List<(Vector3 foot, Vector3 arm)> StreetLightSpots(ArenaData arena, float spacing,
		float setback, bool mapped = false)
	{
		var spots = new List<(Vector3 foot, Vector3 arm)>();
		var streets = new SegmentGrid(arena.Roads, 32f);
		// The side is shared across roads and flips at every placed post, so alternation carries
		// on from one road to the next.
		int side = 1;
		foreach (var road in arena.Roads)
		{
			if (road.Width < 6f) continue;
			var half = road.Width / 2f;
			// `interval` is an absolute distance along the road, with the first post at half
			// spacing: spacing 30 gives posts at 15, 45, 75 and so on.
			var interval = spacing / 2f;
			var traversed = 0f;
			for (int k = 0; k + 1 < road.Points.Count; k++)
			{
				var from = Position(road.Points[k]);
				var end = Position(road.Points[k + 1]);
				var seg = Flat(end - from).magnitude;
				// A segment takes every post whose distance falls within it: a segment from 0 to
				// 20 takes 15, and the next from 20 to 50 takes 45.
				for (; interval <= traversed + seg; interval += spacing)
				{
					// Posts on bridges, tunnels or degenerate segments are still counted off by
					// the loop, so spacing holds, but the side does not flip for them.
					if (road.Segments[k] != RoadStructure.Surface || seg < 0.001f) continue;
					var at = Vector3.Lerp(from, end, (interval - traversed) / seg);
					var along = Flat(end - from).normalized;
					var across = new Vector3(along.z, 0, -along.x) * (side = -side);
					// The foot stands past the edge of the carriageway by `setback`, and its arm
					// points back across the road.
					var foot = at + across * (half + setback);
					// The post is skipped when another street crosses within 6 of the line, or
					// when the foot lies within 1.5 of a different road.
					if (streets.Crossed(at, along, road, 6f)) continue;
					if (streets.Near(foot, road, 1.5f)) continue;
					spots.Add((foot, -across));
				}
				traversed += seg;
			}
		}
		if (mapped)
		{
			// Mapped lamps clear computed posts within half the spacing, and mapped lamps off any
			// road face forward.
			var marks = MapSpots(arena, streets, PointKind.Lamp, setback);
			MakeRoom(spots, spot => spot.foot, spots.Count, marks, spacing * 0.5f);
			spots.AddRange(marks.Select(spot => (spot.At, spot.OnRoad ? spot.Face : Vector3.forward)));
		}
		// The final filter also removes any mapped lamp that lies within a roadway.
		spots.RemoveAll(spot => InRoadway(arena, spot.foot, SlabLift));
		return spots;
	}
}
}
