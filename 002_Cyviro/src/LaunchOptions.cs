/*
 * Reads the game's command-line flags. Current builds one shared instance from the process's
 * arguments on first use, and later reads reuse it. A flag is found by an exact match of its word,
 * and its value is the word that follows it. TryInt, TryFloat and TryPort parse that value with
 * the invariant culture, so numbers read the same on every machine. The Flags table is only text
 * for -help; none of the lookups here consult it, so adding a flag there changes nothing about how
 * it is read.
 */
using System;
using System.Globalization;

namespace Cyviro
{
    /// <summary>
    /// The command-line flags this game reads, here so -help can say them all.
    /// </summary>
    public sealed class LaunchOptions
    {
        /// <summary>
        /// Built once, on the first read of Current, then kept for the rest of the run.
        /// </summary>
        static LaunchOptions current;
        /// <summary>
        /// Never null after the constructor: a null array becomes empty, so Has answers false and
        /// Value answers null for every flag.
        /// </summary>
        readonly string[] args;

        /// <summary>Each flag with what it takes and what it does.</summary>
        public static readonly (string Flag, string Meaning)[] Flags =
        {
            ("-arena", "NAME: the place, by its catalog label or a size's own file name"),
            ("-cars", "N: cars in the match, 1-8"),
            ("-mode", "teams|ffa|wreck|lastcar|throwdown|throwdowncity"),
            ("-match", "SECONDS: the match's length"),
            ("-carry", "METRES: a stolen flag must be carried this far before it can be delivered (0: as soon as it arms)"),
            ("-liveflag", "SECONDS: a carried flag that could tie the match keeps it open this long past its clock (0: never)"),
            ("-safearea", "SIDE,FOOT: lays the screens out inside a phone's safe area, that far in from the sides and the foot, to try it on a desk (TouchUi)"),
            ("-traffic", "on|off"),
            ("-powerups", "ID,ID…: only these power-ups"),
            ("-look", "NAME: the look (part of its name will do)"),
            ("-lang", "en|tr|xx: the language for this run (xx: every line stretched, to find what is not translated)"),
            ("-rain", "on|off (before -weather): off is a dry spell"),
            ("-weather", "changing|storm|rain|dry|mist"),
            ("-view", "low|high|close|first: the camera"),
            ("-lookback", "holds the rear view"),
            ("-menu", "opens the pause menu at the start (for filming it)"),
            ("-cruise", "opens on the player's garage and street, the cruise behind the menu, though the run is not a player's launch"),
            ("-worldmap", "opens the world map explorer at the start (for filming or testing it)"),
            ("-mute", "no sound"),
            ("-boltsahead", "the next lightning bolts come at once (for checking them)"),
            ("-graphicsoff", "NAME,NAME: turns those graphics layers off (GraphicsLayers)"),
            ("-stage", "roads|ground: builds the place with its streets only (asphalt, sidewalks, kerbs; the old build's junction plates too), or with the ground made from them too"),
            ("-maplevels", "the streets at the map's own levels, only its noise and steps taken out, not the level design's rules"),
            ("-oldroads", "builds the place with the old street build (StreetProfile, ArenaWorld.Build) instead of the road model (docs/ROAD-MODEL.md), the default since 2026-10-27"),
            ("-benchmark", "SECONDS: plays that long, measures frames, quits"),
            ("-framerate", "auto|60|max: the FRAME RATE setting for this run only, not remembered; a benchmark keeps it instead of uncapping"),
            ("-dynres", "off: the picture keeps its pixels in heavy spots (FramePacing)"),
            ("-tracepso", "[FILE]: keeps every shader pipeline drawn, added at quit to FILE, to ship as the warm-up's parts (ShaderWarmup); warms nothing"),
            ("-tracefor", "SECONDS: quits after that long while tracing pipelines"),
            ("-hitchtrace", "writes each long frame and what took its time to hitches.txt in a batch run too (HitchTrace)"),
            ("-shots", "DIR: saves stills during a benchmark"),
            ("-menushots", "DIR: opens every menu screen in turn from the main menu, saves a still of each, quits"),
            ("-shotevery", "SECONDS: between stills"),
            ("-shotsize", "WxH: the stills' size"),
            ("-shotflashes", "N: stills of lightning flashes"),
            ("-record", "DIR: one frame a picture, with game time locked to it"),
            ("-recordfps", "N"),
            ("-recordfrom", "SECONDS: game time to start recording"),
            ("-recordfor", "SECONDS: how long to record"),
            ("-matchlog", "writes the match log even without a player"),
            ("-matchlogdir", "DIR: writes match logs there"),
            ("-playtest", "shows the rating card in a release"),
            ("-feed", "URL: the update feed to ask"),
            ("-mapserver", "URL: the map server to ask (a test deployment)"),
            ("-steam", "starts Steam in a copy not built for it, to try its sign-in (steam_appid.txt beside the copy)"),
            ("-netplay", "host|join|server: plays online on the network (server: hosts with no car of its own)"),
            ("-netonline", "quick|list|open|room|match: plays online through Unity's services (match: through the matchmaker)"),
            ("-netjoincode", "CODE: joins that online game"),
            ("-netaddress", "ADDRESS: the host to join"),
            ("-netport", "PORT"),
            ("-netlag", "MS: simulated round trip"),
            ("-netjitter", "MS: simulated jitter"),
            ("-netloss", "PERCENT: packets each copy loses on their way out (a phone's network)"),
            ("-netwait", "N: joiners the host waits for"),
            ("-netbot", "a bot drives the joiner's car"),
            ("-netleaveafter", "SECONDS: the joiner leaves then"),
            ("-netdropafter", "SECONDS: the joiner's network goes dark then, to check it gets back to its seat"),
            ("-netdropfor", "SECONDS: how long it stays dark (12)"),
            ("-netlog", "FILE: what happened, one JSON object a line"),
            ("-netcode", "FILE: writes the online game's code there"),
            ("-netprofile", "NAME: signs in as another anonymous player"),
            ("-netmatches", "N: matches in a row"),
            ("-netchannel", "NAME: meets only copies of this channel"),
            ("-netsignin", "a joiner signs in to Unity's services first (with -netprofile), so its hello carries its player id"),
            ("-netranked", "QUEUE: a server's matches count for that ranked queue's ratings too"),
            ("-netmatch", "ID: a server plays the matchmaker's match (else CYVIRO_MATCH_ID), for the players -netplayers names"),
            ("-netqueue", "quick|ranked: the matchmaker's queue (a server's match, or a player's ticket with -netonline match)"),
            ("-netpool", "NAME: a server's match's pool, its mode (flag, flag-teams, demolition, lastcar)"),
            ("-netplayers", "ID,ID: the players a server's match is for (else CYVIRO_MATCH_PLAYERS)"),
            ("-netplace", "LABEL: the place a server's match plays, the day's (else CYVIRO_MATCH_PLACE)"),
            ("-netspike", "host|join: the spike's measuring run"),
            ("-netruns", "N: the spike's runs"),
            ("-netreplica", "extrapolate: the spike's other replica"),
        };

