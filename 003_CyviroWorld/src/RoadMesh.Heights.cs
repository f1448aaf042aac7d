/*
 * Builds gridded height fields for the road mesh and answers height and surface queries against
 * them and against the chunk triangle meshes. Solve samples raw heights and owners chunk by chunk
 * onto a one-metre grid, adds ghost cells beside the sampled area, hands everything to Plate, then
 * groups solved cells into regions and fills nearby gaps with fitted planes. At blends a Field
 * around a point, and HeightAt, Solved and LevelOn read the ground and below fields through it.
 * SurfaceAt and LevelAt instead search triangles through per-chunk bucket indexes that TrianglesAt
 * builds lazily and discards whenever the chunk lists change size.
 */
using Clipper2Lib;
using Cyviro.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Cyviro.World;

public sealed partial class RoadMesh {
  // Samples the raw heights of every metre cell inside the covered area, fills gaps next to it with
  // ghost cells, plates the result and fills unsolved cells with a plane fitted to their region.
  private Field Solve(
    Func<Rect64, Paths64> within, Action<Rect64> enter, Func<Point64, float> rawOf, Func<Point64, int> ownerOf,
    Func<Point64, double> weightOf, string name,
    bool membrane = false, Func<double, double, bool> open = null,
    double reach = 16, double tall = 4, bool ghosts = true) {
    var clock = Stopwatch.StartNew();
    var (minX, minZ, maxX, maxZ) = Extent();
    // The origin is a whole metre pulled back four metres, and five extra cells pad the far side:
    // minX 10.3 and maxX 20.7 give ox 6 and nx 15 + 5 = 20, spanning 6 to 25.
    double ox = Math.Floor(minX) - 4, oz = Math.Floor(minZ) - 4;
    int nx = (int)Math.Ceiling(maxX - ox) + 5, nz = (int)Math.Ceiling(maxZ - oz) + 5;
    // The grid is x-major: cell = ix * nz + iz, decoded the same way by the flood fill below.
    var raw = new float[nx * nz];
    var owner = new int[nx * nz];
    var weight = new float[nx * nz];
    // NaN marks a cell that was never sampled and owner -1 marks no owner; weight stays 1 when no
    // weightOf is given.
    for (int i = 0; i < raw.Length; i++) {
      raw[i] = float.NaN;
      owner[i] = -1;
      weight[i] = 1f;
    }
    for (double cx = Math.Floor(ox / Chunk) * Chunk; cx < ox + nx; cx += Chunk) {
      for (double cz = Math.Floor(oz / Chunk) * Chunk; cz < oz + nz; cz += Chunk) {
        Paths64 inside = within(Square(cx - 1, cz - 1, cx + Chunk + 1, cz + Chunk + 1));
        if (inside.Count == 0) {
          continue;
        }
        // enter runs only for chunks where within returned paths, and before any rawOf or ownerOf
        // call for that chunk's cells.
        enter(Square(cx - 2, cz - 2, cx + Chunk + 2, cz + Chunk + 2));
        // Because ox is a whole number, Ceiling(cx - ox) is the first index whose coordinate is at
        // or past cx, so each cell is sampled by exactly one chunk.
        for (int ix = Math.Max(0, (int)Math.Ceiling(cx - ox)); ix < nx && ox + ix < cx + Chunk; ix++) {
          for (int iz = Math.Max(0, (int)Math.Ceiling(cz - oz)); iz < nz && oz + iz < cz + Chunk; iz++) {
            Point64 point = At(ox + ix, oz + iz);
            if (!On(inside, point)) {
              continue;
            }
            int cell = ix * nz + iz;
            raw[cell] = rawOf(point);
            owner[cell] = ownerOf(point);
            if (weightOf != null) {
              weight[cell] = (float)weightOf(point);
            }
          }
        }
      }
    }

    var ghost = new bool[nx * nz];
    // Ghost values are written to raw while neighbours are read from this copy, so one ghost never
    // feeds another and the scan order doesn't matter.
    var known = (float[])raw.Clone();
    if (ghosts) {
      for (int ix = 0; ix < nx; ix++) {
        for (int iz = 0; iz < nz; iz++) {
          int cell = ix * nz + iz;
          if (!float.IsNaN(known[cell])) {
            continue;
          }
          // The nearest sampled cell in the 5 by 5 window wins by squared distance; the strict
          // comparison keeps the first one found in scan order on ties.
          int nearest = -1, nearestDistance = int.MaxValue;
          for (int dx = -2; dx <= 2; dx++) {
            for (int dz = -2; dz <= 2; dz++) {
              int jx = ix + dx, jz = iz + dz;
              if (jx >= 0 && jz >= 0 && jx < nx && jz < nz && !float.IsNaN(known[jx * nz + jz]) && dx * dx + dz * dz < nearestDistance) {
                nearest = jx * nz + jz;
                nearestDistance = dx * dx + dz * dz;
              }
            }
          }
          // Cells with no sampled cell within two metres, or whose nearest has owner -2, stay
          // unsampled.
          if (nearest < 0 || owner[nearest] == -2) {
            continue;
          }
          if (open != null && open(ox + ix, oz + iz)) {
            continue;
          }
          double sum = 0, total = 0;
          for (int dx = -2; dx <= 2; dx++) {
            for (int dz = -2; dz <= 2; dz++) {
              int jx = ix + dx, jz = iz + dz;
              if (jx < 0 || jz < 0 || jx >= nx || jz >= nz || float.IsNaN(known[jx * nz + jz])) {
                continue;
              }
              int other = jx * nz + jz;
              // Each neighbour is weighted by Fade of its height gap to the nearest sample, so
              // samples at a very different level drop out when the weight is zero or less.
              double fade = Fade(Math.Abs(known[other] - known[nearest]), 1);
              if (fade <= 0 || owner[other] == -2) {
                continue;
              }
              int first = owner[other], second = owner[nearest];
              // A neighbour is left out only when both owners are set, they differ, and at least
              // one of them is in apart.
              if (first < 0 || second < 0 || first == second || !apart.Contains(first) && !apart.Contains(second)) {
                sum += fade * known[other];
                total += fade;
              }
            }
          }
          raw[cell] = (float)(sum / total);
          // Ghost cells carry WalkFree weight and a ghost flag; the flag keeps them out of the
          // most-moved figure below.
          weight[cell] = WalkFree;
          ghost[cell] = true;
        }
      }
    }
    Gates[name + " setup ms"] = clock.ElapsedMilliseconds;

    clock.Restart();
    // In the result, index[i] below zero means the cell was not solved; otherwise change[index[i]]
    // is the shift added to its raw height.
    PlateResult plate = Plate(raw, owner, weight, ghost, nx, nz, reach, membrane, 0, tall);
    int[] index = plate.Index;
    double[] change = plate.Change;
    var joined = plate.Joined;
    Gates[name + " cg ms"] = clock.ElapsedMilliseconds;
    Gates[name + " solved metres"] = plate.Count;
    Gates[name + " solve rounds"] = plate.Rounds;

    var level = new float[nx * nz];
    var region = new int[nx * nz];
    double moved = 0;
    for (int i = 0; i < raw.Length; i++) {
      region[i] = -1;
      // Unsolved cells get NaN here, so later reads must check index or region first.
      level[i] = index[i] < 0 ? float.NaN : (float)(raw[i] + change[index[i]]);
      if (index[i] >= 0 && !ghost[i]) {
        moved = Math.Max(moved, Math.Abs(change[index[i]]));
      }
    }
    Gates[name + " most moved m"] = (float)moved;

    // Regions: solved cells the plate keeps joined to each other.
    int regions = 0;
    var stack = new Stack<int>();
    var steps = new[] { (1, 0), (-1, 0), (0, 1), (0, -1) };
    // This is a depth-first fill with an explicit stack over the four side neighbours, using the
    // plate's joined test; region numbers run from 0 with no gaps.
    for (int i = 0; i < raw.Length; i++) {
      if (index[i] < 0 || region[i] >= 0) {
        continue;
      }
      region[i] = regions;
      stack.Push(i);
      while (stack.Count > 0) {
        int cell = stack.Pop();
        int ix = cell / nz, iz = cell % nz;
        foreach (var (dx, dz) in steps) {
          int jx = ix + dx, jz = iz + dz;
          if (jx < 0 || jz < 0 || jx >= nx || jz >= nz) {
            continue;
          }
          int next = jx * nz + jz;
          if (region[next] < 0 && joined(cell, next)) {
            region[next] = regions;
            stack.Push(next);
          }
        }
      }
      regions++;
    }

    // Unsolved cells take the plane fitted through the nearest region's cells around them.
    var filled = (float[])level.Clone();
    var filledRegion = (int[])region.Clone();
    for (int ix = 0; ix < nx; ix++) {
      for (int iz = 0; iz < nz; iz++) {
        int cell = ix * nz + iz;
        if (index[cell] >= 0) {
          continue;
        }
        // This takes the region of the nearest solved cell within two metres; a cell with none
        // keeps NaN and region -1 in the result.
        int nearest = -1, nearestDistance = int.MaxValue;
        for (int dx = -2; dx <= 2; dx++) {
          for (int dz = -2; dz <= 2; dz++) {
            int jx = ix + dx, jz = iz + dz;
            if (jx >= 0 && jz >= 0 && jx < nx && jz < nz && index[jx * nz + jz] >= 0 && dx * dx + dz * dz < nearestDistance) {
              nearest = region[jx * nz + jz];
              nearestDistance = dx * dx + dz * dz;
            }
          }
        }
        if (nearest < 0) {
          continue;
        }
        // These are the least-squares plane sums over the 7 by 7 window, restricted to the chosen
        // region and measured in offsets from this cell.
        double n = 0, sx = 0, sz = 0, sxx = 0, sxz = 0, szz = 0, sy = 0, sxy = 0, szy = 0;
        for (int dx = -3; dx <= 3; dx++) {
          for (int dz = -3; dz <= 3; dz++) {
            int jx = ix + dx, jz = iz + dz;
            if (jx >= 0 && jz >= 0 && jx < nx && jz < nz && region[jx * nz + jz] == nearest) {
              double y = level[jx * nz + jz];
              n++;
              sx += dx;
              sz += dz;
              sxx += dx * dx;
              sxz += dx * dz;
              szz += dz * dz;
              sy += y;
              sxy += dx * y;
              szy += dz * y;
            }
          }
        }
        filled[cell] = (float)Fitted(n, sx, sz, sxx, sxz, szz, sy, sxy, szy);
        filledRegion[cell] = nearest;
      }
    }
    return new Field { Ox = ox, Oz = oz, Nx = nx, Nz = nz, Level = filled, Region = filledRegion };
  }

