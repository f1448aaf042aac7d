using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cyviro.Core
{
    /// <summary>
    /// La officina de los coches: se compra un coche nuevo, o se le sube una mejora
    /// a uno que ya se tiene. Aquí solo vive el REGLAMENTO — qué cuesta, qué
    /// bolsillo, qué hace falta tener antes.
    ///
    /// PURO, igual que <see cref="Progression"/>: ni disco, ni reloj; el bolsillo,
    /// el garaje y los niveles se le pasan ya leídos.
    /// </summary>
    public static class GarageShop
    {
        /// <summary>
        /// La banda de mejoras de cada pieza, de la 1 a la 10 — el nivel 1 es de
        /// serie, así que solo hay nueve precios que se gastan.
        /// </summary>
        public const int Levels = 10;

        /// <summary>Las piezas de un coche que se pueden mejorar.</summary>
        public enum Part { Engine, Brakes, Handling }

        /// <summary>El reglamento entero de un coche: lo que cuesta y desde dónde.</summary>
        public sealed class CarPrices
        {
            /// <summary>Lo que cuesta el coche; 0 o menos si no está a la venta.</summary>
            public readonly int Price;

            /// <summary>El nivel a partir del cual se puede comprar.</summary>
            public readonly int UnlockLevel;
            /// <summary>
            /// Cars marked here are owned from the start without any purchase being recorded.
            /// </summary>
            public readonly bool StartsOwned;
            /// <summary>
            /// Each band holds Levels entries, indexed by level minus 1. Entry 0 is the stock level
            /// and is never charged.
            /// </summary>
            public readonly int[] Engine;
            public readonly int[] Brakes;
            public readonly int[] Handling;

            /// <summary>
            /// The arrays are kept as given, and the table's own rows are each built separately.
            /// </summary>
            public CarPrices(int price, int unlockLevel, bool startsOwned, int[] engine, int[] brakes, int[] handling)
            {
                Price = price;
                UnlockLevel = unlockLevel;
                StartsOwned = startsOwned;
                Engine = engine;
                Brakes = brakes;
                Handling = handling;
            }

            /// <summary>La banda de precios de una pieza.</summary>
            public int[] Of(Part part)
            {
                // Any value other than Brakes or Engine falls through to Handling, including an
                // out-of-range enum value.
                switch (part)
                {
                    case Part.Brakes: return Brakes;
                    case Part.Engine: return Engine;
                }
                return Handling;
            }
        }

        /// <summary>Los coches y sus precios, 10 escalones por pieza.</summary>
        private static readonly Dictionary<string, CarPrices> Prices =
            new Dictionary<string, CarPrices>
            {
                ["FreeRacingCar"] = new CarPrices(0, 1, true,
                    new[] { 0, 450, 600, 750, 1000, 1300, 1650, 2150, 2800, 3650 },
                    new[] { 0, 450, 600, 750, 1000, 1300, 1650, 2150, 2800, 3650 },
                    new[] { 0, 450, 600, 750, 1000, 1300, 1650, 2150, 2800, 3650 }),
                ["Halley"] = new CarPrices(20000, 1, false,
                    new[] { 0, 600, 800, 1000, 1300, 1700, 2250, 2900, 3750, 4900 },
                    new[] { 0, 600, 800, 1000, 1300, 1700, 2250, 2900, 3750, 4900 },
                    new[] { 0, 600, 800, 1000, 1300, 1700, 2250, 2900, 3750, 4900 }),
                ["Luna"] = new CarPrices(20000, 1, true,
                    new[] { 0, 600, 800, 1000, 1300, 1700, 2250, 2900, 3750, 4900 },
                    new[] { 0, 600, 800, 1000, 1300, 1700, 2250, 2900, 3750, 4900 },
                    new[] { 0, 600, 800, 1000, 1300, 1700, 2250, 2900, 3750, 4900 }),
                ["Earth"] = new CarPrices(35000, 1, true,
                    new[] { 0, 1050, 1350, 1750, 2300, 3000, 3900, 5050, 6600, 8550 },
                    new[] { 0, 1050, 1350, 1750, 2300, 3000, 3900, 5050, 6600, 8550 },
                    new[] { 0, 1050, 1350, 1750, 2300, 3000, 3900, 5050, 6600, 8550 }),
                ["Eridanus"] = new CarPrices(35000, 1, true,
                    new[] { 0, 1050, 1350, 1750, 2300, 3000, 3900, 5050, 6600, 8550 },
                    new[] { 0, 1050, 1350, 1750, 2300, 3000, 3900, 5050, 6600, 8550 },
                    new[] { 0, 1050, 1350, 1750, 2300, 3000, 3900, 5050, 6600, 8550 }),
                ["Set"] = new CarPrices(35000, 1, true,
                    new[] { 0, 1050, 1350, 1750, 2300, 3000, 3900, 5050, 6600, 8550 },
                    new[] { 0, 1050, 1350, 1750, 2300, 3000, 3900, 5050, 6600, 8550 },
                    new[] { 0, 1050, 1350, 1750, 2300, 3000, 3900, 5050, 6600, 8550 }),
                ["Venus"] = new CarPrices(35000, 1, true,
                    new[] { 0, 1050, 1350, 1750, 2300, 3000, 3900, 5050, 6600, 8550 },
                    new[] { 0, 1050, 1350, 1750, 2300, 3000, 3900, 5050, 6600, 8550 },
                    new[] { 0, 1050, 1350, 1750, 2300, 3000, 3900, 5050, 6600, 8550 }),
                ["Betelgeuse"] = new CarPrices(55000, 1, true,
                    new[] { 0, 1650, 2150, 2800, 3650, 4700, 6150, 7950, 10350, 13450 },
                    new[] { 0, 1650, 2150, 2800, 3650, 4700, 6150, 7950, 10350, 13450 },
                    new[] { 0, 1650, 2150, 2800, 3650, 4700, 6150, 7950, 10350, 13450 }),
                ["Eros"] = new CarPrices(55000, 1, true,
                    new[] { 0, 1650, 2150, 2800, 3650, 4700, 6150, 7950, 10350, 13450 },
                    new[] { 0, 1650, 2150, 2800, 3650, 4700, 6150, 7950, 10350, 13450 },
                    new[] { 0, 1650, 2150, 2800, 3650, 4700, 6150, 7950, 10350, 13450 }),
                ["Juno"] = new CarPrices(55000, 1, true,
                    new[] { 0, 1650, 2150, 2800, 3650, 4700, 6150, 7950, 10350, 13450 },
                    new[] { 0, 1650, 2150, 2800, 3650, 4700, 6150, 7950, 10350, 13450 },
                    new[] { 0, 1650, 2150, 2800, 3650, 4700, 6150, 7950, 10350, 13450 }),
                ["Orcus"] = new CarPrices(55000, 1, false,
                    new[] { 0, 1650, 2150, 2800, 3650, 4700, 6150, 7950, 10350, 13450 },
                    new[] { 0, 1650, 2150, 2800, 3650, 4700, 6150, 7950, 10350, 13450 },
                    new[] { 0, 1650, 2150, 2800, 3650, 4700, 6150, 7950, 10350, 13450 }),
                ["Pictoris"] = new CarPrices(55000, 1, true,
                    new[] { 0, 1650, 2150, 2800, 3650, 4700, 6150, 7950, 10350, 13450 },
                    new[] { 0, 1650, 2150, 2800, 3650, 4700, 6150, 7950, 10350, 13450 },
                    new[] { 0, 1650, 2150, 2800, 3650, 4700, 6150, 7950, 10350, 13450 }),
                ["Arion"] = new CarPrices(80000, 1, false,
                    new[] { 0, 2400, 3100, 4050, 5250, 6850, 8900, 11600, 15050, 19600 },
                    new[] { 0, 2400, 3100, 4050, 5250, 6850, 8900, 11600, 15050, 19600 },
                    new[] { 0, 2400, 3100, 4050, 5250, 6850, 8900, 11600, 15050, 19600 }),
                ["Aurora-94"] = new CarPrices(80000, 1, false,
                    new[] { 0, 2400, 3100, 4050, 5250, 6850, 8900, 11600, 15050, 19600 },
                    new[] { 0, 2400, 3100, 4050, 5250, 6850, 8900, 11600, 15050, 19600 },
                    new[] { 0, 2400, 3100, 4050, 5250, 6850, 8900, 11600, 15050, 19600 }),
                ["Eunomia"] = new CarPrices(80000, 1, true,
                    new[] { 0, 2400, 3100, 4050, 5250, 6850, 8900, 11600, 15050, 19600 },
                    new[] { 0, 2400, 3100, 4050, 5250, 6850, 8900, 11600, 15050, 19600 },
                    new[] { 0, 2400, 3100, 4050, 5250, 6850, 8900, 11600, 15050, 19600 }),
                ["Orion"] = new CarPrices(120000, 1, false,
                    new[] { 0, 3600, 4700, 6100, 7900, 10300, 13350, 17400, 22600, 29350 },
                    new[] { 0, 3600, 4700, 6100, 7900, 10300, 13350, 17400, 22600, 29350 },
                    new[] { 0, 3600, 4700, 6100, 7900, 10300, 13350, 17400, 22600, 29350 }),
                ["Stellar"] = new CarPrices(120000, 1, false,
                    new[] { 0, 3600, 4700, 6100, 7900, 10300, 13350, 17400, 22600, 29350 },
                    new[] { 0, 3600, 4700, 6100, 7900, 10300, 13350, 17400, 22600, 29350 },
                    new[] { 0, 3600, 4700, 6100, 7900, 10300, 13350, 17400, 22600, 29350 }),
                ["Vesta"] = new CarPrices(120000, 1, false,
                    new[] { 0, 3600, 4700, 6100, 7900, 10300, 13350, 17400, 22600, 29350 },
                    new[] { 0, 3600, 4700, 6100, 7900, 10300, 13350, 17400, 22600, 29350 },
                    new[] { 0, 3600, 4700, 6100, 7900, 10300, 13350, 17400, 22600, 29350 }),
                ["Kalliope"] = new CarPrices(35000, 1, false,
                    new[] { 0, 1050, 1350, 1750, 2300, 3000, 3900, 5050, 6600, 8550 },
                    new[] { 0, 1050, 1350, 1750, 2300, 3000, 3900, 5050, 6600, 8550 },
                    new[] { 0, 1050, 1350, 1750, 2300, 3000, 3900, 5050, 6600, 8550 }),
                ["Pheme"] = new CarPrices(20000, 1, false,
                    new[] { 0, 600, 800, 1000, 1300, 1700, 2250, 2900, 3750, 4900 },
                    new[] { 0, 600, 800, 1000, 1300, 1700, 2250, 2900, 3750, 4900 },
                    new[] { 0, 600, 800, 1000, 1300, 1700, 2250, 2900, 3750, 4900 }),
            };

        /// <summary>Los precios de un coche, o null si no se los conoce.</summary>
        public static CarPrices PricesOf(string car)
        {
            CarPrices p;
            // The null check comes first because a Dictionary lookup with a null key throws
            // instead of returning false.
            return car != null && Prices.TryGetValue(car, out p) ? p : null;
        }

        /// <summary>Los nombres que se venden.</summary>
        public static IEnumerable<string> Cars { get { return Prices.Keys; } }

        /// <summary>
        /// ¿Tiene "record" el coche? — los de serie lo traen siempre, los demás
        /// si los guarda el progreso; un nombre que no se conoce, no.
        /// </summary>
        public static bool Owns(ProgressRecord record, string car)
        {
            CarPrices p = PricesOf(car);
            // A car that starts owned counts as owned whatever the record says, even with a null
            // record. Other cars need their exact name in the record's list.
            return p != null && (p.StartsOwned
                                 || (record != null && record.Cars != null && record.Cars.Contains(car)));
        }

        /// <summary>La banda de una pieza de un coche: 1 si no se la ha mejorado, y 1..10 si sí (nunca 0).</summary>
        public static int LevelOf(ProgressRecord record, string car, Part part)
        {
            // The enum value is used directly as the index into the three levels, so Part must
            // keep exactly three members in this order.
            return LevelsOf(record, car)[(int)part];
        }

        /// <summary>Las tres bandas de un coche, del 1 al 10 cada una.</summary>
        public static int[] LevelsOf(ProgressRecord record, string car)
        {
            int[] levels = new[] { 1, 1, 1 };
            string raw;
            // A missing record, missing map, null car or absent entry all mean every part at level
            // 1, the stock level.
            if (record == null || record.Levels == null || car == null
                || !record.Levels.TryGetValue(car, out raw) || raw == null) return levels;
            string[] parts = raw.Split(',');
            // Only the first three entries are read, so extra comma-separated values are ignored.
            for (int i = 0; i < levels.Length && i < parts.Length; i++)
            {
                int v;
                // The invariant culture makes the parse independent of the device's locale
                // settings.
                if (int.TryParse(parts[i], NumberStyles.Integer,
                                 CultureInfo.InvariantCulture, out v))
                     levels[i] = Math.Min(Levels, Math.Max(1, v));
            }
            return levels;
        }

        /// <summary>Cuánto cuesta subir la pieza de "car" a este nivel — 0 si el coche no se conoce o el nivel está fuera de banda.</summary>
        public static int UpgradePrice(string car, Part part, int level)
        {
            int[] prices = PricesOf(car) == null ? null : PricesOf(car).Of(part);
            // Level N costs prices[N - 1], so index 0 (always 0 in the table) is never charged.
            // For example, raising Halley's engine to level 2 costs 600, and to level 10 costs
            // 4900. Levels below 2 or past the band give 0.
            return prices == null || level < 2 || level > prices.Length ? 0 : prices[level - 1];
        }

        /// <summary>Enumerado de lo que puede pasar al intentar comprar o mejorar.</summary>
        public enum Answer
        {
            /// <summary>Se ha comprado o mejorado.</summary>
            Bought,
            /// <summary>El nombre no es de ninguno de la tabla de precios.</summary>
            UnknownCar,
            /// <summary>El coche no tiene precio: no se vende.</summary>
            NotForSale,
            /// <summary>Ya se tiene — no se paga dos veces por lo mismo.</summary>
            AlreadyOwned,
            /// <summary>Todavía no se ha llegado al nivel en el que se puede comprar.</summary>
            TooEarly,
            /// <summary>Para mejorar hace falta tenerlo antes — comprarlo aparte.</summary>
            NotOwned,
            /// <summary>Solo se sube una banda a la vez, la siguiente a la suya.</summary>
            NotNextLevel,
            /// <summary>El bolsillo no alcanza.</summary>
            NotEnoughCredits,
        }

        /// <summary>Comprueba el intento de comprar un coche sin tocar nada.</summary>
        public static Answer CanBuyCar(ProgressRecord record, string car)
        {
            CarPrices p = PricesOf(car);
            if (p == null) return Answer.UnknownCar;
            // Ownership is checked before the price, so a car that starts owned reports
            // AlreadyOwned even when its price is 0, as with FreeRacingCar.
            if (Owns(record, car)) return Answer.AlreadyOwned;
            if (p.Price <= 0) return Answer.NotForSale;
            // The unlock level is compared against the level that Progression derives from the
            // record's experience.
            if (Progression.LevelFor(record.Xp) < p.UnlockLevel) return Answer.TooEarly;
            // The full price must be covered. Having exactly the price is enough and leaves 0
            // credits.
            if (record.Credits < p.Price) return Answer.NotEnoughCredits;
            return Answer.Bought;
        }

        /// <summary>Compra el coche — nada si <see cref="CanBuyCar"/> dice que no. No guarda: eso lo hace el que llama.</summary>
        public static Answer BuyCar(ProgressRecord record, string car)
        {
            Answer answer = CanBuyCar(record, car);
            if (answer != Answer.Bought) return answer;
            // CanBuyCar has just confirmed that Credits is at least Price, so the balance does not
            // go below zero here.
            record.Credits -= PricesOf(car).Price;
            (record.Cars ?? (record.Cars = new List<string>())).Add(car);
            return answer;
        }

        /// <summary>Comprueba el intento de subir una pieza una banda, sin tocar nada.</summary>
        public static Answer CanUpgrade(ProgressRecord record, string car, Part part, int level)
        {
            // Every other check depends on the car being in the table, so an unknown name is
            // reported first.
            if (PricesOf(car) == null) return Answer.UnknownCar;
            // Starting-owned cars can be upgraded without being bought.
            if (!Owns(record, car)) return Answer.NotOwned;
            // LevelOf never returns more than 10, so a request for 11 fails here. That happens
            // before UpgradePrice would give it 0 and let it pass as free. Only the level right
            // after the current one is accepted: going from 3 to 5 is refused.
            if (level > Levels || level != LevelOf(record, car, part) + 1) return Answer.NotNextLevel;
            return record.Credits < UpgradePrice(car, part, level)
                ? Answer.NotEnoughCredits : Answer.Bought;
        }

        /// <summary>Sube la pieza a su banda — igual que <see cref="BuyCar"/>: sin guardar, y la escritura la hace el que lo llama.</summary>
        public static Answer Upgrade(ProgressRecord record, string car, Part part, int level)
        {
            // All the checks are done before anything is changed, so a refused upgrade leaves the
            // record untouched.
            Answer answer = CanUpgrade(record, car, part, level);
            if (answer != Answer.Bought) return answer;
            record.Credits -= UpgradePrice(car, part, level);
            // The credits are taken before the level is written. Both happen with no step in
            // between that can refuse, so either both apply or, on a failed check, neither does.
            int[] levels = LevelsOf(record, car);
            // The other two parts keep their stored levels because they are re-read just above.
            // Values that were clamped on reading are written back clamped.
            levels[(int)part] = level;
            (record.Levels ?? (record.Levels = new Dictionary<string, string>()))[car]
                = levels[0] + "," + levels[1] + "," + levels[2];
            return answer;
        }
    }
}
