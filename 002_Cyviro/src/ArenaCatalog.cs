using System;
using Cyviro.World;
using UnityEngine;


namespace Cyviro
{
    [Serializable]
    public sealed class ArenaEntry
    {
        [Tooltip("Imported arena at its small size, for up to four cars; empty is the "
                         + "synthetic foundation fixture.")]
        public TextAsset Arena;

        [Tooltip("The same place imported larger for five or six cars (GDD §37). " +
                 "Empty uses the small size.")]
        public TextAsset Medium;

        [Tooltip("The same place imported larger still for seven or eight cars. " +
                 "Empty uses the next smaller size.")]
        public TextAsset Large;

        [Tooltip("Shortest flag-to-destination road distance in metres. 0 uses the "
                         + "arena's own analysis (destination_min_m).")]
        [Min(0.0f)] public float MinDestinationDistance;

        [NonSerialized] string title;
        [NonSerialized] string city;
        [NonSerialized] Vector2? origin;

        public string Label => Arena != null ? Arena.name : "Foundation fixture";
        public string City
        {
            // City is filled as a side effect of reading Title, so Title is read first.
            get { if (city == null) { var unused = Title; } return city ?? ""; }
        }

        /// <summary>The place's own name, read from the first line starting with "name " in
        /// the file's first kilobyte. Text after the last comma is the city.</summary>
        public string Title
        {
            get
            {
                // Title, City and Origin are cached in unserialized fields, so the file is parsed
                // at most once per entry for each.
                if (title != null) return title;
                if (Arena == null) return title = "Foundation grid";
                var data = Arena.GetData<byte>();
                var text = System.Text.Encoding.UTF8.GetString(
                    data.GetSubArray(0, Math.Min(data.Length, 1024)).ToArray());
                foreach (var line in text.Split('\n'))
                    if (line.StartsWith("name ", StringComparison.Ordinal))
                    {
                        // "name Harbour, Cyviro" gives title "Harbour" and city "Cyviro"; with
                        // several commas only the last part becomes the city.
                        var parts = line.Substring(5).Trim().Split(',');
                        city = parts.Length > 1 ? parts[parts.Length - 1].Trim() : "";
                        return title = (parts.Length > 1 ? string.Join(",", parts, 0,
                            parts.Length - 1) : parts[0]).Trim();
                    }
                // With no name line the title is the asset's name and the city stays empty.
                return title = Arena.name;
            }
        }

        public Vector2 Origin
        {
            get
            {
                if (origin != null) return origin.Value;
                if (Arena == null) return (origin = Vector2.zero).Value;
                var data = Arena.GetData<byte>();
                var text = System.Text.Encoding.UTF8.GetString(
                    data.GetSubArray(0, Math.Min(data.Length, 1024)).ToArray());
                foreach (var line in text.Split('\n'))
                    if (line.StartsWith("origin ", StringComparison.Ordinal))
                    {
                        // An origin line needs two space-separated numbers; a line that fails to
                        // parse is skipped and a later one may still match.
                        var parts = line.Substring(7).Trim().Split(' ');
                        float x, y;
                        if (parts.Length >= 2 && float.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out x) && float.TryParse(parts[1],
                            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                            out y))
                            return (origin = new Vector2(x, y)).Value;
                    }
                // Zero when no origin line parses, the same as for the foundation fixture.
                return (origin = Vector2.zero).Value;
            }
        }

        public FlagPlacement Placement = FlagPlacement.CentreOfPack;

        /// <summary>The size the race is driven on for this many cars: the large import for a
        /// large field, the medium import for anything but a small one, falling back to the
        /// small size where a place has no import that size.</summary>
        public TextAsset ArenaFor(int participants)
        {
            var size = ArenaSizes.For(participants);
            // Seven or eight cars fall back to the medium import before the small one when there
            // is no large import.
            return size == ArenaSize.Large && Large != null ? Large :
                size != ArenaSize.Small && Medium != null ? Medium : Arena;
        }

        /// <summary>Which size an imported file is; anything but the large or medium import
        /// counts as small.</summary>
        public ArenaSize SizeOf(TextAsset arena)
        {
            // The null checks stop a missing import from matching an absent size and being taken
            // as large or medium.
            return arena != null && arena == Large ? ArenaSize.Large :
                arena != null && arena == Medium ? ArenaSize.Medium : ArenaSize.Small;
        }

        public bool Answers(string name)
        {
            // A place answers to its label or to any of its size imports' asset names, ignoring
            // case.
            return string.Equals(Label, name, StringComparison.OrdinalIgnoreCase) || Named(Arena, name) ||
                Named(Medium, name) || Named(Large, name);
        }

        static bool Named(TextAsset arena, string name)
        {
            return arena != null && string.Equals(arena.name, name, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The places the game can be played in. The catalog's first entry is the fallback place.
    /// </summary>
    [CreateAssetMenu(menuName = "Cyviro/Arena Catalog")]
    public sealed class ArenaCatalog : ScriptableObject
    {
        public ArenaEntry[] Arenas = new ArenaEntry[0];

        /// <summary>A place chosen for this session, taking precedence over the saved one.</summary>
        public static string SessionChoice;

        /// <summary>The session's place, else the place saved last; the catalog's first entry
        /// when that name is unknown.</summary>
        public int SelectedIndex
        {
            get
            {
                var chosen = SessionChoice ?? Preferences.Text("Cyviro.Arena", Home.Default.Place);
                // Saved choices are matched by exact label, unlike the launch argument, which also
                // accepts size names and ignores case.
                var index = Array.FindIndex(Arenas, entry => entry.Label == chosen);
                // An unknown or removed place falls back to the first entry, which also covers an
                // empty catalog without throwing.
                return index < 0 ? 0 : index;
            }
        }

        /// <summary>Selects the place named by the -arena launch argument.</summary>
        public void SelectFromCommandLine(string[] args) { SelectFromCommandLine(new LaunchOptions(args)); }

        public void SelectFromCommandLine(LaunchOptions options)
        {
            var chosen = options.Value("-arena");
            // Without the argument the saved or session place stands.
            if (chosen == null) return;
            var index = Array.FindIndex(Arenas, entry => entry.Answers(chosen));
            if (index >= 0) Select(index);
            // An unknown name logs an error and leaves the selected place as it is.
            else if (Arenas.Length == 0) Debug.LogError(
                "[Cyviro] No arena named " + chosen + ": the catalog has no places. Playing the foundation grid.");
            else Debug.LogError("[Cyviro] No arena named " + chosen + "; choose from " +
                string.Join(", ", Array.ConvertAll(Arenas, entry => entry.Label)) +
                " or a size's own name. Playing " + Arenas[SelectedIndex].Label + ".");
        }

        /// <summary>Remembers a place for the next launch.</summary>
        public void Select(int index)
        {
            if (Arenas.Length == 0) return;
            // The index wraps both ways, so -1 selects the last place and Length selects the
            // first.
            index = ((index % Arenas.Length) + Arenas.Length) % Arenas.Length;
            Preferences.Set("Cyviro.Arena", Arenas[index].Label);
        }
    }
}
