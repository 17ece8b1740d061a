// Stand-in for the Unity engine's math types (UnityEngine): vectors, quaternions, matrices and bounds
// with Unity's conventions (column vectors, Euler angles in degrees applied Z, then X, then Y). The
// arithmetic is handed on to System.Numerics, whose matrices act on row vectors, so a Unity matrix
// is kept there as its transpose.
using N = System.Numerics;

namespace UnityEngine
{
    public struct Vector2(float x, float y)
    {
        public float x = x, y = y;
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public static Vector2 right => new(1, 0);
        public static Vector2 up => new(0, 1);
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public readonly float sqrMagnitude => ((N.Vector3)this).LengthSquared();
        public static Vector3 Scale(Vector3 a, Vector3 b) => (N.Vector3)a * (N.Vector3)b;
        public static Vector3 operator +(Vector3 a, Vector3 b) => (N.Vector3)a + (N.Vector3)b;
        public static Vector3 operator -(Vector3 a, Vector3 b) => (N.Vector3)a - (N.Vector3)b;
        public static Vector3 operator -(Vector3 a) => -(N.Vector3)a;
        public static Vector3 operator *(Vector3 a, float d) => (N.Vector3)a * d;
        public static implicit operator N.Vector3(Vector3 v) => new(v.x, v.y, v.z);
        public static implicit operator Vector3(N.Vector3 v) => new(v.X, v.Y, v.Z);
    }

    public struct Vector4(float x, float y, float z, float w)
    {
        public float x = x, y = y, z = z, w = w;
        public static implicit operator Vector3(Vector4 v) => new(v.x, v.y, v.z);
    }

    public struct Quaternion(float x, float y, float z, float w)
    {
        public float x = x, y = y, z = z, w = w;
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Quaternion Euler(float x, float y, float z) =>
            N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad);
        public static Vector3 operator *(Quaternion q, Vector3 v) => N.Vector3.Transform(v, q);
        public static implicit operator N.Quaternion(Quaternion q) => new(q.x, q.y, q.z, q.w);
        public static implicit operator Quaternion(N.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
    }

    public struct Matrix4x4
    {
        // The transpose of Unity's matrix: Unity's mRC is M(C+1)(R+1) here.
        private N.Matrix4x4 t;
        private Matrix4x4(N.Matrix4x4 transposed) => t = transposed;
        public static Matrix4x4 identity => new(N.Matrix4x4.Identity);
        public readonly float m10 => t.M12;
        public readonly float m11 => t.M22;
        public readonly float m12 => t.M32;
        public readonly Quaternion rotation => Decompose().rotation;
        public readonly Vector3 lossyScale => Decompose().scale;
        public readonly Matrix4x4 inverse => new(N.Matrix4x4.Invert(t, out var inverted) ? inverted : default);
        public static Matrix4x4 Translate(Vector3 v) => new(N.Matrix4x4.CreateTranslation(v));
        public static Matrix4x4 Rotate(Quaternion q) => new(N.Matrix4x4.CreateFromQuaternion(q));
        public static Matrix4x4 Scale(Vector3 v) => new(N.Matrix4x4.CreateScale(v));
        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) => Translate(position) * Rotate(rotation) * Scale(scale);
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new(b.t * a.t);
        public readonly Vector3 MultiplyPoint3x4(Vector3 point) => N.Vector3.Transform(point, t);
        /// <summary>
        /// Any index other than 0, 1 or 2 returns the last column here, while Unity throws for an
        /// index outside 0 to 3.
        /// </summary>
        public readonly Vector4 GetColumn(int index) => index switch
        {
            0 => new(t.M11, t.M12, t.M13, t.M14), 1 => new(t.M21, t.M22, t.M23, t.M24),
            2 => new(t.M31, t.M32, t.M33, t.M34), _ => new(t.M41, t.M42, t.M43, t.M44)
        };
        private readonly (N.Vector3 scale, N.Quaternion rotation) Decompose() =>
            N.Matrix4x4.Decompose(t, out var scale, out var rotation, out _) ? (scale, rotation) : (N.Vector3.Zero, N.Quaternion.Identity);
    }

    public struct Bounds(Vector3 center, Vector3 size)
    {
        public Vector3 center = center;
        public Vector3 extents = size * 0.5f;
        public Vector3 size { readonly get => extents * 2; set => extents = value * 0.5f; }
        public readonly Vector3 min => center - extents;
        public readonly Vector3 max => center + extents;
        public void Encapsulate(Vector3 point)
        {
            Vector3 low = N.Vector3.Min(min, point), high = N.Vector3.Max(max, point);
            center = (low + high) * 0.5f; extents = (high - low) * 0.5f;
        }
        public void Encapsulate(Bounds bounds) { Encapsulate(bounds.min); Encapsulate(bounds.max); }
    }

    public static class Mathf
    {
        public const float PI = (float)System.Math.PI, Deg2Rad = PI / 180f;
        public static float Max(float a, float b) => System.Math.Max(a, b);
        /// <summary>
        /// An empty array throws here, from Enumerable.Max, where Unity's Mathf.Max returns 0.
        /// </summary>
        public static float Max(params float[] values) => System.Linq.Enumerable.Max(values);
        public static float Min(float a, float b) => System.Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Sqrt(float f) => (float)System.Math.Sqrt(f);
        public static float Sin(float f) => (float)System.Math.Sin(f);
        public static float Cos(float f) => (float)System.Math.Cos(f);
        public static float Abs(float f) => System.Math.Abs(f);
    }
}
