using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public static class BlockManager
    {
        // size is the box's full size; the blocks keep half extents. The box is taken as its axis-aligned bound in each
        // block's space, which is exact only for boxes turned by quarter turns against the block.
        public static bool BoxEncapsulatesAny(Vector3 center, Quaternion rotation, Vector3 size, float overlapVolumePercent, List<Block> blocks)
        {
            foreach (Block block in blocks)
            {
                Quaternion toBlock = Quaternion.Inverse(block.rotation);
                Vector3 offset = toBlock * (center - block.center);
                Quaternion turn = toBlock * rotation;
                Vector3 right = turn * Vector3.right * (size.x * 0.5f);
                Vector3 up = turn * Vector3.up * (size.y * 0.5f);
                Vector3 forward = turn * Vector3.forward * (size.z * 0.5f);
                float overlap = 1f;
                for (int axis = 0; axis < 3; axis++)
                {
                    float half = Mathf.Abs(right[axis]) + Mathf.Abs(up[axis]) + Mathf.Abs(forward[axis]);
                    overlap *= Mathf.Max(0f, Mathf.Min(offset[axis] + half, block.halfExtents[axis]) - Mathf.Max(offset[axis] - half, -block.halfExtents[axis]));
                }

                if (overlap > 0f && overlap * 100f >= overlapVolumePercent * size.x * size.y * size.z)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
