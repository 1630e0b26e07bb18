/*
 * Declares plain data structs and three delegate types shared across LORRIVEX code; the structs
 * hold fields only, with no behavior.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Fields lay out in sequence: the 12-byte center plus 4-byte padding make 16 bytes, so
    /// rotation starts at offset 16, and the struct totals 48 bytes.
    /// </summary>
    public struct Block
    {
        public Vector3 center;
        public uint padding;
        public Quaternion rotation;
        public Vector3 halfExtents;
        public uint stepInfo;
    }

    public struct LORRIVEXTemplateModifiedRange
    {
        public int templateIndex;
        public int rangeStart;
        public int rangeLength;
    }

    /// <summary>
    /// A pair of a grid coordinate and a block index in gridLookup
    /// </summary>
    public struct GridPair
    {
        public int3 cellCoord;
        public int blockIndex;
    }

    [Serializable]
    public struct PropCollisionDefinition
    {
        /// <summary>
        /// Min(0) applies to both radius and height declared on this line; baseOffset has no such
        /// limit and may be negative.
        /// </summary>
        [Min(0)]
        public float radius, height;
        public float baseOffset;
    }

    public struct WaterNavChunkData
    {
        public uint surfaceY;
        /// <summary>
        /// The low and high 32-bit halves together give 64 mask bits.
        /// </summary>
        public uint wetMaskLow;
        public uint wetMaskHigh;
        public float flowHeuristic;
    }

    public struct WaterSplashEventData
    {
        public Vector3 position;
        public uint splashType;
    }

    public delegate bool Int3Callback(int3 callback);
    /// <summary>
    /// Load and save delegates return an IEnumerator, so the work can be stepped across iterations
    /// instead of finishing in one call.
    /// </summary>
    public delegate System.Collections.IEnumerator WorldSerializationLoadDelegate(System.IO.MemoryStream stream);
    public delegate System.Collections.IEnumerator WorldSerializationSaveDelegate(System.IO.MemoryStream stream);
}
