/*
 * Shows a Movie3D's scene prefab for the movie's duration, then destroys it and invokes the
 * callback.
 */
using System;
using System.Collections;
using UnityEngine;

namespace LORRIVEX
{
    public class Movie3DManager : MonoBehaviour
    {
        [SerializeField] private Transform movieParent;

        public void PlayMovie(Movie3D movie, Action onFinished)
        {
            // A null movie finishes at once without starting a coroutine.
            if (movie == null)
            {
                onFinished?.Invoke();
                return;
            }

            StartCoroutine(PlayMovieRoutine(movie, onFinished));
        }

        private IEnumerator PlayMovieRoutine(Movie3D movie, Action onFinished)
        {
            // A movie with no prefab still waits its full duration before finishing.
            GameObject scene = movie.ScenePrefab != null
                ? Instantiate(movie.ScenePrefab, movieParent != null ? movieParent : transform, false)
                : null;
            yield return new WaitForSeconds(movie.Duration);
            if (scene != null)
            {
                Destroy(scene);
            }

            onFinished?.Invoke();
        }
    }
}