  private float Solved(Point64 p) {
    // Point coordinates are divided by Scale to get metres; when the ground field has no answer
    // the raw height is returned unchanged.
    float raw = Raw(p);
    return HeightAt(p.X / Scale, p.Y / Scale, raw, out float height) ? height : raw;
  }

  public bool HeightAt(double px, double pz, float near, out float height) {
    return At(ground, px, pz, near, out height);
  }

  // The ground a point at (px, pz) stands on: a quadratic B-spline blend over the three by three cells
  // around the point, once per solved centre among them, counting only cells within a metre of that
  // centre. The blend nearest 'near' wins; without any, the height stays 'near'.
  private static bool At(Field field, double px, double pz, float near, out float height) {
    height = near;
    if (field == null) {
      return false;
    }
    int nz = field.Nz;
    float[] level = field.Level;
    int[] region = field.Region;
    double gx = px - field.Ox, gz = pz - field.Oz;
    // The point is rounded to its nearest cell, and the whole 3 by 3 block around it must lie
    // inside the grid.
    int ix = (int)Math.Round(gx), iz = (int)Math.Round(gz);
    if (ix < 1 || iz < 1 || ix + 1 >= field.Nx || iz + 1 >= nz) {
      return false;
    }
    double fx = gx - ix, fz = gz - iz;
    // These are the quadratic B-spline weights for an offset between -0.5 and 0.5, and each triple
    // sums to 1: an offset of 0 gives 0.125, 0.75, 0.125, and 0.5 gives 0, 0.5, 0.5.
    double[] wx = { 0.5 * (0.5 - fx) * (0.5 - fx), 0.75 - fx * fx, 0.5 * (0.5 + fx) * (0.5 + fx) };
    double[] wz = { 0.5 * (0.5 - fz) * (0.5 - fz), 0.75 - fz * fz, 0.5 * (0.5 + fz) * (0.5 + fz) };
    double best = double.NaN, bestDistance = double.MaxValue;
    for (int q = 0; q < 9; q++) {
      int centre = (ix + q / 3 - 1) * nz + iz + q % 3 - 1;
      if (region[centre] < 0) {
        continue;
      }
      double sum = 0, total = 0;
      for (int a = 0; a < 3; a++) {
        for (int b = 0; b < 3; b++) {
          int cell = (ix + a - 1) * nz + iz + b - 1;
          // Cells more than a metre from the centre's level are left out, so a blend across a step
          // doesn't mix the upper and lower surfaces.
          if (region[cell] >= 0 && !(Math.Abs(level[cell] - level[centre]) > 1)) {
            sum += wx[a] * wz[b] * level[cell];
            total += wx[a] * wz[b];
          }
        }
      }
      // Renormalising by total keeps the blend a weighted mean when some cells are skipped; a
      // near-zero total is ignored rather than divided by.
      if (total < 1e-6) {
        continue;
      }
      double value = sum / total;
      // The strict comparison keeps the earlier centre when two blends are equally close to near.
      if (Math.Abs(value - near) < bestDistance) {
        best = value;
        bestDistance = Math.Abs(value - near);
      }
    }
    if (double.IsNaN(best)) {
      return false;
    }
    height = (float)best;
    return true;
  }

