using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>Draws outlines around groups of renderers, such as the items the player hovers in command mode.</summary>
    public class OutlineManager : MonoBehaviour
    {
        /// <summary>The outline manager in the scene, or null.</summary>
        public static OutlineManager Instance { get; private set; }

        /// <summary>
        /// Outlines <paramref name="renderers"/> as one group in <paramref name="color"/>, <paramref name="thicknessScale"/>
        /// times the normal thickness; a null colour clears their outline.
        /// </summary>
        public void SetRendererGroupOutline(List<Renderer> renderers, Color? color, float thicknessScale)
        {
            throw new NotImplementedException("Command mode: the command service, children following the player, attack commands, hover outlines and HUD markers");
        }
    }
}
