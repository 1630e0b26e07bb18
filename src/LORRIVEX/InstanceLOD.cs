/*
 * Serializable level-of-detail setting holding one maximum distance.
 */
using System;

namespace LORRIVEX
{
    [Serializable]
    public struct InstanceLOD
    {
        public float maxDistance;
    }
}
