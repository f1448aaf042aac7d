/*
 * Builds the Neon Mesa arena on a DesignedPlace base. Ground gives the height field: a raised
 * mesa, two boxed plateaus and a sunken channel. Draw lays out roads, bridges, a tunnel, areas,
 * buildings, filled blocks, flags and props in arena metres around Origin, and calls SummitPark
 * for the fountain park. Points on the mesa ring come from LoopX and LoopZ. Block heights are
 * drawn from one seeded Random, so the layout repeats as long as the calls keep their order.
 */
using System;
using System.Linq;

namespace Cyviro.World;

/// <summary>A designed arena: a circuit city around a central mesa, with a channel, bridges, a tunnel and a summit park.</summary>
public sealed class NeonMesa : DesignedPlace
{
	/// <summary>A mesa with a summit park, a through tunnel, bridges over the channel, and its own service alleys.</summary>
	public override string Name => "Neon Mesa, Cyviro";

	/// <summary>
	/// Geographic anchor of the arena; every x and z below is an offset in metres from this point.
	/// </summary>
	public override GeoPoint Origin => new(36.000, -30.000);
	/// <summary>
	/// Half extents in x and z, so the arena is 1030 by 990 metres. Draw reads them again to size
	/// the outer shell blocks.
	/// </summary>
	public override (double X, double Z) Half => (515, 495);

	/// <summary>Edges of the outer circuit and the cut taken off its corners.</summary>
	private const double West = -430, East = 430, North = 400, South = -370, Chamfer = 40;

	/// <summary>
	/// Appears only as the upper roof height for the west and east shell blocks.
	/// </summary>
	private const double Inset = 26;

	/// <summary>
	/// The mesa is centred at (0, 70). It is flat within Top and reaches the base at Foot. The mesa
	/// loop road runs at LoopRadius.
	/// </summary>
	private const double MesaX = 0, MesaZ = 70, Top = 100, Foot = 250, LoopRadius = 180, MesaHeight = 18;

	/// <summary>
	/// Summit is the radius of the summit roundabout. Floor, Depth, Brim and Level are also reused
	/// below as road widths, half sizes, heights and coordinates.
	/// </summary>
	private const double Summit = 28, ChannelZ = -270, Floor = 14, Brim = 34, Depth = 10, Level = 300;
	/// <summary>
	/// The park is symmetric about x = 0, running from -70 to 70 in x and -10 to 150 in z.
	/// SummitPark relies on this symmetry.
	/// </summary>
	private const double ParkWest = -70, ParkEast = ParkWest + 140, ParkSouth = -10, ParkNorth = ParkSouth + 160;

	/// <summary>How far fountains sit from the summit's centre, their basin radius, and the radius of the path around each basin.</summary>
	private const double Ring = 54, Basin = 7, BasinPath = 9.5;
	/// <summary>
	/// The bridges span 45 metres on either side of the channel centre line at -270.
	/// </summary>
	private const double BankStreet = -190, BridgeNorth = -225, BridgeSouth = -315;

	/// <summary>Where the north-south avenues cross the channel on bridges.</summary>
	private static readonly double[] Avenues = [-320, 0, 300];

	protected override double Ground(double x, double z)
	{
		// Distance from the mesa centre. The argument to Smooth is 1 at r = Top and 0 at r = Foot;
		// at r = 175 it is 0.5.
		var r = Math.Sqrt((x - MesaX) * (x - MesaX) + (z - MesaZ) * (z - MesaZ));
		var mesa = MesaHeight * Smooth((Foot - r) / (Foot - Top));
		// Across the channel the argument is 1.7 on its centre line and 0 at 34 metres out. Along
		// it, the argument is 1 at |x| = 300 and 0 at the circuit edges.
		var channel = Depth * Smooth((Brim - Math.Abs(z - ChannelZ)) / 20) * Smooth((East - Math.Abs(x)) / 130);
		// Plateau offsets: -7 for the box in x from -390 to -260, and +9 for the box from 280 to
		// 400. Both fade out over their edge distance.
		var north = -7 * Box(x, z, -390, -260, -150, 280, Chamfer);
		var east = 9 * Box(x, z, 280, North, -150, 280, 60);
		return mesa + north + east - channel;
	}

	private static double Box(double x, double z, double x0, double x1, double z0, double z1, double edge)
	{
		// dx and dz are zero inside the box, so the argument to Smooth is 1 there and falls to 0
		// at edge metres outside it.
		var dx = Math.Max(Math.Max(x0 - x, x - x1), 0);
		var dz = Math.Max(Math.Max(z0 - z, z - z1), 0);
		return Smooth(1 - Math.Sqrt(dx * dx + dz * dz) / edge);
	}

