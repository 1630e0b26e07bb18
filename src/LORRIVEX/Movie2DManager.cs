using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>Plays 2D movies (<see cref="World.movie2DManager"/>), such as the ones after a night's sleep.</summary>
    public class Movie2DManager : MonoBehaviour
    {
        /// <summary>Plays <paramref name="moviePrefabs"/> one after another (null entries are skipped), then calls <paramref name="onComplete"/>.</summary>
        public void PlayMovies(IReadOnlyList<GameObject> moviePrefabs, Action onComplete)
        {
            throw new NotImplementedException("Sleep in the bed, the overnight pass, the children's HUD, and the weather");
        }
    }
}
