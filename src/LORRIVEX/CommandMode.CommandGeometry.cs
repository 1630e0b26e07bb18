/*
 * Builds a placement matrix at a position with no rotation and unit scale.
 */
using UnityEngine;

namespace LORRIVEX
{
    internal static class CommandGeometry
    {
        public static Matrix4x4 CreateTargetMatrix(Vector3 position)
        {
            return Matrix4x4.TRS(position, Quaternion.identity, Vector3.one);
        }
    }
}
