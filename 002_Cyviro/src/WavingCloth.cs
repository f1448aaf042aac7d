using UnityEngine;

namespace Cyviro
{
    // A flag that waves: a cloth mesh whose vertices ride a wave that grows
    // toward the free end and changes with the carrier's speed. The mesh
    // has two sides, each with its own vertices and facing the other way.
    // The mesh is made at start and owned by the flag.
    [RequireComponent(typeof(MeshFilter))]
    public sealed class WavingCloth : MonoBehaviour
    {
        // The flag's size in metres and its offset from the pole.
        public const float Width = 1.6f;
        public const float Height = 1f;
        public const float Hoist = 0.06f;

        // The grid: along the flag and across it.
        private const int Columns = 16;
        private const int Rows = 4;

        // Waves along the flag, and the speed at which the wind is full.
        private const float Waves = 1.2f;
        private const float FullSpeed = 30f;

        // The flag's own speed, for the wind shaking it in flight.
        public float Speed;

        private Mesh mesh;

        // The resting grid, the displaced vertices, and each vertex's
        // position along the flag from 0 at the pole to 1 at the free end.
        private Vector3[] rest;
        private Vector3[] moved;
        private float[] along;

        private void Awake()
        {
            mesh = Build(out rest, out along);
            // The resting grid is never changed; each frame works from it, so displacement does
            // not build up.
            moved = (Vector3[])rest.Clone();
            mesh.MarkDynamic();
            GetComponent<MeshFilter>().sharedMesh = mesh;
        }

        private void LateUpdate()
        {
            float time = Time.time;
            for (int i = 0; i < rest.Length; i++)
            {
                moved[i] = rest[i] + Displace(along[i], time, Speed);
            }
            // The mesh's normals stay those of the resting grid; they are not recalculated as the
            // vertices move.
            mesh.SetVertices(moved);
        }

        private void OnDestroy()
        {
            // The mesh was made in code, so destroying the object alone would leave it in memory.
            if (mesh != null)
            {
                Destroy(mesh);
            }
        }

        // One vertex's offset: a wave across the flag that grows toward the
        // free end, a smaller one up and down, and a droop that fades as the
        // speed rises. The faster the flag, the faster the wave runs.
        public static Vector3 Displace(float u, float time, float speed)
        {
            u = Mathf.Clamp01(u);
            // k runs from 0 when still to 1 at 30 m/s or faster. At 15 m/s k is 0.5, so the wave
            // runs at 10 rad/s against 6 when still.
            float k = Mathf.Clamp01(speed / FullSpeed);
            float phase = Waves * 2f * Mathf.PI * u - (6f + 8f * k) * time;

            // The wave is 0.16 m across at the free end when still and 0.10 m at full speed, and
            // always 0 at the pole so the hoist edge never moves.
            float bend = (0.16f - 0.06f * k) * u;
            float shake = (0.07f - 0.02f * k) * u;
            float carry = Mathf.Sin(phase);

            return new Vector3(
                -0.04f * u * Mathf.Abs(carry),
                shake * Mathf.Sin(phase + 0.9f) - 0.12f * u * u * (1f - k),
                bend * carry);
        }

        // The resting flag: a grid on the plane z = 0 running along x away
        // from the pole, built once for each side.
        private static Mesh Build(out Vector3[] vertices, out float[] along)
        {
            int step = Columns + 1;
            int perSide = (Rows + 1) * step;
            // Each side has its own vertices so the two faces get opposite normals; shared
            // vertices would have their normals cancel.
            vertices = new Vector3[2 * perSide];
            along = new float[vertices.Length];
            Vector2[] uv = new Vector2[vertices.Length];
            // Two triangles per cell per side: 6 × 2 × 4 × 16 = 768 indices over 2 × 5 × 17 = 170
            // vertices.
            int[] triangles = new int[6 * 2 * Rows * Columns];

            int index = 0;
            for (int side = 0; side < 2; side++)
            {
                for (int row = 0; row <= Rows; row++)
                {
                    for (int column = 0; column <= Columns; column++)
                    {
                        int v = side * perSide + row * step + column;
                        float u = column / (float)Columns;
                        vertices[v] = new Vector3(
                            Hoist + u * Width,
                            (row / (float)Rows - 0.5f) * Height,
                            0f);
                        along[v] = u;
                        uv[v] = new Vector2(u, row / (float)Rows);
                    }
                }

                for (int row = 0; row < Rows; row++)
                {
                    for (int column = 0; column < Columns; column++)
                    {
                        int a = side * perSide + row * step + column;
                        int b = a + 1;
                        int c = a + step;
                        int d = c + 1;
                        // The second side winds its triangles the other way, so it faces the other
                        // way and the flag is seen from both.
                        if (side == 0)
                        {
                            triangles[index++] = a;
                            triangles[index++] = c;
                            triangles[index++] = b;
                            triangles[index++] = b;
                            triangles[index++] = c;
                            triangles[index++] = d;
                        }
                        else
                        {
                            triangles[index++] = a;
                            triangles[index++] = b;
                            triangles[index++] = c;
                            triangles[index++] = b;
                            triangles[index++] = d;
                            triangles[index++] = c;
                        }
                    }
                }
            }

            Mesh result = new Mesh
            {
                name = "Flag cloth",
                vertices = vertices,
                uv = uv,
                triangles = triangles,
            };
            result.MarkDynamic();
            result.RecalculateNormals();
            return result;
        }
    }
}