        /// <summary>
        /// Environment.GetCommandLineArgs puts the program's own path first, so flags begin at
        /// index 1; the lookups below search the whole array and do not care where a flag sits.
        /// </summary>
        public static LaunchOptions Current => current ??= new LaunchOptions(Environment.GetCommandLineArgs());

        /// <summary>
        /// Takes the array as given, so tests can pass their own words instead of the process's.
        /// </summary>
        public LaunchOptions(string[] args) { this.args = args ?? Array.Empty<string>(); }

        /// <summary>
        /// Array.IndexOf uses ordinary string equality, so the match is exact and case-sensitive:
        /// "-Mute" does not count as "-mute".
        /// </summary>
        public bool Has(string flag) => Array.IndexOf(args, flag) >= 0;

        /// <summary>The flag's value, the word after it, or null when the flag is missing or last.</summary>
        public string Value(string flag)
        {
            // Only the first occurrence is used, so when a flag is repeated its later values are
            // ignored.
            int i = Array.IndexOf(args, flag);
            // With {"game", "-cars", "4"}, Value("-cars") is "4"; with {"game", "-cars"} it is
            // null. The next word is taken even when it is another flag, so {"-cars", "-mute"}
            // gives "-mute".
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        /// <summary>Whether the flag's value is that word, case not minded.</summary>
        public bool Says(string flag, string word) => string.Equals(Value(flag), word, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A missing flag passes null to int.TryParse, which returns false and leaves value 0. No
        /// range is checked here, so "-cars 12" parses to 12, and the 1-8 in the table is not
        /// enforced at this point.
        /// </summary>
        public bool TryInt(string flag, out int value)
            => int.TryParse(Value(flag), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// NumberStyles.Float without thousands separators: "0.5" reads as 0.5 whatever the
        /// machine's locale, while "0,5" fails.
        /// </summary>
        public bool TryFloat(string flag, out float value)
            => float.TryParse(Value(flag), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// Only 0 to 65535 parse; "70000" and "-1" both return false with value 0.
        /// </summary>
        public bool TryPort(string flag, out ushort value)
            => ushort.TryParse(Value(flag), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }
}
