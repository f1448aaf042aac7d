/*
 * Declares four enums and GhostFrame, a struct that pairs a time with a position and a rotation.
 */
using UnityEngine;

namespace Cyviro
{
    public enum FlagPlacement
    {
        FarthestFromNearest, CentreOfPack
    }

    public enum NewsKind
    {
        RaceStart, FlagStart, FlagSpawned, FlagTaken, FlagStolen, FlagDropped, StealBlocked,
        FlagCaptured, NewLeader, FinalLap, Winner, BigHit, Outrun, Caught, Wanted, SuddenDeath, SignOff
    }

    public enum StuntKind
    {
        Drift, NearMiss, AirTime, Slingshot, TwoWheel, BillboardSmash, BarrierSmash,
        Takedown, OverdriveIgnite, Flip, BarrelRoll
    }

    public enum UnlockKind
    {
        MatchesPlayed, MatchesWon, Captures, Steals, CarsWon, OwnsVehicle
    }

    /// <summary>
    /// A default GhostFrame has Time 0, a zero Position and an all-zero Quaternion, which is not
    /// the identity rotation.
    /// </summary>
    public struct GhostFrame
    {
        public float Time;
        public Vector3 Position;
        public Quaternion Rotation;
    }
}
