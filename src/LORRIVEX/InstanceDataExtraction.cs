using Box3d;
using Newtonsoft.Json;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace LORRIVEX
{
    public readonly struct InstanceDataExtraction
    {
        public readonly uint stableAndFlowFieldIndex;//least significant byte is the flow field index, the next byte is the faction
        //and the most significant 16 bits are the stableIndex

        public readonly uint cellPacked;
        public InstanceDataExtraction(uint stableAndFlowFieldIndex, uint cellPacked)
        {
            this.stableAndFlowFieldIndex = stableAndFlowFieldIndex;
            this.cellPacked = cellPacked;
        }
        /// <summary>
        /// Layout example: 0x1234_05_07 gives stableIndex 0x1234, faction 5 and flowFieldIndex 7.
        /// Faction occupies only one byte, so it can hold at most 256 values.
        /// </summary>
        public byte flowFieldIndex => (byte)(stableAndFlowFieldIndex & 0x00_00_00_FF);
        public Faction faction => (Faction)(byte)((stableAndFlowFieldIndex & 0x00_00_FF_00) >> 8);
        public ushort stableIndex => (ushort)((stableAndFlowFieldIndex & 0xFF_FF_00_00) >> 16);
        public Handle stableHandle => new Handle { stableIndex = stableIndex };//needs lorrivex reference
    }
}
