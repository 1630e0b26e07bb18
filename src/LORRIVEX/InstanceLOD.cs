using System;

namespace LORRIVEX
{
    /// <summary>
    /// One level of detail of an <see cref="EnvironmentMesh"/>.
    /// </summary>
    [Serializable]
    public struct InstanceLOD
    {
        /// <summary>The camera distance up to which this level is drawn.</summary>
        public float maxDistance;
    }
}
