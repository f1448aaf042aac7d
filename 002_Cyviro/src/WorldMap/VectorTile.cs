/*
 * Decodes the protobuf bytes of a Mapbox vector tile into layers of line and polygon features,
 * keeping only each layer's name and extent and each feature's kind tag and geometry. Decode walks
 * the top level and hands each layer's byte range to DecodeLayer. DecodeLayer gathers the layer's
 * key and value tables before decoding any feature, because a feature's tags are indexes into
 * those tables. DecodeFeature reads tags, type and geometry, and DecodeGeometry turns the command
 * stream into absolute point arrays. Every read goes through Varint, Length and Skip, which
 * advance a shared position by reference.
 */
using System.Collections.Generic;
using System.Text;

namespace Cyviro.WorldMap
{
    /// <summary>
    /// A Mapbox vector tile decoded to geometry: per layer its Name and Extent, and per
    /// feature its Kind tag and Line or Polygon geometry in the layer's own coordinates.
    /// </summary>
    public sealed class VectorTile
    {
        public sealed class Layer
        {
            public string Name = "";
            /// <summary>
            /// Kept when the layer has no extent field, or one outside 1..int.MaxValue.
            /// </summary>
            public int Extent = 4096;
            public readonly List<Feature> Features = new List<Feature>();
        }

        public enum GeometryType
        {
            Unknown = 0,
            Point = 1,
            Line = 2,
            Polygon = 3,
        }

        public sealed class Feature
        {
            public GeometryType Type;
            public string Kind = "";

            /// <summary>Rings or polylines, flattened to absolute [x0,y0,x1,y1,...]
            /// in the layer's extent units. Closed rings repeat their first point.</summary>
            public readonly List<float[]> Parts = new List<float[]>();
        }

        /// <summary>
        /// Keyed by layer name, so a later layer with the same name replaces an earlier one.
        /// </summary>
        public readonly Dictionary<string, Layer> Layers = new Dictionary<string, Layer>();

        /// <summary>Reads every layer (top-level field 3); any other field is skipped.</summary>
        public static VectorTile Decode(byte[] data)
        {
            VectorTile tile = new VectorTile();

            int at = 0;

            while (at < data.Length)
            {
                int key = (int)Varint(data, ref at);

                // Field 3 with wire type 2 (length-delimited) is a layer, and Length keeps its
                // range within the array.
                if (key >> 3 == 3 && (key & 7) == 2)
                {
                    int size = Length(data, ref at, data.Length);
                    int end = at + size;
                    Layer layer = DecodeLayer(data, at, end);
                    tile.Layers[layer.Name] = layer;
                    at = end;
                }
                else
                {
                    Skip(data, ref at, key & 7);
                }
            }

            return tile;
        }

        /// <summary>
        /// Reads one layer's fields between at and end. Features are only recorded as byte ranges
        /// during the scan and decoded afterwards, because the keys table that says which tag is
        /// kind may come after them.
        /// </summary>
        private static Layer DecodeLayer(byte[] data, int at, int end)
        {
            Layer layer = new Layer();

            List<string> keys = new List<string>();
            List<string> values = new List<string>();
            List<(int from, int to)> encodedFeatures = new List<(int from, int to)>();

            int position;

            while (at < end)
            {
                int key = (int)Varint(data, ref at);
                int field = key >> 3;
                int wire = key & 7;

                if (wire == 2)
                {
                    int size = Length(data, ref at, end);

                    switch (field)
                    {
                        case 1:
                            layer.Name = Encoding.UTF8.GetString(data, at, size);
                            break;
                        case 2:
                            encodedFeatures.Add((at, at + size));
                            break;
                        case 3:
                            keys.Add(Encoding.UTF8.GetString(data, at, size));
                            break;
                        case 4:
                            // A value message that carries no string becomes null but still takes
                            // a slot, so later value indexes stay aligned.
                            values.Add(StringValue(data, at, at + size));
                            break;
                    }

                    at += size;
                }
                else if (field == 5 && wire == 0)
                {
                    ulong extent = Varint(data, ref at);

                    if (extent > 0 && extent <= int.MaxValue)
                    {
                        layer.Extent = (int)extent;
                    }
                }
                else
                {
                    Skip(data, ref at, wire);
                }
            }

            // Set to -1 when the layer has no kind key; every feature then keeps an empty Kind.
            position = keys.IndexOf("kind");

            foreach ((int from, int to) in encodedFeatures)
            {
                Feature feature = DecodeFeature(data, from, to, position, values);

                if (feature != null)
                {
                    layer.Features.Add(feature);
                }
            }

            return layer;
        }

