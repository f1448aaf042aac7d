using System;
using System.Collections.Generic;

namespace Cyviro
{
    /// <summary>
    /// The parts of the picture that can be left out one by one, to see what each costs:
    /// `-graphicsoff NAME,NAME` turns those off for the run (names as in Layer, case not minded).
    /// </summary>
    public static class GraphicsLayers
    {
        public enum Layer
        {
            AntiAliasing, AsphaltGrain, Cables, CityProps, ContactShadows, Facades, Grounds,
            HeadlightStreaks, HeightFog, MapPoints, RoadDetail, Roofs, Signals, Sky, SpeedFringe,
            StreetSteam, TyreSpray, Wind, WindowLife,
        }

        static HashSet<Layer> off;

        /// <summary>False for a layer the flag turned off; read once, on first use.</summary>
        public static bool On(Layer layer) => !(off ??= Read(LaunchOptions.Current.Value("-graphicsoff"))).Contains(layer);

        static HashSet<Layer> Read(string names)
        {
            var set = new HashSet<Layer>();
            foreach (var name in (names ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (Enum.TryParse(name, true, out Layer layer)) set.Add(layer);
            return set;
        }
    }
}
