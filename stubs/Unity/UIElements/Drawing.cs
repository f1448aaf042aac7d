// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): custom drawing. generateVisualContent
// gets a MeshGenerationContext whose meshes (MeshWriteData) keep the vertices and indices written
// to them, and whose Painter2D keeps its paths and the strokes and fills made of them. Nothing is
// drawn on a screen.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial class MeshGenerationContext
    {
        readonly VisualElement owner;
        Painter2D painter;
        internal readonly List<MeshWriteData> meshes = new List<MeshWriteData>();
        internal readonly List<string> texts = new List<string>();

        public MeshGenerationContext() {}
        internal MeshGenerationContext(VisualElement e) { owner = e; }

        public VisualElement visualElement => owner;
        public Painter2D painter2D => painter ??= new Painter2D();
        public MeshWriteData Allocate(int v, int i) => Allocate(v, i, null);

        public MeshWriteData Allocate(int v, int i, Texture t)
        {
            var mesh = new MeshWriteData(v, i, t);
            meshes.Add(mesh);
            return mesh;
        }

        /// <summary>
        /// Only the string is kept in this stub, and position, size and colour are ignored; Unity
        /// draws the text with them.
        /// </summary>
        public void DrawText(string t, Vector2 p, float s, Color c) => texts.Add(t);
        public void DrawText(string t, Vector2 p, float s, Color c, FontAsset f) => texts.Add(t);
        /// <summary>
        /// Empty in this stub, so nothing is recorded; Unity draws the vector image with the given
        /// offset, rotation and scale.
        /// </summary>
        public void DrawVectorImage(VectorImage v, Vector2 o, Angle r, Vector2 s) {}

        public void AllocateTempMesh(int v, int i, out NativeSliceStub<Vertex> vs, out NativeSliceStub<ushort> ids)
        {
            vs = new NativeSliceStub<Vertex>(v);
            ids = new NativeSliceStub<ushort>(i);
        }
    }

    public partial struct NativeSliceStub<T>
    {
        readonly T[] items;
        internal NativeSliceStub(int n) { items = new T[n]; }
        public int Length => items?.Length ?? 0;
        public T this[int i] { get => items[i]; set => items[i] = value; }
    }

    /// <summary>A mesh of a fixed size, filled in order; writing past its end throws as Unity does.</summary>
    public partial class MeshWriteData
    {
        readonly Vertex[] vertices;
        readonly ushort[] indices;
        int nextVertex, nextIndex;

        public MeshWriteData() : this(0, 0, null) {}
        internal MeshWriteData(int v, int i, Texture t)
        {
            vertices = new Vertex[Math.Max(0, v)];
            indices = new ushort[Math.Max(0, i)];
            texture = t;
        }

        internal Texture texture { get; }
        public int vertexCount => vertices.Length;
        public int indexCount => indices.Length;
        /// <summary>
        /// Always the whole texture here; in Unity this is the texture's rectangle in an atlas when
        /// it sits in one.
        /// </summary>
        public Rect uvRegion => new Rect(0, 0, 1, 1);

        public void SetNextVertex(Vertex v)
        {
            if (nextVertex >= vertices.Length) throw new ArgumentOutOfRangeException(nameof(v), "More vertices than allocated.");
            vertices[nextVertex++] = v;
        }

        public void SetNextIndex(ushort i)
        {
            if (nextIndex >= indices.Length) throw new ArgumentOutOfRangeException(nameof(i), "More indices than allocated.");
            if (i >= vertices.Length) throw new ArgumentOutOfRangeException(nameof(i), "Index past the vertices.");
            indices[nextIndex++] = i;
        }

        public void SetAllVertices(Vertex[] v)
        {
            if (v.Length != vertices.Length) throw new ArgumentException("Vertex count differs from the allocation.");
            v.CopyTo(vertices, 0);
            nextVertex = v.Length;
        }

        public void SetAllIndices(ushort[] i)
        {
            if (i.Length != indices.Length) throw new ArgumentException("Index count differs from the allocation.");
            i.CopyTo(indices, 0);
            nextIndex = i.Length;
        }
    }

    public partial struct Vertex
    {
        public Vector3 position; public Color32 tint; public Vector2 uv;
        public static readonly float nearZ = -1;
    }

    /// <summary>Paths built by MoveTo/LineTo/Arc/curves; Stroke and Fill keep a copy of the path with the pen at the time.</summary>
    public partial class Painter2D : IDisposable
    {
        internal struct Shape { public List<List<Vector2>> Path; public bool Filled; public Color Colour; public float Width; }

        readonly List<List<Vector2>> path = new List<List<Vector2>>();
        internal readonly List<Shape> shapes = new List<Shape>();

        public Painter2D() {}
        public void Dispose() => Clear();
        public float lineWidth { get; set; } = 1;
        public Color strokeColor { get; set; } = new Color(0, 0, 0, 1);
        public Gradient strokeGradient { get; set; }
        public Color fillColor { get; set; } = new Color(1, 1, 1, 1);
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }
        public float miterLimit { get; set; } = 10;

        List<Vector2> Open
        {
            get
            {
                if (path.Count == 0) path.Add(new List<Vector2>());
                return path[path.Count - 1];
            }
        }

        Vector2 Pen => Open.Count > 0 ? Open[Open.Count - 1] : Vector2.zero;

        public void BeginPath() => path.Clear();

        public void ClosePath()
        {
            var open = Open;
            if (open.Count > 1) open.Add(open[0]);
            path.Add(new List<Vector2>());
        }

        public void MoveTo(Vector2 p) => path.Add(new List<Vector2> { p });
        public void LineTo(Vector2 p) => Open.Add(p);

        /// <summary>
        /// The radius is ignored here and the path runs straight to a, then to b; Unity adds an arc
        /// of radius r tangent to both lines.
        /// </summary>
        public void ArcTo(Vector2 a, Vector2 b, float r)
        {
            LineTo(a);
            LineTo(b);
        }

        /// <summary>An arc of a circle, in 10-degree steps or finer.</summary>
        public void Arc(Vector2 c, float r, Angle a, Angle b, ArcDirection d = default)
        {
            float from = a.ToRadians(), to = b.ToRadians();
            float sweep = to - from;
            if (d == ArcDirection.Clockwise && sweep < 0) sweep += 2 * (float)Math.PI;
            if (d == ArcDirection.CounterClockwise && sweep > 0) sweep -= 2 * (float)Math.PI;
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 18)));
            for (int i = 0; i <= steps; i++)
            {
                float t = from + sweep * i / steps;
                LineTo(new Vector2(c.x + r * (float)Math.Cos(t), c.y + r * (float)Math.Sin(t)));
            }
        }

        public void BezierCurveTo(Vector2 a, Vector2 b, Vector2 c)
        {
            var p0 = Pen;
            for (int i = 1; i <= 8; i++)
            {
                float t = i / 8f, u = 1 - t;
                LineTo(p0 * (u * u * u) + a * (3 * u * u * t) + b * (3 * u * t * t) + c * (t * t * t));
            }
        }

        public void QuadraticCurveTo(Vector2 a, Vector2 b)
        {
            var p0 = Pen;
            for (int i = 1; i <= 8; i++)
            {
                float t = i / 8f, u = 1 - t;
                LineTo(p0 * (u * u) + a * (2 * u * t) + b * (t * t));
            }
        }

        public void Stroke() => Keep(false, strokeColor, lineWidth);
        /// <summary>
        /// The fill rule is ignored in this stub; Unity uses it to decide which parts of crossing
        /// or nested subpaths are inside.
        /// </summary>
        public void Fill(FillRule r = default) => Keep(true, fillColor, 0);

        void Keep(bool filled, Color colour, float width)
        {
            var copy = new List<List<Vector2>>();
            foreach (var part in path) if (part.Count > 0) copy.Add(new List<Vector2>(part));
            shapes.Add(new Shape { Path = copy, Filled = filled, Colour = colour, Width = width });
        }

        public void Clear()
        {
            path.Clear();
            shapes.Clear();
        }

        /// <summary>
        /// Nothing is written into v here; the result only says whether v is non-null and a shape
        /// was kept, while Unity saves the painter's content into the image.
        /// </summary>
        public bool SaveToVectorImage(VectorImage v) => v != null && shapes.Count > 0;
    }

    public partial class VectorImage : UnityEngine.ScriptableObject
    {
    }

    public partial class FontAsset : UnityEngine.ScriptableObject
    {
    }

    public partial class Cursor_
    {
    }
}
