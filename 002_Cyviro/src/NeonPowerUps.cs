/*
 * Turns a power-up id into a cached neon emblem mesh. Sign looks the id up in a cache; on a miss
 * it picks the id's strokes, each a point list on the 64-px glyph square, and passes them to
 * NeonTubes.Strokes to be swept into tubes. The helpers build those point lists. Poly and Arc
 * sample straight runs and arcs with NeonTubes.Line and Bend, then add their own end point. Cubic
 * samples a Bézier curve but leaves its end point off. Join concatenates pieces, and Trimmed drops
 * points from both ends. Every coordinate first goes through P, so each emblem comes out centred
 * on the origin with y pointing up.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    // The held power-up's emblem as neon: a short list of strokes, each its own tube,
    // drawn on a square of glyph pixels.
    public static class NeonPowerUps
    {
        // The emblems' square, in glyph pixels.
        public const float Box = 64f;

        /// <summary>
        /// NeonTubes receives half of this value as the tube radius.
        /// </summary>
        const float Tube = 4.2f; // tube diameter in glyph pixels
        /// <summary>
        /// Keyed by id and static, so a mesh built once is reused for as long as the class lives; a
        /// null id shares the "" entry.
        /// </summary>
        static readonly Dictionary<string, Mesh> made = new();

        /// <summary>One mesh per power-up, built on first use and cached.</summary>
        public static Mesh Sign(string powerUpId)
        {
            var id = powerUpId ?? "";
            // The `&& sign` check uses Unity's Object truth test, so a cached mesh that has been
            // destroyed counts as a miss and is rebuilt, replacing the entry.
            if (made.TryGetValue(id, out var sign) && sign)
                return sign;
            // The seed depends only on the id's length, so ids of equal length get the same
            // wobble. For example, "Pulse" gives 5 * 7 + 3 = 38. NeonTubes.Strokes then adds 7 for
            // each stroke index.
            sign = NeonTubes.Strokes(Strokes(id), Tube, id.Length * 7 + 3, "Neon " + id);
            made[id] = sign;
            return sign;
        }

        /// <summary>
        /// Any id without its own arm, including "" from a null, falls through to the shield. Arc
        /// angles are degrees in the y-up space, measured counter-clockwise from +x, and may go
        /// past 360 or run downward. For example, Disrupter's arc runs from 131.6 to 408.4, a sweep
        /// of 276.8 degrees, which leaves its gap around 90 degrees, at the top where the vertical
        /// stroke stands.
        /// </summary>
        static List<List<Vector2>> Strokes(string id) => id switch
        {
            "Overdrive" => new()
            {
                // The lightning bolt, drawn without lifting.
                Poly(P(34.6f, 17), P(36, 8), P(16, 36), P(31, 36), P(27, 56), P(48, 27), P(33, 27), P(34.1f, 20))
            },
            "Rammer" => new()
            {
                Poly(P(8, 32), P(40, 32)), Poly(P(26, 16), P(42, 32), P(26, 48)), Poly(P(52, 10), P(52, 54))
            },
            "Boost Refill" => new() { Poly(P(18, 30), P(32, 16), P(46, 30)), Poly(P(18, 46), P(32, 32), P(46, 46)) },
            "Disrupter" => new() { Poly(P(32, 8), P(32, 30)), Arc(P(32, 32.3f), 20f, 131.6f, 408.4f) },
            "Pulse" => new()
            {
                Arc(P(32, 32), 5, 120, 420), Arc(P(32, 32), 16, 100, 440),
                Arc(P(32, 32), 26.7f, 75, 15), Arc(P(32, 32), 26.7f, -15, -75),
                Arc(P(32, 32), 26.7f, -105, -165), Arc(P(32, 32), 26.7f, 165, 105)
            },
            "Seeker" => new()
            {
                Arc(P(32, 32), 20, 55, 395), Arc(P(32, 32), 4.5f, 120, 420),
                Poly(P(32, 6), P(32, 14)), Poly(P(32, 50), P(32, 58)),
                Poly(P(6, 32), P(14, 32)), Poly(P(50, 32), P(58, 32))
            },
            "Slick" => new()
            {
                // The outline loses two points at each end, leaving its tip open.
                Trimmed(Join(Cubic(P(32, 6), P(44, 21), P(51, 30), P(51, 39)), Arc(P(32, 39), 19, 0, -180),
                    Cubic(P(13, 39), P(13, 30), P(20, 21), P(32, 6)))),
                Arc(P(32, 40), 9, 180, 270)
            },
            "Thrusters" => new()
            {
                Poly(P(32, 37), P(38, 37), P(38, 23), P(47, 23), P(32, 8), P(17, 23), P(26, 23), P(26, 37), P(29.5f, 37)),
                Poly(P(18, 44), P(14, 56)), Poly(P(32, 45), P(32, 58)), Poly(P(46, 44), P(50, 56))
            },
            "Mirror" => new()
            {
                Poly(P(46, 8), P(46, 56)), Poly(P(46, 18), P(53, 11)), Poly(P(46, 34), P(53, 27)), Poly(P(46, 50), P(53, 43)),
                Poly(P(8, 14), P(38, 32), P(10.6f, 48.4f)), Poly(P(19, 50), P(8, 50), P(13, 40))
            },
            "Decoy" => new()
            {
                // Ghost: outline first, then the eyes.
                Join(Poly(P(14, 53), P(14, 28)), Arc(P(32, 28), 18, 180, 0), Poly(P(50, 28), P(50, 56), P(44, 50), P(38, 56),
                    P(32, 50), P(26, 56), P(20, 50), P(17, 53))),
                Poly(P(26, 25), P(26, 32)), Poly(P(38, 25), P(38, 32))
            },
            "Anchor" => new()
            {
                // Anchor: ring, shaft, stock, the curved arms and the fluke tips.
                Arc(P(32, 12), 5, -60, 240), Poly(P(32, 19), P(32, 52)), Poly(P(22, 26), P(42, 26)),
                Join(Cubic(P(10.3f, 40.5f), P(12.2f, 50.5f), P(21, 56), P(32, 56)), Cubic(P(32, 56), P(43, 56), P(51.8f, 50.5f), P(53.7f, 40.5f)), new List<Vector2> { P(53.7f, 40.5f) }),
                Poly(P(6.5f, 45.2f), P(10, 38), P(15.6f, 43.7f)), Poly(P(57.5f, 45.2f), P(54, 38), P(48.4f, 43.7f))
            },
            "Repair" => new()
            {
                Poly(P(14, 50), P(31, 33)),
                // The wrench's head: one loop, trimmed at both ends.
                Trimmed(Join(Cubic(P(33, 31), P(29, 23), P(33, 12), P(44, 11)),
                    Poly(P(44, 11), P(39, 18), P(42, 22), P(48, 22), P(53, 17)),
                    Cubic(P(53, 17), P(54, 28), P(44, 34), P(33, 31))))
            },
            "Mine" => new()
            {
                // Hub and eight arms.
                Arc(P(32, 32), 12, 32, 373), Poly(P(32, 9), P(32, 16)), Poly(P(32, 48), P(32, 55)),
                Poly(P(9, 32), P(16, 32)), Poly(P(48, 32), P(55, 32)), Poly(P(16, 16), P(21, 21)),
                Poly(P(43, 43), P(48, 48)), Poly(P(48, 16), P(43, 21)), Poly(P(21, 43), P(16, 48))
            },
            "Magnet" => new() { Join(Poly(P(18, 12), P(18, 34)), Arc(P(32, 34), 14, 180, 360), Poly(P(46, 34), P(46, 12))), Poly(P(13, 12), P(23, 12)), Poly(P(41, 12), P(51, 12)) },
            // Head outline, then the handle.
            "Sledgehammer" => new() { Poly(P(34, 10), P(50, 10), P(50, 25), P(14, 25), P(14, 10), P(30, 10)), Poly(P(32, 25), P(32, 56)) },
            // Shield with a tick.
            _ => new()
            {
                Join(Poly(P(42, 11.5f), P(52, 15), P(52, 31)), Cubic(P(52, 31), P(52, 44), P(43, 53), P(32, 57)),
                    Cubic(P(32, 57), P(21, 53), P(12, 44), P(12, 31)),
                    Poly(P(12, 31), P(12, 15), P(32, 8), P(39.5f, 10.6f))),
                Poly(P(24, 32), P(30, 38), P(41, 26))
            }
        };

        // Pixels from the glyph's top-left into the builder's centre-relative y-up space.
        static Vector2 P(float x, float y) => new(x - 32f, 32f - y);

        // Straight runs through the corners, ending on the last one.
        static List<Vector2> Poly(params Vector2[] corners)
        {
            // Line adds a run's start but not its end, so each corner is written once and only the
            // final corner is appended after the loop. A single corner gives a one-point list.
            var points = new List<Vector2>();
            for (var i = 0; i + 1 < corners.Length; i++)
                NeonTubes.Line(points, corners[i], corners[i + 1]);
            points.Add(corners[corners.Length - 1]);
            return points;
        }

        /// <summary>
        /// Bend stops short of the end angle, so that point is computed and appended here. A `from`
        /// larger than `to` sweeps clockwise.
        /// </summary>
        static List<Vector2> Arc(Vector2 centre, float radius, float from, float to)
        {
            var points = new List<Vector2>();
            NeonTubes.Bend(points, centre, radius, from, to);
            points.Add(centre + new Vector2(Mathf.Cos(to * Mathf.Deg2Rad), Mathf.Sin(to * Mathf.Deg2Rad)) * radius);
            return points;
        }

        /// <summary>
        /// Pieces are appended unchanged. Where a Poly or Arc ends on the point the next piece
        /// starts from, that point appears twice. Cubic pieces leave their end out, which is why
        /// the Anchor stroke appends its closing point as a one-point list.
        /// </summary>
        static List<Vector2> Join(params List<Vector2>[] parts)
        {
            var points = new List<Vector2>();
            foreach (var part in parts)
                points.AddRange(part);
            return points;
        }

        /// <summary>
        /// Drops the first two and last two points, so the list needs at least four. In Slick the
        /// outline starts and ends at P(32, 6), and trimming opens a small gap at that tip.
        /// </summary>
        static List<Vector2> Trimmed(List<Vector2> points) => points.GetRange(2, points.Count - 4);

        static List<Vector2> Cubic(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            var points = new List<Vector2>();
            Cubic(points, a, b, c, d);
            return points;
        }

        // Points along a cubic Bézier; its end point is left to the next piece.
        const int Steps = 18;

        /// <summary>
        /// Adds exactly Steps points at t = i / 18 for i = 0..17, so t stops at 17/18 and d itself
        /// is never added.
        /// </summary>
        static void Cubic(List<Vector2> points, Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            for (var i = 0; i < Steps; i++)
            {
                var t = i / (float)Steps;
                var u = 1 - t;
                // Bernstein form of the cubic: at t = 0 this gives a, and the weights on b and c
                // peak between the ends.
                points.Add(u * u * u * a + 3 * u * u * t * b + 3 * u * t * t * c + t * t * t * d);
            }
        }
    }
}
