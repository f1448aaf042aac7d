/*
 * Five vehicle kinds; Car is zero and so the default.
 */
namespace Cyviro
{
    public enum VehicleKind
    {
        Car, Motorcycle, Aircraft, Trailer, Truck
    }
}
