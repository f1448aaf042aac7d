/*
 * Recursively splits a set of Clipper paths into quarters of its cell, yielding each piece paired
 * with either Clipped output or a Clipper triangulation. Unholed pieces stop splitting when Short
 * rejects their clipped result, and holed pieces are triangulated once depth reaches 4.
 */
using Clipper2Lib;
using System;
using System.Collections.Generic;

namespace Cyviro.World;

public sealed partial class RoadMesh {
    private enum Painted : int { Asphalt = 0, Sidewalk = 1, Kerb = 2 }

    private IEnumerable<(Paths64, Paths64)> Triangles(Paths64 part, Rect64 cell, int depth) {
        // A single path is never dropped here, whatever its Net.
        if (part.Count >= 2 && Math.Abs(Net(part)) <= Scale) {
            yield break;
        }
        if (!Holed(part)) {
            Paths64 clipped = Clipped(part);
            if (!Short(part, clipped) || depth >= 4) {
                yield return (part, clipped);
                yield break;
            }
        } else if (depth >= 4) {
            Paths64 solution;
            try {
                // Falls back to Clipped on a non-success result, a Short result or an exception,
                // and every holed piece reaching this depth counts toward failed.
                if (Clipper.Triangulate(part, out solution, true) != TriangulateResult.success || Short(part, solution)) {
                    solution = Clipped(part);
                }
            } catch (InvalidOperationException) {
                solution = Clipped(part);
            }
            failed++;
            yield return (part, solution);
            yield break;
        }
        // Integer halving, so left 0 and right 7 give midX 3; neighbouring quarters share that
        // edge.
        long midX = (cell.left + cell.right) / 2;
        long midY = (cell.top + cell.bottom) / 2;
        Rect64[] quarters = new Rect64[4]
        {
            new Rect64(cell.left, cell.top, midX, midY),
            new Rect64(midX, cell.top, cell.right, midY),
            new Rect64(cell.left, midY, midX, cell.bottom),
            new Rect64(midX, midY, cell.right, cell.bottom)
        };
        foreach (Rect64 rect in quarters) {
            Paths64 paths = Clip(rect, part);
            if (paths.Count == 0) {
                continue;
            }
            // Starting from depth 0, at most 256 leaf cells result.
            foreach (var item in Triangles(paths, rect, depth + 1)) {
                yield return item;
            }
        }
    }
}
