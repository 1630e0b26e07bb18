using UnityEngine;

namespace LORRIVEX
{
    /// <summary>A 3D movie asset, played by <see cref="Movie3DManager"/>: a scene shown for a set time.</summary>
    public class Movie3D : ScriptableObject
    {
        [SerializeField] private GameObject scenePrefab;
        [SerializeField, Min(0f)] private float duration = 5f;

        /// <summary>The movie's scene, shown while it plays; may be null.</summary>
        public GameObject ScenePrefab => scenePrefab;

        /// <summary>How long the movie plays, in seconds.</summary>
        public float Duration => duration;
    }
}
