using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// The props on the terrain, such as trees: where they stand, their collision, and removing them.
    /// </summary>
    public class PropChunkManager : MonoBehaviour
    {
        private const string IssueTitle = "Tools: chop trees with the axe, dig and raise terrain with the shovel, rip grass by hand";

        /// <summary>One prop standing in a cell.</summary>
        public struct PropCollisionInstance
        {
            public EnvironmentMesh prop;
            public Vector3 rootPos;
            public float collisionHeight;
            /// <summary>The cell of <see cref="rootPos"/>: its floored x and z.</summary>
            public int worldX;
            public int worldZ;
        }

        /// <summary>
        /// Finds the props of the kinds in <paramref name="meshes"/> standing in <paramref name="packedCells"/>
        /// (<see cref="Cell.Pack"/>); <paramref name="onReady"/> gets them once they are read back.
        /// </summary>
        public void GetPropCollisionInstances(List<uint> packedCells, EnvironmentMesh[] meshes, Action<PropCollisionInstance[]> onReady)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void RemoveProp(uint2 cell)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void FlushPendingChanges()
        {
            throw new NotImplementedException(IssueTitle);
        }
    }
}