  // The level a wheel rests at over one road-graph segment: the solved field nearest the network's
  // estimate, within four metres of it. Roads off the ground layer or on a special segment only read
  // the field below. No field close enough falls back to the network's estimate.
  public float LevelOn(ArenaRoad road, int segment, float t) {
    float network = this.network.LevelOn(road, segment, t);
    Point3 a = road.Points[segment], b = road.Points[segment + 1];
    // The road point is linearly interpolated between the segment's ends at t.
    double x = a.X + (b.X - a.X) * t, z = a.Z + (b.Z - a.Z) * t;
    float best = network;
    // A field is accepted only within four metres, and each accepted one narrows the limit; with
    // <=, a later field wins ties. For example, a network level of 10, ground at 12.5 and below at
    // 9 yield 12.5 first, then 9.
    double bestDistance = 4;
    Field[] fields = road.Layer != 0 || road.Segments[segment] != default ? new[] { below } : new[] { ground, below };
    foreach (Field field in fields) {
      if (At(field, x, z, network, out float height) && Math.Abs(height - network) <= bestDistance) {
        bestDistance = Math.Abs(height - network);
        best = height;
      }
    }
    return best;
  }

  private int OwnerAt(Point64 p) {
    double x = p.X / Scale, z = p.Y / Scale;
    double bestDistance = double.MaxValue;
    int best = -1;
    // An entry counts when p is inside or on any of its paths.
    foreach (var (paths, owner) in here) {
      bool inside = false;
      foreach (Path64 path in paths) {
        if (Clipper.PointInPolygon(p, path) != PointInPolygonResult.IsOutside) {
          inside = true;
          break;
        }
      }
      if (!inside) {
        continue;
      }
      // An owner number past the link list is returned at once, skipping any distance comparison.
      if (owner >= network.Links.Count) {
        return owner;
      }
      RoadNetwork.Link link = network.Links[owner];
      // Only segments whose entry equals default are measured, so a link with none never wins. The
      // result is the containing link with the nearest such segment, or -1.
      for (int i = 0; i + 1 < link.Line.Count; i++) {
        if (link.Segments[i] != default) {
          continue;
        }
        double distance = RoadNetwork.Distance(x, z, link.Line[i].X, link.Line[i].Z, link.Line[i + 1].X, link.Line[i + 1].Z, out _);
        if (distance < bestDistance) {
          best = owner;
          bestDistance = distance;
        }
      }
    }
    return best;
  }