        /// <summary>
        /// Returns null for points, unknown types and features without geometry. The geometry range
        /// is only remembered during the scan, so it is decoded once the type is known.
        /// </summary>
        private static Feature DecodeFeature(byte[] data, int at, int end, int kindKey, List<string> values)
        {
            Feature feature = new Feature();

            int geometryAt = -1;
            int geometryEnd = -1;

            while (at < end)
            {
                int key = (int)Varint(data, ref at);
                int field = key >> 3;
                int wire = key & 7;

                if (field == 2 && wire == 2)
                {
                    int size = Length(data, ref at, end);
                    int pairEnd = at + size;

                    // Tags are packed varint pairs of key index and value index. Only pairs whose
                    // key is kind are used, and a later such pair overwrites an earlier one.
                    while (at < pairEnd)
                    {
                        int tagKey = (int)Varint(data, ref at);
                        int valueIndex = (int)Varint(data, ref at);

                        if (kindKey >= 0 && tagKey == kindKey
                            && valueIndex >= 0 && valueIndex < values.Count)
                        {
                            feature.Kind = values[valueIndex] ?? "";
                        }
                    }
                }
                else if (field == 3 && wire == 0)
                {
                    feature.Type = (GeometryType)(int)Varint(data, ref at);
                }
                else if (field == 4 && wire == 2)
                {
                    int size = Length(data, ref at, end);
                    geometryAt = at;
                    geometryEnd = at + size;
                    at += size;
                }
                else
                {
                    Skip(data, ref at, wire);
                }
            }

            if ((feature.Type != GeometryType.Line && feature.Type != GeometryType.Polygon)
                || geometryAt < 0)
            {
                return null;
            }

            DecodeGeometry(data, geometryAt, geometryEnd, feature);
            return feature;
        }

        /// <summary>MVT geometry commands: MoveTo=1 opens a part, LineTo=2 appends,
        /// ClosePath=7 closes the part by repeating its first point.
        /// Coordinates are zigzag deltas that carry across parts and commands alike.</summary>
        private static void DecodeGeometry(byte[] data, int at, int end, Feature feature)
        {
            // The cursor accumulates across every command and part, because each zigzag delta is
            // relative to the previous point.
            int x = 0;
            int y = 0;

            List<float> part = new List<float>();

            while (at < end)
            {
                int command = (int)Varint(data, ref at);
                // The low three bits hold the command id and the rest a repeat count; each repeat
                // reads one x,y delta pair. Example: 9 is MoveTo with count 1.
                int id = command & 0x7;
                int count = command >> 3;

                // ClosePath takes no parameters. It copies the first point onto the end when the
                // part has at least two points.
                if (id == 7)
                {
                    if (part.Count >= 4)
                    {
                        part.Add(part[0]);
                        part.Add(part[1]);
                    }

                    continue;
                }

                // at < end stops a count that claims more pairs than the bytes hold. Any id other
                // than 1 and 7 appends its points the way LineTo does.
                for (int i = 0; i < count && at < end; i++)
                {
                    x += ZigZag(Varint(data, ref at));
                    y += ZigZag(Varint(data, ref at));

                    if (id == 1)
                    {
                        // A MoveTo flushes the current part only if it has two or more points, so
                        // single-point parts are dropped.
                        if (part.Count >= 4)
                        {
                            feature.Parts.Add(part.ToArray());
                        }

                        part.Clear();
                    }

                    part.Add(x);
                    part.Add(y);
                }
            }

            if (part.Count >= 4)
            {
                feature.Parts.Add(part.ToArray());
            }
        }

        /// <summary>
        /// Returns field 1 of a value message, the string. Any other field is skipped, which gives
        /// null when no string is present.
        /// </summary>
        private static string StringValue(byte[] data, int at, int end)
        {
            while (at < end)
            {
                int key = (int)Varint(data, ref at);

                if (key >> 3 == 1 && (key & 7) == 2)
                {
                    int size = Length(data, ref at, end);
                    return Encoding.UTF8.GetString(data, at, size);
                }

                Skip(data, ref at, key & 7);
            }

            return null;
        }

        /// <summary>Reads a length prefix, limited to the bytes left before end.</summary>
        private static int Length(byte[] data, ref int at, int end)
        {
            // Example: a prefix of 100 read at position 40 with end 90 returns 50. A position at
            // or past end returns 0.
            ulong size = Varint(data, ref at);
            int left = end > at ? end - at : 0;

            return size > (ulong)left ? left : (int)size;
        }

        /// <summary>
        /// Maps 0, 1, 2, 3 to 0, -1, 1, -2.
        /// </summary>
        private static int ZigZag(ulong value)
        {
            return (int)(value >> 1) ^ -(int)(value & 1);
        }

        private static ulong Varint(byte[] data, ref int at)
        {
            ulong result = 0;

            // Reads little-endian groups of 7 bits, stopping at the first byte without the high
            // bit, at the end of data, or after ten bytes. Example: 0xAC 0x02 gives 44 + 2 x 128 =
            // 300.
            for (int shift = 0; at < data.Length && shift < 64; shift += 7)
            {
                byte b = data[at++];
                result |= (ulong)(b & 0x7F) << shift;

                if ((b & 0x80) == 0)
                {
                    break;
                }
            }

            return result;
        }

        private static void Skip(byte[] data, ref int at, int wireType)
        {
            // Wire types 0 (varint), 1 (8 bytes), 2 (length-prefixed) and 5 (4 bytes) are stepped
            // over. Any other type moves to the end of data, which ends every enclosing loop.
            switch (wireType)
            {
                case 0:
                    Varint(data, ref at);
                    break;
                case 1:
                    at += 8;
                    break;
                case 2:
                    int size = Length(data, ref at, data.Length);
                    at += size;
                    break;
                case 5:
                    at += 4;
                    break;
                default:
                    at = data.Length;
                    break;
            }
        }
    }
}
