/*
 * Merges pairs of one-way carriageways that share a name and run opposite ways side by side into
 * single two-way boulevards. MakeBoulevards first chains one-way pieces that continue end to end.
 * It then asks FindPair for the longest opposed run again and again, and hands each run to
 * Divided, stopping once none is found or its middle line is shorter than MinBoulevard. Divided
 * builds the middle line, width and median (through TrenchBetween and Spread), puts the boulevard
 * in place of the two ways, keeps their leftover ends as new ways, and moves ways that touched the
 * run onto the boulevard. Points are matched across ways by Key, and the tips that RunsOn records
 * are left where they are. Nearest, Foot, Beyond and Past do the plane geometry on X and Z.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyviro.World
{
	public sealed partial class RoadNetwork
	{
		/// <summary>
		/// Slack is added to the reach within which two ways may pair; Opposite is a cosine, so
		/// directions pair only when they are more than about 143 degrees apart.
		/// </summary>
		private const double Slack = 4;
		private const double Opposite = -0.8;
		private const double LeastMedian = 1;
		private const double LeastSide = 3;
		private const double MinBoulevard = 30;
		private const double ChainTurn = 30;
		private const double RampLeast = 2;
		private const double OffPoint = 0.2;
		private const double TrimEnd = 1;
		private const double EaseEnd = 20;
		private const double OpenRun = 3;
		private const double CoverStep = 1;
		private const double CoverLeast = 3;
		private const double CoverStub = 12;
		private const double MaxTurn = 45;
		private const double TurnSpan = 10;
		private const double TurnSlack = 3;
		private const double OnAsphalt = 0.1;
		private const double OverlapDepth = 0.25;
		private const double OverlapApart = 0.3;
		private const double Margin = 1;
		private const double MaxReach = 40;
		private const double Straight = 10;
		private const double Acute = 30;
		private const double ForkReach = 15;
		private const double MinStreet = 6;
		private const double MaxSpan = 45;
		private const double StepGate = 0.15;
		private const double GradeSlack = 0.005;
		private const double MaxBreak = 0.03;
		private StreetProfile profile;
		private Dictionary<ArenaRoad, List<Link>> linksOf;
		private Dictionary<(int, int), List<(Link way, int index, double t)>> segmentCells;
		private Dictionary<(int, int), List<JunctionArea>> junctionCells;
		private const double Fade = 2;
		/// <summary>
		/// ThreadStatic gives each thread its own copies of these arrays, and each copy starts out
		/// null.
		/// </summary>
		[ThreadStatic] private static double[] rises, weighs, inside, turns;
		private const double Bend = 0.03;
		private const double LeanBend = 0.02;
		private const double SweepReach = 0.45;
		private const double SweepTurn = 0.87;
		private const double SweptIsland = 1.5;
		private const double SweepLeft = 0.5;
		private const double SweepClose = 2;
		private const double SweptCrumb = 5;
		private const int SweepSamples = 14;
		private const float CrossingHalf = 2.5f;
		private const double CrossingNear = 40;
		private const double CrossingWiden = 4;
		private const double CrossingDepth = 40;
		private const double SpreadMost = 12, SpreadShare = 1;
		public const float Step = 1;
		private const float LeastHalf = 2, Taper = 1.5f, Cell = 16, MeetCut = 0.5f;
		private const double FitStep = 0.1, FitLeast = 0.25, FitInto = 0.1;
		private const float Bridge = 4;
		private const double Clear = 6.5;
		public const float Sidewalk = 2.6f, Curb = 0.3f;
		private const double BendTurn = 20, SnapSlack = 1, Parallel = 20;
		private const double SnapNode = 6;
		private const double CrossLevel = 2;
		private const double PortalReach = 30, Stub = 6, Loop = 30, KeptPiece = 15;

		/// <summary>
		/// Boulevards: two one-way ways of the same name running opposite ways side by side
		/// are merged, pair by pair, into one two-way way with a median between its halves.
		/// </summary>
		private void MakeBoulevards(List<Way> ways)
		{
			// Chaining first lets a carriageway stored as several pieces be paired along its whole
			// joined length, because FindPair compares whole ways.
			Chain(ways);
			// ways.Count is read again on every pass, and Divided removes b and may add leftover
			// pieces, so the bound moves; the break ends the loop once no long enough pair
			// remains.
			for (int n = 0; n < ways.Count; n++)
			{
				var pair = FindPair(ways);
				if (pair == null || Middle(pair.Value) < MinBoulevard) break;
				Divided(ways, pair.Value);
			}
		}

		/// <summary>
		/// Chain: one-way pieces of the same kind, layer and width that run on from one
		/// another's end without turning sharply are joined into one way.
		/// </summary>
		private static void Chain(List<Way> ways)
		{
			// Whole scans repeat until one joins nothing, so a chain of many pieces grows by one
			// piece per scan.
			bool grew = true;
			while (grew)
			{
				grew = false;
				foreach (var way in ways)
				{
					if (!way.OneWay || way.Points.Count < 2) continue;
					var end = Key(way.Points[way.Points.Count - 1]);
					// When several ways qualify, Find takes the first in list order; the width
					// test allows a difference of up to 0.05.
					Way next = ways.Find(w => !ReferenceEquals(w, way) && w.OneWay && w.Kind == way.Kind
						&& w.Layer == way.Layer && Math.Abs(w.Width - way.Width) < 0.05f
						&& Key(w.Points[0]).Equals(end) && w.Points.Count >= 2 && OnTurn(way, w) < ChainTurn);
					if (next == null) continue;
					// The joint point is skipped so it appears only once, keeping one segment per
					// pair of neighbouring points.
					way.Points.AddRange(next.Points.GetRange(1, next.Points.Count - 1));
					way.Segments.AddRange(next.Segments);
					way.Sources.AddRange(next.Sources);
					foreach (var name in next.Names) if (!way.Names.Contains(name)) way.Names.Add(name);
					ways.Remove(next);
					grew = true;
					// Leaving the foreach here avoids going on through a list that Remove has just
					// changed.
					break;
				}
			}
		}

		/// Width and median of a boulevard from its side width, the gap between its ways and
		/// the trench between them, never narrower than the wider of the two ways.
		private static (float side, float median) Spread(double side, double gap, double wide, double trench = 0)
		{
			// The median is the gap left after one side's width; for example, side 7 and gap 10
			// give median 3 and width 17.
			double median = gap - side;
			if (median < LeastMedian)
			{
				// For a median under LeastMedian, side 7 and gap 7.5 become side 6.5 and median 1,
				// so the width is 14.
				side = Math.Max(LeastSide, gap - 1);
				median = LeastMedian;
			}
			if (trench > 0 && trench + 0.6 > median)
			{
				// Moving the side by half the median's growth keeps 2*side+median equal to
				// gap+side unless LeastSide clamps it; side 7, gap 10 and trench 4 give median
				// 4.6, side 6.2, width still 17.
				double centre = (gap + side) / 2;
				median = trench + 0.6;
				side = Math.Max(LeastSide, centre - median / 2);
			}
			// The total width never drops below the value passed as wide, which Divided passes as
			// the wider way's width.
			return ((float)Math.Max(2 * side + median, wide), (float)median);
		}

		/// Degrees a way turns where it has come to an end and another begins (0 = straight on).
		private static double OnTurn(Way a, Way b)
		{
			// b's first point is taken to be a's last, so b.Points[1] gives b's direction away
			// from the joint.
			var p0 = a.Points[a.Points.Count - 2];
			var p1 = a.Points[a.Points.Count - 1];
			var p2 = b.Points[1];
			double v0x = p1.X - p0.X, v0z = p1.Z - p0.Z, v1x = p2.X - p1.X, v1z = p2.Z - p1.Z;
			double lengths = Math.Sqrt(v0x * v0x + v0z * v0z) * Math.Sqrt(v1x * v1x + v1z * v1z);
			// A zero-length segment gives 180 so the joint never passes ChainTurn; the clamp keeps
			// Acos in its domain despite rounding.
			return lengths < 1e-9 ? 180
				: Math.Acos(Math.Max(-1, Math.Min(1, (v0x * v1x + v0z * v1z) / lengths))) * 180 / Math.PI;
		}

		/// Length of the line midway between the paired run and the other way.
		private static double Middle((Way a, Way b, int from, int to, double gap) pair)
		{
			double length = 0;
			Point3? previous = null;
			// Each run point of a is paired with its foot on b, and the lengths between successive
			// midpoints, with Y set to 0, are added up.
			for (int i = pair.from; i <= pair.to; i++)
			{
				var p = pair.a.Points[i];
				var q = Foot(p.X, p.Z, pair.b.Points, out int s, out double t);
				var mid = new Point3((p.X + q.X) / 2f, 0f, (p.Z + q.Z) / 2f);
				if (previous.HasValue) length += Flat(previous.Value, mid);
				previous = mid;
			}
			return length;
		}

		private static bool SameName(Way a, Way b)
		{
			foreach (var name in a.Names)
				if (name != "" && b.Names.Contains(name)) return true;
			return false;
		}

		/// <summary>
		/// The longest run of one one-way way lying beside another of the same name that runs
		/// the opposite way, with the median gap between them.
		/// </summary>
		private static (Way a, Way b, int from, int to, double gap)? FindPair(List<Way> ways)
		{
			(Way a, Way b, int from, int to, double gap)? best = null;
			double longest = 0;
			// Ramps are found once per call and then looked up for every pair tried.
			var ramps = new Dictionary<Way, (int, int)>();
			foreach (var way in ways)
			{
				var ramp = RampDown(way, ways);
				if (ramp.HasValue) ramps[way] = ramp.Value;
			}
			foreach (var a in ways)
			{
				if (!a.OneWay) continue;
				foreach (var b in ways)
				{
					// Every ordered pair is tried, so (a, b) and (b, a) both compete and the
					// longer run wins.
					if (ReferenceEquals(b, a) || !b.OneWay || b.Layer != a.Layer || !SameName(a, b)) continue;
					var trenches = ways.Where(w => w.Layer < a.Layer && SameName(w, a)).ToList();
					// When lower ways of a's name exist, a plain kind may pair with its "_link"
					// kind; otherwise kinds must match exactly.
					if (b.Kind != a.Kind && !(trenches.Count > 0 && Base(a.Kind) == Base(b.Kind))) continue;
					// Reach example: widths 7 and 7 give 7 + 5.2 + 4 = 16.2.
					double reach = (a.Width + b.Width) / 2f + 2 * Sidewalk + Slack;
					int first = -1, last = -1, start = -1;
					for (int t = 0; t < a.Points.Count; t++)
					{
						var p = a.Points[t];
						// The direction at t runs from the previous to the next point, clamped at
						// the ends, so a middle point gets the average heading of its two
						// segments.
						var next = a.Points[Math.Min(t + 1, a.Points.Count - 1)];
						var prev = a.Points[Math.Max(t - 1, 0)];
						double dx = next.X - prev.X, dz = next.Z - prev.Z;
						double length = Math.Sqrt(dx * dx + dz * dz);
						double near = Nearest(p.X, p.Z, b.Points, out int s, out double along);
						var s0 = b.Points[s];
						var s1 = b.Points[s + 1];
						double ox = s1.X - s0.X, oz = s1.Z - s0.Z;
						double otherLength = Math.Sqrt(ox * ox + oz * oz);
						double trench = TrenchBetween(p, b.Points, trenches);
						bool paired = false;
						// A point pairs when b's nearest segment is within reach, widened by any
						// trench in between, and runs against a's direction there.
						if ((near < reach || near < reach + trench)
							&& length > 1e-6 && otherLength > 1e-6 && (dx * ox + dz * oz) / (length * otherLength) < Opposite)
						{
							// Across a trench, a point inside a's own ramp down does not pair;
							// where b's segment index has reached its ramp's first index, it pairs
							// only from the ramp's second index on.
							if (trench <= 0) paired = true;
							else if (ramps.TryGetValue(a, out var rampA) && t > rampA.Item1 && t < rampA.Item2) paired = false;
							else if (ramps.TryGetValue(b, out var rampB) && s >= rampB.Item1) paired = s >= rampB.Item2;
							else paired = true;
						}
						if (paired && start < 0) start = t;
						// A run closes at the first unpaired point, or at a's last point if that
						// point still pairs.
						if ((!paired || t == a.Points.Count - 1) && start >= 0)
						{
							int end = paired ? t : t - 1;
							// Runs are compared by point count, and the strict test keeps the
							// earlier run when two are equally long.
							if (end - start > last - first)
							{
								first = start;
								last = end;
							}
							start = -1;
						}
					}
					// A run needs at least three points to count.
					if (first < 0 || last - first < 2) continue;
					double run = LengthOf(a.Points.GetRange(first, last - first + 1));
					if (run <= longest) continue;
					var gaps = new List<double>();
					for (int i = first; i <= last; i++)
						gaps.Add(Nearest(a.Points[i].X, a.Points[i].Z, b.Points, out _, out _));
					// The gap is the upper median of the distances; [3, 4, 6, 9] gives gaps[2] =
					// 6.
					gaps.Sort();
					longest = run;
					best = (a, b, first, last, gaps[gaps.Count / 2]);
				}
			}
			return best;
		}

		/// The stretch of a ground-level way that climbs away from an end it shares with an
		/// underground way, if it climbs at least a ramp's height.
		private static (int, int)? RampDown(Way way, List<Way> ways)
		{
			// Only ground-level ways can ramp, and only at an end whose key matches a point of
			// some way below ground.
			if (way.Layer != 0 || way.Points.Count < 2) return null;
			foreach (bool atEnd in new[] { true, false })
			{
				int end = atEnd ? way.Points.Count - 1 : 0;
				var key = Key(way.Points[end]);
				if (!ways.Exists(w => w.Layer < 0 && w.Points.Exists(q => Key(q).Equals(key)))) continue;
				int top = end;
				int step = atEnd ? -1 : 1;
				// The climb stops at the first point that is not strictly higher; from an end at Y
				// 1 through 3, 4 and 5 it reaches a rise of 4, which is enough at RampLeast 2.
				while (top + step >= 0 && top + step < way.Points.Count && way.Points[top + step].Y > way.Points[top].Y)
					top += step;
				if (way.Points[top].Y - way.Points[end].Y >= RampLeast)
					return atEnd ? (top, end) : (end, top);
			}
			return null;
		}

		private static string Base(string kind) =>
			kind.EndsWith("_link") ? kind.Substring(0, kind.Length - 5) : kind;

		/// Distance from a point of b to the nearest segment of a outside the paired run that
		/// runs against b's direction there.
		private static double NearestOpposite(Point3 q, int j, Way b, Way a, int from, int to)
		{
			// b's direction at j is taken across its two neighbouring points, as in FindPair.
			var prev = b.Points[Math.Max(j - 1, 0)];
			var next = b.Points[Math.Min(j + 1, b.Points.Count - 1)];
			double dx = next.X - prev.X, dz = next.Z - prev.Z;
			double length = Math.Sqrt(dx * dx + dz * dz);
			double nearest = double.MaxValue;
			for (int i = 0; i + 1 < a.Points.Count; i++)
			{
				// Segments wholly inside the run are skipped, so the result measures how near a's
				// other parts come; it stays MaxValue when none qualifies.
				if (i >= from && i + 1 <= to) continue;
				var p0 = a.Points[i];
				var p1 = a.Points[i + 1];
				double sx = p1.X - p0.X, sz = p1.Z - p0.Z;
				double segment = Math.Sqrt(sx * sx + sz * sz);
				if (segment < 1e-6 || length < 1e-6 || (sx * dx + sz * dz) / (segment * length) >= Opposite) continue;
				nearest = Math.Min(nearest, Distance(q.X, q.Z, p0.X, p0.Z, p1.X, p1.Z, out double t));
			}
			return nearest;
		}

		private static double TrenchBetween(Point3 at, List<Point3> other, List<Way> trenches) =>
			TrenchBetween(at, other, trenches, out _, false);

		/// Width of the widest trench lying between a point and the other way, and where the
		/// middle line crosses it.
		private static double TrenchBetween(Point3 at, List<Point3> other, List<Way> trenches, out Point3 line, bool offPoints = false)
		{
			var foot = Foot(at.X, at.Z, other, out int s, out double t);
			double mx = (at.X + foot.X) / 2f;
			double mz = (at.Z + foot.Z) / 2f;
			double apart = Flat(at, foot);
			line = new Point3((float)mx, 0f, (float)mz);
			double widest = 0;
			foreach (var trench in trenches)
			{
				// A trench counts only if its centre line lies within a quarter of the apart
				// distance plus its half width of the midpoint; 16 apart and width 4 allow 6.
				if (Nearest(mx, mz, trench.Points, out s, out t) >= apart / 4 + trench.Width / 2f || trench.Width <= widest) continue;
				widest = trench.Width;
				line = Foot(mx, mz, trench.Points, out int seg, out double along);
				var p0 = trench.Points[seg];
				var p1 = trench.Points[seg + 1];
				double length = Flat(p0, p1);
				// A foot within OffPoint of a trench point is pushed 0.2 along the segment; on a
				// 10 long segment, along 0.01 becomes u 0.02.
				if (offPoints && length > 0.4 && (along * length < OffPoint || (1 - along) * length < OffPoint))
				{
					double u = along * length < OffPoint ? OffPoint / length : 1 - OffPoint / length;
					line = new Point3((float)(p0.X + (p1.X - p0.X) * u), 0f, (float)(p0.Z + (p1.Z - p0.Z) * u));
				}
			}
			return widest;
		}

		/// <summary>
		/// Replaces a pair of carriageways by one boulevard along the line between them, and
		/// trims or rejoins the ways that met the run.
		/// </summary>
		private void Divided(List<Way> ways, (Way a, Way b, int from, int to, double gap) pair)
		{
			var a = pair.a; var b = pair.b; int from = pair.from, to = pair.to;
			double gap = pair.gap;
			var middle = new List<Point3>();
			var gaps = new List<float>();
			var cuts = new List<RoadStructure>();
			var trenches = ways.Where(IsTrench).ToList();
			var trenchArea = new List<double>();
			for (int j = from; j <= to; j++)
			{
				var p = a.Points[j];
				int s; double t;
				var q = Foot(p.X, p.Z, b.Points, out s, out t);
				// beyond eases the line over EaseEnd past b's ends; a point 10 past gives 0.5, so
				// the line moves halfway from the middle toward a itself.
				double beyond = Math.Min(1, Beyond(p, b.Points) / EaseEnd);
				double trenchWidth = TrenchBetween(p, b.Points, trenches, out var onTrench, j > from && j < to);
				if (trenchWidth > 0) trenchArea.Add(trenchWidth);
				double mx = trenchWidth > 0 ? onTrench.X : (p.X + q.X) / 2f;
				double mz = trenchWidth > 0 ? onTrench.Z : (p.Z + q.Z) / 2f;
				// Height blends from the average of both ways at beyond 0 to a's own height at
				// beyond 1.
				var line = new Point3((float)(mx + (p.X - mx) * beyond), (p.Y + q.Y) / 2f + (p.Y - q.Y) / 2f * (float)beyond,
					(float)(mz + (p.Z - mz) * beyond));
				middle.Add(line);
				// The recorded gap shrinks by the same share, reaching 0 once a lies EaseEnd or
				// more past b.
				gaps.Add((float)(Flat(p, q) * (1 - beyond)));
				// Segments are taken between run points, so cuts has one fewer entry than middle.
				if (j < to) cuts.Add(a.Segments[j]);
			}
			var run = a.Points.GetRange(from, to - from + 1);
			var meets = new HashSet<(long, long)>();
			foreach (var n in run) meets.Add(Key(n));
			var trimmed = new List<int>();
			for (int i = 0; i < b.Points.Count; i++)
			{
				var n = b.Points[i];
				int seg; double t;
				double near = Nearest(n.X, n.Z, run, out seg, out t);
				double opposite = NearestOpposite(n, i, b, a, from, to);
				// A point of b joins the run when it is within 1.6 gaps, no farther than 0.5
				// beyond any opposed part of a outside the run, and less than half a gap past the
				// run's ends.
				if (near < gap * 1.6 && near <= opposite + 0.5 && Past(n, run) < gap / 2)
					meets.Add(Key(n));
				else
					trimmed.Add(i);
			}
			double wide = (a.Width + b.Width) / 2f;
			double narrow = Math.Max(a.Width, b.Width);
			trenchArea.Sort();
			// The trench width is the upper median of the widths seen along the run, or 0 if none
			// was found.
			double trench = trenchArea.Count > 0 ? trenchArea[trenchArea.Count / 2] : 0;
			var boulevard = a.Copy(middle, cuts);
			boulevard.Trench = (float)trench;
			(boulevard.Width, boulevard.Median) = Spread(wide, gap, narrow, trench);
			boulevard.Side = (float)wide;
			boulevard.Wide = (float)narrow;
			boulevard.Gaps = new List<float>(gaps);
			boulevard.OneWay = false;
			boulevard.Lanes = Math.Max(a.Lanes, b.Lanes);
			boulevard.Sources.AddRange(b.Sources);
			// The boulevard takes a's slot in the list, and b is removed.
			ways[ways.IndexOf(a)] = boulevard;
			ways.Remove(b);
			var first = middle[0];
			var last = middle[middle.Count - 1];
			// Ends can be open only when the boulevard has a trench.
			bool firstOpen = trench > 0 && OpenPast(middle, true, trenches);
			bool lastOpen = trench > 0 && OpenPast(middle, false, trenches);
			// met is filled before Anchor runs, so it holds the points of every other way but none
			// of the pieces about to be added.
			var met = new HashSet<(long, long)>();
			foreach (var way in ways)
				if (!ReferenceEquals(way, boulevard))
					foreach (var n in way.Points) met.Add(Key(n));
			// Range(0, from) keeps a's points before the run and the second call keeps those after
			// it; both are empty when the run reaches a's ends.
			Anchor(a, Range(0, from));
			Anchor(a, Range(to + 1, a.Points.Count - to - 1));
			var stub = new List<int>();
			// Trimmed indices of b are split into runs of consecutive indices, and each run is
			// kept as its own piece.
			foreach (var i in trimmed)
			{
				if (stub.Count > 0 && i != stub[stub.Count - 1] + 1) { Anchor(b, stub); stub = new List<int>(); }
				stub.Add(i);
			}
			Anchor(b, stub);
			int cut = 0;
			// The loop also visits the pieces Anchor has just appended.
			for (int n = 0; n < ways.Count; n++)
			{
				var way = ways[n];
				if (ReferenceEquals(way, boulevard)) continue;
				bool inA = false, inB = true;
				foreach (var n2 in way.Points)
					if (meets.Contains(Key(n2)) && !RunsOn.Exists(r => Key(r.Item2).Equals(Key(n2)))) inA = true; else inB = false;
				if (!inA) continue;
				// a way lying wholly on the run and short goes with it
				if (inB && LengthOf(way.Points) < gap * 2) { ways.RemoveAt(n--); cut++; continue; }
				// A short one-way of the run's kind and name with one end loose is dropped and,
				// unlike the case above, not counted in cut.
				if (way.OneWay && (way.Kind == a.Kind || way.Kind == b.Kind) && (SameName(way, a) || SameName(way, b))
					&& LengthOf(way.Points) < gap * 2 && Loose(ways, way, meets, boulevard))
				{
					ways.RemoveAt(n--);
					continue;
				}
				var points = new List<Point3>();
				var segments = new List<RoadStructure>();
				// A segment is added only once a point already exists, keeping one fewer segment
				// than points.
				void Append(Point3 at, RoadStructure segment)
				{
					if (points.Count > 0) segments.Add(segment);
					points.Add(at);
				}
				for (int i = 0; i < way.Points.Count; i++)
				{
					var n2 = way.Points[i];
					// piece is the segment leading into point i, and there is none for the first
					// point.
					RoadStructure piece = i > 0 ? way.Segments[i - 1] : default(RoadStructure);
					if (!meets.Contains(Key(n2)) || RunsOn.Exists(r => Key(r.Item2).Equals(Key(n2))))
					{
						Append(n2, piece);
						continue;
					}
					// Points on the run are replaced by the point Join returns on the boulevard
					// nearest them, linked by Surface segments.
					Nearest(n2.X, n2.Z, boulevard.Points, out int on, out double along);
					var joined = Join(boulevard, on, along, 2);
					// At an end, both the joined point and the original point are kept, with a
					// Surface segment between them.
					if (i == 0)
					{
						Append(joined, piece);
						Append(n2, RoadStructure.Surface);
					}
					else if (i == way.Points.Count - 1)
					{
						Append(n2, piece);
						Append(joined, RoadStructure.Surface);
					}
					else
						Append(joined, RoadStructure.Surface);
				}
				if (points.Count < 2) ways.RemoveAt(n--);
				else ways[n] = way.Copy(points, segments);
			}
			// The gaps are sorted so the report gives the least and greatest; the list is never
			// empty because a run has at least three points.
			gaps.Sort();
			Report.Add(string.Format("N3 '{0}' one boulevard {1:0} m long, its ways {2:0.0} to {3:0.0} m ",
					string.Join(" / ", a.Names), LengthOf(middle), gaps[0], gaps[gaps.Count - 1])
				+ string.Format("apart, {0:0.0} m a side; {1} links between the ways left out; ways {2:0.0} and {3:0.0} m wide",
					wide, cut, a.Width, b.Width)
				+ (a.Layer != 0 ? string.Format(" on layer {0}", a.Layer) : "")
				+ (trench > 0 ? string.Format(" either side of a {0:0.0} m trench", trench) : "")
				+ string.Format(" ({0} ({1:0},{2:0})-({3:0},{4:0}) and {5} ({6:0},{7:0})-({8:0},{9:0})); ",
					a.Kind, a.Points[0].X, a.Points[0].Z, a.Points[a.Points.Count - 1].X, a.Points[a.Points.Count - 1].Z,
					b.Kind, b.Points[0].X, b.Points[0].Z, b.Points[b.Points.Count - 1].X, b.Points[b.Points.Count - 1].Z)
				+ string.Format("the run past b's ends {0:0.0} and {1:0.0} m, from ({2:0},{3:0}) to ({4:0},{5:0})",
					Past(a.Points[from], b.Points), Past(a.Points[to], b.Points),
					middle[0].X, middle[0].Z, middle[middle.Count - 1].X, middle[middle.Count - 1].Z));

			// The lower ways of a's name that may run between its halves.
			bool IsTrench(Way w) => w.Layer < a.Layer && SameName(w, a);

			// Keeps the given points of a or b as a way of their own. Each end next to the run
			// joins the boulevard's nearer end; where the boulevard's line runs on into an open
			// trench there, the end is left free and paired with the boulevard's end instead. A
			// short stub meeting no other way is left out.
			void Anchor(Way way, List<int> indices)
			{
				if (indices.Count == 0) return;
				var points = new List<Point3>();
				var segments = new List<RoadStructure>();
				foreach (var i in indices)
				{
					// Segments are copied as Segments[i-1], which fits because the indices given
					// are always consecutive.
					if (points.Count > 0) segments.Add(way.Segments[i - 1]);
					points.Add(way.Points[i]);
				}
				// A piece touching no other way and shorter than two gaps is dropped.
				if (!points.Exists(p => met.Contains(Key(p))) && LengthOf(points) < gap * 2) return;
				foreach (bool atStart in new[] { true, false })
				{
					int end = atStart ? indices[0] : indices[indices.Count - 1];
					// Only an end with a point of the way beyond it lay on the run.
					if (atStart ? end == 0 : end == way.Points.Count - 1) continue;
					var tip = atStart ? points[0] : points[points.Count - 1];
					// An end goes to whichever end of the middle line is nearer, the first one on
					// a tie.
					bool toFirst = Flat(tip, first) <= Flat(tip, last);
					var onto = toFirst ? first : last;
					if (toFirst ? firstOpen : lastOpen)
					{
						RunsOn.Add((onto, tip));
						continue;
					}
					// The segment that joined this end to its neighbour on the run is reused for
					// the link to the boulevard.
					var segment = way.Segments[atStart ? end - 1 : end];
					if (atStart) { points.Insert(0, onto); segments.Insert(0, segment); }
					else { points.Add(onto); segments.Add(segment); }
				}
				if (points.Count >= 2) ways.Add(way.Copy(points, segments));
			}
		}

		/// Whether the middle line, carried a little past one of its ends, lands in the open
		/// middle of a trench.
		private static bool OpenPast(List<Point3> middle, bool atFirst, List<Way> trenches)
		{
			var end = atFirst ? middle[0] : middle[middle.Count - 1];
			var inner = end;
			// The walk goes inward until it is OpenRun from the end or runs out of points, which
			// steadies the direction on short segments.
			for (int i = 1; i < middle.Count && Flat(end, inner) < OpenRun; i++)
				inner = middle[atFirst ? i : middle.Count - 1 - i];
			double dx = end.X - inner.X, dz = end.Z - inner.Z;
			double length = Math.Sqrt(dx * dx + dz * dz);
			if (length < 1e-6) return false;
			double x = end.X + dx / length * OpenRun;
			double z = end.Z + dz / length * OpenRun;
			foreach (var trench in trenches)
			{
				// A hit must lie within the trench's half width on a segment whose structure is
				// the default value, and must not fall before the trench's start or after its end.
				if (Nearest(x, z, trench.Points, out int s, out double t) <= trench.Width / 2f
					&& trench.Segments[s] == default(RoadStructure)
					&& !(s == 0 && t <= 0)
					&& !(s == trench.Segments.Count - 1 && t >= 1))
					return true;
			}
			return false;
		}

		/// <summary>
		/// A way with exactly one end on the run whose other end meets no other way.
		/// </summary>
		private static bool Loose(List<Way> ways, Way way, HashSet<(long, long)> gone, Way boulevard)
		{
			bool firstGone = gone.Contains(Key(way.Points[0]));
			bool lastGone = gone.Contains(Key(way.Points[way.Points.Count - 1]));
			// Both ends on the run, or neither, does not count as loose.
			if (firstGone == lastGone) return false;
			var free = Key(firstGone ? way.Points[way.Points.Count - 1] : way.Points[0]);
			foreach (var other in ways)
			{
				if (ReferenceEquals(other, way) || ReferenceEquals(other, boulevard)) continue;
				foreach (var p in other.Points)
					if (Key(p).Equals(free)) return false;
			}
			return true;
		}

		/// How far a point lies beyond the nearer end of a line, along the line's end segment.
		private static double Beyond(Point3 q, List<Point3> line)
		{
			// Beyond is nonzero only when the nearest spot is clamped to an end; for the line
			// (0,0)-(10,0) and the point (13,2), t is 1 and the result is 3.
			Nearest(q.X, q.Z, line, out int segment, out double t);
			Point3 end, inner;
			if (segment == 0 && t <= 1e-6)
			{
				end = line[0];
				inner = line[1];
			}
			else if (segment == line.Count - 2 && t >= 0.999999)
			{
				end = line[line.Count - 1];
				inner = line[line.Count - 2];
			}
			else
				return 0;
			double dx = end.X - inner.X, dz = end.Z - inner.Z;
			double length = Math.Sqrt(dx * dx + dz * dz);
			return length < 1e-9 ? 0 : Math.Max(0, ((q.X - end.X) * dx + (q.Z - end.Z) * dz) / length);
		}

		/// How far a point lies past either end of a line.
		private static double Past(Point3 q, List<Point3> line)
		{
			double Behind(Point3 end, Point3 inner)
			{
				double dx = end.X - inner.X, dz = end.Z - inner.Z;
				double length = Math.Sqrt(dx * dx + dz * dz);
				return length < 1e-9 ? 0 : ((q.X - end.X) * dx + (q.Z - end.Z) * dz) / length;
			}
			// Unlike Beyond, both ends are measured whichever segment is nearest, and the greater
			// distance is kept, never below 0.
			return Math.Max(0, Math.Max(Behind(line[0], line[1]), Behind(line[line.Count - 1], line[line.Count - 2])));
		}

		private static List<int> Range(int start, int count)
		{
			// A negative count gives an empty list.
			var list = new List<int>(Math.Max(0, count));
			for (int i = 0; i < count; i++) list.Add(start + i);
			return list;
		}

		private static double Nearest(double x, double z, List<Point3> line, out int segment, out double t)
		{
			double best = double.MaxValue;
			segment = 0;
			t = 0;
			// The first segment wins ties; with fewer than two points the result is MaxValue, with
			// segment and t left at 0.
			for (int i = 0; i + 1 < line.Count; i++)
			{
				double d = Distance(x, z, line[i].X, line[i].Z, line[i + 1].X, line[i + 1].Z, out double along);
				if (d < best)
				{
					best = d;
					segment = i;
					t = along;
				}
			}
			return best;
		}

		private static Point3 Foot(double x, double z, List<Point3> line, out int segment, out double t)
		{
			Nearest(x, z, line, out segment, out t);
			var p0 = line[segment];
			var p1 = line[segment + 1];
			// Y is interpolated too, so the foot follows the line's height at that spot.
			return new Point3((float)(p0.X + (p1.X - p0.X) * t), (float)(p0.Y + (p1.Y - p0.Y) * t), (float)(p0.Z + (p1.Z - p0.Z) * t));
		}
	}
}