	/// <summary>
	/// Gives z on the mesa loop circle for a given x, taking the north or south half. x must lie
	/// within 180 of MesaX, or the square root yields NaN. Example: LoopZ(70, true) = 70 + √27500 ≈
	/// 235.8.
	/// </summary>
	private static double LoopZ(double x, bool north) => MesaZ + (north ? 1 : -1) * Math.Sqrt(LoopRadius * (double)LoopRadius - x * x);
	/// <summary>
	/// Gives x on the same circle for a given z. Example: LoopX(-80, false) = -√9900 ≈ -99.5.
	/// </summary>
	private static double LoopX(double z, bool east) => MesaX + (east ? 1 : -1) * Math.Sqrt(LoopRadius * (double)LoopRadius - (z - MesaZ) * (z - MesaZ));

	protected override void Draw()
	{
		// The circuit is an octagon: each corner is cut 40 metres along both edges. It ends on its
		// first point, which closes it.
		Road("Neon Loop", "secondary", 12, (-390, South), (390, South), (East, -330), (East, 360), (390, North), (-390, North), (West, 360), (West, -330), (-390, South));
		Road("Channel Run", "trunk", Floor, (West, ChannelZ), (East, ChannelZ));
		Road("Bank Street", "tertiary", 9, (-404, BankStreet), (-110, BankStreet));
		Road("Bank Street", "tertiary", 9, (110, BankStreet), (404, BankStreet));
		var names = new[] { "Yard Avenue", "Centre Avenue", "Terrace Avenue" };

		for (var i = 0; i < Avenues.Length; i++)
		{
			var x = Avenues[i];
			Road(names[i], "secondary", Depth, (x, South), (x, BridgeSouth));
			Bridge($"{names[i]} Bridge", "secondary", Depth, (x, BridgeSouth), (x, BridgeNorth));
			// The centre avenue stops at z = 42, south of the mesa. The other two run on to the
			// north edge.
			if (x == 0) Road(names[i], "secondary", Depth, (x, BridgeNorth), (x, 42));
			else Road(names[i], "secondary", Depth, (x, BridgeNorth), (x, North));
		}

		// Summit circle, mesa loop, and the climbs that reach them.
		Road("Summit Circle", "tertiary", 9, DesignedPlace.Arc(0, MesaZ, Summit, 0, 360, 16), DesignedPlace.Joins.Everywhere, "junction", "roundabout");
		Road("Mesa Loop", "tertiary", Depth, DesignedPlace.Arc(0, MesaZ, LoopRadius, 0, 360, 24), DesignedPlace.Joins.Everywhere);
		// Starts at z = 98, the northern point of the summit circle (MesaZ + Summit).
		Road("North Climb", "secondary", Depth, (0, 98), (0, North));
		Road("East Climb", "secondary", Depth, (Summit, MesaZ), (East, MesaZ));
		Road("West Climb", "secondary", Depth, (-Summit, MesaZ), (-200, MesaZ));
		// The west spine crosses from -200 to -410 on a bridge, then rejoins the circuit at West.
		Bridge("Skyline Viaduct", "secondary", Depth, (-200, MesaZ), (-410, MesaZ));
		Road("Skyline Viaduct", "secondary", Depth, (-410, MesaZ), (West, MesaZ));

		// Core Tunnel carries the west-east spine under the mesa, with open road at each end.
		Road("Tunnel Road", "tertiary", Depth, (-404, Chamfer), (-235, Chamfer));
		// The tunnel runs along z = Chamfer, that is 40, with open road from -404 to -235 and from
		// 225 to 404.
		Tunnel("Core Tunnel", "tertiary", Depth, (-235, Chamfer), (225, Chamfer));
		Road("Tunnel Road", "tertiary", Depth, (225, Chamfer), (404, Chamfer));

		// Service alleys along the buildings, without the secondary names cars expect.
		Road("Lot Lane", "tertiary", 9, (-404, -80), (LoopX(-80, false), -80));
		Road("Crane Street", "tertiary", 9, (-404, LoopRadius), (-320, LoopRadius));
		Road("Shed Row", "residential", 8, (-260, -80), (-260, LoopRadius));
		// BankStreet + 594 is 404, the same x where the east alleys end.
		Road("Terrace Street", "tertiary", 9, (LoopX(LoopRadius, true), LoopRadius), (BankStreet + 594, LoopRadius));
		Road("Car Park Lane", "residential", 8, (BankStreet + 594, -80), (Level, -80));
		Road("Terrace Row", "residential", 8, (370, -80), (370, LoopRadius));
		Road("Neon Street", "tertiary", 9, (-404, Level), (404, Level));
		Road("Arcade Row", "residential", 8, (-320, 350), (-100, 350));
		Road("Arc Row", "residential", 8, (70, 350), (Level, 350));
		Road("Spire Lane", "residential", 8, (-240, 374), (-240, Level));
		Road("Glow Lane", "residential", 8, (-150, Level), (-150, 372));
		Road("Halo Lane", "residential", 8, (ParkWest, 374), (ParkWest, Level));
		Road("Volt Lane", "residential", 8, (70, Level), (70, LoopZ(70, true)));
		Road("Pulse Lane", "residential", 8, (ParkNorth, 374), (ParkNorth, 330));
		Road("Arc Lane", "residential", 8, (220, Level), (220, LoopRadius));
		Road("Static Lane", "residential", 8, (370, 374), (370, Level));

		foreach (var x in new double[] { -250, -120, 120, 210 })
			Road("Quay Lane", "residential", 8, (x, South), (x, -318));

		Road("Dock Lane", "residential", 8, (-320, -344), (Level, -344));
		foreach (var x in new double[] { -390, Chamfer, 370 })
			Road("Quay Lane", "residential", 8, (x, -344), (x, -318));

		foreach (var angle in new double[] { 45, 135, 225, 315 })
		{
			var alpha = angle * Math.PI / 180;
			// Steps run inwards on the diagonals, from the loop at radius 180 to radius 118.
			Road("Mesa Steps", "residential", 8, (MesaX + LoopRadius * Math.Cos(alpha), MesaZ + LoopRadius * Math.Sin(alpha)), (MesaX + 118 * Math.Cos(alpha), MesaZ + 118 * Math.Sin(alpha)));
		}

		Road("Neon Mews", "residential", 8, (-150, Level), (-150, 258));
		Road("Neon Mews", "residential", 8, (ParkNorth, Level), (ParkNorth, 262));
		Road("Yard Mews", "residential", 8, (-320, 120), (-380, 120));
		Road("Terrace Mews", "residential", 8, (370, 110), (410, 110));

		Area("amenity", "parking", (-405, -60), (-345, -60), (-345, 22), (-405, 22));
		Area("amenity", "parking", (345, -62), (412, -62), (412, 20), (345, 20));
		SummitPark();

		Building(-372, 414, -334, 452, 110);
		Building(312, 414, 350, 452, 120);
		Building(-372, -440, -334, -402, 95);
		Building(312, -440, 350, -402, Top);

		foreach (var angle in new double[] { 67.5, 112.5, 247.5, 292.5 })
		{
			var alpha = angle * Math.PI / 180;
			var x = MesaX + (LoopRadius - 52) * Math.Cos(alpha);
			var z = MesaZ + (LoopRadius - 52) * Math.Sin(alpha);

			// Each tower is 28 metres square, on a radius of 128, and is placed only when Clear
			// accepts its footprint.
			if (Clear(x - Floor, z - Floor, x + Floor, z + Floor, 4d))
				Building(x - Floor, z - Floor, x + Floor, z + Floor, 85);
		}

		// A fixed seed makes the block heights repeatable. Uniform is called inside the lambdas,
		// so reordering or adding Fill calls changes every later height.
		var random = new Random(31);
		double Uniform(double low, double high) => low + random.NextDouble() * (high - low);

		// This block lies north of z = Foot (250). Its heights rise towards x = 0: 98 to 128
		// there, and about 41 to 71 near the corners.
		Fill(West, Foot, East, North, 12, 48, 3, 1, (x, z) => Summit + 70 * Math.Exp(-Math.Abs(x) / LoopRadius) + Uniform(0, 30));
		Fill(West, -180, -250, Foot, 12, 60, 3, 2, (x, z) => Uniform(9, 15));
		Fill(Foot, -180, East, Foot, 12, 48, 3, 3, (x, z) => Uniform(16, Brim));
		var roof = new Func<double, double, double>((x, z) => MesaHeight + Uniform(0, 22));
		// These four fills surround the park rectangle and leave the park itself empty.
		Fill(-250, -180, Foot, ParkSouth, 12, Chamfer, 3, 4, roof);
		Fill(-250, ParkNorth, Foot, Foot, 12, Chamfer, 3, 5, roof);
		Fill(-250, ParkSouth, ParkWest, ParkNorth, 12, Chamfer, 3, 6, roof);
		Fill(ParkEast, ParkSouth, Foot, ParkNorth, 12, Chamfer, 3, 7, roof);
		Fill(West, -362, East, -310, 12, 36, 3, 8, (x, z) => Uniform(Depth, MesaHeight));
		Fill(West, -236, -130, -200, 12, 36, 3, 9, (x, z) => Uniform(Depth, 16));
		Fill(130, -236, East, -200, 12, 36, 3, 10, (x, z) => Uniform(Depth, 16));

		// Arena shell: four blocks between the circuit and the boundary.
		var (wallX, wallZ) = Half;
		// The shell blocks fill the space between the circuit and the arena boundary taken from
		// Half.
		Fill(-wallX, 412, wallX, wallZ, 16, 64, 3, 11, (x, z) => Uniform(Floor, 30));
		Fill(-wallX, -wallZ, wallX, -382, 16, 64, 3, 12, (x, z) => Uniform(12, 24));
		Fill(-wallX, -382, -442, 412, 16, 64, 3, 13, (x, z) => Uniform(12, Inset));
		Fill(442, -382, wallX, 412, 16, 64, 3, 14, (x, z) => Uniform(12, Inset));

		// Flags mark road junctions, for example the summit climbs, the ends of the tunnel road
		// and the points where alleys meet the loop.
		foreach (var (x, z) in new (double X, double Z)[] { (0, 98), (Summit, MesaZ), (0, 42), (-Summit, MesaZ), (0, Foot), (LoopRadius, MesaZ), (0, -110), (-LoopRadius, MesaZ), (LoopX(-80, false), -80), (LoopX(LoopRadius, true), LoopRadius), (70, LoopZ(70, true)), (-320, Chamfer), (Level, Chamfer), (-320, -80), (Level, LoopRadius), (-320, LoopRadius), (220, LoopRadius), (0, Level), (-150, Level), (-240, Level), (70, Level), (220, Level) })
			Flag(x, z);

		Drop(Avenues[0], North);
		Drop(Avenues[2], North);
		Drop(Avenues[0], South);
		Drop(Avenues[2], South);

		foreach (var x in new[] { -250.0, -120, 120, 210 })
		{
			// The loop variable offsets x, placing three barriers 3 metres apart across the end of
			// each Quay Lane.
			foreach (var z in new[] { -3.0, 0, 3 })
				Prop("WaterBarrier", x + z, -316, 180);

			Prop("RoadBillboard", x, -311, 180);
		}

		for (var i = 0; i < 10; i++)
		{
			var angle = i * Math.PI / 5;
			// Ten cones, 36 degrees apart, on an 18 metre circle around (-375, -19).
			Prop("TrafficCone", -375 + MesaHeight * Math.Cos(angle), -19 + MesaHeight * Math.Sin(angle), 0);
		}

		foreach (var z in new double[] { -400, North })
		{
			// The loop variables are swapped in name: the outer value is x and the inner one
			// offsets z. This puts cones 7 metres either side of the channel line at both ends.
			foreach (var x in new[] { -7.0, 7 })
				Prop("TrafficCone", z, ChannelZ + x, 0);
		}
	}

