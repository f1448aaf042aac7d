/*
 * Finds which road a vehicle is on, for HUD text. The constructor parses the arena name into
 * district, city and subtitle first, and only then builds segments. Segments come from the arena's
 * road polylines, or from ten straight synthetic roads across the map bounds, and each is
 * registered in every 32-unit grid cell its padded bounding box touches. Each Update computes a
 * compass bin, then scores segments in the 3×3 cells around the position by distance minus heading
 * alignment. It switches the current street only after one new name keeps winning for 0.35 seconds
 * of accumulated deltaTime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Cyviro.World;
using Cyviro.Core;

namespace Cyviro
{
    /// <summary>
    /// Indexes the road segments compiled into an ArenaData (or a synthetic grid when the
    /// arena has no roads) in a spatial grid. Each update projects the position onto nearby
    /// segments and weighs how well the heading matches each one, to resolve intersections
    /// (facing down a road versus side-streets).
    /// </summary>
    public sealed class StreetTracker
    {
        /// <summary>
        /// Stays empty until the first Update that finds a segment, and Update treats empty as not
        /// yet bound. CleanStreetName never returns an empty name, so that initial binding happens
        /// once.
        /// </summary>
        public string CurrentStreet { get; private set; } = "";
        public string ShortStreet { get; private set; } = "";
        public string UpperStreet { get; private set; } = "";
        public string UpperShortStreet { get; private set; } = "";
        /// <summary>True when the current street has a real name rather than a generated one</summary>
        public bool StreetNamed { get; private set; }
        /// <summary>Discrete 45° compass direction: 0 = N, 1 = NE, 2 = E, 3 = SE, 4 = S, etc.</summary>
        public int CompassIndex { get; private set; }
        /// <summary>True while a road segment is within reach of the last sampled position</summary>
        public bool IsOnRoad { get; private set; }

        /// <summary>One road segment in the spatial grid</summary>
        public sealed class Segment
        {
            /// <summary>
            /// Y is stored, but matching and grid placement use only X and Z.
            /// </summary>
            public readonly Vector3 A, B;
            public readonly float HalfWidth;
            public readonly string Name, ShortName, UpperName, UpperShortName, Kind, District;
            /// <summary>
            /// InvLenSq turns a dot product into the 0–1 projection parameter, and DirX/DirZ is the
            /// unit planar direction. Both are zero for a segment shorter than 0.001 units, so
            /// projection then lands on A and facing match is zero.
            /// </summary>
            public readonly float DirX, DirZ, InvLenSq;
            /// <summary>
            /// False when the source road name was empty or whitespace, meaning a placeholder from
            /// CleanStreetName is shown.
            /// </summary>
            public bool Named = true;
            /// <summary>
            /// Stamp of the last query that scored this segment, so a segment listed in several of
            /// the scanned cells is scored once per query.
            /// </summary>
            public int LastQueryId;

            public Segment(Vector3 a, Vector3 b, float halfWidth, string name, string shortName, string kind, string district, bool turkish = false)
            {
                A = a; B = b;
                HalfWidth = halfWidth;
                Name = name ?? "";
                // With no short name given, the full name is used for both.
                ShortName = shortName ?? Name;
                UpperName = Caps(Name, turkish);
                UpperShortName = Caps(ShortName, turkish);
                Kind = kind ?? "";
                District = district ?? "";

                float dx = b.x - a.x, dz = b.z - a.z;   // 2D (X+Z) length
                float lenSq = dx * dx + dz * dz;
                InvLenSq = lenSq > 0.000001f ? 1f / lenSq : 0f;
                // Normalise for facing-match.
                float invLen = lenSq > 0.000001f ? 1f / Mathf.Sqrt(lenSq) : 0f;
                DirX = dx * invLen;
                DirZ = dz * invLen;
            }
        }

        /// <summary>'Istanbul'-aware uppercase with Turkish casing rules</summary>
        public static string Caps(string name) => Caps(name, name != null && (name.EndsWith("Istanbul", StringComparison.Ordinal) || name.IndexOfAny(TurkishLetters) >= 0));
        /// <summary>
        /// Null yields null. The non-Turkish path uppercases invariantly and maps any remaining
        /// dotless ı to I. The Turkish path cases each space-separated word with tr-TR rules,
        /// unless the word is in the English list after trimming trailing commas and lowercasing;
        /// such words keep invariant casing. Example: "Taksim Square" becomes "TAKSİM SQUARE".
        /// </summary>
        public static string Caps(string name, bool turkish)
        {
            if (name == null) return null;
            if (!turkish) return name.ToUpperInvariant().Replace('ı', 'I');
            string[] words = name.Split(' ');
            for (int i = 0; i < words.Length; i++)
                words[i] = English.Contains(words[i].TrimEnd(',').ToLowerInvariant()) ? words[i].ToUpperInvariant() : words[i].ToUpper(Turkish);
            return string.Join(" ", words).Replace("ISTANBUL", "İSTANBUL");
        }

        /// <summary>
        /// Key packs the cell X and Z via GridKey, and the same Segment object appears in every
        /// cell its padded box covers.
        /// </summary>
        readonly Dictionary<long, List<Segment>> cells = new Dictionary<long, List<Segment>>();
        /// <summary>
        /// Read only when the query counter wraps, to clear every stamp.
        /// </summary>
        readonly List<Segment> allSegments = new List<Segment>();
        int queryId;
        /// <summary>
        /// Set by ParseArenaMetadata before BuildIndex runs, so every segment built afterwards gets
        /// Turkish casing when it is true.
        /// </summary>
        bool turkish;

        /// <summary>
        /// Rectangle test on latitude and longitude with strict bounds, so points exactly on an
        /// edge are outside.
        /// </summary>
        public static bool InTurkey(GeoPoint origin) => origin.Latitude > 35.8 && origin.Latitude < 42.2 && origin.Longitude > 25.6 && origin.Longitude < 44.9;

        public string CurrentDistrict { get; private set; } = "";
        public string UpperDistrict { get; private set; } = "";
        public string CurrentCity { get; private set; } = "";
        public string UpperCity { get; private set; } = "";
        public string Subtitle { get; private set; } = "";
        public string UpperSubtitle { get; private set; } = "";

        /// <summary>HUD line: street · district.</summary>
        public string NavLine { get; private set; } = "";

        /// <summary>Last-computed compass heading, N/NE/E/SE/S/SW/W/NW</summary>
        public string CompassHeading { get; private set; } = "N";
        /// <summary>Unscaled time at which the active street was set</summary>
        public float TimeEnteredStreet { get; private set; } = -99f;
        /// <summary>Seconds since the active street was set</summary>
        public float EntranceAge(float time) => Mathf.Max(0f, time - TimeEnteredStreet);
        /// <summary>True in the small window just after entrance</summary>
        public bool JustEntered(float time, float window = 2.8f) => time - TimeEnteredStreet >= 0f && time - TimeEnteredStreet < window;

        /// <summary>
        /// Debounce state: the name waiting to replace CurrentStreet, and how long it has won
        /// without interruption.
        /// </summary>
        string candidateStreet = "";
        float candidateTimer;
        /// <summary>
        /// Example with 0.1 s updates: a new name that wins four times in a row reaches 0.1, 0.2,
        /// 0.3, then 0.4 ≥ 0.35 and is applied on the fourth update.
        /// </summary>
        const float DebounceTime = 0.35f;
        const float CellSize = 32f;

        static readonly CultureInfo Turkish = new CultureInfo("tr-TR");
        static readonly char[] TurkishLetters = {'ı', 'İ', 'ş', 'Ş', 'ğ', 'Ğ'};
        /// <summary>
        /// Words that stay in invariant casing under Turkish rules, so "island" becomes ISLAND
        /// rather than İSLAND.
        /// </summary>
        static readonly HashSet<string> English = new HashSet<string>
        {
            "and", "bridge", "square", "island", "hill", "hills", "airport", "district", "city", "park", "marina",
            "village", "test", "tunnel", "street", "avenue", "mesa", "neon", "new", "old", "big", "little",
            "west", "east", "north", "south"
        };

        /// <summary>
        /// Order matters, because ParseArenaMetadata sets turkish and CurrentDistrict, and
        /// BuildIndex passes both into every segment and into CleanStreetName.
        /// </summary>
        public StreetTracker(ArenaData arena, Rect mapBounds)
        {
            ParseArenaMetadata(arena);
            BuildIndex(arena, mapBounds);
        }

        // --------------------------------------------------------------------
        // METADATA & INDEX BUILDING
        // --------------------------------------------------------------------

        void ParseArenaMetadata(ArenaData arena)
        {
            // Without an arena name, fixed placeholders are used and turkish stays false.
            if (arena == null || string.IsNullOrEmpty(arena.Name))
            {
                CurrentDistrict = "Proving Grounds";
                CurrentCity = "Foundation";
                Subtitle = "Proving Grounds · Foundation";
            }
            else
            {
                string raw = arena.Name.Trim();
                // Arena names may read 'Road, District, City'.
                turkish = InTurkey(arena.Origin) || raw.EndsWith("Istanbul", StringComparison.Ordinal);
                // Example: "Harbor Road, Docks, Port City" gives district "Harbor Rd · Docks",
                // city "Port City" and subtitle "Harbor Rd · Docks · Port City". Parts after the
                // third are ignored.
                string[] parts = raw.Split(',');
                if (parts.Length >= 3)
                {
                    string road = AbbreviateStreet(parts[0].Trim());
                    string district = parts[1].Trim();
                    CurrentDistrict = road + " · " + district;
                    CurrentCity = parts[2].Trim();
                }
                else if (parts.Length == 2)
                {
                    CurrentDistrict = parts[0].Trim();
                    CurrentCity = parts[1].Trim();
                }
                else
                {
                    // A name without commas becomes the district, and no city is set.
                    CurrentDistrict = raw;
                    CurrentCity = "";
                }
                // Exact-match substitution only; any other name keeps its "and".
                if (CurrentDistrict == "Cihangir and Beyoğlu") CurrentDistrict = "Cihangir & Beyoğlu";
                // The city is left out when it is empty, or when the district already ends with it
                // ignoring case, so it is not printed twice.
                Subtitle = string.IsNullOrEmpty(CurrentCity) || CurrentDistrict.EndsWith(CurrentCity, StringComparison.OrdinalIgnoreCase)
                    ? CurrentDistrict : CurrentDistrict + " · " + CurrentCity;
            }

            // Upper-case forms are computed once here, using the turkish flag decided above.
            UpperDistrict = Caps(CurrentDistrict, turkish);
            UpperCity = Caps(CurrentCity, turkish);
            UpperSubtitle = Caps(Subtitle, turkish);
        }

        void BuildIndex(ArenaData arena, Rect mapBounds)
        {
            if (arena != null && arena.Roads != null && arena.Roads.Count > 0)
            {
                foreach (ArenaRoad road in arena.Roads)
                {
                    // A polyline needs two points to form a segment, so shorter ones are skipped.
                    if (road.Points == null || road.Points.Count < 2) continue;

                    string name = road.Name?.Trim() ?? "";
                    // Unnamed roads get a kind-based placeholder, and Named below records whether
                    // the trimmed source name was non-empty.
                    string cleanName = CleanStreetName(name, road.Kind, CurrentDistrict);
                    string shortName = AbbreviateStreet(cleanName);
                    // A zero or negative width falls back to a half-width of 6.
                    float halfWidth = road.Width > 0f ? road.Width * 0.5f : 6f;

                    // Each consecutive point pair becomes its own segment sharing the road's
                    // names, so n points give n − 1 segments.
                    for (int i = 0; i + 1 < road.Points.Count; i++)
                    {
                        Vector3 pA = new Vector3(road.Points[i].X, road.Points[i].Y, road.Points[i].Z);
                        Vector3 pB = new Vector3(road.Points[i + 1].X, road.Points[i + 1].Y, road.Points[i + 1].Z);
                        Segment seg = new Segment(pA, pB, halfWidth, cleanName, shortName, road.Kind, CurrentDistrict, turkish) { Named = name.Length > 0 };
                        allSegments.Add(seg);
                        AddSegmentToGrid(seg);
                    }
                }
            }
            else
            {
                BuildSyntheticGrid(mapBounds);
            }
        }

        void BuildSyntheticGrid(Rect bounds)
        {
            // On any axis with non-positive size, the range falls back to −90..90.
            float xMin = bounds.width > 0 ? bounds.xMin : -90f;
            float xMax = bounds.width > 0 ? bounds.xMax : 90f;
            float yMin = bounds.height > 0 ? bounds.yMin : -90f;
            float yMax = bounds.height > 0 ? bounds.yMax : 90f;

            string[] avenues = { "1st Avenue", "2nd Avenue", "3rd Avenue", "4th Avenue", "5th Avenue" };
            string[] streets = { "Alpha Way", "Beta Boulevard", "Central Concourse", "Delta Drive", "Omega Expressway" };

            for (int i = 0; i < 5; i++)
            {
                // i / 4 yields 0, 0.25, 0.5, 0.75 and 1, so the outer roads lie on the bounds
                // edges. Example: −90..90 gives z = −90, −45, 0, 45, 90.
                float z = Mathf.Lerp(yMin, yMax, i / 4f);
                string name = avenues[i % avenues.Length];
                // Synthetic roads lie at y = 0 with half-width 7.5; those crossing along X are
                // tagged tertiary, and those along Z primary.
                Segment seg = new Segment(new Vector3(xMin, 0f, z), new Vector3(xMax, 0f, z), 7.5f, name, AbbreviateStreet(name), "tertiary", CurrentDistrict, turkish);
                allSegments.Add(seg);
                AddSegmentToGrid(seg);
            }
            for (int i = 0; i < 5; i++)
            {
                float x = Mathf.Lerp(xMin, xMax, i / 4f);
                string name = streets[i % streets.Length];
                Segment seg = new Segment(new Vector3(x, 0f, yMin), new Vector3(x, 0f, yMax), 7.5f, name, AbbreviateStreet(name), "primary", CurrentDistrict, turkish);
                allSegments.Add(seg);
                AddSegmentToGrid(seg);
            }
        }

        // --------------------------------------------------------------------
        // SPATIAL GRID
        // --------------------------------------------------------------------

        void AddSegmentToGrid(Segment seg)
        {
            // Padding equals the match radius used in SampleNearest, so any segment close enough
            // to match a position is registered in that position's own cell.
            float margin = seg.HalfWidth + 12f;
            // Example: X from 10 to 50 with half-width 6 gives margin 18 and range −8..68, which
            // covers cells −1 through 2.
            int cxMin = Cell(Mathf.Min(seg.A.x, seg.B.x) - margin);
            int cxMax = Cell(Mathf.Max(seg.A.x, seg.B.x) + margin);
            int czMin = Cell(Mathf.Min(seg.A.z, seg.B.z) - margin);
            int czMax = Cell(Mathf.Max(seg.A.z, seg.B.z) + margin);

            for (int cx = cxMin; cx <= cxMax; cx++)
                for (int cz = czMin; cz <= czMax; cz++)
                {
                    long key = GridKey(cx, cz);
                    if (!cells.TryGetValue(key, out List<Segment> list))
                        cells[key] = list = new List<Segment>();
                    list.Add(seg);
                }
        }

        /// <summary>
        /// The cell X goes in the high 32 bits. The cell Z is cast to uint first so a negative
        /// value does not sign-extend over X.
        /// </summary>
        static long GridKey(int cx, int cz) => ((long)cx << 32) | (uint)cz;
        /// <summary>
        /// Floor keeps negative coordinates in negative cells: −0.5 maps to cell −1, not 0.
        /// </summary>
        static int Cell(float value) => Mathf.FloorToInt(value / CellSize);

        // --------------------------------------------------------------------
        // UPDATE & DEBOUNCE
        // --------------------------------------------------------------------

        public void Update(Vector3 position, Vector3 forward, float deltaTime, float unscaledTime)
        {
            // Heading atan2(x, z) gives compass bearing where 0 = North (+z), 90 = East (+x).
            // Standard 45° binning with a 22.5° offset: index = floor((angle + 22.5) / 45) % 8.
            float headingAngle = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            // Atan2 returns −180..180, which this wraps to 0..360.
            if (headingAngle < 0f) headingAngle += 360f;
            // Example: 340° gives 362.5 / 45 = 8.05, so 8 % 8 = 0 (N); 100° gives 2.72, so 2 (E).
            CompassIndex = Mathf.FloorToInt((headingAngle + 22.5f) / 45f) % 8;
            CompassHeading = CompassPoint(CompassIndex);

            Segment best = SampleNearest(position, forward);
            if (best != null)
            {
                // Reflects the raw match each update, independently of the street debounce.
                IsOnRoad = true;
                string distinctName = best.Name;

                // Initial binding
                if (string.IsNullOrEmpty(CurrentStreet))
                {
                    // The first match is applied immediately, without waiting out the debounce.
                    ApplyNewStreet(best, unscaledTime);
                    candidateStreet = distinctName;
                    candidateTimer = 0f;
                    return;
                }

                // If still on the same street, cancel any pending candidate switch
                if (distinctName == CurrentStreet)
                {
                    // Returning to the current name before the wait ends discards the pending
                    // switch.
                    candidateStreet = distinctName;
                    candidateTimer = 0f;
                    return;
                }

                // Switching street: debounce horizontal drift / ramp oscillations
                if (distinctName == candidateStreet)
                {
                    // Time accumulates only while this same name keeps winning; a different winner
                    // restarts the count in the else branch below.
                    candidateTimer += deltaTime;
                    if (candidateTimer >= DebounceTime)
                    {
                        ApplyNewStreet(best, unscaledTime);
                        // candidateStreet already equals the new street, so the next update takes
                        // the same-street branch.
                        candidateTimer = 0f;
                    }
                }
                else
                {
                    candidateStreet = distinctName;
                    // This update's deltaTime counts as the first part of the wait.
                    candidateTimer = deltaTime;
                }
            }
            else
            {
                // The street and the candidate state are both left untouched, so a pending switch
                // resumes its count if the same name wins after returning to a road.
                IsOnRoad = false;
                // Keep the previous street while off the network.
            }
        }

        private static string CompassPoint(int index)
        {
            // Any index other than 0–6 falls to the last arm.
            return index switch
            {
                0 => Loc.C("compass", "N"),
                1 => Loc.C("compass", "NE"),
                2 => Loc.C("compass", "E"),
                3 => Loc.C("compass", "SE"),
                4 => Loc.C("compass", "S"),
                5 => Loc.C("compass", "SW"),
                6 => Loc.C("compass", "W"),
                _ => Loc.C("compass", "NW")
            };
        }

        /// <summary>
        /// Copies the segment's precomputed names and stamps the unscaled time that EntranceAge and
        /// JustEntered read.
        /// </summary>
        void ApplyNewStreet(Segment best, float unscaledTime)
        {
            CurrentStreet = best.Name;
            StreetNamed = best.Named;
            ShortStreet = best.ShortName;
            UpperStreet = best.UpperName;
            UpperShortStreet = best.UpperShortName;
            TimeEnteredStreet = unscaledTime;
            // Example: short street "Harbor Rd" in district "Docks" gives "HARBOR RD · DOCKS". The
            // district is left off when it is empty or equals the short street, ignoring case.
            NavLine = string.IsNullOrEmpty(CurrentDistrict)
                ? UpperShortStreet
                : (ShortStreet.Equals(CurrentDistrict, StringComparison.OrdinalIgnoreCase) ? UpperShortStreet : UpperShortStreet + " · " + UpperDistrict);
        }

        Segment SampleNearest(Vector3 position, Vector3 forward)
        {
            int px = Cell(position.x), pz = Cell(position.z);

            Segment best = null;
            float bestScore = float.PositiveInfinity;

            // Heading is flattened to XZ. A near-zero forward falls back to +Z, so alignment is
            // then measured against north.
            Vector2 fwd = new Vector2(forward.x, forward.z);
            if (fwd.sqrMagnitude > 0.0001f)
                fwd.Normalize();
            else
                fwd = Vector2.up;

            float posX = position.x, posZ = position.z;

            // Each query gets a fresh stamp. On reaching int.MaxValue, the counter restarts at 1
            // and every stamp is cleared, so stale stamps cannot match a new id.
            queryId++;
            if (queryId == int.MaxValue)
            {
                queryId = 1;
                foreach (Segment s in allSegments)
                    s.LastQueryId = 0;
            }

            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    long key = GridKey(px + dx, pz + dz);
                    if (!cells.TryGetValue(key, out List<Segment> list)) continue;

                    for (int i = 0; i < list.Count; i++)
                    {
                        Segment seg = list[i];
                        if (seg.LastQueryId == queryId) continue;
                        seg.LastQueryId = queryId;

                        float ax = seg.A.x, az = seg.A.z;
                        float bx = seg.B.x, bz = seg.B.z;
                        float vx = bx - ax, vz = bz - az;

                        // Projection parameter u = dot(P − A, B − A) / |B − A|², clamped so
                        // positions beyond either end measure to the nearest endpoint.
                        float paraDot = ((posX - ax) * vx + (posZ - az) * vz);
                        float u = Mathf.Clamp01(paraDot * seg.InvLenSq);
                        float projX = ax + vx * u;
                        float projZ = az + vz * u;

                        float distSq = (posX - projX) * (posX - projX) + (posZ - projZ) * (posZ - projZ);
                        float maxMatch = seg.HalfWidth + 12f;
                        // Compared squared, so rejected segments skip the square root.
                        if (distSq > maxMatch * maxMatch) continue;

                        float dist = Mathf.Sqrt(distSq);
                        // Absolute cosine between heading and segment: 1 when driving along the
                        // segment in either direction, 0 when crossing it at a right angle.
                        float facingMatch = Mathf.Abs(fwd.x * seg.DirX + fwd.y * seg.DirZ);
                        // Lower wins, and full alignment is worth 4.5 units of distance. Example:
                        // a segment 3 away that the car drives along scores −1.5, beating a
                        // perpendicular one 1 away scoring 1. Strict comparison keeps the first
                        // scanned segment on ties.
                        float score = dist - facingMatch * 4.5f;

                        if (score < bestScore)
                        {
                            bestScore = score;
                            best = seg;
                        }
                    }
                }

            return best;
        }

        // --------------------------------------------------------------------
        // NAMING HELPERS
        // --------------------------------------------------------------------

        public static string CleanStreetName(string raw, string kind, string district)
        {
            // Non-blank names come back trimmed. Blank names get a placeholder chosen by road
            // kind, and unknown or null kinds fall to the district plus " Way", or "Main Street"
            // with no district.
            if (!string.IsNullOrWhiteSpace(raw)) return raw.Trim();
            return kind switch
            {
                "motorway" => "Expressway Corridor",
                "trunk" or "primary" => "Grand Boulevard",
                "secondary" => "Arterial Way",
                "tertiary" => "District Avenue",
                "service" => "Service Way",
                "pedestrian" => "Promenade",
                "roundabout" => "Roundabout Ring",
                _ => string.IsNullOrEmpty(district) ? "Main Street" : district + " Way"
            };
        }

        /// <summary>
        /// Only the first matching rule applies, and suffixes are checked before prefixes. Each cut
        /// length equals its suffix length including the leading space, and matching ignores case.
        /// Examples: "Harbor Road" becomes "Harbor Rd", and "Avenue Foch" becomes "Av. Foch".
        /// </summary>
        public static string AbbreviateStreet(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            if (name.EndsWith(" Street", StringComparison.OrdinalIgnoreCase)) return name.Substring(0, name.Length - 7) + " St";
            if (name.EndsWith(" Avenue", StringComparison.OrdinalIgnoreCase)) return name.Substring(0, name.Length - 7) + " Ave";
            if (name.EndsWith(" Boulevard", StringComparison.OrdinalIgnoreCase)) return name.Substring(0, name.Length - 10) + " Blvd";
            if (name.EndsWith(" Road", StringComparison.OrdinalIgnoreCase)) return name.Substring(0, name.Length - 5) + " Rd";
            if (name.EndsWith(" Lane", StringComparison.OrdinalIgnoreCase)) return name.Substring(0, name.Length - 5) + " Ln";
            if (name.EndsWith(" Drive", StringComparison.OrdinalIgnoreCase)) return name.Substring(0, name.Length - 6) + " Dr";
            if (name.EndsWith(" Place", StringComparison.OrdinalIgnoreCase)) return name.Substring(0, name.Length - 6) + " Pl";
            if (name.EndsWith(" Caddesi", StringComparison.OrdinalIgnoreCase)) return name.Substring(0, name.Length - 8) + " Cad.";
            if (name.EndsWith(" Sokağı", StringComparison.OrdinalIgnoreCase)) return name.Substring(0, name.Length - 7) + " Sok.";
            if (name.EndsWith(" Mahallesi", StringComparison.OrdinalIgnoreCase)) return name.Substring(0, name.Length - 10) + " Mah.";
            if (name.StartsWith("Avenue ", StringComparison.OrdinalIgnoreCase)) return "Av. " + name.Substring(7);
            if (name.StartsWith("Boulevard ", StringComparison.OrdinalIgnoreCase)) return "Bd. " + name.Substring(10);
            return name;
        }
    }
}
