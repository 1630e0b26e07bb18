using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>Plays 2D movies (<see cref="World.movie2DManager"/>), such as the ones after a night's sleep.</summary>
    public class Movie2DManager : MonoBehaviour
    {
        [SerializeField] private Transform movieParent;
        [SerializeField, Min(0f)] private float movieDuration = 4f;

        /// <summary>Plays <paramref name="moviePrefabs"/> one after another (null entries are skipped), then calls <paramref name="onComplete"/>.</summary>
        public void PlayMovies(IReadOnlyList<GameObject> moviePrefabs, Action onComplete)
        {
            StartCoroutine(PlayMoviesRoutine(moviePrefabs, onComplete));
        }

        /// <summary>Shows each movie for <see cref="movieDuration"/> seconds, then removes it.</summary>
        private IEnumerator PlayMoviesRoutine(IReadOnlyList<GameObject> moviePrefabs, Action onComplete)
        {
            for (int i = 0; moviePrefabs != null && i < moviePrefabs.Count; i++)
            {
                if (moviePrefabs[i] == null)
                {
                    continue;
                }

                GameObject movie = Instantiate(moviePrefabs[i], movieParent != null ? movieParent : transform, false);
                yield return new WaitForSeconds(movieDuration);
                Destroy(movie);
            }

            onComplete?.Invoke();
        }
    }
}
