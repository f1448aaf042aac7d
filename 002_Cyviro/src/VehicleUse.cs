/*
 * These flags combine: Traffic | Garage is 3, and None is 0.
 */
using System;

namespace Cyviro
{
    [Flags]
    public enum VehicleUse
    {
        None = 0,
        Traffic = 1 << 0,
        Garage = 1 << 1
    }
}
