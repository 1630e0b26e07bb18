using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Keeps the last known positions of creature instances (<see cref="World.mapManager"/>), cached each frame from the
    /// instance matrices.
    /// </summary>
    public class MapManager : MonoBehaviour
    {
        private readonly Dictionary<ushort, Vector3> _positions = new Dictionary<ushort, Vector3>();

        public bool TryGetCachedPosition(Handle handle, out Vector3 position)
        {
            return _positions.TryGetValue(handle.stableIndex, out position);
        }

        private void LateUpdate()
        {
            _positions.Clear();
            LORRIVEXManager lorrivex = World.lorrivex;
            for (int i = 0; lorrivex != null && _positions.Count < lorrivex.instanceCount && i < ushort.MaxValue; i++)
            {
                Matrix4x4? matrix = lorrivex.GetInstanceMatrixImmediate(new Handle { stableIndex = (ushort)i });
                if (matrix.HasValue)
                {
                    _positions[(ushort)i] = matrix.Value.GetColumn(3);
                }
            }
        }
    }
}
