/*
 * Parses an OpenStreetMap XML extract into an OsmData in one forward pass of an XmlReader.
 * OsmXml.Read keeps nullable accumulators that mark which node, way or relation is currently open.
 * Each closing tag, or a self-closing start tag, turns those accumulators into a stored point,
 * OsmWay or OsmRelation. Tags reach whichever node, way or relation is open and are dropped
 * elsewhere. OsmWay can also pick a name free of Japanese characters and tell whether its node
 * list forms a ring.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using Cyviro.Core;
using Cyviro.World;

namespace Cyviro.World
{
    /// <summary>One way (road or building outline) from an extract.</summary>
    public sealed class OsmWay
    {
        /// <summary>
        /// The order matters: LatinName returns the value of the first key in this list that is
        /// non-empty and has no Japanese characters, so "name" wins when it qualifies.
        /// </summary>
        private static readonly string[] NameKeys = { "name", "name:en", "name:ja-Latn", "name:ja_rm" };

        public long Id { get; }
        public IReadOnlyList<long> NodeIds { get; }

        private readonly Dictionary<string, string> tags;
        public IReadOnlyDictionary<string, string> Tags => tags;

        public OsmWay(long id, IReadOnlyList<long> nodeIds, Dictionary<string, string> tags)
        {
            Id = id;
            NodeIds = nodeIds ?? throw new ArgumentNullException(nameof(nodeIds));
            // A null tag dictionary becomes an empty one, so Tag and Tags never meet null; a
            // non-null dictionary is held by reference, not copied.
            this.tags = tags ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// Returns null for an absent key, while a key present with an empty value returns the
        /// empty string.
        /// </summary>
        public string? Tag(string key) => tags.TryGetValue(key, out string? v) ? v : null;

        /// <summary>True if the way is a ring: more than three nodes, the last one repeating the first.</summary>
        public bool IsClosed => NodeIds.Count > 3 && NodeIds[0] == NodeIds[NodeIds.Count - 1];

        /// <summary>The way's first name without Japanese characters, or empty if it has none.</summary>
        public string LatinName
            {
                get
                    {
                        // For example, a "name" containing kanji and a "name:en" of "Shibuya"
                        // gives "Shibuya".
                        foreach (string key in NameKeys)
                            {
                                string? v = Tag(key);
                                if (!string.IsNullOrEmpty(v) && !HasJapanese(v))
                                    return v;
                            }
                        // Returns the empty string, not null, when every key is missing, empty or
                        // contains Japanese characters.
                        return "";
                    }
            }

        /// <summary>True if the text contains Japanese characters (kanji, kana).</summary>
        public static bool HasJapanese(string text)
        {
            // Stops at the first char inside any of the four ranges; each char is one UTF-16 code
            // unit, so only Basic Multilingual Plane characters can match.
            foreach (char c in text)
                if ((c >= '\u3040' && c <= '\u30FF') ||   // hiragana, katakana
                    (c >= '\u31F0' && c <= '\u31FF') ||   // katakana extensions
                    (c >= '\uFF65' && c <= '\uFF9F') ||   // halfwidth katakana
                    (c >= '\u4E00' && c <= '\u9FFF'))     // kanji
                    return true;
            // Empty text has no chars to test and returns false.
            return false;
        }
    }

    /// <summary>A relation (e.g. a route) with its way members and tags.</summary>
    public sealed class OsmRelation
    {
        private readonly Dictionary<string, string> tags;
        public long Id { get; }

        /// <summary>(way id, role) — the ways the relation contains, in file order.</summary>
        public IReadOnlyList<(long WayId, string Role)> Ways { get; }
        public IReadOnlyDictionary<string, string> Tags => tags;

        public OsmRelation(long id, IReadOnlyList<(long WayId, string Role)> ways, Dictionary<string, string> tags)
        {
            Id = id;
            // Null members throw, while null tags become an empty dictionary, as in OsmWay.
            Ways = ways ?? throw new ArgumentNullException(nameof(ways));
            this.tags = tags ?? new Dictionary<string, string>();
        }

        public string? Tag(string key) => tags.TryGetValue(key, out string? v) ? v : null;
    }

    /// <summary>The contents of one OSM extract file: its nodes, ways and relations.</summary>
    public sealed class OsmData
    {
        public IReadOnlyDictionary<long, GeoPoint> Nodes { get; }
        public IReadOnlyList<OsmWay> Ways { get; }
        public IReadOnlyList<OsmRelation> Relations { get; }

        /// <summary>The number of relations in the file.</summary>
        public int RelationCount { get; }

        /// <summary>The extract's osm_base timestamp, or empty if it has none.</summary>
        public string BaseTimestamp { get; }

        private readonly Dictionary<long, IReadOnlyDictionary<string, string>> nodeTags;
        public IReadOnlyDictionary<long, IReadOnlyDictionary<string, string>> NodeTags => nodeTags;

        /// <summary>
        /// relationCount is stored as given and is not checked against relations; Read passes
        /// relations.Count, so the two agree there.
        /// </summary>
        public OsmData(IReadOnlyDictionary<long, GeoPoint> nodes, IReadOnlyList<OsmWay> ways, int relationCount, string baseTimestamp, IReadOnlyList<OsmRelation>? relations = null, IReadOnlyDictionary<long, IReadOnlyDictionary<string, string>>? nodeTags = null)
        {
            Nodes = nodes ?? throw new ArgumentNullException(nameof(nodes));
            Ways = ways ?? throw new ArgumentNullException(nameof(ways));
            RelationCount = relationCount;
            BaseTimestamp = baseTimestamp ?? "";
            Relations = relations ?? Array.Empty<OsmRelation>();
            // Copies the outer map, so ids added to the caller's map later do not appear here; the
            // inner tag dictionaries are shared, not copied.
            this.nodeTags = nodeTags != null ? new Dictionary<long, IReadOnlyDictionary<string, string>>(ToDictionary(nodeTags)) : new Dictionary<long, IReadOnlyDictionary<string, string>>();
        }

        private static Dictionary<long, IReadOnlyDictionary<string, string>> ToDictionary(IReadOnlyDictionary<long, IReadOnlyDictionary<string, string>> source)
        {
            Dictionary<long, IReadOnlyDictionary<string, string>> copy = new Dictionary<long, IReadOnlyDictionary<string, string>>();
            foreach (KeyValuePair<long, IReadOnlyDictionary<string, string>> pair in source)
                copy[pair.Key] = pair.Value;
            return copy;
        }
    }

    /// <summary>
    /// Reads OpenStreetMap extracts in .osm XML. Nodes are kept with their coordinates
    /// and tags; ways with their node references and tags; relations with their way
    /// members and tags.
    /// </summary>
    public static class OsmXml
    {
        /// <summary>Reads an extract from a text reader.</summary>
        public static OsmData Read(TextReader text)
        {
            Dictionary<long, GeoPoint> nodes = new Dictionary<long, GeoPoint>();
            List<OsmWay> ways = new List<OsmWay>();
            List<OsmRelation> relations = new List<OsmRelation>();
            Dictionary<long, IReadOnlyDictionary<string, string>> nodeTags = new Dictionary<long, IReadOnlyDictionary<string, string>>();
            // Stays empty unless a meta element carries an osm_base attribute.
            string baseTimestamp = "";

            // With DtdProcessing.Ignore a DOCTYPE is skipped instead of causing an exception, and
            // whitespace and comment nodes never reach the loop below.
            XmlReaderSettings settings = new XmlReaderSettings
                {
                    IgnoreWhitespace = true, IgnoreComments = true, DtdProcessing = DtdProcessing.Ignore
                };
            using (XmlReader xml = XmlReader.Create(text, settings))
                {
                    // Non-null only between a way's start and end tags; the nd and tag cases test
                    // this to see whether a way is open.
                    List<long>? wayNodes = null;                 // open way's node refs
                    List<(long WayId, string Role)>? relationWays = null;
                    // A new dictionary is created at each way or relation start instead of
                    // clearing the old one. A finished OsmWay or OsmRelation keeps its tags
                    // untouched, because tags after its end tag are not written here.
                    Dictionary<string, string>? wayTags = null;  // open way's/relation's tags
                    Dictionary<string, string>? nodeTag = null;  // open node's tags

                    // Ids of the currently open elements, kept because an end tag has no
                    // attributes to read them from.
                    long wayId = 0, relationId = 0, nodeId = 0;
                    while (xml.Read())
                        {
                            // XmlReader reports no EndElement for a self-closing node, so this
                            // branch runs only for nodes written with child elements.
                            if (xml.NodeType == XmlNodeType.EndElement && xml.Name == "node")
                                {
                                    // A node with children but no tag children adds nothing to
                                    // nodeTags.
                                    if (nodeTag != null && nodeTag.Count > 0)
                                        nodeTags[nodeId] = nodeTag;
                                    nodeTag = null;
                                    continue;
                                }
                            if (xml.NodeType == XmlNodeType.EndElement && xml.Name == "way")
                                {
                                    // The null-forgiving operators rely on the way start having
                                    // set both lists before its end tag.
                                    ways.Add(new OsmWay(wayId, wayNodes!, wayTags!));
                                    wayNodes = null;
                                    continue;
                                }
                            if (xml.NodeType == XmlNodeType.EndElement && xml.Name == "relation")
                                {
                                    relations.Add(new OsmRelation(relationId, relationWays!, wayTags!));
                                    relationWays = null;
                                    continue;
                                }
                            // After the end-tag checks, only start elements carry data; other end
                            // tags, text and declarations are skipped.
                            if (xml.NodeType != XmlNodeType.Element)
                                continue;
                            switch (xml.Name)
                                {
                                    // A later meta with osm_base replaces an earlier value; one
                                    // without it keeps the previous value.
                                    case "meta": baseTimestamp = xml.GetAttribute("osm_base") ?? baseTimestamp;
                                        break;
                                    case "node":
                                        nodeId = Long(xml, "id");
                                        // A repeated node id overwrites the earlier coordinates.
                                        nodes[nodeId] = new GeoPoint(Double(xml, "lat"), Double(xml, "lon"));
                                        // A self-closing node cannot hold tag children, so no
                                        // dictionary is opened and no end tag is awaited.
                                        nodeTag = xml.IsEmptyElement ? null : new Dictionary<string, string>();
                                        break;
                                    case "tag":
                                        // An open node takes the tag first; the continue simply
                                        // moves to the next Read.
                                        if (nodeTag != null) { nodeTag[xml.GetAttribute("k") ?? ""] = xml.GetAttribute("v") ?? ""; continue; }
                                        // Tags outside any node, way or relation are dropped.
                                        if (wayNodes == null && relationWays == null) continue;
                                        wayTags![xml.GetAttribute("k") ?? ""] = xml.GetAttribute("v") ?? ""; break;
                                    case "way":
                                        wayId = Long(xml, "id");
                                        wayNodes = new List<long>();
                                        wayTags = new Dictionary<string, string>();
                                        // A self-closing way produces no EndElement, so it is
                                        // stored here with an empty node list.
                                        if (xml.IsEmptyElement)
                                            {
                                                ways.Add(new OsmWay(wayId, wayNodes, wayTags));
                                                wayNodes = null;
                                            }
                                        break;
                                    case "nd":
                                        // nd elements outside an open way are ignored.
                                        if (wayNodes != null) { wayNodes.Add(Long(xml, "ref")); break; }
                                        break;
                                    case "relation":
                                        relationId = Long(xml, "id");
                                        relationWays = new List<(long, string)>();
                                        wayTags = new Dictionary<string, string>();
                                        if (xml.IsEmptyElement)
                                            {
                                                relations.Add(new OsmRelation(relationId, relationWays, wayTags));
                                                relationWays = null;
                                            }
                                        break;
                                    case "member":
                                        // Only members whose type is "way" are kept, in file
                                        // order; a missing role becomes "".
                                        if (relationWays != null && xml.GetAttribute("type") == "way")
                                            relationWays.Add((Long(xml, "ref"), xml.GetAttribute("role") ?? ""));
                                        break;
                                }
                        }
                }
            return new OsmData(nodes, ways, relations.Count, baseTimestamp, relations, nodeTags);
        }

        /// <summary>
        /// A missing attribute throws FormatException, and long.Parse itself throws on malformed or
        /// out-of-range text.
        /// </summary>
        private static long Long(XmlReader xml, string name) => long.Parse(xml.GetAttribute(name) ?? throw new FormatException("Missing " + name + " attribute."), CultureInfo.InvariantCulture);
        /// <summary>
        /// The invariant culture makes "35.6595" parse with a dot as the decimal separator whatever
        /// the machine's locale.
        /// </summary>
        private static double Double(XmlReader xml, string name) => double.Parse(xml.GetAttribute(name) ?? throw new FormatException("Missing " + name + " attribute."), CultureInfo.InvariantCulture);
    }
}
