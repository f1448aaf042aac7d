/*
 * Gathers in one asset every value a map's appearance is tuned with, from fog and light through
 * street props, weather, cars and walkers to post-processing and HUD colours. It holds data only,
 * and its one computed member, Title, turns an unset MenuName into a spaced-out asset name. Field
 * initialisers are what a newly created asset starts with, and a field without one starts at zero,
 * false or null. Min and Range clamp values only as they are edited in the inspector, so a script
 * that writes a field directly can go past those bounds. MinimapColours bundles the minimap's four
 * colours into one nested, serialisable field.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Cyviro
{
    // A city's look, asset-driven: the lighting, the materials, the lights and the effects one map wears.
    [CreateAssetMenu(menuName = "Cyviro/World Look")]
    public sealed class WorldLook : ScriptableObject
    {
        [Tooltip("Name in the menu and the style callout; empty spells out the asset's name (CityNight: City Night).")]
        public string MenuName;
        /// <summary>
        /// The pattern matches the empty gap between a lowercase letter and the capital after it,
        /// and a space goes into each such gap, so DowntownRainNight becomes Downtown Rain Night.
        /// Only a lowercase-then-capital gap counts, so a run of capitals or a digit stays joined:
        /// NYCNight stays NYCNight. A null MenuName counts as empty, and name is the asset's own
        /// object name.
        /// </summary>
        public string Title => string.IsNullOrEmpty(MenuName) ? Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ") : MenuName;

        [Header("Sky and light")]
        public Color Sky = new(0.03f, 0.05f, 0.12f);
        public Color Fog = new(0.04f, 0.07f, 0.16f);
        /// <summary>
        /// The linear pair is read only while FogDensity is 0. At the defaults, the fog builds over
        /// the 980 m between 120 and 1100.
        /// </summary>
        [Min(0), Tooltip("Linear fog from this distance…")] public float FogStart = 120;
        [Min(1), Tooltip("…to this one, in metres.")] public float FogEnd = 1100;
        /// <summary>
        /// With no initialiser it starts at 0, so a new asset uses the linear fog. On the 2.4 /
        /// density figure: exponential-squared fog lets exp(-(density × distance)²) of a surface
        /// through. At density × distance = 2.4 that share is about 0.003, and a density of 0.004
        /// puts that point 600 m away.
        /// </summary>
        [Tooltip("Exponential-squared fog of this density instead of linear fog; 0 keeps the linear fog. The " +
                 "camera then draws nothing the fog hides completely (about 2.4 / density metres away), which " +
                 "keeps big maps cheap.")]
        [Min(0)] public float FogDensity;
        [Min(0), Tooltip("Haze low in the streets (graphics layer 20): its density at the ground, per metre; 0 for none.")]
        public float HeightFog = 0.009f;
        [Min(0), Tooltip("Metres the haze keeps clear round the camera.")] public float HeightFogClear = 25;
        [Min(0), Tooltip("How much of the fog colour is in the haze.")] public float HeightFogAir = 0.45f;
        /// <summary>
        /// Bounded only below, and the default of 1.65 is above 1.
        /// </summary>
        [Min(0), Tooltip("How much of the city's own light round it, blurred: at night it glows with a " +
                 "street's neon and a dark street stays dark.")]
        public float HeightFogGlow = 1.65f;
        /// <summary>
        /// Starts at 0, so a new asset has no sunlit haze.
        /// </summary>
        [Tooltip("The sun lighting the haze, towards the sun; 0 at night.")] [Min(0)]
        public float HeightFogSun;
        [Tooltip("How far a far building's windows, too small to draw and spread over its walls, are dimmed: a " +
                 "night's, or its towers stand grey against a black sky.")]
        [Range(0, 1)] public float FarWindowsDim;
        [Tooltip("Strength of the city lights mirrored in glossy surfaces (car paint, glass, wet road), from a " +
                 "night-city backdrop made at load; 0 for no reflections of the surroundings.")]
        [Min(0)] public float CityReflections;
        /// <summary>
        /// Starts at 0, so a new asset throws no key-light shadows.
        /// </summary>
        [Tooltip("Strength of the shadows the key light throws (a daylight sun); 0 for none, as at night.")]
        [Range(0, 1)] public float KeyShadows;
        [Tooltip("Strength of the sky mirrored in glossy surfaces (glass, paint) when there are no city " +
                 "reflections; 0 for none.")]
        [Min(0)] public float SkyReflections;
        /// <summary>
        /// Colours given three components get an alpha of 1, and these defaults are the dark blues
        /// a new asset starts from.
        /// </summary>
        public Color Ambient = new(0.09f, 0.12f, 0.24f);
        public Color KeyLight = new(0.55f, 0.65f, 1f);
        [Min(0)] public float KeyIntensity = 0.35f;
        public Vector3 KeyAngles = new(55, -30, 0);

        [Tooltip("Buildings: a material drawing on the walls' own coordinates (NeonBuilding, CityBuilding).")]
        public Material Buildings;

        [Header("Surfaces (lit by the key light and ambient)")]
        public Color Ground = new(0.05f, 0.06f, 0.1f);
        public Color Asphalt = new(0.04f, 0.05f, 0.08f);
        public Color Structures = new(0.08f, 0.1f, 0.16f);
        [Header("City surfaces (optional: a textured night city)")]
        [Tooltip("CityStreet material: asphalt with its painted markings, and sidewalks. It replaces the " +
                 "asphalt colour and the lane and edge lines.")]
        public Material Streets;
        /// <summary>
        /// The width applies on each side, so 2 m gives 4 m of sidewalk across one street.
        /// </summary>
        [Tooltip("Sidewalk width on both sides of a street, in metres; 0 for none.")]
        [Min(0)] public float SidewalkWidth;
        [Tooltip("CityGround material for the terrain, which is then smooth shaded; empty keeps the flat-shaded " +
                 "ground colour.")]
        public Material Terrain;
        [Tooltip("Skybox material (NightSky); empty keeps the flat sky colour. Match the fog colour to its horizon.")]
        public Material SkyBox;
        [Header("Street lights (optional)")]
        [Tooltip("Street light model (tools/build-art.sh): its Lamp part glows and its LightPoint is where the " +
                 "light hangs. Empty for none.")]
        public GameObject StreetLight;
        /// <summary>
        /// An entry's place, not its name, decides which piece it stands for, so reordering the
        /// array swaps which model fills each piece.
        /// </summary>
        [Tooltip("Street furniture models (art/blender/street_kit.py), in StreetFurniture.Piece order: bench, " +
                 "bin, bike rack, bus shelter, kiosk, traffic light, fire hydrant, sidewalk shed, hoarding. " +
                 "Empty for none.")]
        public GameObject[] Furniture;
        [Tooltip("Building dressing models (art/blender/street_kit.py), in ArenaWorld.DressingSpots order: three " +
                 "awnings, three blade signs, a roof condenser, a stair bulkhead. Empty for none.")]
        public GameObject[] Dressing;
        [Tooltip("The material the furniture and dressing are drawn with: their vertex colours " +
                 "(Cyviro/PropColour).")]
        public Material PropMaterial;
        [Tooltip("Brightness of the streaks the nearest lamps lay on the wet road towards the camera; 0 for none.")]
        [Min(0)] public float WetStreaks;
        [Tooltip("Material for the streaks (LightStreak).")] public Material LightStreak;
        public Color LaneLines = new(1f, 0.8f, 0.2f);
        [Min(0)] public float LaneLineGlow = 1.2f;
        public Color RoadEdges = new(0.2f, 0.9f, 1f);
        [Min(0)] public float RoadEdgeGlow = 1.6f;

        [Header("A drenched street (optional)")]
        [Tooltip("Material mirroring the picture in the wet streets (WetRoad: glossy screen-space reflections); " +
                 "empty for none.")]
        public Material RoadMirror;
        [Tooltip("Material for the cone of light under each shining street lamp (LampCone); empty for none.")]
        public Material LampCone;
        [Tooltip("Material for water mist and spray plumes kicked up by tyres on wet roads (TyreSpray); empty for none.")]
        public Material TyreSpray;

        [Header("Neon signs (optional)")]
        [Tooltip("Material for blade signs over the sidewalks (NeonSign); empty for none.")]
        public Material NeonSign;
        [Tooltip("Colours the signs glow in, avoiding the colours reserved for play.")]
        public Color[] SignColors = { new(1f, 0.2f, 0.72f), new(1f, 0.36f, 0.55f), new(0.64f, 0.34f, 1f) };
        [Min(0)] public float SignGlow = 2.2f;
        /// <summary>
        /// At the default 24 m, a 240 m side of a street has about 10 candidate spots. With
        /// SignShare at 0.5, about half of those with a wall behind them get a sign.
        /// </summary>
        [Min(4), Tooltip("Metres between candidate spots along each side of a street.")] public float SignSpacing = 24f;
        [Range(0, 1), Tooltip("Share of candidate spots with a building wall behind them that get a sign.")]
        public float SignShare = 0.5f;
        /// <summary>
        /// Starts at 0, so signs on a new asset glow without casting light until this is raised.
        /// </summary>
        [Min(0), Tooltip("Only the signs nearest the camera cast their colour with a light; 0 for none.")]
        public int LitSigns;
        [Min(0)] public float SignLightIntensity = 6;

        [Header("Rain (optional)")]
        [Tooltip("Material for falling rain (Rain); empty for a dry night.")]
        public Material Rain;
        /// <summary>
        /// This is a count held in the box around the camera, not a rate: 7000 drops at a time.
        /// </summary>
        [Min(0), Tooltip("Raindrops in the box of air around the camera.")] public int RainDrops = 7000;
        [Min(1), Tooltip("Falling speed, metres per second.")] public float RainFall = 12;
        /// <summary>
        /// With the defaults, a drift of about 1.6 m/s (1.5 and 0.6 combined) against a 12 m/s fall
        /// slants the drops roughly 8 degrees from vertical.
        /// </summary>
        [Tooltip("Wind drift in world X and Z, metres per second.")] public Vector2 RainWind = new(1.5f, 0.6f);
        [Range(0, 1), Tooltip("Volume of the rain's hiss.")] public float RainVolume = 0.3f;

        [Header("Aviation lights (optional)")]
        [Tooltip("Material for red blinking lights on tall roofs (AviationLight); empty for none.")]
        public Material AviationLight;
        /// <summary>
        /// At the default, buildings shorter than 45 m get no aviation lights.
        /// </summary>
        [Min(1), Tooltip("Buildings at least this tall, in metres, get them.")] public float AviationLightHeight = 45;

        [Header("Trees (optional)")]
        [Tooltip("Tree models (tools/build-art.sh) with Bark and Leaves parts; the first is the most common. " +
                 "Empty for none.")]
        public GameObject[] Trees;
        [Tooltip("Material for the leaves (CityFoliage); empty uses a plain green.")]
        public Material Foliage;
        /// <summary>
        /// At 30 m, a 300 m street gets about ten trees on each side.
        /// </summary>
        [Min(4), Tooltip("Metres between trees along a street, on both sides at the back of the sidewalk.")]
        public float StreetTreeSpacing = 30;
        /// <summary>
        /// A cell is 12 by 12 m, or 144 m². At 0.18, about 18 of every 100 such cells, some 14,400
        /// m², hold a tree.
        /// </summary>
        [Range(0, 1), Tooltip("Share of 12 m cells of open ground, away from roads, with a tree.")]
        public float OpenGroundTrees = 0.18f;

        [Header("Cars")]
        [Tooltip("Civilian traffic models (tools/build-art.sh), painted in muted colours; empty drives plain " +
                 "boxes. PrototypeArena.TrafficCars sets how many.")]
        public GameObject[] TrafficModels;
        [Range(0, 1), Tooltip("Smoothness of car paint, which shows the city's reflections when high; 0 keeps " +
                              "the plain surface.")]
        public float PaintGloss;
        /// <summary>
        /// Starts at 0, so cars on a new asset have no headlights until this is raised.
        /// </summary>
        [Min(0), Tooltip("Headlights that light the road ahead of every car; 0 for none.")]
        public float HeadlightIntensity;
        [Min(1)] public float HeadlightRange = 30;
        [Tooltip("Material (LightTrail) for the streaks fast cars' tail lights leave behind them; empty for none.")]
        public Material LightTrail;

        [Header("Synthwave skyline (optional)")]
        [Tooltip("Tall buildings end in stepped art-deco tiers.")]
        public bool DecoCrowns;
        [Min(0), Tooltip("Searchlight beams sweeping the sky from the tallest roofs, in the sign colours " +
                         "(needs LightTrail); 0 for none.")]
        public int SkyBeams;
        [Tooltip("The news helicopter over a race or a flag's chase, and its radio (NewsChopper).")]
        public bool NewsChopper;

        [Header("The walking dead (optional: Hitzom)")]
        [Min(0), Tooltip("Walkers on the streets at the start (Horde), hatched from pods round the hives the " +
                         "buildings are infested from; 0 for none. Hitzom's match plays only a look with " +
                         "walkers, and grows them to WalkersMost by its end; another mode's match keeps them " +
                         "as scenery, none clinging to a car.")]
        public int Walkers;
        // The walkers Hitzom's match has grown to by its end.
        [Min(0)] public int WalkersMost = 320;
        [Tooltip("Material the walkers are drawn with (Walker: their body, rim and eyes); empty uses the " +
                 "shader's own colours.")]
        public Material WalkerMaterial;

        public Color StreetLightColor = new(1f, 0.72f, 0.42f);
        [Min(0)] public float StreetLightIntensity = 3;
        [Min(1)] public float StreetLightRange = 16;
        [Range(1, 179)] public float StreetLightAngle = 120;
        /// <summary>
        /// Lights alternate sides, so at 57 m two lights on the same side stand about 114 m apart.
        /// </summary>
        [Tooltip("Metres between lights along a street, alternating sides.")] [Min(8)]
        public float StreetLightSpacing = 57;
        /// <summary>
        /// This is a count, not a distance: with 40, the forty lights nearest the camera shine and
        /// the rest only glow.
        /// </summary>
        [Tooltip("Only the lights nearest the camera shine; the others just glow.")] [Min(0)]
        public int LitStreetLights = 40;
        [Min(0)] public float LampGlow = 2.5f;
        [Header("Glow (unlit, brighter than white so bloom picks it up)")]
        [Tooltip("The Glow material every light and marker is tinted from.")] public Material Glow;
        [Tooltip("Material for the dark under every car where it meets the ground (ContactShadow, graphics layer 1); " +
                 "empty for none.")]
        public Material ContactShadow;
        [Tooltip("Material for the streak a bright lamp or headlight draws across the lens (Glint, graphics layer 3); " +
                 "empty for none.")]
        public Material Glint;
        [Tooltip("See-through glowing shell (Bubble) for a shield's bubble and the wall a Disrupter or Pulse " +
                 "sweeps out; empty shows neither.")]
        public Material Bubble;
        [Tooltip("Diffused neon underglow projector for vehicles.")]
        public Material Underglow;

        [Tooltip("Glow of objective markers (flag, rings, drop zone) and beacons.")] [Min(0)]
        public float MarkerGlow = 2.5f;
        /// <summary>
        /// At 0 a beacon takes no fog and at 1 the full share, so the default keeps a quarter.
        /// </summary>
        [Tooltip("Share of fog on beacons: low keeps them visible across the arena.")] [Range(0, 1)]
        public float BeaconFog = 0.25f;
        [Min(0)] public float CarLightGlow = 3;
        [Tooltip("Glow of the strip under each car in its own colour.")] [Min(0)]
        public float UnderglowGlow = 2.2f;

        [Tooltip("Filmic (ACES) tonemapping, which rolls bright lights off to white like a camera; otherwise neutral.")]
        public bool Filmic;
        /// <summary>
        /// Each stop doubles or halves the image: 1 multiplies it by 2, -2 by 0.25, and 0 leaves it
        /// as it is.
        /// </summary>
        [Tooltip("Exposure in stops, after tonemapping's input.")] [Range(-3, 3)]
        public float Exposure;
        [Header("Post-processing")]
        [Min(0)] public float BloomIntensity = 1.1f;
        /// <summary>
        /// Only brightness above this blooms. The default of 0.9 sits just under white, below the
        /// brighter-than-white glow the Glow header names.
        /// </summary>
        [Min(0)] public float BloomThreshold = 0.9f;
        [Range(0, 1)] public float BloomScatter = 0.65f;
        [Range(-100, 100)] public float Contrast = 12;
        [Range(-100, 100)] public float Saturation = 12;
        [Range(0, 1)] public float Vignette = 0.3f;
        /// <summary>
        /// Starts at 0, so a new asset has no grain.
        /// </summary>
        [Range(0, 1), Tooltip("Film grain; 0 for none.")] public float Grain;
        [Tooltip("Raindrops on the lens that light up in the glow of bright lights, while it rains; 0 for none.")]
        [Min(0)]
        public float LensDrops;
        /// <summary>
        /// Color.grey is (0.5, 0.5, 0.5), the middle grey that the tooltip calls neutral.
        /// </summary>
        [Tooltip("Split toning: shadows and highlights tinted towards these; grey leaves them neutral.")]
        public Color ShadowTint = Color.grey;
        public Color HighlightTint = Color.grey;
        [Range(0, 1), Tooltip("Sin City: 1 draws the city in black and white (walls, streets, ground, trees, props, " +
                              "sky, and the light falling on them); the cars, power-ups, flag and the lights " +
                              "themselves keep their colour. Give such a look grey fog, ambient and split toning " +
                              "too, or they tint the grey.")]
        public float Noir;

        [Header("HUD")]
        [Tooltip("Hairline edge of the HUD's glass panels, and the unlit ticks of the speedometer.")]
        public Color HudEdge = new(1, 1, 1, 0.16f);
        [Tooltip("Accent for the match title, clock and boost; white keeps the plain HUD.")]
        public Color HudAccent = Color.white;
        [Tooltip("The minimap's four colours (PrototypeHud.Minimap.cs): its panel, the streets, its frame and " +
                 "the player's arrow.")]
        public MinimapColours Minimap = MinimapColours.Default;
        /// <summary>
        /// Color.clear has alpha 0, the transparent value that shows no caps.
        /// </summary>
        [Tooltip("Caps at the ends of the objective banner; transparent for none.")]
        public Color HudCaps = Color.clear;
    }

    // The minimap's four colours: the panel behind it, its streets, its frame and the player's arrow.
    [Serializable]
    public struct MinimapColours
    {
        /// <summary>
        /// Alpha 0.78 in the default lets the scene show faintly through the panel.
        /// </summary>
        public Color Panel;
        public Color Streets;
        public Color Frame;
        public Color You;

        /// <summary>
        /// This is a property, so every read builds a new value. A default(MinimapColours) or new
        /// MinimapColours() instead leaves all four colours at (0, 0, 0, 0), fully transparent
        /// black.
        /// </summary>
        public static MinimapColours Default => new()
        {
            Panel = new Color(0.03f, 0.04f, 0.07f, 0.78f), Streets = new Color(0.6f, 0.66f, 0.76f, 0.9f),
            Frame = new Color(0, 0.94f, 1f, 0.6f), You = Color.white
        };
    }
}
