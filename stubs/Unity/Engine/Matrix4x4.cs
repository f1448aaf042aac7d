// Stand-in for Unity: Matrix4x4 (column vectors, m[row, col]; index = row + col * 4) with TRS, inverse and projections.
using System;

namespace UnityEngine
{
    public partial struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        public static Matrix4x4 identity => new() { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
        public static Matrix4x4 zero => default;

        public float this[int r, int c] { get => this[r + c * 4]; set => this[r + c * 4] = value; }
        public float this[int i]
        {
            get => i switch
            {
                0 => m00, 1 => m10, 2 => m20, 3 => m30, 4 => m01, 5 => m11, 6 => m21, 7 => m31,
                8 => m02, 9 => m12, 10 => m22, 11 => m32, 12 => m03, 13 => m13, 14 => m23, 15 => m33,
                _ => throw new IndexOutOfRangeException(),
            };
            set
            {
                switch (i)
                {
                    case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                    case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                    case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                    case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        public bool isIdentity => this == identity;
        public Vector3 lossyScale => new(((Vector3)GetColumn(0)).magnitude, ((Vector3)GetColumn(1)).magnitude, ((Vector3)GetColumn(2)).magnitude);
        public Quaternion rotation
        {
            get
            {
                Vector3 f = GetColumn(2), u = GetColumn(1);
                return f.sqrMagnitude < 1e-12f ? Quaternion.identity : Quaternion.LookRotation(f, u);
            }
        }
        public bool ValidTRS()
        {
            if (m30 != 0 || m31 != 0 || m32 != 0 || m33 != 1) return false;
            for (int i = 0; i < 16; i++) if (float.IsNaN(this[i]) || float.IsInfinity(this[i])) return false;
            return true;
        }

        public Matrix4x4 transpose
        {
            get
            {
                var t = new Matrix4x4();
                for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) t[r, c] = this[c, r];
                return t;
            }
        }

        public Matrix4x4 inverse
        {
            get
            {
                // Gauss-Jordan elimination with partial pivoting.
                var a = new double[4, 8];
                for (int r = 0; r < 4; r++)
                {
                    for (int c = 0; c < 4; c++) a[r, c] = this[r, c];
                    a[r, 4 + r] = 1;
                }
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                    if (Math.Abs(a[p, c]) < 1e-12) return zero;
                    if (p != c) for (int k = 0; k < 8; k++) (a[p, k], a[c, k]) = (a[c, k], a[p, k]);
                    double d = a[c, c];
                    for (int k = 0; k < 8; k++) a[c, k] /= d;
                    for (int r = 0; r < 4; r++)
                    {
                        if (r == c) continue;
                        double f = a[r, c];
                        if (f == 0) continue;
                        for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k];
                    }
                }
                var m = new Matrix4x4();
                for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) m[r, c] = (float)a[r, 4 + c];
                return m;
            }
        }

        public static Matrix4x4 Rotate(Quaternion q)
        {
            Vector3 r = q * Vector3.right, u = q * Vector3.up, f = q * Vector3.forward;
            var m = identity;
            m.SetColumn(0, r); m.SetColumn(1, u); m.SetColumn(2, f);
            return m;
        }
        public static Matrix4x4 Translate(Vector3 p) { var m = identity; m.m03 = p.x; m.m13 = p.y; m.m23 = p.z; return m; }
        public static Matrix4x4 Scale(Vector3 s) => new() { m00 = s.x, m11 = s.y, m22 = s.z, m33 = 1 };
        public static Matrix4x4 TRS(Vector3 p, Quaternion r, Vector3 s)
        {
            Vector3 cx = r * Vector3.right * s.x, cy = r * Vector3.up * s.y, cz = r * Vector3.forward * s.z;
            var m = new Matrix4x4();
            m.SetColumn(0, new Vector4(cx.x, cx.y, cx.z, 0));
            m.SetColumn(1, new Vector4(cy.x, cy.y, cy.z, 0));
            m.SetColumn(2, new Vector4(cz.x, cz.y, cz.z, 0));
            m.SetColumn(3, new Vector4(p.x, p.y, p.z, 1));
            return m;
        }

