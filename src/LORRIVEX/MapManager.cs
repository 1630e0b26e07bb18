/*
 * Caches every handle's world position once per frame, keyed by stable index, so other code can
 * read positions without querying the manager.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public class MapManager : MonoBehaviour
    {
        private readonly Dictionary<ushort, Vector3> _positions = new Dictionary<ushort, Vector3>();

        public bool TryGetCachedPosition(Handle handle, out Vector3 position)
        {
            return _positions.TryGetValue(handle.stableIndex, out position);
        }

        private void LateUpdate()
        {
            // Cleared first, so with no manager the cache stays empty and every lookup fails.
            _positions.Clear();
            LORRIVEXManager lorrivex = World.lorrivex;
            if (lorrivex == null)
            {
                return;
            }

            foreach (Handle handle in lorrivex.GetHandles())
            {
                // Column 3 of the instance matrix holds its translation.
                _positions[handle.stableIndex] = lorrivex.GetInstanceMatrixImmediate(handle).Value.GetColumn(3);
            }
        }
    }
}
