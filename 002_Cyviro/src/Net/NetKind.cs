/*
 * Tags each network message with one byte. The values run 1 to 29 with no gaps, so a zero byte
 * matches no kind.
 */
namespace Cyviro.Net
{
    public enum NetKind : byte
    {
        Hello = 1, Welcome = 2, CarState = 3, Hit = 4, Event = 5,
        RunStart = 6, Bye = 7, Setup = 8, Snapshot = 9, Match = 10, Ping = 11, Pong = 12,
        Recover = 13, Refuse = 14, UsePowerUp = 15, Wear = 16,
        WreckHit = 17, Wrecks = 18, Roster = 19, YourCar = 20, Earned = 21, Wearing = 22,
        Ready = 23,
        Route = 24, Checkpoint = 25, Race = 26,
        BoostSteal = 27, HordeKill = 28, Hunt = 29,
    }
}
