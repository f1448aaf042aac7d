/*
 * Writes a small town as OSM XML, placing features in local metres around one centre and
 * converting them to latitude and longitude. It reads the XML back through OsmXml and builds an
 * arena over a ground that slopes eastward, and the test checks what the builder made of each
 * feature. Build returns a new arena on every call. Meshed builds one arena, network and mesh on
 * first use and hands them to tests in other classes, so those tests must only read them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Cyviro.World;
using Xunit;

namespace Cyviro.Tests;

/// <summary>A small mapped town for the World tests: streets, a building, a park, a tree, a signalled crossing and a tram line.</summary>
internal static class WorldTown
{
    public static readonly GeoPoint Centre = new(48.0, 11.0);

    /// <summary>Ground rising 2 m for every 100 m east.</summary>
    public sealed class Slope : IElevationSource
    {
        /// <summary>
        /// The same centre as the XML's projection, so X here is the metres east that Xml used when
        /// placing a node.
        /// </summary>
        readonly GeoProjection projection = new(Centre);
        /// <summary>
        /// At X = 0 this gives 100 m and at X = 100 it gives 102 m, which is the 2 m rise the build
        /// and mesh tests expect.
        /// </summary>
        public double ElevationAt(GeoPoint point) => 100 + 0.02 * projection.ToLocal(point).X;
    }

    public static string Xml()
    {
        var projection = new GeoProjection(Centre);
        var xml = new StringBuilder("<osm>");
        // One counter numbers both nodes and ways, so no way can share an id with a node.
        int next = 1;
        int Node(double x, double z, params string[] tags)
        {
            var p = projection.ToGeo(x, z);
            xml.Append(string.Format(CultureInfo.InvariantCulture, "<node id=\"{0}\" lat=\"{1}\" lon=\"{2}\">", next, p.Latitude, p.Longitude));
            // Tags come as alternating key and value, so a call passes an even count.
            for (int i = 0; i < tags.Length; i += 2) xml.Append($"<tag k=\"{tags[i]}\" v=\"{tags[i + 1]}\"/>");
            xml.Append("</node>");
            return next++;
        }
        void Way(int[] nodes, params string[] tags)
        {
            xml.Append($"<way id=\"{next++}\">");
            foreach (var n in nodes) xml.Append($"<nd ref=\"{n}\"/>");
            for (int i = 0; i < tags.Length; i += 2) xml.Append($"<tag k=\"{tags[i]}\" v=\"{tags[i + 1]}\"/>");
            xml.Append("</way>");
        }
        int[] Ring(double x0, double z0, double x1, double z1)
        {
            var corners = new[] { Node(x0, z0), Node(x1, z0), Node(x1, z1), Node(x0, z1) };
            // Repeats the first corner so the way closes on itself: four corner nodes become five
            // references.
            return corners.Append(corners[0]).ToArray();
        }
        // These ids are reused by several ways, so the streets share nodes and meet. Main Street
        // and Cross Street share centre, and the two lanes end on north and south.
        int centre = Node(0, 0), north = Node(0, 100), south = Node(0, -100);
        Way(new[] { Node(-185, 0), centre, Node(185, 0) }, "highway", "secondary", "name", "Main Street", "surface", "asphalt");
        // The signals node at (0, -20) lies on Cross Street between south and centre, and the
        // build test expects it to become the one Signals mark.
        Way(new[] { Node(0, -185), south, Node(0, -20, "highway", "traffic_signals"), centre, north, Node(0, 185) }, "highway", "tertiary", "name", "Cross Street");
        Way(new[] { Node(-185, 100), north }, "highway", "living_street", "name", "Quiet Lane", "surface", "asphalt");
        Way(new[] { south, Node(185, -100) }, "highway", "residential", "name", "Old Lane", "surface", "sett");
        Way(Ring(40, 30, 60, 50), "building", "house");
        Way(Ring(-120, 30, -40, 80), "leisure", "park");
        Node(-80, 50, "natural", "tree");
        // A 16 m footway at z = 20 tagged as a signalled crossing, which the test expects as the
        // arena's single walkway.
        Way(new[] { Node(-8, 20), Node(8, 20) }, "highway", "footway", "footway", "crossing", "crossing", "traffic_signals");
        // The gauge holds two values, and the build test expects the first one, 1000.
        Way(new[] { Node(-185, -50), Node(185, -50) }, "railway", "tram", "gauge", "1000;1435");
        return xml.Append("</osm>").ToString();
    }

    public static OsmData Osm() => OsmXml.Read(new StringReader(Xml()));

    /// <summary>The town built once, with its network and mesh, for the tests that only read them.</summary>
    public static readonly Lazy<(ArenaData Arena, RoadNetwork Network, RoadMesh Mesh)> Meshed = new(() =>
    {
        var arena = Build();
        // The network and mesh are built from this same arena, so all three tuple members describe
        // one town.
        var (network, mesh) = RoadMesh.BuildChosen(arena);
        return (arena, network, mesh);
    });

    public static ArenaData Build()
    {
        var osm = Osm();
        var arena = ArenaBuilder.Build(new ArenaSpec("Test Town", GeoBounds.Around(Centre, 360, 360)), osm, new Slope(), new[] { "test map" }, "made for the tests");
        // The areas, points and walkways are added in separate passes after Build, so the park,
        // the tree and the crossing appear only because of these calls.
        ArenaBuilder.AddAreas(arena, osm);
        ArenaBuilder.AddPoints(arena, osm);
        ArenaBuilder.AddWalkways(arena, osm);
        return arena;
    }
}

public class WorldBuildTests
{
    [Fact]
    public void BuildsAnArenaFromMapData()
    {
        var arena = WorldTown.Build();

        // Four roads: Main Street, Cross Street, Quiet Lane and Old Lane. The footway and the tram
        // line are expected in Walkways and Rails instead.
        Assert.Equal(4, arena.Roads.Count);
        Assert.Contains(arena.Roads, road => road.Name == "Old Lane" && road.Surface == RoadSurface.Sett);
        // Main and Cross Street meet at one node of the graph with four ways out.
        Assert.Contains(Enumerable.Range(0, arena.Graph.Nodes.Count), n => arena.Graph.Outgoing(n).Count == 4);
        var house = Assert.Single(arena.Buildings);
        Assert.Equal(BuildingKind.House, house.Kind);
        // The house must come out with some height above its base.
        Assert.True(house.Top > house.Base);
        // The ground rises to the east: 2 m over 100 m.
        Assert.Equal(2f, arena.Terrain.Sample(100, -140) - arena.Terrain.Sample(0, -140), 1);
        Assert.Equal(AreaKind.Park, Assert.Single(arena.Areas).Kind);
        Assert.Equal(PointKind.Tree, Assert.Single(arena.Points).Kind);
        Assert.Equal(1000, Assert.Single(arena.Rails).Gauge);
        var crossing = Assert.Single(arena.Walkways);
        Assert.Equal((WalkwayKind.Crossing, CrossingControl.Signals), (crossing.Kind, crossing.Crossing));
        Assert.Equal(RoadMarkKind.Signals, Assert.Single(arena.Marks).Kind);
        // Only the presence of the key is checked, not its value.
        Assert.True(arena.Quality.ContainsKey("quality_score"));
    }
}
