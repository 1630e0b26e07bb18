using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>Overlap tests between oriented boxes and <see cref="Block"/>s.</summary>
    public static class BlockManager
    {
        /// <summary>
        /// True when the box at <paramref name="center"/>, turned by <paramref name="rotation"/>, overlaps one of
        /// <paramref name="blocks"/> by <paramref name="overlapVolumePercent"/> of its volume or more.
        /// <paramref name="size"/> is the box's full size; the blocks keep half extents.
        /// </summary>
        public static bool BoxEncapsulatesAny(Vector3 center, Quaternion rotation, Vector3 size, float overlapVolumePercent, List<Block> blocks)
        {
            throw new NotImplementedException("Build plans: the blueprint menu, placing and removing plans, constructing them");
        }
    }
}
