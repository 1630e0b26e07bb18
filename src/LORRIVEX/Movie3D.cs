/*
 * Asset describing a 3D movie: the scene prefab to show and how long to show it.
 */
using UnityEngine;

namespace LORRIVEX
{
    public class Movie3D : ScriptableObject
    {
        [SerializeField] private GameObject scenePrefab;
        [SerializeField, Min(0f)] private float duration = 5f;

        public GameObject ScenePrefab => scenePrefab;

        // In seconds.
        public float Duration => duration;
    }
}
