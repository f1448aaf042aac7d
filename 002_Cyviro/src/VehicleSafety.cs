namespace Cyviro
{
    /// <summary>What a car's look-ahead treats as a body in its way.</summary>
    public static class VehicleSafety
    {
        // Cars, and the loose pieces of broken props, are on layer 6; parked cars on layer 7.
        const int CarLayer = 6, ParkedLayer = 7;

        /// <summary>The layers of bodies a car stops short of: other cars, moving or parked.</summary>
        public const int BodyLayers = 1 << CarLayer | 1 << ParkedLayer;
    }
}
