/*
 * Stores one player's three upgrade levels for one car as a small value type, clamped to
 * VehiclePerformance's range of 1 to 10 whenever it is built through its constructor. With returns
 * a changed copy and leaves the original as it was. ToString and Parse convert the levels to and
 * from "engine,brakes,handling" text.
 */
using System;
using UnityEngine;

namespace Cyviro
{
    // One player's upgrades on one car: a level for each of the three
    // upgrades. Level 1 is the car without the upgrade.
    [Serializable]
    public struct VehicleLevels
    {
        public int Engine;
        public int Brakes;
        public int Handling;

        public VehicleLevels(int engine, int brakes, int handling)
        {
            // 0 becomes 1 and 14 becomes 10. A default struct skips this constructor and holds
            // zeros, but VehiclePerformance.At clamps them again.
            Engine = VehiclePerformance.Clamp(engine);
            Brakes = VehiclePerformance.Clamp(brakes);
            Handling = VehiclePerformance.Clamp(handling);
        }

        public static VehicleLevels Stock { get { return new VehicleLevels(1, 1, 1); } }

        public int this[Upgrade upgrade]
        {
            get
            {
                switch (upgrade)
                {
                    case Upgrade.Brakes: return Brakes;
                    case Upgrade.Engine: return Engine;
                    // Upgrade.Handling and any other value read Handling.
                    default: return Handling;
                }
            }
        }

        public VehicleLevels With(Upgrade upgrade, int level)
        {
            // Goes through the constructor, so the new level is clamped too: With(Engine, 12) on
            // 2,1,3 gives 10,1,3.
            return new VehicleLevels(
                upgrade == Upgrade.Engine ? level : Engine,
                upgrade == Upgrade.Brakes ? level : Brakes,
                upgrade == Upgrade.Handling ? level : Handling);
        }

        // "2,1,3": engine, brakes, handling.
        public override string ToString()
        {
            return string.Format("{0},{1},{2}", Engine, Brakes, Handling);
        }

        // The stock levels for anything that arrives blank or garbled.
        public static VehicleLevels Parse(string text)
        {
            // Null becomes "", which splits into a single part and gives Stock; "1,2" and "3,x,2"
            // also give Stock, while "0,5,99" parses and clamps to 1,5,10.
            string[] parts = (text ?? "").Split(',');
            int engine, brakes, handling;
            if (parts.Length != 3
                || !int.TryParse(parts[0], out engine)
                || !int.TryParse(parts[1], out brakes)
                || !int.TryParse(parts[2], out handling))
            {
                return Stock;
            }
            return new VehicleLevels(engine, brakes, handling);
        }
    }
}
