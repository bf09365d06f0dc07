// Stand-in for Unity's maths types. Quaternions and matrices do their work through System.Numerics,
// which rotates the same way: Euler angles are applied z, then x, then y, as Unity does.
using System;
using Numerics = System.Numerics;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        internal Vector3(Numerics.Vector3 v) : this(v.X, v.Y, v.Z)
        {
        }

        internal Numerics.Vector3 N => new(x, y, z);

        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 right => new(1, 0, 0);
        public static Vector3 forward => new(0, 0, 1);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(Numerics.Vector3.Cross(a.N, b.N));
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }

    public struct Quaternion
    {
        internal Numerics.Quaternion N;

        internal Quaternion(Numerics.Quaternion q) => N = q;

        public static Quaternion identity => new(Numerics.Quaternion.Identity);

        public static Quaternion Euler(float x, float y, float z)
            => new(Numerics.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));

        public static Quaternion Inverse(Quaternion q) => new(Numerics.Quaternion.Inverse(q.N));

        /// <summary>
        /// Rotations that are nearly the same give a small angle here, while Unity returns 0 once
        /// their dot product is within a tiny margin of 1.
        /// </summary>
        public static float Angle(Quaternion a, Quaternion b)
            => 2f * MathF.Acos(MathF.Min(MathF.Abs(Numerics.Quaternion.Dot(a.N, b.N)), 1f)) * Mathf.Rad2Deg;

        // In degrees from 0 to 360, undoing Euler's z, x, y order.
        public Vector3 eulerAngles
        {
            get
            {
                var (x, y, z, w) = (N.X, N.Y, N.Z, N.W);
                var pitch = MathF.Asin(Math.Clamp(-2f * (y * z - w * x), -1f, 1f));
                var yaw = MathF.Atan2(2f * (x * z + w * y), 1f - 2f * (x * x + y * y));
                var roll = MathF.Atan2(2f * (x * y + w * z), 1f - 2f * (x * x + z * z));
                static float Degrees(float r) => (r * Mathf.Rad2Deg % 360f + 360f) % 360f;
                return new Vector3(Degrees(pitch), Degrees(yaw), Degrees(roll));
            }
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(a.N * b.N);
        public static Vector3 operator *(Quaternion q, Vector3 v) => new(Numerics.Vector3.Transform(v.N, q.N));
    }

    public struct Matrix4x4
    {
        internal Numerics.Matrix4x4 M;

        internal Matrix4x4(Numerics.Matrix4x4 m) => M = m;

        public Vector3 MultiplyPoint3x4(Vector3 p) => new(Numerics.Vector3.Transform(p.N, M));
        public Vector3 MultiplyVector(Vector3 v) => new(Numerics.Vector3.TransformNormal(v.N, M));
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Abs(float a) => MathF.Abs(a);
        public static float Ceil(float a) => MathF.Ceiling(a);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public Vector2 size => new(width, height);
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
        /// <summary>
        /// Unity writes (x:1.50, y:2.00, width:3.00, height:4.00) instead, with the names and two
        /// decimals.
        /// </summary>
        public override string ToString() => $"(x {x:0.#}, y {y:0.#}, {width:0.#} x {height:0.#})";
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public struct Bounds
    {
        public Vector3 center, extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size / 2f;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new(1, 1, 1);
        public static Color clear => new(0, 0, 0, 0);
    }
}
