/*
 * Turns a free-text place query into a list of named coordinates. SearchAsync builds a GET for
 * either the public Nominatim search or the configured map server, polls until the request
 * finishes, and passes the body to ParseNominatimJson. That parser pulls lat, lon and display_name
 * out of each object with regular expressions rather than a JSON parser. Every path ends by
 * invoking the callback once, with an empty list for a blank query or a failed request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Cyviro.WorldMap
{
    /// <summary>
    /// One search hit, where ShortName is at most the first two comma-separated parts of
    /// DisplayName.
    /// </summary>
    public readonly struct GeocodeResult
    {
        public readonly string ShortName;
        public readonly string DisplayName;
        public readonly double Lat;
        public readonly double Lon;

        public GeocodeResult(string shortName, string displayName, double lat, double lon)
        {
            ShortName = shortName;
            DisplayName = displayName;
            Lat = lat;
            Lon = lon;
        }

        public override string ToString()
            => string.Format("{0} ({1:0.0000}, {2:0.0000})", ShortName, Lat, Lon);
    }

    /// <summary>
    /// Place search: one GET per submitted query, against Nominatim or, when one is
    /// configured, the game's own map server.
    /// </summary>
    public static class WorldMapGeocoder
    {
        /// <summary>Extracts every flat {...} block from a Nominatim JSON array; a block
        /// becomes a result when it carries "lat", "lon" and "display_name" as strings.
        /// Malformed or non-array input yields an empty list.</summary>
        public static List<GeocodeResult> ParseNominatimJson(string json)
        {
            List<GeocodeResult> results = new List<GeocodeResult>();

            if (string.IsNullOrEmpty(json) || !json.TrimStart().StartsWith("["))
            {
                return results;
            }

            // Only brace blocks that contain no braces match, so in an object that nests another
            // object, only the innermost block is tested.
            MatchCollection blocks = new Regex(@"\{([^{}]+)\}").Matches(json);
            // All three values must be quoted strings, and a value ends at its first double quote,
            // escaped or not.
            Regex latPattern = new Regex(@"""lat""\s*:\s*""([^""]+)""");
            Regex lonPattern = new Regex(@"""lon""\s*:\s*""([^""]+)""");
            Regex namePattern = new Regex(@"""display_name""\s*:\s*""([^""]+)""");

            foreach (Match block in blocks)
            {
                string body = block.Groups[1].Value;
                Match latMatch = latPattern.Match(body);
                Match lonMatch = lonPattern.Match(body);
                Match nameMatch = namePattern.Match(body);

                if (!latMatch.Success || !lonMatch.Success || !nameMatch.Success)
                {
                    continue;
                }

                // Parsed with the invariant culture, so a decimal point reads the same under any
                // system locale.
                if (!double.TryParse(latMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)
                    || !double.TryParse(lonMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
                {
                    continue;
                }

                // Regex.Unescape turns backslash escapes in the JSON text into the characters they
                // stand for.
                string displayName = Regex.Unescape(nameMatch.Groups[1].Value);
                string[] parts = displayName.Split(',');
                // Example: "Paris, Île-de-France, France" gives "Paris, Île-de-France", while a
                // name without commas is used whole.
                string shortName = parts.Length > 1 ? parts[0].Trim() + ", " + parts[1].Trim() : parts[0].Trim();

                results.Add(new GeocodeResult(shortName, displayName, lat, lon));
            }

            return results;
        }

        /// <summary>
        /// limit=5 caps Nominatim at five results; the map server URL sets no limit.
        /// </summary>
        private const string NominatimUrl = "https://nominatim.openstreetmap.org/search?q={0}&format=json&limit=5";

        /// <summary>Searches for query and hands the results to onCompleted. A blank query
        /// or a failed request yields an empty list.</summary>
        public static async void SearchAsync(string query, Action<List<GeocodeResult>> onCompleted)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                onCompleted?.Invoke(new List<GeocodeResult>());
                return;
            }

            // The query is trimmed and URL-escaped once, before either URL is built.
            string encoded = UnityWebRequest.EscapeURL(query.Trim());
            // Either server's reply goes through the same parser, so it has to come back as a
            // Nominatim-style JSON array.
            string url = string.IsNullOrEmpty(RuntimeArenaBuilder.MapServer)
                ? string.Format(NominatimUrl, encoded)
                : RuntimeArenaBuilder.MapServer + "/search?q=" + encoded;

            using UnityWebRequest request = UnityWebRequest.Get(url);
            request.SetRequestHeader("User-Agent", RuntimeArenaBuilder.UserAgent);
            UnityWebRequestAsyncOperation operation = request.SendWebRequest();

            // Polls the operation instead of awaiting it directly, yielding between checks.
            while (!operation.isDone)
            {
                await Task.Yield();
            }

            // Errors and empty bodies both report an empty list instead of throwing.
            if (request.result != UnityWebRequest.Result.Success
                || string.IsNullOrEmpty(request.downloadHandler.text))
            {
                onCompleted?.Invoke(new List<GeocodeResult>());
                return;
            }

            List<GeocodeResult> results = ParseNominatimJson(request.downloadHandler.text);
            onCompleted?.Invoke(results);
        }
    }
}
