using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// The ground cover drawn over the heightfield, one instanced set per <see cref="EnvironmentMesh"/>.
    /// </summary>
    public class HeightfieldMeshes : MonoBehaviour
    {
        public void RegenerateForDef(EnvironmentMesh def)
        {
            throw new NotImplementedException("Sleep in the bed, the overnight pass, the children's HUD, and the weather");
        }

        public void RegenerateAllMeshes()
        {
            throw new NotImplementedException("Sleep in the bed, the overnight pass, the children's HUD, and the weather");
        }
    }
}
