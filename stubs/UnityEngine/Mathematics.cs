// Stand-in for Unity.Mathematics: the vector and quaternion types the game and the Box3d stand-in use, with their
// conversions to and from the UnityEngine types.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public struct float3 : IEquatable<float3>
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static readonly float3 zero = default;
        public float this[int i]
        {
            get => i switch { 0 => x, 1 => y, 2 => z, _ => throw new IndexOutOfRangeException() };
            set { switch (i) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new IndexOutOfRangeException(); } }
        }
        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator *(float a, float3 b) => b * a;
        public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);
        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);
        public bool Equals(float3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is float3 v && Equals(v);
        /// <summary>
        /// HashCode.Combine is seeded per process, so these hash codes can change from run to run;
        /// Unity.Mathematics hashes the components with math.hash and gives the same code on every
        /// run.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"float3({x}f, {y}f, {z}f)";
    }

    [Serializable]
    public struct float4 : IEquatable<float4>
    {
        public float x, y, z, w;
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public bool Equals(float4 o) => x == o.x && y == o.y && z == o.z && w == o.w;
        public override bool Equals(object o) => o is float4 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    }

    [Serializable]
    public struct quaternion : IEquatable<quaternion>
    {
        public float4 value;
        public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
        public static readonly quaternion identity = new quaternion(0f, 0f, 0f, 1f);
        public static implicit operator quaternion(UnityEngine.Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);
        public static implicit operator UnityEngine.Quaternion(quaternion q) => new UnityEngine.Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);
        public bool Equals(quaternion o) => value.Equals(o.value);
        public override bool Equals(object o) => o is quaternion q && Equals(q);
        public override int GetHashCode() => value.GetHashCode();
    }

    [Serializable]
    public struct int2 : IEquatable<int2>
    {
        public int x, y;
        public int2(int x, int y) { this.x = x; this.y = y; }
        public static bool operator ==(int2 a, int2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(int2 a, int2 b) => !(a == b);
        public bool Equals(int2 o) => this == o;
        public override bool Equals(object o) => o is int2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"int2({x}, {y})";
    }

    [Serializable]
    public struct int3 : IEquatable<int3>
    {
        public int x, y, z;
        /// <summary>
        /// int3 has no constructor in this stub, so a value is built by setting its fields;
        /// Unity.Mathematics gives int3 constructors such as int3(x, y, z).
        /// </summary>
        public static bool operator ==(int3 a, int3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(int3 a, int3 b) => !(a == b);
        public bool Equals(int3 o) => this == o;
        public override bool Equals(object o) => o is int3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"int3({x}, {y}, {z})";
    }

    [Serializable]
    public struct uint2 : IEquatable<uint2>
    {
        public uint x, y;
        public uint2(uint x, uint y) { this.x = x; this.y = y; }
        public static bool operator ==(uint2 a, uint2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(uint2 a, uint2 b) => !(a == b);
        public bool Equals(uint2 o) => this == o;
        public override bool Equals(object o) => o is uint2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"uint2({x}, {y})";
    }

    public static class math
    {
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float lengthsq(float3 v) => dot(v, v);
        public static float length(float3 v) => (float)Math.Sqrt(dot(v, v));
        public static float3 normalizesafe(float3 v) { float l = length(v); return l > 1e-12f ? v / l : float3.zero; }
        public static float3 max(float3 a, float3 b) => new float3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static float clamp(float v, float lo, float hi) => Math.Max(lo, Math.Min(hi, v));
        public static float sqrt(float v) => (float)Math.Sqrt(v);
        public static quaternion conjugate(quaternion q) => new quaternion(-q.value.x, -q.value.y, -q.value.z, q.value.w);
    }
}
