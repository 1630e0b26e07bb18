using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>Plays 3D movies (<see cref="World.movie3DManager"/>), such as the knock-out one.</summary>
    public class Movie3DManager : MonoBehaviour
    {
        /// <summary>Plays <paramref name="movie"/> (null plays nothing), then calls <paramref name="onFinished"/>.</summary>
        public void PlayMovie(Movie3D movie, Action onFinished)
        {
            throw new NotImplementedException("Player actions: tool selection and use, quick save and load of the whole game, knock-out, pause menu, screen icons, cursor");
        }
    }
}
