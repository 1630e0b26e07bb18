/*
 * Static helpers for binary formats and small math. They write and check a three-byte magic header
 * and pack Vector3 and Quaternion as floats through BinaryWriter and BinaryReader. They also
 * provide a finiteness test, quadratic easing curves on 0 to 1, and a LookRotation that copes with
 * degenerate inputs.
 */
using System;
using System.IO;
using UnityEngine;

public static class Tools
{
    public static void WriteSerializationMagic(BinaryWriter writer, byte a, byte b, byte c)
    {
        writer.Write(a);
        writer.Write(b);
        writer.Write(c);
    }

    public static void WriteSerializationMagic(BinaryWriter writer, char a, char b, char c)
    {
        // The char cast keeps only the low byte, so magic letters must lie in 0–255 to read back
        // as written.
        WriteSerializationMagic(writer, (byte)a, (byte)b, (byte)c);
    }

    public static void ReadSerializationMagic(BinaryReader reader, Stream stream, byte a, byte b, byte c, string sectionName)
    {
        // Checks that three bytes remain before reading, so a short stream gets this message
        // instead of an end-of-stream error.
        if (stream.Length - stream.Position < 3)
        {
            throw new InvalidDataException($"The {sectionName} is too short.");
        }

        if (reader.ReadByte() != a || reader.ReadByte() != b || reader.ReadByte() != c)
        {
            throw new InvalidDataException($"The {sectionName} has an invalid magic.");
        }
    }

    public static void ReadSerializationMagic(BinaryReader reader, Stream stream, char a, char b, char c, string sectionName)
    {
        ReadSerializationMagic(reader, stream, (byte)a, (byte)b, (byte)c, sectionName);
    }

    public static void WriteVector3(BinaryWriter writer, Vector3 value)
    {
        // Three floats, 12 bytes, in x, y, z order, which ReadVector3 reads back in the same
        // order.
        writer.Write(value.x);
        writer.Write(value.y);
        writer.Write(value.z);
    }

    public static Vector3 ReadVector3(BinaryReader reader)
    {
        return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }

    public static void WriteQuaternion(BinaryWriter writer, Quaternion value)
    {
        // x, y, z, w: 16 bytes, matched by ReadQuaternion.
        writer.Write(value.x);
        writer.Write(value.y);
        writer.Write(value.z);
        writer.Write(value.w);
    }

    public static Quaternion ReadQuaternion(BinaryReader reader)
    {
        return new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }

    public static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    public static float EaseInQuad(float t)
    {
        return t * t;
    }

    public static float EaseOutQuad(float t)
    {
        // Fast start, slow finish: t 0.5 gives 0.75.
        return 1f - (1f - t) * (1f - t);
    }

    public static float EaseInOutQuad(float t)
    {
        // Quadratic in at both ends, joined at t 0.5: t 0.25 gives 0.125, and t 0.75 gives 1 −
        // 0.5²/2 = 0.875.
        return t < 0.5f ? 2f * t * t : 1f - Mathf.Pow(-2f * t + 2f, 2f) / 2f;
    }

    public static Quaternion SafeLookRotation(Vector3 forward, Vector3 up)
    {
        // A near-zero forward has no heading, so the identity rotation is returned.
        if (forward.sqrMagnitude < 1e-8f)
        {
            return Quaternion.identity;
        }

        // Forward parallel to up leaves LookRotation no side axis, so a substitute up is chosen:
        // world up, or world forward when forward is nearly vertical (|y| of its normal at least
        // 0.99), so forward (0,1,0) gets up (0,0,1).
        if (Vector3.Cross(forward, up).sqrMagnitude < 1e-8f)
        {
            up = Mathf.Abs(forward.normalized.y) < 0.99f ? Vector3.up : Vector3.forward;
        }

        return Quaternion.LookRotation(forward, up);
    }
}
