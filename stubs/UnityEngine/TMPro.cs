// Stand-in for Unity: TextMesh Pro (TMPro). The text components keep their text and draw nothing; the input field keeps its
// text and focus and fires its events as TMP does.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        // There is no font to measure with: the preferred width takes every glyph as half an em at TMP's default size.
        private const float FontSize = 36f;
        private const float GlyphAdvance = 0.5f;

        [SerializeField] private string m_text = string.Empty;

        public virtual string text { get => m_text; set => m_text = value ?? string.Empty; }

        public float preferredWidth
        {
            get
            {
                int longest = 0;
                foreach (string line in m_text.Split('\n')) longest = Math.Max(longest, line.Length);
                return longest * FontSize * GlyphAdvance;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] private TMP_Text m_TextComponent;
        [SerializeField] private string m_Text = string.Empty;
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        private bool focused;

        public TMP_Text textComponent { get => m_TextComponent; set => m_TextComponent = value; }
        public SubmitEvent onSubmit => m_OnSubmit;
        public OnChangeEvent onValueChanged => m_OnValueChanged;
        public bool isFocused => focused;

        public string text
        {
            get => m_Text;
            set
            {
                value ??= string.Empty;
                if (m_Text == value) return;
                m_Text = value;
                if (m_TextComponent != null) m_TextComponent.text = value;
                onValueChanged?.Invoke(value);
            }
        }

        internal void Activate()
        {
            if (isActiveAndEnabled && interactable) focused = true;
        }

        internal void Submit()
        {
            if (!focused) return;
            onSubmit?.Invoke(m_Text);
            focused = false;
        }

        internal override void OnDeselected() => focused = false;

        private void OnDisable() => focused = false;
    }
}
