using System;

namespace Cyviro.Core;
/// <summary>
/// The number under the name of whoever's playing: points in, level out. Logic only, and pure — nothing
/// here knows a save file exists, so the menu, the HUD and the tests all count one way.
/// The level follows the square root of the points, so the climb between levels widens as the game goes on.
/// </summary>
public static class Career
{
	public const int ForPlaying = 50, PerCapture = 100, PerSteal = 40, ForWinning = 150, LevelStep = 250;

	/// <summary>What one match is worth to its own player.</summary>
	public static int Earned(int captures, int steals, bool won)
		=> ForPlaying + Math.Max(0, captures) * PerCapture + Math.Max(0, steals) * PerSteal + (won ? ForWinning : 0);

	/// <summary>1 while there's nothing, then one more for each whole step of the square root.</summary>
	public static int LevelFor(int points) => 1 + (int)Math.Sqrt(Math.Max(0, points) / (double)LevelStep);

	/// <summary>The points a level starts at — what the bar above the name fills towards in between.</summary>
	public static int PointsFor(int level) => (Math.Max(1, level) - 1) * (Math.Max(1, level) - 1) * LevelStep;
}