  public RoadSurface SurfaceAt(float x, float y, float z) {
    List<(Piece, int)> triangles = TrianglesAt(surfaceIndex, x, z, false);
    if (triangles == null) {
      return RoadSurface.Unknown;
    }
    RoadSurface surface = RoadSurface.Unknown;
    // Only triangles within 1.5 metres vertically are considered; with the negated test, a later
    // triangle wins an exact tie.
    float nearest = 1.5f;
    foreach (var (piece, first) in triangles) {
      if (LevelInside(piece, first, x, z, out float level) && !(Math.Abs(level - y) > nearest)) {
        nearest = Math.Abs(level - y);
        surface = PaintedSurface(piece, piece.Triangles[first]);
      }
    }
    return surface;
  }

  public bool LevelAt(float x, float y, float z, out float level) {
    level = y;
    // Unlike SurfaceAt, this search also covers sidewalk and ground pieces. The >= test keeps the
    // earlier triangle on ties, and the result is true when any triangle contains the point.
    List<(Piece, int)> triangles = TrianglesAt(levelIndex, x, z, true);
    if (triangles == null) {
      return false;
    }
    float nearest = float.MaxValue;
    foreach (var (piece, first) in triangles) {
      if (LevelInside(piece, first, x, z, out float found) && !(Math.Abs(found - y) >= nearest)) {
        nearest = Math.Abs(found - y);
        level = found;
      }
    }
    return nearest < float.MaxValue;
  }

