/*
 * Holds the tuning constants and per-build tallies for turning a road network into a mesh, and
 * picks between two builds of that mesh. BuildChosen builds a network and mesh once. If
 * PlainStreets is set and that mesh reads as rough, it builds a second network that inherits the
 * first one's Opened and CoveredUnder entries, meshes it with the final flag set, and keeps
 * whichever result scores lower Roughness. Roughness divides three named gate readings by their
 * limits and takes the largest. The two plate tests check a point against a list of polygon and
 * bounding box pairs, running the cheap box check before the polygon test.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;
using Cyviro.Core;

namespace Cyviro.World
{
    /// <summary>
    /// The road levels from the network: every asphalt deck at street height and every sidewalk a
    /// step up with its face walled to the ground, so building foundations and people walk the
    /// surfaces the player drives instead of darts crossing an empty studio.
    /// </summary>
    public sealed partial class RoadMesh
    {
        /// <summary>
        /// RoughFold, RoughStep and RoughEdges are the limits Roughness divides its gate readings
        /// by, so a ratio of 1 means a reading sits exactly at its limit; a 15 degree fold gives 15
        /// / 10 = 1.5.
        /// </summary>
        private const float RoughFold = 10f;
        private const float RoughStep = 1f;
        private const float RoughEdges = 60f;
        private const double BareReach = 40d;
        private const double BareMerge = 25d;
        private const double BareShard = 6d;
        private const double BareThin = 1d;
        private const double BareSlit = 1d;
        private int barePlates;
        private int bareStreets;
        private const double PlateHold = 0.02;
        private const double PlainNear = 10d;
        private const string CacheMark = "cyviro-place";
        private const int CacheVersion = 4;
        private const double DeckClear = 0.1;
        private const double DeckCells = 1.5;
        private const double DeckBare = 6d;
        private const double DeckJoin = 16d;
        private const float FootReach = 1.5f;
        private const float FootCell = 1f;
        private const double Close = 1d;
        private const double Level = 0.1;
        private const double Pocket = 100d;
        private const double Grade = 0.25;
        private int islands;
        private const double Island = 0.3;
        private const double IslandLeast = 1d;
        private const double IslandWidth = 0.4;
        private const double IslandRinged = 0.5;
        private const double FaceWidth = 0.6;
        private const double TipHair = 0.05;
        private double widened;
        private int crumbs;
        private int bridges;
        private const double BridgeBreadth = 1.5;
        private const double BridgeRinged = 0.4;
        private const double BridgeShows = 0.01;
        private const double ForkLeast = 4d;
        private const double ForkBreadth = 1d;
        private const double ForkTouch = 0.5;
        private int forkGores;
        private HashSet<(int, int)> forks;
        private const double ForkJoin = 1d;
        private const double ForkRound = 2d;
        private const double ForkSpike = 0.3;
        private const double RingSpike = 0.4;
        private const double SpikeGround = 0.7;
        private const double SpikeLeast = 0.25;
        private const double GapCrumb = 2d;
        private const double CrumbBreadth = 0.4;
        private const double CrumbPaved = 0.9;
        private const double CrumbJoin = 0.02;
        private const double ForkCrumb = 3d;
        private List<(Path64, Rect64)> ringList;
        private const double GroundHold = 4d;
        private const double GroundBlend = 8d;
        private const double Bank = 2d;
        private const double BankReach = 40d;
        private const double WalkReach = 2d;
        private const double IslandAround = 0.95;
        private const double IslandNear = 0.3;
        private const double IslandPlaneFit = 0.1;
        private const double IslandSample = 1d;
        private const double IslandCurb = 0.35;
        private const double GoreBin = 1d;
        private const double JoinTurn = 0.035;
        private const double JoinWidth = 0.1;
        private int joins;
        private const double KerbStep = 0.25;
        private const double LineStep = 2d;
        private const double CentreHalf = 0.15;
        private const double PaintCell = 16d;
        private const double PaintReach = 8d;
        private Dictionary<(int, int), List<(int, int, double)>> paintLinks;
        private Dictionary<(int, int), List<RoadNetwork.JunctionArea>> paintJunctions;
        private Dictionary<RoadNetwork.Link, int> linkIndex;
        private const int Nobody = int.MinValue;
        private const double ShortStrip = 3d;
        private const double ConnectorShare = 1.5;
        private const double ConnectorMost = 30d;
        private const int ConnectorHops = 8;
        private const float Bare = -1f;
        private const float PavingMark = 3f;
        private const float SettMark = 4f;
        private const double StopReach = 30d;
        private const double StopNear = 15d;
        private const double CrosswalkStreet = 12d;
        /// <summary>
        /// ThreadStatic gives every thread its own tally, so builds running on different threads
        /// never count into one another's; the field starts null on each thread because static
        /// initializers run only once.
        /// </summary>
        [ThreadStatic]
        private static ChunkTally tally;
        private List<(Paths64, int)> hereOwn;
        private int sliversOwn;
        private int failedOwn;
        private int droppedOwn;
        private double filledOwn;
        private double walledOwn;
        private double kerbOwn;
        private double underPlanOwn;
        private double cuttingWallsOwn;
        private const double Sliver = 0.5;
        private const double Steep = 0.35;
        private const double StepLeast = 0.05;
        private double underArea;
        private const double MouthRun = 9.199999809265137;
        private const int MouthHops = 4;
        private const double RingClose = 3d;
        private const double RingLeast = 3d;
        private const double PocketClose = 6d;
        private const double PocketMost = 150d;
        private const double KerbRound = 1d;
        private const double CornerLeast = 0.002;
        private const double CornerThick = 0.01;
        private int rounded;
        private const double BlockRound = 1d;
        private List<(Path64, Rect64)> blocks;
        private double roundPaved;
        private const double WalkBlend = 2d;
        private const double WalkLevel = 1d;
        private const double CoverSlack = 1d;
        private const double Flaw = 0.75;
        private const double FlawLeast = 0.05;
        private const int Coarsest = 20000;
        private const int Levels = 4;
        private const double Settled = 1e-08;
        private const double JoinSoft = 0.25;
        public const float RaisedMedian = 3f;
        private const double NoseRound = 1d;
        private const double SideLeast = 3d;
        private const double UnpaveCrumb = 1d;
        private int raisedMedians;
        private double raisedMedianArea;
        private const double GoreSlope = 0.12;
        private const double GoreStep = 0.5;
        private const double GoreReach = 60d;
        private const double GoreHalf = 0.75;
        private const double GoreLane = 3d;
        private const int GoreLeast = 6;
        private int goreCount;
        private double goreArea;
        private const double RefugeAround = 0.8;
        private const double RefugeSample = 0.5;
        private const double RefugeStep = 1d;
        private const double AloneTouch = 0.05;
        private int refuges;
        private int alone;
        private int deadEnds;
        private const double Crease = 3d;
        private const double Upright = 0.7;
        private const double Thinnest = 0.2;
        private int slim;
        public const double Reach = 16d;
        public const double Tall = 4d;
        private const double Barrier = 0.5;
        private const double Membrane = 4d;
        private const double Ghost = 0.001;
        private const double GhostStep = 1.5;
        private const int Rounds = 4000;
        private Field ground;
        private Field below;
        private const double Couple = 0.5;
        private const double Hold = 50d;
        private const double RampHold = 100000d;
        private const float SurfaceReach = 1.5f;
        private const int SurfaceCells = 16;
        private Dictionary<(int, int), ChunkMesh> surfaceChunks;
        public const double CuttingSide = 0.3;
        private const double Side = 0.3;
        private const double Reach0 = 0.05;
        private const float WallLeast = 0.1f;
        private const double RampTop = 1d;
        private const double RoofOuter = 3.5;
        private const double RoofTop = 6.299999999999999;
        private int medians;
        private int pockets;
        private const double RampStep = 2d;
        private const double RampBeside = 1.5;
        private int joints;
        private const double SplitStep = 0.25;
        private const double SplitLeast = 0.01;
        private const double Nudge = 0.02;
        private const double KerbHold = 0.5;
        private const double KerbBlend = 2d;
        private const double WalkSolveReach = 4d;
        private const float WalkHold = 1000f;
        private const float WalkFree = 0.001f;
        private Field walkLevels;
        private const double SlitHalf = 0.03;
        private const double Gap = 0.2;
        private const double WallStep = 0.3;
        private int separated;
        public const float Chunk = 32f;
        public const float Cell = 2f;
        public const float KerbRise = 0.15f;
        private const double Scale = 1000d;
        private const float Near = 6f;
        private readonly RoadNetwork network;
        private ArenaData arena;
        private List<(Path64, Rect64)> houses;
        private bool cutForHouses;
        private int steepEdges;
        private double steepest;
        private double asphaltArea;
        private double sidewalkArea;

        /// <summary>
        /// The setter is private, so only code inside RoadMesh can mark a mesh as Plain.
        /// </summary>
        public bool Plain { get; private set; }

        /// <summary>
        /// Returns the network together with the mesh built from it, so callers always get a pair
        /// that belongs together. The first build passes false as its final argument and the second
        /// passes true.
        /// </summary>
        public static (RoadNetwork, RoadMesh) BuildChosen(ArenaData arena, Action<float, string> progress = null, bool houses = false)
        {
            RoadNetwork first = RoadNetwork.Build(arena, null);
            RoadMesh mesh = Build(first, arena, progress, null, houses, false);
            // The second pass runs only when PlainStreets is on and the first mesh is Rough;
            // otherwise the first pair comes back untouched.
            if (!PlainStreets || !mesh.Rough)
            {
                return (first, mesh);
            }

            // Builds a fresh network from the same arena rather than reusing the first, so the
            // first network and mesh stay intact to be returned if the second attempt is no
            // better.
            RoadNetwork plain = RoadNetwork.Build(arena, null);
            // Puts the first pass's Opened and CoveredUnder entries at the front of the new
            // network's lists before its mesh is built, ahead of anything the new network already
            // holds, so the second Build sees them.
            plain.Opened.InsertRange(0, first.Opened);
            plain.CoveredUnder.InsertRange(0, first.CoveredUnder);
            // The progress wrapper ignores the second build's own fraction and step text and
            // always reports 1f with one message, so a progress bar stays full while the plain
            // streets are laid.
            RoadMesh plainMesh = Build(plain, arena,
                (done, step) => progress?.Invoke(1f, Loc.N("laying the plain streets")),
                null, houses, true);
            // Only a strictly lower score replaces the first result: on a tie, or if either score
            // is NaN, the comparison is false and the first pair wins. For example, 1.4 against
            // 1.2 returns the plain pair, while 1.4 against 1.4 keeps the first.
            if (!(plainMesh.Roughness < mesh.Roughness))
            {
                return (first, mesh);
            }
            return (plain, plainMesh);
        }

        /// <summary>
        /// Strictly greater than 1, so a mesh whose worst ratio lands exactly on its limit is not
        /// Rough and triggers no second pass.
        /// </summary>
        public bool Rough => Roughness > 1f;

        /// <summary>
        /// Takes the largest of the three ratios, so one bad measure is enough to make the mesh
        /// rough. For example, a fold of 8 gives 0.8, a beside step of 1.3 gives 1.3 and 30 steep
        /// edges give 0.5, so Roughness is 1.3 and Rough is true.
        /// </summary>
        public float Roughness =>
            Math.Max(Gate("Q8 sharpest asphalt fold °") / RoughFold,
                Math.Max(Gate("Q1 mesh worst beside step m") / RoughStep,
                    Gate("Q1 mesh steep asphalt edges") / RoughEdges));

        /// <summary>
        /// Reads one named measurement from Gates.
        /// </summary>
        private float Gate(string name)
        {
            float value;
            // A missing name yields 0, so a measurement that was never recorded adds nothing to
            // Roughness and can never make a mesh rough by itself.
            if (!Gates.TryGetValue(name, out value))
            {
                return 0f;
            }
            return value;
        }

        /// <summary>
        /// Tests a world position against nearPlates and returns true at the first polygon that
        /// contains it; an empty list gives false.
        /// </summary>
        private bool NearPlate(double x, double z)
        {
            // Converts the position to the integer Point64 space the Clipper polygons are stored
            // in before any comparison.
            Point64 point = At(x, z);
            foreach ((Path64 path, Rect64 bounds) in nearPlates)
            {
                // The bounding box check rejects most polygons before the costlier PointInPolygon
                // call; it assumes each Rect64 has top no greater than bottom. Comparing against
                // IsOutside means a point lying exactly on an edge counts as inside.
                if (point.X >= bounds.left && point.X <= bounds.right && point.Y >= bounds.top && point.Y <= bounds.bottom
                    && Clipper.PointInPolygon(point, path) != PointInPolygonResult.IsOutside)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Works like NearPlate but takes a point already in integer space and tests it against
        /// plateAreas instead of nearPlates.
        /// </summary>
        private bool OnPlate(Point64 p)
        {
            foreach ((Path64 path, Rect64 bounds) in plateAreas)
            {
                // Same order as in NearPlate: box first, then polygon, with edge points treated as
                // on the plate.
                if (p.X >= bounds.left && p.X <= bounds.right && p.Y >= bounds.top && p.Y <= bounds.bottom
                    && Clipper.PointInPolygon(p, path) != PointInPolygonResult.IsOutside)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
