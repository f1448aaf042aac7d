// Stand-in for Unity: textures. Texture2D keeps its pixels (Set/GetPixels, PNG encode and decode); render textures
// and the GPU side keep their settings only. ScreenCapture writes blank frames of the screen's size (nothing is drawn).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public partial class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public int mipmapCount { get; protected set; } = 1;
        public float mipMapBias { get; set; }
        public UnityEngine.Rendering.TextureDimension dimension { get; set; }
        public UnityEngine.Experimental.Rendering.GraphicsFormat graphicsFormat { get; protected set; }
    }

    public partial class Texture2D : Texture
    {
        Color[] pixels;
        TextureFormat kind;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = Math.Max(1, width); this.height = Math.Max(1, height); kind = textureFormat; mipmapCount = mipChain ? 1 + (int)Math.Log2(Math.Max(this.width, this.height)) : 1;
            pixels = new Color[width * height];
        }
        internal override void OnCloned() => pixels = (Color[])pixels.Clone();

        public TextureFormat format => kind;
        /// <summary>
        /// Compress does nothing here, so format and pixels stay as they were; in Unity it turns
        /// the texture into a compressed format.
        /// </summary>
        public void Compress(bool h) { }
        public bool Reinitialize(int w, int h) { width = Math.Max(1, w); height = Math.Max(1, h); pixels = new Color[width * height]; return true; }

        int Index(int x, int y)
        {
            x = wrapMode == TextureWrapMode.Repeat ? ((x % width) + width) % width : Math.Clamp(x, 0, width - 1);
            y = wrapMode == TextureWrapMode.Repeat ? ((y % height) + height) % height : Math.Clamp(y, 0, height - 1);
            return y * width + x;
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public Color GetPixel(int x, int y) => pixels[Index(x, y)];
        public void SetPixels(Color[] c) => Array.Copy(c, pixels, Math.Min(c.Length, pixels.Length));
        public void SetPixels32(Color32[] c) { for (int i = 0; i < c.Length && i < pixels.Length; i++) pixels[i] = c[i]; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public Color32[] GetPixels32() { var c = new Color32[pixels.Length]; for (int i = 0; i < c.Length; i++) c[i] = pixels[i]; return c; }
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            Color a = Color.LerpUnclamped(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx), b = Color.LerpUnclamped(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.LerpUnclamped(a, b, fy);
        }
        /// <summary>
        /// Nothing is uploaded to a GPU and makeNoLongerReadable is ignored, so pixels can still be
        /// read afterwards; in Unity that flag frees the readable copy and later reads fail.
        /// </summary>
        public void Apply() { } public void Apply(bool updateMipmaps) { } public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// <summary>Nothing is rendered, so what is read back is clear black.</summary>
        public void ReadPixels(Rect r, int x, int y)
        {
            for (int j = 0; j < (int)r.height; j++)
                for (int i = 0; i < (int)r.width; i++) SetPixel(x + i, y + j, new Color(0, 0, 0, 1));
        }
        /// <summary>
        /// Bytes are always read as four-byte RGBA groups, whatever the texture's format, and a
        /// short array just leaves the remaining pixels as they were; Unity reads the data in the
        /// texture's own format and throws when too little is given.
        /// </summary>
        public void LoadRawTextureData(byte[] d)
        {
            for (int i = 0; i < pixels.Length && i * 4 + 3 < d.Length; i++) pixels[i] = new Color32(d[i * 4], d[i * 4 + 1], d[i * 4 + 2], d[i * 4 + 3]);
        }
        public void SetPixelData<T>(T[] d, int m, int sourceDataStartIndex) => SetPixelData(d[sourceDataStartIndex..], m);
        /// <summary>
        /// The mip level m is ignored, and arrays of other element types change nothing; Unity
        /// writes the data into mip level m in the texture's own format.
        /// </summary>
        public void SetPixelData<T>(T[] d, int m)
        {
            if (d is Color32[] c32) SetPixels32(c32);
            else if (d is Color[] c) SetPixels(c);
            else if (d is byte[] b) LoadRawTextureData(b);
        }

        public byte[] EncodeToPNG() => Png.Encode(this);
        /// <summary>No JPEG coder here: the image comes back PNG-coded.</summary>
        public byte[] EncodeToJPG() => Png.Encode(this);
        /// <summary>
        /// The quality q is ignored as well.
        /// </summary>
        public byte[] EncodeToJPG(int q) => Png.Encode(this);
        /// <summary>
        /// Only 8-bit, non-interlaced PNG is read here, and JPG or other PNG kinds return false,
        /// while Unity decodes both JPG and PNG.
        /// </summary>
        public bool LoadImage(byte[] d) => Png.Decode(this, d);

        static Texture2D white, black;
        public static Texture2D whiteTexture => white ??= Filled(Color.white);
        public static Texture2D blackTexture => black ??= Filled(new Color(0, 0, 0, 0));
        static Texture2D Filled(Color c) { var t = new Texture2D(4, 4); for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = c; return t; }

        /// <summary>PNG coding for 8-bit grey/RGB/RGBA images, rows bottom-up as Unity keeps them.</summary>
        static class Png
        {
            static readonly uint[] table = MakeTable();
            static uint[] MakeTable()
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
                return t;
            }
            static uint Crc(byte[] type, byte[] data)
            {
                uint c = 0xFFFFFFFFu;
                foreach (byte b in type) c = table[(c ^ b) & 0xFF] ^ (c >> 8);
                foreach (byte b in data) c = table[(c ^ b) & 0xFF] ^ (c >> 8);
                return c ^ 0xFFFFFFFFu;
            }
            static void Chunk(Stream s, string type, byte[] data)
            {
                byte[] t = System.Text.Encoding.ASCII.GetBytes(type);
                Be(s, (uint)data.Length); s.Write(t); s.Write(data); Be(s, Crc(t, data));
            }
            static void Be(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
            static uint Be(byte[] d, int at) => (uint)(d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3]);

            public static byte[] Encode(Texture2D t)
            {
                var raw = new MemoryStream();
                for (int y = t.height - 1; y >= 0; y--)
                {
                    raw.WriteByte(0);
                    for (int x = 0; x < t.width; x++) { Color32 c = t.pixels[y * t.width + x]; raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a); }
                }
                var packed = new MemoryStream();
                using (var z = new ZLibStream(packed, CompressionLevel.Fastest, true)) raw.WriteTo(z);
                var png = new MemoryStream();
                png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
                var head = new MemoryStream();
                Be(head, (uint)t.width); Be(head, (uint)t.height); head.Write(new byte[] { 8, 6, 0, 0, 0 });
                Chunk(png, "IHDR", head.ToArray());
                Chunk(png, "IDAT", packed.ToArray());
                Chunk(png, "IEND", Array.Empty<byte>());
                return png.ToArray();
            }

            public static bool Decode(Texture2D t, byte[] d)
            {
                if (d == null || d.Length < 33 || d[0] != 137 || d[1] != 80) return false;
                int w = 0, h = 0, depth = 0, type = 0, interlace = 0;
                var data = new MemoryStream();
                for (int at = 8; at + 8 <= d.Length;)
                {
                    int len = (int)Be(d, at);
                    string kind = System.Text.Encoding.ASCII.GetString(d, at + 4, 4);
                    if (kind == "IHDR") { w = (int)Be(d, at + 8); h = (int)Be(d, at + 12); depth = d[at + 16]; type = d[at + 17]; interlace = d[at + 20]; }
                    else if (kind == "IDAT") data.Write(d, at + 8, len);
                    else if (kind == "IEND") break;
                    at += 12 + len;
                }
                int channels = type switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
                if (depth != 8 || channels == 0 || interlace != 0 || w <= 0 || h <= 0) return false;
                var raw = new MemoryStream();
                data.Position = 0;
                using (var z = new ZLibStream(data, CompressionMode.Decompress)) z.CopyTo(raw);
                byte[] r = raw.ToArray();
                int stride = w * channels;
                var prev = new byte[stride]; var row = new byte[stride];
                t.Reinitialize(w, h);
                for (int y = 0; y < h; y++)
                {
                    int at = y * (stride + 1);
                    if (at + stride >= r.Length + 1) return false;
                    byte filter = r[at];
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= channels ? row[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                        int x = r[at + 1 + i];
                        row[i] = (byte)(filter switch
                        {
                            1 => x + a, 2 => x + b, 3 => x + (a + b) / 2,
                            4 => x + Paeth(a, b, c),
                            _ => x,
                        });
                    }
                    for (int i = 0; i < w; i++)
                    {
                        int p = i * channels;
                        Color32 col = channels switch
                        {
                            1 => new Color32(row[p], row[p], row[p], 255),
                            2 => new Color32(row[p], row[p], row[p], row[p + 1]),
                            3 => new Color32(row[p], row[p + 1], row[p + 2], 255),
                            _ => new Color32(row[p], row[p + 1], row[p + 2], row[p + 3]),
                        };
                        t.pixels[(h - 1 - y) * w + i] = col;
                    }
                    (prev, row) = (row, prev);
                }
                return true;
            }
            static int Paeth(int a, int b, int c)
            {
                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
            }
        }
    }

    public partial class Texture3D : Texture { }
    /// <summary>Six faces of pixels, kept like Texture2D's.</summary>
    public partial class Cubemap : Texture
    {
        readonly Color[][] faces = new Color[6][];
        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            this.width = height = Math.Max(1, width);
            for (int i = 0; i < 6; i++) faces[i] = new Color[this.width * this.width];
        }
        public void SetPixels(Color[] colors, CubemapFace face) => Array.Copy(colors, faces[(int)face], Math.Min(colors.Length, faces[(int)face].Length));
        public Color[] GetPixels(CubemapFace face) => (Color[])faces[(int)face].Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }

    public partial class RenderTexture : Texture
    {
        bool created;
        public RenderTexture(int w, int h, int d) : this(w, h, d, RenderTextureFormat.ARGB32) { }
        public RenderTexture(int w, int h, int d, RenderTextureFormat f) { width = w; height = h; depth = d; format = f; }
        /// <summary>
        /// The read-write setting is dropped, so sRGB stays false; in Unity,
        /// RenderTextureReadWrite.sRGB gives a texture with sRGB conversion.
        /// </summary>
        public RenderTexture(int w, int h, int d, RenderTextureFormat f, RenderTextureReadWrite rw) : this(w, h, d, f) { }
        /// <summary>
        /// The descriptor's colour format is not taken, here or in the descriptor setter, so format
        /// keeps its default ARGB32; Unity creates the texture in the descriptor's format.
        /// </summary>
        public RenderTexture(RenderTextureDescriptor d) { width = d.width; height = d.height; depth = d.depthBufferBits; antiAliasing = Math.Max(1, d.msaaSamples); }
        public static RenderTexture active { get; set; }
        public new UnityEngine.Experimental.Rendering.GraphicsFormat graphicsFormat { get => base.graphicsFormat; set => base.graphicsFormat = value; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool enableRandomWrite { get; set; }
        public int depth { get; set; }
        public bool sRGB => false;
        public RenderTextureDescriptor descriptor
        {
            get => new(width, height, format, depth) { msaaSamples = antiAliasing };
            set { width = value.width; height = value.height; depth = value.depthBufferBits; antiAliasing = Math.Max(1, value.msaaSamples); }
        }
        /// <summary>
        /// Create and Release only flip a flag; no GPU memory is allocated or freed as in Unity.
        /// </summary>
        public bool Create() => created = true;
        public void Release() => created = false;
        public bool IsCreated() => created;
        public void GenerateMips() { }
        public void DiscardContents() { }
        /// <summary>
        /// Each call makes a new texture, and ReleaseTemporary only clears its created flag; Unity
        /// keeps a pool and hands back released textures with matching settings.
        /// </summary>
        public static RenderTexture GetTemporary(int w, int h, int d) => new(w, h, d);
        public static RenderTexture GetTemporary(int w, int h, int d, RenderTextureFormat f, RenderTextureReadWrite rw) => new(w, h, d, f);
        public static void ReleaseTemporary(RenderTexture r) => r?.Release();
    }

    public partial struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int w, int h) : this(w, h, RenderTextureFormat.ARGB32, 0) { }
        public RenderTextureDescriptor(int w, int h, RenderTextureFormat f, int d) : this() { width = w; height = h; colorFormat = f; depthBufferBits = d; msaaSamples = 1; }
        public RenderTextureDescriptor(int w, int h, UnityEngine.Experimental.Rendering.GraphicsFormat f, int d) : this() { width = w; height = h; graphicsFormat = f; depthBufferBits = d; msaaSamples = 1; }
        public UnityEngine.Experimental.Rendering.GraphicsFormat graphicsFormat { get; set; }
        public int width { get; set; } public int height { get; set; } public int depthBufferBits { get; set; } public int msaaSamples { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
    }

    public static partial class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() => Blank(1);
        public static void CaptureScreenshot(string f) => CaptureScreenshot(f, 1);
        public static void CaptureScreenshot(string f, int s)
        {
            // The file is written at once, and relative names always go under
            // Application.persistentDataPath; Unity captures at the end of the frame and uses that
            // folder for relative names only on mobile players.
            string path = Path.IsPathRooted(f) ? f : Path.Combine(Application.persistentDataPath, f);
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
            File.WriteAllBytes(path, Blank(s).EncodeToPNG());
        }
        static Texture2D Blank(int scale)
        {
            var t = new Texture2D(Screen.width * Math.Max(1, scale), Screen.height * Math.Max(1, scale), TextureFormat.RGBA32, false);
            t.SetPixels32(Fill(t.width * t.height));
            return t;
        }
        static Color32[] Fill(int n) { var c = new Color32[n]; Array.Fill(c, new Color32(0, 0, 0, 255)); return c; }
    }

    public static partial class ImageConversion
    {
        public static byte[] EncodeToPNG(Texture2D t) => t.EncodeToPNG();
        public static byte[] EncodeToJPG(Texture2D t, int q) => t.EncodeToJPG(q);
        public static bool LoadImage(Texture2D t, byte[] d) => t.LoadImage(d);
    }
}
