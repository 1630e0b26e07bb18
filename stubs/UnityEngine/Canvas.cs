// Stand-in for Unity: Rect, RectTransform, RectTransformUtility, Canvas, CanvasGroup and Sprite. Layout is plain math on
// the stored anchors, pivot and size; nothing is drawn.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Rect
    {
        [SerializeField] private float m_XMin, m_YMin, m_Width, m_Height;

        public Rect(float x, float y, float width, float height) { m_XMin = x; m_YMin = y; m_Width = width; m_Height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }

        public float x => m_XMin;
        public float y => m_YMin;
        public float width => m_Width;
        public float height => m_Height;
        public Vector2 position => new Vector2(m_XMin, m_YMin);
        public Vector2 size => new Vector2(m_Width, m_Height);

        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    // A Transform with a rectangle: anchors in the parent's rectangle, a pivot and a size. The anchored position is
    // the pivot's offset from the anchors' reference point, kept in step with localPosition.
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        [SerializeField] private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [SerializeField] private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        private Vector2 ParentSize => parent is RectTransform p ? p.rect.size : Vector2.zero;

        // The point in the parent's local space that anchoredPosition is measured from: the anchors' span, lerped by the pivot.
        private Vector2 AnchorReference
        {
            get
            {
                if (!(parent is RectTransform p)) return Vector2.zero;
                Rect pr = p.rect;
                Vector2 anchor = m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot);
                return pr.position + Vector2.Scale(anchor, pr.size);
            }
        }

        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 pivot { get => m_Pivot; set { Vector2 a = anchoredPosition; m_Pivot = value; anchoredPosition = a; } }

        public Vector2 anchoredPosition
        {
            get { Vector3 p = localPosition; return new Vector2(p.x, p.y) - AnchorReference; }
            set { Vector2 p = value + AnchorReference; localPosition = new Vector3(p.x, p.y, localPosition.z); }
        }

        // The rectangle in local space: size from sizeDelta plus the anchored span, placed around the pivot.
        public Rect rect
        {
            get
            {
                Vector2 size = m_SizeDelta + Vector2.Scale(m_AnchorMax - m_AnchorMin, ParentSize);
                return new Rect(-Vector2.Scale(m_Pivot, size), size);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 d = m_SizeDelta;
            d[i] = size - ParentSize[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            m_SizeDelta = d;
        }
    }

    public static class RectTransformUtility
    {
        // Casts the screen point onto the rectangle's plane and returns the hit in its local space. With no camera
        // (an overlay canvas) screen pixels are world units, as on an overlay canvas.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Ray ray = cam == null
                ? new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward)
                : cam.ScreenPointToRay(screenPoint);
            Vector3 normal = rect.rotation * Vector3.back;
            float denom = Vector3.Dot(ray.direction, normal);
            if (Mathf.Abs(denom) < 1E-6f) return false;
            float t = Vector3.Dot(rect.position - ray.origin, normal) / denom;
            if (cam != null && t < 0f) return false;
            Vector3 local = rect.InverseTransformPoint(ray.GetPoint(t));
            localPoint = new Vector2(local.x, local.y);
            return true;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        [SerializeField] private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] private Camera m_Camera;

        public RenderMode renderMode => m_RenderMode;
        public Camera worldCamera { get => m_Camera; set => m_Camera = value; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] private float m_Alpha = 1f;

        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
    }

    // A rectangle of a texture. The pivot is kept in pixels from the rectangle's corner, as Unity reports it.
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        private Sprite() { }

        // pivot is normalised to the rectangle (0.5, 0.5 = centre).
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), name = texture != null ? texture.name : "" };
    }
}
