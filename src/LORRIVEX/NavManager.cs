/*
 * Supports navigation in four ways: it hands out byte ids for flow fields from a bounded pool and
 * recycles them when a field is disposed, and it turns terrain cell edits into chunk-change
 * events. It also fills roof-height data for 8x8 chunks and tests whether a cell is walkable
 * ground or walkable but flooded. Chunk keys pack two signed 16-bit chunk coordinates into one
 * uint, and CopyRainRoofData unpacks them the same way.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace LORRIVEX
{
    public class NavManager : MonoBehaviour
    {
        /// <summary>
        /// Chunk side in cells; the shift by 3 in OnTerrainCellChanged and the 64-bit mask in
        /// CopyRainRoofData both depend on it being 8.
        /// </summary>
        private const int RoofChunkSize = 8;

        /// <summary>Raised with a horizontal chunk key (<see cref="PackHorizontalChunk"/>) whose roof heights changed.</summary>
        public event Action<uint> onRainRoofHeightsChanged;

        /// <summary>How many flow fields can be flooded at once; a flow field's id is a byte.</summary>
        [SerializeField] private int flowFieldSlotCount = 16;

        private readonly System.Collections.Generic.Stack<byte> _freeFlowFieldIds = new System.Collections.Generic.Stack<byte>();
        /// <summary>
        /// Ids issued so far; a freed id goes onto the stack and is reused before this count grows.
        /// </summary>
        private int _allocatedFlowFieldIds;

        public bool HasAvailableFlowFieldSlot => _freeFlowFieldIds.Count > 0 || _allocatedFlowFieldIds < flowFieldSlotCount;

        public FloodPathRequest RequestFloodPath(Vector3 destination, int goalRadius)
        {
            if (!HasAvailableFlowFieldSlot)
            {
                return null;
            }

            // Example: with 16 slots, once ids 0 to 15 are issued and 3 is disposed, the next
            // request gets 3.
            byte id = _freeFlowFieldIds.Count > 0 ? _freeFlowFieldIds.Pop() : (byte)_allocatedFlowFieldIds++;
            var flowField = new FlowField(id, FlowField.FLOW_BUCKET_COUNT * FlowField.FLOW_BUCKET_MAX);
            // The disposal handler returns the id to the free stack.
            flowField.OnDisposed += disposed => _freeFlowFieldIds.Push(disposed.id);
            return new FloodPathRequest(flowField, destination, goalRadius);
        }

        public static uint PackHorizontalChunk(int chunkX, int chunkZ)
        {
            // Truncates each coordinate to 16 bits, x in the low half and z in the high half; e.g.
            // (-1, 2) packs to 0x0002FFFF.
            return (uint)(ushort)chunkX | ((uint)(ushort)chunkZ << 16);
        }

        private void OnEnable()
        {
            if (World.heightfield != null)
            {
                World.heightfield.OnEffectsTexturePixelChange += OnTerrainCellChanged;
            }
        }

        private void OnDisable()
        {
            if (World.heightfield != null)
            {
                World.heightfield.OnEffectsTexturePixelChange -= OnTerrainCellChanged;
            }
        }

        /// <summary>The terrain marks each cell it digs, raises or builds on: that chunk's roof heights may have changed.</summary>
        private void OnTerrainCellChanged(int2 cell)
        {
            // The arithmetic shift floors, so cell -1 maps to chunk -1 and cell 8 to chunk 1.
            onRainRoofHeightsChanged?.Invoke(PackHorizontalChunk(cell.x >> 3, cell.y >> 3));
        }

        /// <summary>A cell's roof is the first block above its ground; the masks mark the cells on the grid.</summary>
        public void CopyRainRoofData(uint chunkKey, byte[] dst, int dstOffset, out uint mask0, out uint mask1)
        {
            // Casting to short restores the sign: a low half of 0xFFFF gives chunk -1 and origin
            // -8.
            int originX = (short)(chunkKey & 0xFFFF) * RoofChunkSize;
            int originZ = (short)(chunkKey >> 16) * RoofChunkSize;
            Heightfield heightfield = World.heightfield;
            ulong mask = 0;
            // Cells run row by row, with index = x offset + 8 * z offset, so cell 9 is (1, 1) from
            // the origin. dst must hold 64 bytes from dstOffset.
            for (int cell = 0; cell < RoofChunkSize * RoofChunkSize; cell++)
            {
                int x = originX + cell % RoofChunkSize;
                int z = originZ + cell / RoofChunkSize;
                bool onGrid = heightfield != null && heightfield.ContainsQuad(x, z);
                // The height is rounded up and clamped to a byte; off-grid cells write 0 and leave
                // their mask bit clear.
                dst[dstOffset + cell] = onGrid
                    ? (byte)Mathf.Clamp(Mathf.CeilToInt(heightfield.GetWorldHeightAtQuadCenter(x, z)), 0, 255)
                    : (byte)0;
                if (onGrid)
                {
                    mask |= 1UL << cell;
                }
            }

            // Bits 0 to 31 (the first four rows) go to mask0, bits 32 to 63 to mask1.
            mask0 = (uint)mask;
            mask1 = (uint)(mask >> 32);
        }

        /// <summary>True for a walkable cell that navigation keeps creatures off because water stands on it.</summary>
        public bool IsWalkableNavPrevent(Vector3Int cell)
        {
            WaterManager water = World.waterManager;
            // Any water amount above zero at the cell's x and z counts, whatever its depth.
            return water != null && water.GetWaterAtCell(new Vector2Int(cell.x, cell.z)) > 0f && IsWalkableSurface(cell);
        }

        /// <summary>
        /// A cell is walkable surface when its y lies between the floors of its lowest and highest
        /// corner heights, inclusive; e.g. corners 2.3, 2.9, 3.1 and 4.0 accept y from 2 to 4.
        /// </summary>
        public bool IsWalkableSurface(Vector3Int cell)
        {
            Heightfield heightfield = World.heightfield;
            if (heightfield == null || !heightfield.ContainsQuad(cell.x, cell.z))
            {
                return false;
            }

            float[] corners =
            {
                heightfield.GetScaledHeight(cell.x, cell.z), heightfield.GetScaledHeight(cell.x + 1, cell.z),
                heightfield.GetScaledHeight(cell.x, cell.z + 1), heightfield.GetScaledHeight(cell.x + 1, cell.z + 1),
            };
            return cell.y >= Mathf.FloorToInt(Mathf.Min(corners)) && cell.y <= Mathf.FloorToInt(Mathf.Max(corners));
        }
    }
}