  private List<(Piece, int)> TrianglesAt(Dictionary<(int, int), List<(Piece, int)>[]> index, float x, float z, bool all) {
    // The caches are rebuilt only when a chunk list changes size, and both triangle indexes are
    // cleared with them because their buckets point into the old pieces.
    if (surfaceChunks == null || surfaceChunks.Count != Chunks.Count || groundChunks.Count != Grounds.Count) {
      surfaceChunks = new Dictionary<(int, int), ChunkMesh>();
      foreach (ChunkMesh chunk in Chunks) {
        surfaceChunks[(chunk.X, chunk.Z)] = chunk;
      }
      groundChunks.Clear();
      foreach (ChunkMesh chunk in Grounds) {
        groundChunks[(chunk.X, chunk.Z)] = chunk;
      }
      surfaceIndex.Clear();
      levelIndex.Clear();
    }
    int cx = (int)Math.Floor(x / Chunk), cz = (int)Math.Floor(z / Chunk);
    surfaceChunks.TryGetValue((cx, cz), out ChunkMesh surface);
    // Ground chunks are looked up only for the all-pieces index.
    ChunkMesh groundChunk = all && groundChunks.TryGetValue((cx, cz), out ChunkMesh found) ? found : null;
    if (surface == null && groundChunk == null) {
      return null;
    }
    // Each index holds one bucket array per chunk, built on first use; surfaceIndex and levelIndex
    // are kept apart because they cover different piece sets.
    if (!index.TryGetValue((cx, cz), out var cells)) {
      var pieces = new List<Piece>();
      if (surface != null) {
        pieces.AddRange(all ? new[] { surface.Asphalt, surface.Under, surface.Sidewalk } : new[] { surface.Asphalt, surface.Under });
      }
      if (groundChunk != null) {
        pieces.Add(groundChunk.Ground);
      }
      index[(cx, cz)] = cells = SurfaceCellsOf(cx, cz, pieces);
    }
    // A bucket with no triangles is null, which callers treat the same as no chunk.
    return cells[SurfaceCell(x, cx) * SurfaceCells + SurfaceCell(z, cz)];
  }

