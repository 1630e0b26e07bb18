using System;
using System.Collections;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>Plays 3D movies (<see cref="World.movie3DManager"/>), such as the knock-out one.</summary>
    public class Movie3DManager : MonoBehaviour
    {
        [SerializeField] private Transform movieParent;

        /// <summary>Plays <paramref name="movie"/> (null plays nothing), then calls <paramref name="onFinished"/>.</summary>
        public void PlayMovie(Movie3D movie, Action onFinished)
        {
            if (movie == null)
            {
                onFinished?.Invoke();
                return;
            }

            StartCoroutine(PlayMovieRoutine(movie, onFinished));
        }

        /// <summary>Shows the movie's scene for its duration, then removes it.</summary>
        private IEnumerator PlayMovieRoutine(Movie3D movie, Action onFinished)
        {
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
