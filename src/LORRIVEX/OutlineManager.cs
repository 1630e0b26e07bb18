/*
 * Keeps an outline color and width for groups of renderers, keyed by the caller's list instance,
 * so a later call with the same list replaces or clears that group. Setting a group moves it to
 * the end of an order list, and TryGetOutline searches from that end, so a renderer in several
 * groups takes the most recently set one. Instance points to the most recently enabled manager.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public class OutlineManager : MonoBehaviour
    {
        private struct Group
        {
            public Renderer[] renderers;
            public Color color;
            public float width;
        }

        // In pixels, at a thickness scale of one.
        [SerializeField] private float outlineWidth = 2f;

        /// <summary>
        /// Keyed by list reference, not contents; the renderers are copied into an array when set,
        /// so later edits to the list count only once it is set again.
        /// </summary>
        private readonly Dictionary<List<Renderer>, Group> _groups = new Dictionary<List<Renderer>, Group>();
        private readonly List<List<Renderer>> _groupOrder = new List<List<Renderer>>();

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

        public void SetRendererGroupOutline(List<Renderer> renderers, Color? color, float thicknessScale)
        {
            if (renderers == null)
            {
                return;
            }

            // Removed first, so a group that is set again moves to the end and a cleared one drops
            // out.
            _groupOrder.Remove(renderers);
            // A null color or an empty list clears the group's outline.
            if (!color.HasValue || renderers.Count == 0)
            {
                _groups.Remove(renderers);
                return;
            }

            // The width is outlineWidth times the scale; e.g. a scale of 1.5 gives 3 pixels at the
            // default.
            _groups[renderers] = new Group
            {
                renderers = renderers.ToArray(),
                color = color.Value,
                width = outlineWidth * thicknessScale
            };
            _groupOrder.Add(renderers);
        }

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
