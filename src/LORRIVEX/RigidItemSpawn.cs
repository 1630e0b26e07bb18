using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>An item to spawn, as a rigid prefab, at an offset from where something was chopped.</summary>
    [Serializable]
    public class RigidItemSpawn
    {
        public GameObject prefab;
        public Vector3 posOffset;
        public Vector3 eulerOffset;
    }
}
