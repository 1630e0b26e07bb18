// Stand-in for Unity: UnityEngine.UI. The components keep their state and draw nothing. A Graphic's rectTransform is its
// transform when the object was made with a RectTransform (new GameObject(name, typeof(RectTransform))).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        /// <summary>
        /// Null when the transform is a plain Transform; Unity's Graphic requires a RectTransform,
        /// so there this is never null.
        /// </summary>
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private bool m_PreserveAspect;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }
    }

    public class RawImage : Graphic
    {
        [SerializeField] private Texture m_Texture;
        [SerializeField] private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture { get => m_Texture; set => m_Texture = value; }
        public Rect uvRect { get => m_UVRect; set => m_UVRect = value; }
    }

    public class Selectable : UIBehaviour
    {
        [SerializeField] private bool m_Interactable = true;

        public bool interactable { get => m_Interactable; set => m_Interactable = value; }

        internal virtual void OnDeselected() { }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick => m_OnClick;

        internal void Press()
        {
            if (!isActiveAndEnabled || !interactable) return;
            onClick.Invoke();
        }
    }

    public class LayoutElement : UIBehaviour
    {
        [SerializeField] private float m_PreferredWidth = -1f;
        [SerializeField] private float m_PreferredHeight = -1f;

        public float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
    }

    /// <summary>
    /// Empty: children are not positioned or sized, unlike Unity's layout group, which arranges
    /// them.
    /// </summary>
    public class HorizontalLayoutGroup : UIBehaviour
    {
    }

    public class GridLayoutGroup : UIBehaviour
    {
    }
}