        /// <summary>OpenGL-style orthographic projection (clip z in -1..1), as the camera uses.</summary>
        public static Matrix4x4 Ortho(float l, float r, float b, float t, float n, float f) => new()
        {
            m00 = 2f / (r - l), m03 = -(r + l) / (r - l),
            m11 = 2f / (t - b), m13 = -(t + b) / (t - b),
            m22 = -2f / (f - n), m23 = -(f + n) / (f - n),
            m33 = 1,
        };
        /// <summary>OpenGL-style perspective projection; the camera looks down -z in view space.</summary>
        public static Matrix4x4 Perspective(float fov, float a, float n, float f)
        {
            float c = 1f / MathF.Tan(fov * Mathf.Deg2Rad * 0.5f);
            return new Matrix4x4
            {
                m00 = c / a, m11 = c,
                m22 = -(f + n) / (f - n), m23 = -2f * f * n / (f - n),
                m32 = -1,
            };
        }

        public Vector3 MultiplyPoint(Vector3 p)
        {
            float x = m00 * p.x + m01 * p.y + m02 * p.z + m03;
            float y = m10 * p.x + m11 * p.y + m12 * p.z + m13;
            float z = m20 * p.x + m21 * p.y + m22 * p.z + m23;
            float w = m30 * p.x + m31 * p.y + m32 * p.z + m33;
            // When w is 0 this stub returns the point undivided, while Unity's MultiplyPoint
            // always divides by w, so a point on the camera plane of a perspective matrix gives
            // infinities or NaN there.
            if (w != 0 && w != 1) { w = 1f / w; x *= w; y *= w; z *= w; }
            return new Vector3(x, y, z);
        }
        public Vector3 MultiplyPoint3x4(Vector3 p) => new(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);
        public Vector3 MultiplyVector(Vector3 p) => new(
            m00 * p.x + m01 * p.y + m02 * p.z,
            m10 * p.x + m11 * p.y + m12 * p.z,
            m20 * p.x + m21 * p.y + m22 * p.z);

        public Vector4 GetColumn(int i) => new(this[0, i], this[1, i], this[2, i], this[3, i]);
        public Vector4 GetRow(int i) => new(this[i, 0], this[i, 1], this[i, 2], this[i, 3]);
        public void SetColumn(int i, Vector4 v) { this[0, i] = v.x; this[1, i] = v.y; this[2, i] = v.z; this[3, i] = v.w; }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var m = new Matrix4x4();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
            return m;
        }
        public static Vector4 operator *(Matrix4x4 a, Vector4 v) => new(
            a.m00 * v.x + a.m01 * v.y + a.m02 * v.z + a.m03 * v.w,
            a.m10 * v.x + a.m11 * v.y + a.m12 * v.z + a.m13 * v.w,
            a.m20 * v.x + a.m21 * v.y + a.m22 * v.z + a.m23 * v.w,
            a.m30 * v.x + a.m31 * v.y + a.m32 * v.z + a.m33 * v.w);

        public bool Equals(Matrix4x4 o)
        {
            for (int i = 0; i < 16; i++) if (this[i] != o[i]) return false;
            return true;
        }
        /// <summary>
        /// Compares all sixteen floats exactly, unlike Unity, whose == compares the columns with
        /// Vector4's approximate ==, so matrices differing only by rounding are equal in Unity but
        /// not here.
        /// </summary>
        public static bool operator ==(Matrix4x4 a, Matrix4x4 b) => a.Equals(b);
        public static bool operator !=(Matrix4x4 a, Matrix4x4 b) => !a.Equals(b);
        public override bool Equals(object o) => o is Matrix4x4 m && Equals(m);
        public override int GetHashCode() => HashCode.Combine(GetColumn(0), GetColumn(1), GetColumn(2), GetColumn(3));
    }
}
