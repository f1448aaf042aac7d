using System;
using UnityEngine;

namespace Cyviro
{
    // One vehicle's tables: every level of the three upgrades, its effect
    // and its price.
    [Serializable]
    public sealed class VehiclePerformance
    {
        // Ten levels for each upgrade.
        public const int Levels = 10;

        public static int Clamp(int level)
        {
            // Every level read or stored is kept within 1 to 10, so table indexes never leave the
            // arrays.
            return Mathf.Clamp(level, 1, Levels);
        }

        // The stats of the three chosen levels together.
        public VehicleStats At(VehicleLevels levels)
        {
            // Resizing first means an old or hand-edited entry with a short table is read without
            // an out-of-range index.
            EnsureLevels();
            EngineLevel engine = Engine[Clamp(levels.Engine) - 1];
            BrakeLevel brakes = Brakes[Clamp(levels.Brakes) - 1];
            HandlingLevel handling = Handling[Clamp(levels.Handling) - 1];
            return new VehicleStats
            {
                Torque = engine.Torque,
                TopSpeed = engine.TopSpeed,
                BrakeTorque = brakes.Torque,
                SteerAngle = handling.SteerAngle,
                Grip = handling.Grip,
            };
        }

        // The price of one step up: level 1 comes with the car and is free.
        public int Price(Upgrade upgrade, int level)
        {
            EnsureLevels();
            level = Clamp(level);
            // Level 1 is free whatever the table holds, so a price stored at index 0 is never
            // charged.
            if (level == 1)
            {
                return 0;
            }
            switch (upgrade)
            {
                case Upgrade.Engine: return Engine[level - 1].Price;
                case Upgrade.Brakes: return Brakes[level - 1].Price;
                // Any upgrade value other than Engine or Brakes reads the handling table.
                default: return Handling[level - 1].Price;
            }
        }

        // The total of every step taken from one level to another.
        public int PriceFrom(Upgrade upgrade, int from, int to)
        {
            int total = 0;
            // Going down or staying level runs no steps and costs 0. From 2 to 4 it adds the
            // prices of levels 3 and 4.
            for (int level = Clamp(from) + 1; level <= Clamp(to); level++)
            {
                total += Price(upgrade, level);
            }
            return total;
        }

        // One upgrade's ten values from the car's stock to its top level,
        // along a curve whose exponent is shape: above 1 the first steps
        // are small and the later ones larger.
        public void FillValues(Upgrade upgrade, VehicleStats stock, VehicleStats top, float shape = 1f)
        {
            EnsureLevels();
            // A shape of 0 or less would make every level but the first equal the top; the floor
            // keeps a curve.
            shape = Mathf.Max(0.05f, shape);

            for (int i = 0; i < Levels; i++)
            {
                // t runs from 0 at level 1 to 1 at level 10, so level 1 is the stock value and
                // level 10 the top.
                float t = Mathf.Pow(i / (float)(Levels - 1), shape);
                switch (upgrade)
                {
                    case Upgrade.Engine:
                        // Torque rounds to whole units, top speed and steer angle to 0.1, brake
                        // torque to 10, grip to 0.01.
                        Engine[i].Torque = Round(Mathf.Lerp(stock.Torque, top.Torque, t), 1f);
                        Engine[i].TopSpeed = Round(Mathf.Lerp(stock.TopSpeed, top.TopSpeed, t), 0.1f);
                        break;
                    case Upgrade.Brakes:
                        Brakes[i].Torque = Round(Mathf.Lerp(stock.BrakeTorque, top.BrakeTorque, t), 10f);
                        break;
                    default:
                        Handling[i].SteerAngle = Round(Mathf.Lerp(stock.SteerAngle, top.SteerAngle, t), 0.1f);
                        Handling[i].Grip = Round(Mathf.Lerp(stock.Grip, top.Grip, t), 0.01f);
                        break;
                }
            }
        }

        // One upgrade's ten prices: level 1 is free, then each step costs
        // `first * growth^n`, rounded to a multiple of 50.
        public void FillPrices(Upgrade upgrade, int first, float growth)
        {
            EnsureLevels();
            for (int i = 0; i < Levels; i++)
            {
                // Growth below 1 is taken as 1, so prices never fall from step to step. With first
                // 500 and growth 1.5, levels 2, 3 and 4 cost 500, 750 and 1150 (1125 rounded to
                // 50).
                int price = i == 0 ? 0 : RoundPrice(first * Mathf.Pow(Mathf.Max(1f, growth), i - 1));
                switch (upgrade)
                {
                    case Upgrade.Engine: Engine[i].Price = price; break;
                    case Upgrade.Brakes: Brakes[i].Price = price; break;
                    default: Handling[i].Price = price; break;
                }
            }
        }

        // A table of any other length is resized to ten levels, so a car
        // always has its full tables.
        public void EnsureLevels()
        {
            if (Engine == null || Engine.Length != Levels)
            {
                // Array.Resize also creates a null table, and keeps the values of the levels that
                // already exist.
                Array.Resize(ref Engine, Levels);
            }

            if (Brakes == null || Brakes.Length != Levels)
            {
                Array.Resize(ref Brakes, Levels);
            }

            if (Handling == null || Handling.Length != Levels)
            {
                Array.Resize(ref Handling, Levels);
            }
        }

        // A copy to edit freely.
        public VehiclePerformance Copy()
        {
            EnsureLevels();
            return new VehiclePerformance
            {
                Engine = (EngineLevel[])Engine.Clone(),
                Brakes = (BrakeLevel[])Brakes.Clone(),
                Handling = (HandlingLevel[])Handling.Clone(),
            };
        }

        public static int RoundPrice(float price)
        {
            // Any positive price is at least 50: 20 gives 50, 1125 gives 1150 and 1175 gives 1200.
            return price <= 0f ? 0 : Mathf.Max(50, Mathf.RoundToInt(price / 50f) * 50);
        }

        private static float Round(float value, float step)
        {
            return Mathf.Round(value / step) * step;
        }

        public EngineLevel[] Engine = new EngineLevel[Levels];

        public BrakeLevel[] Brakes = new BrakeLevel[Levels];

        public HandlingLevel[] Handling = new HandlingLevel[Levels];
    }
}
