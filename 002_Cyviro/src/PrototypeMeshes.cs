/*
 * Builds small meshes in code for a ring, a tube, a flame, a chevron, a square ground mark and a
 * sphere. The class keeps no state, so each call fills its own vertex, normal, UV and triangle
 * data, puts it in a new Mesh and returns it after RecalculateBounds.
 */
namespace Cyviro {
    public static class PrototypeMeshes {
        /// <summary>
        /// A flat annulus at y = 0 between radii inner and outer, with two vertices per step around
        /// it: even indices on the inner edge and odd ones on the outer edge.
        /// </summary>
        public static UnityEngine.Mesh Ring(float inner, float outer, int segments = 48) {
            var vertices = new UnityEngine.Vector3[segments * 2];
            var normals = new UnityEngine.Vector3[vertices.Length];
            var triangles = new int[segments * 6];
            for (var i = 0; i < segments; i++) {
                var angle = i * UnityEngine.Mathf.PI * 2 / segments;
                var direction = new UnityEngine.Vector3(UnityEngine.Mathf.Cos(angle), 0, UnityEngine.Mathf.Sin(angle));
                vertices[i * 2] = direction * inner;
                vertices[i * 2 + 1] = direction * outer;
                normals[i * 2] = normals[i * 2 + 1] = UnityEngine.Vector3.up;
                var a = i * 2;
                var b = a + 1;
                // The modulo joins the last quad back to the first pair, so no seam vertex is
                // repeated. With 48 segments, i = 47 gives c = 0 and d = 1.
                var c = (i + 1) % segments * 2;
                var d = c + 1;
                // Seen from above, a to c to b turns clockwise, which matches the up normals, as
                // the chevron's winding does.
                triangles[i * 6] = a;
                triangles[i * 6 + 1] = c;
                triangles[i * 6 + 2] = b;
                triangles[i * 6 + 3] = b;
                triangles[i * 6 + 4] = c;
                triangles[i * 6 + 5] = d;
            }
            var mesh = new UnityEngine.Mesh { name = "Ring", vertices = vertices, normals = normals, triangles = triangles };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// An open cylinder with radius 1, from y = 0 to y = 1, with outward normals and no caps.
        /// The default of 64 segments gives 130 vertices and 384 triangle indices.
        /// </summary>
        public static UnityEngine.Mesh Tube(int segments = 64) {
            var vertices = new UnityEngine.Vector3[(segments + 1) * 2];
            var normals = new UnityEngine.Vector3[vertices.Length];
            var uvs = new UnityEngine.Vector2[vertices.Length];
            var triangles = new int[segments * 6];
            // The loop runs to segments inclusive, so the column at angle 2π repeats the first
            // column's position with u = 1 instead of 0. This lets the texture wrap without
            // running backwards across the seam.
            for (var i = 0; i <= segments; i++) {
                var angle = i * UnityEngine.Mathf.PI * 2f / segments;
                var direction = new UnityEngine.Vector3(UnityEngine.Mathf.Cos(angle), 0f, UnityEngine.Mathf.Sin(angle));
                vertices[i * 2] = direction;
                vertices[i * 2 + 1] = direction + UnityEngine.Vector3.up;
                normals[i * 2] = normals[i * 2 + 1] = direction;
                uvs[i * 2] = new UnityEngine.Vector2((float)i / segments, 0f);
                uvs[i * 2 + 1] = new UnityEngine.Vector2((float)i / segments, 1f);
                // The seam column is the last one and has no column after it, so it adds no quad.
                if (i == segments) {
                    break;
                }
                var bottom = i * 2;
                var top = bottom + 1;
                var nextBottom = bottom + 2;
                var nextTop = bottom + 3;
                // Seen from outside, bottom, top and nextBottom turn clockwise, so the outer face
                // shows.
                triangles[i * 6] = bottom;
                triangles[i * 6 + 1] = top;
                triangles[i * 6 + 2] = nextBottom;
                triangles[i * 6 + 3] = top;
                triangles[i * 6 + 4] = nextTop;
                triangles[i * 6 + 5] = nextBottom;
            }
            var mesh = new UnityEngine.Mesh { name = "Tube", vertices = vertices, normals = normals, uv = uvs, triangles = triangles };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// A flame stand-in: six petals in the XY plane around an apex one unit
        /// back along -Z, closed by a cap at its centre.
        /// </summary>
        public static UnityEngine.Mesh Flame() {
            const int petals = 6;
            // Indices 0 to 5 are the rim points on the unit circle, index 6 is the apex and index
            // 7 is the centre that the cap uses.
            var vertices = new UnityEngine.Vector3[petals + 2];
            var triangles = new int[petals * 6];
            for (var i = 0; i < petals; i++) {
                var angle = i * UnityEngine.Mathf.PI * 2 / petals;
                vertices[i] = new UnityEngine.Vector3(UnityEngine.Mathf.Cos(angle), UnityEngine.Mathf.Sin(angle), 0);
                var next = (i + 1) % petals;
                var apex = petals;
                var root = petals + 1;
                // Each rim edge adds one side triangle up to the apex and one cap triangle down to
                // the centre.
                triangles[i * 6] = i;
                triangles[i * 6 + 1] = apex;
                triangles[i * 6 + 2] = next;
                triangles[i * 6 + 3] = i;
                triangles[i * 6 + 4] = next;
                triangles[i * 6 + 5] = root;
            }
            vertices[petals] = UnityEngine.Vector3.back;
            vertices[petals + 1] = UnityEngine.Vector3.zero;
            var mesh = new UnityEngine.Mesh { name = "Flame", vertices = vertices, triangles = triangles };
            // No normals are set, so Unity derives them. The rim vertices are shared by the sides
            // and the cap, so their normals blend both faces.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// An arrow in the ground plane pointing +Z from its centre: a forward
        /// chevron, its normals up.
        /// </summary>
        public static UnityEngine.Mesh Chevron() {
            // Vertex 0 is the tip at z = 1.2 and vertex 3 is the inner notch at z = 0.4. The
            // triangles make two quads, 0-1-2-3 for the right arm and 0-3-4-5 for the left, which
            // span x from -1.6 to 1.6 and z from -1.2 to 1.2.
            var vertices = new UnityEngine.Vector3[] {
                new UnityEngine.Vector3(0, 0, 1.2f),
                new UnityEngine.Vector3(1.6f, 0, -0.4f),
                new UnityEngine.Vector3(1.6f, 0, -1.2f),
                new UnityEngine.Vector3(0, 0, 0.4f),
                new UnityEngine.Vector3(-1.6f, 0, -1.2f),
                new UnityEngine.Vector3(-1.6f, 0, -0.4f),
            };
            var mesh = new UnityEngine.Mesh {
                name = "Chevron",
                vertices = vertices,
                normals = new[] { UnityEngine.Vector3.up, UnityEngine.Vector3.up, UnityEngine.Vector3.up, UnityEngine.Vector3.up, UnityEngine.Vector3.up, UnityEngine.Vector3.up },
                // Wound clockwise seen from above, so the face shows upward.
                triangles = new[] { 0, 1, 3, 1, 2, 3, 0, 3, 5, 3, 4, 5 },
            };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// A flat square mark in the ground plane, its UVs taken from its XZ in metres.
        /// </summary>
        public static UnityEngine.Mesh ChevronMark() {
            // The rectangle is 5.2 m across x and 4.4 m along z, centred on the origin. The corner
            // (2.6, 0, 2.2) gets UV (2.6, 2.2).
            var vertices = new UnityEngine.Vector3[] {
                new UnityEngine.Vector3(-2.6f, 0, -2.2f), new UnityEngine.Vector3(-2.6f, 0, 2.2f), new UnityEngine.Vector3(2.6f, 0, 2.2f), new UnityEngine.Vector3(2.6f, 0, -2.2f),
            };
            var mesh = new UnityEngine.Mesh {
                name = "Chevron mark",
                vertices = vertices,
                normals = new[] { UnityEngine.Vector3.up, UnityEngine.Vector3.up, UnityEngine.Vector3.up, UnityEngine.Vector3.up },
                uv = System.Array.ConvertAll(vertices, vertex => new UnityEngine.Vector2(vertex.x, vertex.z)),
                // Wound clockwise seen from above, as the chevron's.
                triangles = new[] { 0, 1, 2, 0, 2, 3 },
            };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// A UV sphere with radius 0.5, so its diameter is 1. The defaults give 17 × 33 = 561
        /// vertices and 16 × 32 × 2 = 1024 triangles.
        /// </summary>
        public static UnityEngine.Mesh Sphere(int rings = 16, int segments = 32) {
            var vertices = new System.Collections.Generic.List<UnityEngine.Vector3>();
            var normals = new System.Collections.Generic.List<UnityEngine.Vector3>();
            var uvs = new System.Collections.Generic.List<UnityEngine.Vector2>();
            var triangles = new System.Collections.Generic.List<int>();
            for (var ring = 0; ring <= rings; ring++) {
                // phi goes from 0 at the top pole (y = +1) to π at the bottom pole. The pole rows
                // repeat one point for every segment.
                var phi = UnityEngine.Mathf.PI * ring / rings;
                for (var segment = 0; segment <= segments; segment++) {
                    var theta = 2 * UnityEngine.Mathf.PI * segment / segments;
                    var normal = new UnityEngine.Vector3(
                        UnityEngine.Mathf.Sin(phi) * UnityEngine.Mathf.Cos(theta),
                        UnityEngine.Mathf.Cos(phi),
                        UnityEngine.Mathf.Sin(phi) * UnityEngine.Mathf.Sin(theta));
                    // The unit direction is the normal, and half of it is the position.
                    vertices.Add(normal * 0.5f);
                    normals.Add(normal);
                    // v = 1 - ring / rings puts v = 1 at the top pole and v = 0 at the bottom. The
                    // repeated column at segment == segments takes u = 1.
                    uvs.Add(new UnityEngine.Vector2((float)segment / segments, 1 - (float)ring / rings));
                    // The last ring and the seam column have no ring or column after them, so they
                    // add vertices but no quads.
                    if (ring == rings || segment == segments) {
                        continue;
                    }
                    // Each row holds segments + 1 vertices, so next is the same column one ring
                    // lower. With 32 segments, ring 1 column 0 is index 33 and its next is 66.
                    var index = ring * (segments + 1) + segment;
                    var next = index + segments + 1;
                    triangles.AddRange(new[] { index, index + 1, next, index + 1, next + 1, next });
                }
            }
            var mesh = new UnityEngine.Mesh { name = "Sphere" };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
