using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// The navigation grid: walkable cells, the flow-field slots commands path with, and the roof heights the rain reads.
    /// </summary>
    public class NavManager : MonoBehaviour
    {
        /// <summary>Raised with a horizontal chunk key (<see cref="PackHorizontalChunk"/>) whose roof heights changed.</summary>
        public event Action<uint> onRainRoofHeightsChanged;

        public bool HasAvailableFlowFieldSlot => throw new NotImplementedException("Command mode: send children to stations such as beds and seats");

        /// <summary>Packs a horizontal chunk coordinate into one key: x in the low 16 bits, z in the high 16 bits.</summary>
        public static uint PackHorizontalChunk(int chunkX, int chunkZ)
        {
            return (uint)(ushort)chunkX | ((uint)(ushort)chunkZ << 16);
        }

        /// <summary>
        /// Copies a chunk's 64 roof height bytes into <paramref name="dst"/> at <paramref name="dstOffset"/>, with the two
        /// mask words.
        /// </summary>
        public void CopyRainRoofData(uint chunkKey, byte[] dst, int dstOffset, out uint mask0, out uint mask1)
        {
            throw new NotImplementedException("Sleep in the bed, the overnight pass, the children's HUD, and the weather");
        }

        public bool IsWalkableNavPrevent(Vector3Int cell)
        {
            throw new NotImplementedException("Sleep in the bed, the overnight pass, the children's HUD, and the weather");
        }

        /// <summary>
        /// True for the block a creature stands in on bare terrain: the one whose y is the floor of the terrain height at
        /// the middle of the cell's quad.
        /// </summary>
        public bool IsWalkableSurface(Vector3Int cell)
        {
            Heightfield heightfield = World.heightfield;
            return heightfield != null
                && heightfield.ContainsQuad(cell.x, cell.z)
                && cell.y == Mathf.FloorToInt(heightfield.GetWorldHeightAtQuadCenter(cell.x, cell.z));
        }
    }
}
