/*
 * Plays a list of movie prefabs one after another, showing each for a fixed time under a parent,
 * then calls the completion callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public class Movie2DManager : MonoBehaviour
    {
        [SerializeField] private Transform movieParent;
        [SerializeField, Min(0f)] private float movieDuration = 4f;

        public void PlayMovies(IReadOnlyList<GameObject> moviePrefabs, Action onComplete)
        {
            StartCoroutine(PlayMoviesRoutine(moviePrefabs, onComplete));
        }

        private IEnumerator PlayMoviesRoutine(IReadOnlyList<GameObject> moviePrefabs, Action onComplete)
        {
            // A null list and null entries are skipped. With nothing to play, onComplete runs at
            // once inside StartCoroutine.
            for (int i = 0; moviePrefabs != null && i < moviePrefabs.Count; i++)
            {
                if (moviePrefabs[i] == null)
                {
                    continue;
                }

                // Falls back to this object's transform when no parent is set; false keeps the
                // prefab's local placement.
                GameObject movie = Instantiate(moviePrefabs[i], movieParent != null ? movieParent : transform, false);
                yield return new WaitForSeconds(movieDuration);
                Destroy(movie);
            }

            onComplete?.Invoke();
        }
    }
}
