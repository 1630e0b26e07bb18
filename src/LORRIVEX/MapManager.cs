using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Keeps the last known positions of creature instances (<see cref="World.mapManager"/>).
    /// </summary>
    public class MapManager : MonoBehaviour
    {
        public bool TryGetCachedPosition(Handle handle, out Vector3 position)
        {
            throw new NotImplementedException("Wolf Mama protects the children; creature names; voice lines and face animation; the rest of the files");
        }
    }
}
