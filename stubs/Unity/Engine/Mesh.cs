// Stand-in for Unity: Mesh keeping its vertex data and sub-meshes (normals and bounds worked out, CombineMeshes), and CombineInstance.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        Vector3[] verts = Array.Empty<Vector3>(), norms = Array.Empty<Vector3>();
        Vector4[] tans = Array.Empty<Vector4>();
        Vector2[] uv0 = Array.Empty<Vector2>(), uv1 = Array.Empty<Vector2>();
        Color[] cols = Array.Empty<Color>();
        List<(int[] indices, MeshTopology topology)> subs = new() { (Array.Empty<int>(), MeshTopology.Triangles) };
        Bounds box;
        bool readable = true;
        /// <summary>Bumped on every change, so the physics can tell when to rebuild its triangle tree.</summary>
        internal int version;

        public Mesh() { }

        internal override void OnCloned()
        {
            verts = (Vector3[])verts.Clone(); norms = (Vector3[])norms.Clone(); tans = (Vector4[])tans.Clone();
            uv0 = (Vector2[])uv0.Clone(); uv1 = (Vector2[])uv1.Clone(); cols = (Color[])cols.Clone();
            subs = subs.Select(s => ((int[])s.indices.Clone(), s.topology)).ToList();
            physicsTree = null;
            users = new HashSet<MeshCollider>();
        }

        /// <summary>The mesh colliders using this mesh; a change files them again in the physics.</summary>
        internal HashSet<MeshCollider> users = new();
        void Changed()
        {
            version++;
            foreach (MeshCollider c in users) c.Invalidate();
        }
        internal MeshTree physicsTree;
        internal int physicsTreeVersion = -1;

        public bool isReadable => readable;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone(); RecalculateBounds(); Changed(); } }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set { norms = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone(); Changed(); } }
        public Vector4[] tangents { get => (Vector4[])tans.Clone(); set { tans = value == null ? Array.Empty<Vector4>() : (Vector4[])value.Clone(); Changed(); } }
        public Vector2[] uv { get => (Vector2[])uv0.Clone(); set { uv0 = value == null ? Array.Empty<Vector2>() : (Vector2[])value.Clone(); Changed(); } }
        public Vector2[] uv2 { get => (Vector2[])uv1.Clone(); set { uv1 = value == null ? Array.Empty<Vector2>() : (Vector2[])value.Clone(); Changed(); } }
        public Color[] colors { get => (Color[])cols.Clone(); set { cols = value == null ? Array.Empty<Color>() : (Color[])value.Clone(); Changed(); } }
        public Color32[] colors32 { get => cols.Select(c => (Color32)c).ToArray(); set { cols = value == null ? Array.Empty<Color>() : value.Select(c => (Color)c).ToArray(); Changed(); } }
        public int[] triangles
        {
            get => subs.Where(s => s.topology == MeshTopology.Triangles).SelectMany(s => s.indices).ToArray();
            set { subs = new() { (value == null ? Array.Empty<int>() : (int[])value.Clone(), MeshTopology.Triangles) }; RecalculateBounds(); Changed(); }
        }
        public int vertexCount => verts.Length;
        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                while (subs.Count < value) subs.Add((Array.Empty<int>(), MeshTopology.Triangles));
                if (value >= 0 && subs.Count > value) subs.RemoveRange(value, subs.Count - value);
                Changed();
            }
        }
        public Bounds bounds { get => box; set => box = value; }
        public UnityEngine.Rendering.IndexFormat indexFormat { get; set; }

        /// <summary>Every triangle of every triangle sub-mesh, for the physics (no copy).</summary>
        internal Vector3[] RawVertices => verts;
        internal IEnumerable<int[]> RawTriangleLists => subs.Where(s => s.topology == MeshTopology.Triangles).Select(s => s.indices);
        internal Vector2[] RawUV => uv0;

        public void Clear() => Clear(true);
        public void Clear(bool k)
        {
            verts = Array.Empty<Vector3>(); norms = Array.Empty<Vector3>(); tans = Array.Empty<Vector4>();
            uv0 = Array.Empty<Vector2>(); uv1 = Array.Empty<Vector2>(); cols = Array.Empty<Color>();
            subs = new() { (Array.Empty<int>(), MeshTopology.Triangles) };
            box = default;
            Changed();
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { box = default; return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (Vector3 v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            box = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (int[] tri in RawTriangleLists)
            {
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    int a = tri[i], b = tri[i + 1], c = tri[i + 2];
                    Vector3 face = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
            Changed();
        }

        public void RecalculateTangents()
        {
            var t = new Vector4[verts.Length];
            for (int i = 0; i < t.Length; i++)
            {
                Vector3 n = i < norms.Length ? norms[i] : Vector3.up;
                // Tangents ignore UVs here: each one is perpendicular to the normal and to a fixed
                // axis, while Unity derives tangents from normals and texture coordinates.
                Vector3 along = Vector3.Cross(n, Mathf.Abs(n.y) < 0.99f ? Vector3.up : Vector3.forward).normalized;
                t[i] = new Vector4(along.x, along.y, along.z, 1f);
            }
            tans = t;
            Changed();
        }

        /// <summary>
        /// Only clears the flag in this stub; the getters keep returning the data, whereas Unity
        /// refuses CPU access to a mesh made non-readable.
        /// </summary>
        public void UploadMeshData(bool r) { if (r) readable = false; }
        public void MarkDynamic() { }
        /// <summary>
        /// Does nothing here, unlike Unity, which reorders vertices and indices for the GPU.
        /// </summary>
        public void Optimize() { }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetVertices(List<Vector3> inVertices, int start, int length, UnityEngine.Rendering.MeshUpdateFlags flags = default)
        {
            // Writes that range of the list over the vertices (growing them as needed).
            var all = new List<Vector3>(verts);
            while (all.Count < start + length) all.Add(Vector3.zero);
            for (int i = 0; i < length; i++) all[start + i] = inVertices[start + i];
            verts = all.ToArray();
            RecalculateBounds();
            Changed();
        }
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetNormals(Vector3[] v) => normals = v;
        public void SetTangents(List<Vector4> t) => tangents = t.ToArray();
        /// <summary>
        /// Channels other than 0 and 1 are silently dropped in this stub; Unity accepts eight UV
        /// channels.
        /// </summary>
        public void SetUVs(int c, List<Vector2> v) { if (c == 0) uv = v.ToArray(); else if (c == 1) uv2 = v.ToArray(); }
        /// <summary>
        /// Keeps only x and y, whereas Unity stores all four components.
        /// </summary>
        public void SetUVs(int c, List<Vector4> v) => SetUVs(c, v.Select(x => new Vector2(x.x, x.y)).ToList());
        public void SetUVs(int c, Vector2[] v) => SetUVs(c, new List<Vector2>(v));
        public void SetColors(List<Color> v) => colors = v.ToArray();
        public void SetColors(List<Color32> v) => colors32 = v.ToArray();
        public void SetTriangles(List<int> t, int s) => SetIndices(t.ToArray(), MeshTopology.Triangles, s);
        public void SetTriangles(int[] t, int s) => SetIndices(t, MeshTopology.Triangles, s);
        /// <summary>
        /// The calculateBounds argument is ignored; bounds are always recalculated, unlike Unity,
        /// which skips this when it is false.
        /// </summary>
        public void SetTriangles(List<int> t, int s, bool calculateBounds) => SetIndices(t.ToArray(), MeshTopology.Triangles, s);
        public void SetIndices(List<int> i, MeshTopology t, int s) => SetIndices(i.ToArray(), t, s);
        public void SetIndices(List<int> i, MeshTopology t, int s, bool calculateBounds, int baseVertex = 0) => SetIndices(i.ToArray(), t, s, calculateBounds, baseVertex);
        public void SetIndices(int[] i, MeshTopology t, int s, bool calculateBounds, int baseVertex = 0) => SetIndices(baseVertex == 0 ? i : i.Select(x => x + baseVertex).ToArray(), t, s);
        public void SetIndices(int[] i, MeshTopology t, int s)
        {
            // A sub-mesh index past the end grows the list here, whereas Unity logs an error and
            // sets nothing.
            if (s >= subs.Count) subMeshCount = s + 1;
            subs[s] = ((int[])i.Clone(), t);
            RecalculateBounds();
            Changed();
        }

        public int[] GetTriangles(int s) => subs[s].topology == MeshTopology.Triangles ? (int[])subs[s].indices.Clone() : Array.Empty<int>();
        public int[] GetIndices(int s) => (int[])subs[s].indices.Clone();
        public void GetTriangles(List<int> t, int s) { t.Clear(); t.AddRange(GetTriangles(s)); }
        public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(verts); }
        public void GetNormals(List<Vector3> v) { v.Clear(); v.AddRange(norms); }
        public void GetUVs(int c, List<Vector2> v) { v.Clear(); v.AddRange(c == 0 ? uv0 : c == 1 ? uv1 : Array.Empty<Vector2>()); }
        public void GetUVs(int c, List<Vector4> v) { v.Clear(); v.AddRange((c == 0 ? uv0 : c == 1 ? uv1 : Array.Empty<Vector2>()).Select(x => new Vector4(x.x, x.y, 0, 0))); }
        public void GetColors(List<Color> v) { v.Clear(); v.AddRange(cols); }
        public MeshTopology GetTopology(int i) => subs[i].topology;

        public UnityEngine.Rendering.SubMeshDescriptor GetSubMesh(int i)
        {
            int start = 0;
            for (int k = 0; k < i; k++) start += subs[k].indices.Length;
            var d = new UnityEngine.Rendering.SubMeshDescriptor(start, subs[i].indices.Length, subs[i].topology);
            d.vertexCount = subs[i].indices.Distinct().Count();
            return d;
        }
        /// <summary>
        /// The descriptor is ignored; only the sub-mesh count grows, while Unity applies its index
        /// range and topology.
        /// </summary>
        public void SetSubMesh(int i, UnityEngine.Rendering.SubMeshDescriptor d, UnityEngine.Rendering.MeshUpdateFlags f = default) { if (i >= subs.Count) subMeshCount = i + 1; }

        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true, false);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true, false);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices) => CombineMeshes(combine, mergeSubMeshes, useMatrices, false);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var u = new List<Vector2>(); var col = new List<Color>();
            var lists = new List<(List<int> indices, MeshTopology topology)>();
            bool anyNormals = false, anyUV = false, anyColors = false;
            bool merge = mergeSubMeshes;
            CombineInstance[] c = combine;
            foreach (CombineInstance ci in c) { if (ci.mesh == null) continue; anyNormals |= ci.mesh.norms.Length > 0; anyUV |= ci.mesh.uv0.Length > 0; anyColors |= ci.mesh.cols.Length > 0; }
            foreach (CombineInstance ci in c)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                Matrix4x4 t = useMatrices ? ci.transform : Matrix4x4.identity;
                int offset = v.Count;
                for (int i = 0; i < m.verts.Length; i++)
                {
                    v.Add(t.MultiplyPoint3x4(m.verts[i]));
                    if (anyNormals) n.Add(i < m.norms.Length ? t.MultiplyVector(m.norms[i]).normalized : Vector3.up);
                    if (anyUV) u.Add(i < m.uv0.Length ? m.uv0[i] : Vector2.zero);
                    if (anyColors) col.Add(i < m.cols.Length ? m.cols[i] : Color.white);
                }
                int sub = Math.Clamp(ci.subMeshIndex, 0, m.subs.Count - 1);
                var (indices, topology) = m.subs[sub];
                if (!merge || lists.Count == 0) lists.Add((new List<int>(), topology));
                lists[^1].indices.AddRange(indices.Select(i => i + offset));
            }
            verts = v.ToArray(); norms = n.ToArray(); uv0 = u.ToArray(); cols = col.ToArray();
            // Tangents and the second UV set are emptied, and hasLightmapData and
            // lightmapScaleOffset are never read, whereas Unity carries these channels into the
            // combined mesh.
            tans = Array.Empty<Vector4>(); uv1 = Array.Empty<Vector2>();
            subs = lists.Count == 0 ? new() { (Array.Empty<int>(), MeshTopology.Triangles) } : lists.Select(l => (l.indices.ToArray(), l.topology)).ToList();
            RecalculateBounds();
            Changed();
        }
    }

    public partial struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
        public Vector4 lightmapScaleOffset { get; set; }
    }
}
