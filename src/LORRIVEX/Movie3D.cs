using UnityEngine;

namespace LORRIVEX
{
    /// <summary>A 3D movie asset, played by <see cref="Movie3DManager"/>.</summary>
    public class Movie3D : ScriptableObject
    {
    }
}
