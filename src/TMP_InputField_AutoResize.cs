/*
 * Resizes the input field's rectangle horizontally to fit its text while keeping its height. The
 * text component's preferred width plus padding is measured once in Start and again on every value
 * change, then clamped to the min and max width.
 */
using UnityEngine;
using TMPro;

[RequireComponent(typeof(TMP_InputField))]
public class TMP_InputField_AutoResize : MonoBehaviour
{
    [Header("Size Constraints")]
    public float minWidth = 100f;
    public float maxWidth = 1000f;

    public float padding = 20f;

    private TMP_InputField inputField;
    private RectTransform rectTransform;

    private void Awake()
    {
        inputField = GetComponent<TMP_InputField>();
        rectTransform = GetComponent<RectTransform>();
    }

    private void OnEnable()
    {
        // Subscribed here and removed in OnDisable, so a disabled field stops resizing and
        // re-enabling adds no duplicate listener.
        inputField.onValueChanged.AddListener(ResizeToText);
    }

    private void OnDisable()
    {
        inputField.onValueChanged.RemoveListener(ResizeToText);
    }

    private void Start()
    {
        // Initial sizing
        ResizeToText(inputField.text);
    }

    private void ResizeToText(string text)
    {
        // Without a text component there is nothing to measure, so the size stays unchanged.
        if (inputField.textComponent == null)
            return;

        // The text argument is unused; for example, a preferred width of 300 plus padding 20 gives
        // 320.
        float preferredWidth = inputField.textComponent.preferredWidth + padding;

        // Clamp between min and max size
        float newWidth = Mathf.Clamp(preferredWidth, minWidth, maxWidth);

        rectTransform.sizeDelta = new Vector2(newWidth, rectTransform.sizeDelta.y);
    }
}