	private void SummitPark()
	{
		Area("leisure", "park", (ParkWest, ParkSouth), (ParkEast, ParkSouth), (ParkEast, ParkNorth), (ParkWest, ParkNorth));
		Area("landuse", "grass", Circle(MesaX, MesaZ, 52, 32));

		foreach (var angle in new double[] { 45, 135, 225, 315 })
		{
			var alpha = angle * Math.PI / 180;
			var cosine = Math.Cos(alpha);
			var sine = Math.Sin(alpha);
			// The fountains sit at 54 metres on the diagonals; at 45 degrees that is about (38.2,
			// 108.2).
			var x = MesaX + Ring * cosine;
			var z = MesaZ + Ring * sine;
			Area("amenity", "fountain", Circle(x, z, Basin, 24));
			Footpath(2.5, DesignedPlace.Arc(x, z, BasinPath, 0, 360, 24).ToArray());

			// The ring path leaves a gap, in degrees, on either side of each fountain.
			const double Gap = 10.079813062486705;
			// The ring arcs cover the range from angle - 35 to angle - Gap, and the matching range
			// past the fountain. Neighbouring fountains are 90 degrees apart, so the ring also
			// breaks for 20 degrees midway between them.
			Footpath(3, DesignedPlace.Arc(MesaX, MesaZ, Ring, angle - 35, angle - Gap, 8).ToArray());
			Footpath(3, DesignedPlace.Arc(MesaX, MesaZ, Ring, angle + Gap, angle + 35, 8).ToArray());

			// Each fountain has a branch path towards the summit.
			Footpath(2.5, (MesaX + (Ring - BasinPath) * cosine, MesaZ + (Ring - BasinPath) * sine), (MesaX + 36 * cosine, MesaZ + 36 * sine));

			// And one outwards to the park's edge.
			Footpath(2.5, (MesaX + (Ring + BasinPath) * cosine, MesaZ + (Ring + BasinPath) * sine), (Math.Sign(cosine) * (ParkEast - 1), sine > 0 ? ParkNorth - 1 : ParkSouth + 1));
		}
	}

	/// <summary>
	/// Keeps only the first `segments` points that Arc returns for a full turn.
	/// </summary>
	private static (double X, double Z)[] Circle(double cx, double cz, double radius, int segments) => DesignedPlace.Arc(cx, cz, radius, 0, 360, segments).Take(segments).ToArray();
}
