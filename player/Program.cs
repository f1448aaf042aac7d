// The start: does what Unity's player did for the game, on the stand-in engine. It sets the folders, lays out the
// one scene (the arena object and its key light, its assets read from Resources/Scene) in code, runs the
// [RuntimeInitializeOnLoadMethod] methods around the scene load, then the player loop until Application.Quit.
// The game reads its flags from the command line.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace Cyviro.Player
{
    public static class Program
    {
        static PrototypeSettings settings;
        static VehicleTuning tuning;
        static Material surface;
        static ArenaCatalog catalog;
        static WorldLook[] looks;
        static PowerUpCatalog powerUps;

        /// <summary>
        /// Host flags, besides the game's own: -datafolder DIR (else $CYVIRO_DATA, else the temp dir's cyviro)
        /// holds persistentDataPath and the prefs; -resources DIR is the Resources folder (else 002_Cyviro/Resources
        /// found above the program or the working folder); -batchmode runs as a batch run.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Contains("-help"))
            {
                Console.WriteLine("Cyviro: dotnet run --project player -- [flags]");
                foreach (var (flag, meaning) in LaunchOptions.Flags) Console.WriteLine($"  {flag,-14} {meaning}");
                Console.WriteLine("The start's own: -datafolder DIR, -resources DIR, -batchmode, -help");
                return 0;
            }
            StandIn.ResourcesFolder = Value(args, "-resources") ?? FindResources()
                ?? throw new DirectoryNotFoundException("002_Cyviro/Resources not found; give it with -resources DIR.");
            StandIn.DataFolder = Value(args, "-datafolder") ?? Environment.GetEnvironmentVariable("CYVIRO_DATA")
                ?? Path.Combine(Path.GetTempPath(), "cyviro");
            StandIn.BatchMode = args.Contains("-batchmode");
            // The game's outside addresses that are settings stay on this machine unless given.
            foreach (var (name, local) in new[] { ("CYVIRO_FEEDBACK_API", "http://127.0.0.1:9/api/"),
                ("CYVIRO_SERVICE_URL", "http://127.0.0.1:9"), ("CYVIRO_BEACON_ADDRESS", "127.0.0.1") })
                Environment.SetEnvironmentVariable(name, Environment.GetEnvironmentVariable(name) ?? local);

            // The build's StreamingAssets (the world map's basemap) stand beside its Resources.
            string streaming = Path.GetFullPath(Path.Combine(StandIn.ResourcesFolder, "..", "StreamingAssets"));
            if (Directory.Exists(streaming)) StandIn.StreamingAssetsFolder = streaming;

            // The scene's assets from their files in Resources/Scene, loaded once as Unity loads them once; each
            // scene load refers to the same ones.
            settings = Asset<PrototypeSettings>("PrototypeSettings");
            tuning = Asset<VehicleTuning>("VehicleTuning");
            surface = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Surface" };
            catalog = Asset<ArenaCatalog>("ArenaCatalog");
            // The foundation grid first (an entry with no arena), then the places. Neon Boulevard is the ball
            // match's own pitch, which the game loads by its path; it has too few spawns for the other modes.
            catalog.Arenas = Directory.GetFiles(Path.Combine(StandIn.ResourcesFolder, "Places"), "*.txt")
                .Where(f => Path.GetFileNameWithoutExtension(f) != "HitballBoulevard")
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => new ArenaEntry { Arena = Resources.Load<TextAsset>("Places/" + Path.GetFileNameWithoutExtension(f)) })
                .Prepend(new ArenaEntry()).ToArray();
            // The city's look, and one with the walking dead on its streets, which a Hitzom match plays in.
            looks = new[] { Asset<WorldLook>("CityNight"), Asset<WorldLook>("Hitzom") };
            powerUps = Asset<PowerUpCatalog>("PowerUpCatalog");

            StandIn.SetScene(LayOutScene);
            StandIn.Boot(typeof(PrototypeArena).Assembly);
            // Ctrl+C closes the game as closing its window would.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; Application.Quit(); };
            // The player loop on the clock: each frame's time is what the frame before took, as a player's is, and
            // a frame is held to a 60 Hz display's at the shortest.
            StandIn.Paced = false;
            var clock = Stopwatch.StartNew();
            while (!StandIn.QuitRequested)
            {
                clock.Restart();
                StandIn.Frame();
                double took = clock.Elapsed.TotalSeconds, shortest = 1.0 / 60.0;
                if (took < shortest) Thread.Sleep(TimeSpan.FromSeconds(shortest - took));
                StandIn.FrameTime = (float)Math.Max(shortest, took);
            }
            StandIn.Quit();
            return StandIn.ExitCode;
        }

        /// <summary>The scene: the arena with its Inspector fields, and its child directional light.</summary>
        static void LayOutScene()
        {
            var root = new GameObject("Arena");
            // Inactive while its fields are set, so Awake sees them as a loaded scene's object does.
            root.SetActive(false);
            var arena = root.AddComponent<PrototypeArena>();
            arena.Settings = settings;
            arena.VehicleTuning = tuning;
            arena.VehicleTunings = new VehicleTuning[0];
            arena.SurfaceMaterial = surface;
            arena.Catalog = catalog;
            arena.Looks = looks;
            arena.PowerUps = powerUps;
            var key = new GameObject("Directional Light").AddComponent<Light>();
            key.type = LightType.Directional;
            key.transform.SetParent(root.transform, false);
            key.transform.localRotation = Quaternion.Euler(50f, -30f, 0f);
            root.SetActive(true);
        }

        static T Asset<T>(string name) where T : ScriptableObject =>
            Resources.Load<T>("Scene/" + name) ?? throw new FileNotFoundException("The scene's asset Resources/Scene/" + name + ".asset is missing.");

        static string Value(string[] args, string flag)
        {
            int i = Array.IndexOf(args, flag);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        /// <summary>002_Cyviro/Resources above the program or the working folder, else where it was built from.</summary>
        static string FindResources()
        {
            foreach (string start in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
            {
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string resources = Path.Combine(dir.FullName, "002_Cyviro", "Resources");
                    if (Directory.Exists(resources)) return resources;
                }
            }
            string built = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "Resources")?.Value;
            return built != null && Directory.Exists(built) ? Path.GetFullPath(built) : null;
        }
    }
}
