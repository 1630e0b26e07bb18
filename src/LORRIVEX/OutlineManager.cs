using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Draws outlines around groups of renderers, such as the items the player hovers in command mode. A group is the list
    /// its caller passes: setting the same list again replaces the group's renderers, and a null colour clears it. The
    /// outline pass of the renderer reads <see cref="TryGetOutline"/>.
    /// </summary>
    public class OutlineManager : MonoBehaviour
    {
        private struct Group
        {
            public Renderer[] renderers;
            public Color color;
            public float width;
        }

        /// <summary>The outline width in pixels at a thickness scale of one.</summary>
        [SerializeField] private float outlineWidth = 2f;

        private readonly Dictionary<List<Renderer>, Group> _groups = new Dictionary<List<Renderer>, Group>();
        private readonly List<List<Renderer>> _groupOrder = new List<List<Renderer>>();

        /// <summary>The outline manager in the scene, or null.</summary>
        public static OutlineManager Instance { get; private set; }

        private void OnEnable()
        {
            Instance = this;
        }

        private void OnDisable()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Outlines <paramref name="renderers"/> as one group in <paramref name="color"/>, <paramref name="thicknessScale"/>
        /// times the normal thickness; a null colour clears their outline.
        /// </summary>
        public void SetRendererGroupOutline(List<Renderer> renderers, Color? color, float thicknessScale)
        {
            if (renderers == null)
            {
                return;
            }

            _groupOrder.Remove(renderers);
            if (!color.HasValue || renderers.Count == 0)
            {
                _groups.Remove(renderers);
                return;
            }

            _groups[renderers] = new Group
            {
                renderers = renderers.ToArray(),
                color = color.Value,
                width = outlineWidth * thicknessScale
            };
            _groupOrder.Add(renderers);
        }

        /// <summary>The outline of <paramref name="renderer"/>: the most recently set group that holds it wins.</summary>
        public bool TryGetOutline(Renderer renderer, out Color color, out float width)
        {
            for (int i = _groupOrder.Count - 1; i >= 0; i--)
            {
                Group group = _groups[_groupOrder[i]];
                if (System.Array.IndexOf(group.renderers, renderer) >= 0)
                {
                    color = group.color;
                    width = group.width;
                    return true;
                }
            }

            color = default;
            width = 0f;
            return false;
        }
    }
}
