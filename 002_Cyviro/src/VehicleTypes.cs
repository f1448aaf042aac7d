/*
 * Declares two enums, VehicleCommands (two analog inputs and eight on/off requests), and two
 * interfaces: one for manual gear control and one for a launch pad.
 */
using UnityEngine;

namespace Cyviro
{
    public enum DriveWheels
    {
        Front, Rear, All
    }

    public enum VehicleArchetype
    {
        Tuner, Muscle, Interceptor
    }

    /// <summary>
    /// A default VehicleCommands has zero throttle and steering and every flag false.
    /// </summary>
    public struct VehicleCommands
    {
        public float Throttle;
        public float Steering;
        public bool Handbrake;
        public bool Boost;
        public bool AirControl;
        public bool Trim;
        public bool Thrust;
        public bool Jump;
        public bool AirRoll;
        public bool BothPedals;
    }

    public interface IManualGears
    {
        bool Manual { get; set; }
        float Revs { get; }
        int Gear { get; }
        int Gears { get; }
        bool Shifting { get; }
        void ShiftUp();
    }

    public interface ILaunchPad
    {
        Pose Parking { get; }
        bool Ready { get; }
        void Begin(VehicleActor actor);
        (Vector3[], float, float) WayOut { get; }
    }
}
