/*
 * Serializable description of an item prefab to spawn, with position and rotation offsets.
 */
using System;
using UnityEngine;

namespace LORRIVEX
{
    [Serializable]
    public class RigidItemSpawn
    {
        public GameObject prefab;
        public Vector3 posOffset;
        public Vector3 eulerOffset;
    }
}