  private static RoadSurface PaintedSurface(Piece piece, int vertex) {
    // A piece whose Marks list doesn't reach this vertex reads as plain asphalt.
    if (vertex >= piece.Marks.Count) {
      return RoadSurface.Asphalt;
    }
    float mark = piece.Marks[vertex].Item1;
    // The mark is read in bands around whole numbers: above 3.5 sett, above 2.5 paving (the stone
    // marks 4 and 3). Below that it is asphalt: 1 only flags an unmarked street or junction.
    if (mark > 3.5f) {
      return RoadSurface.Sett;
    }
    if (mark > 2.5f) {
      return RoadSurface.Paving;
    }
    return RoadSurface.Asphalt;
  }

  private static bool LevelInside(Piece piece, int first, float x, float z, out float level) {
    level = 0f;
    List<Point3> vertices = piece.Vertices;
    Point3 a = vertices[piece.Triangles[first]];
    Point3 b = vertices[piece.Triangles[first + 1]];
    Point3 c = vertices[piece.Triangles[first + 2]];
    // This is twice the signed area in the x-z plane; near-flat or vertical triangles return false
    // rather than divide by almost zero.
    double area = (double)(b.X - a.X) * (c.Z - a.Z) - (double)(b.Z - a.Z) * (c.X - a.X);
    if (Math.Abs(area) < 1e-9) {
      return false;
    }
    // u and v are the barycentric weights of a and b. The small negative tolerance lets a point on
    // a shared edge count in both triangles, so there is no gap between them.
    double u = ((double)(b.X - x) * (c.Z - z) - (double)(b.Z - z) * (c.X - x)) / area;
    double v = ((double)(c.X - x) * (a.Z - z) - (double)(c.Z - z) * (a.X - x)) / area;
    double w = 1 - u - v;
    if (u < -1e-6 || v < -1e-6 || w < -1e-6) {
      return false;
    }
    level = (float)(u * a.Y + v * b.Y + w * c.Y);
    return true;
  }

  private static List<(Piece, int)>[] SurfaceCellsOf(int cx, int cz, List<Piece> pieces) {
    var cells = new List<(Piece, int)>[SurfaceCells * SurfaceCells];
    foreach (Piece piece in pieces) {
      List<Point3> vertices = piece.Vertices;
      for (int i = 0; i + 2 < piece.Triangles.Count; i += 3) {
        Point3 a = vertices[piece.Triangles[i]];
        Point3 b = vertices[piece.Triangles[i + 1]];
        Point3 c = vertices[piece.Triangles[i + 2]];
        // Each triangle goes into every bucket its x-z bounding box touches, stored as its piece
        // and first index. Boxes reaching past the chunk are clamped into the edge buckets.
        int x0 = SurfaceCell(Math.Min(a.X, Math.Min(b.X, c.X)), cx);
        int x1 = SurfaceCell(Math.Max(a.X, Math.Max(b.X, c.X)), cx);
        int z0 = SurfaceCell(Math.Min(a.Z, Math.Min(b.Z, c.Z)), cz);
        int z1 = SurfaceCell(Math.Max(a.Z, Math.Max(b.Z, c.Z)), cz);
        for (int sx = x0; sx <= x1; sx++) {
          for (int sz = z0; sz <= z1; sz++) {
            (cells[sx * SurfaceCells + sz] ??= new List<(Piece, int)>()).Add((piece, i));
          }
        }
      }
    }
    return cells;
  }

  private static int SurfaceCell(float at, int chunk) {
    // The offset into the chunk is divided by the bucket width and clamped to 0 to SurfaceCells -
    // 1, so a point just outside the chunk lands in the edge bucket.
    return Math.Max(0, Math.Min(SurfaceCells - 1, (int)Math.Floor((at - chunk * Chunk) / (Chunk / SurfaceCells))));
  }
}
