/*
 * Shows a UI crosshair by turning a CrosshairStyle value into a sprite and pixel offset, then
 * sizing, rotating and placing an Image from that sprite. The sprite table is resized to the
 * enum's value count both in editor validation and before every lookup. A style whose index falls
 * outside the table gets a null sprite, which hides the crosshair. The component also sets a text
 * label, a pickup counter and an interact icon, and Awake hides the counter and icon at start.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class Crosshair : MonoBehaviour
{
    [Tooltip("Multiplier applied to the sprite's native pixel size")]
    [SerializeField] private float sizeMultiplier = 2f;

    [System.Serializable]
    public struct SpriteEntry
    {
        public Sprite sprite;
        public Vector2Int offset;
    }

    [SerializeField] private Image crosshairImage;
    [SerializeField] private Transform crosshairAnchor;
    /// <summary>
    /// Indexed by (int)CrosshairStyle. Array.Resize keeps existing entries and pads new slots with
    /// a null sprite and zero offset.
    /// </summary>
    [SerializeField] private SpriteEntry[] crosshairSprites;
    [SerializeField] private TMP_Text crosshairText;
    [SerializeField] private TMP_Text rigidTransformPickupCounter;
    [SerializeField] private Image interact;

    public Transform CrosshairAnchor => crosshairAnchor;

    public void SetVisible(bool visible)
    {
        if (gameObject.activeSelf != visible)
        {
            gameObject.SetActive(visible);
        }
    }

    private void OnValidate()
    {
        EnsureSpriteArraySize();
    }

    private void Awake()
    {
        SetRigidTransformPickupCounter(null, Color.white);
        ShowInteract(false);
    }

    /// <summary>
    /// Applies the given cursor style, rotation, and offset to the cursor image.
    /// Pass <see cref="CrosshairStyle.None"/> to hide the cursor.
    /// </summary>
    public void SetCrosshair(
        CrosshairStyle style,
        float rotationDegrees = 0f,
        Vector2Int? additionalOffset = null)
    {
        EnsureSpriteArraySize();

        int index = (int)style;
        // Any index outside the table takes the else branch, so a null sprite is passed and the
        // image collapses to zero size.
        if (index >= 0 && index < crosshairSprites.Length)
        {
            SpriteEntry entry = crosshairSprites[index];
            // The offsets add up: an entry offset of (2,-3) plus an additional offset of (1,1)
            // gives an anchoredPosition of (3,-2).
            _InternalSetCrosshair(
                entry.sprite,
                rotationDegrees,
                entry.offset + (additionalOffset ?? Vector2Int.zero));
        }
        else
        {
            _InternalSetCrosshair(null, rotationDegrees, additionalOffset ?? Vector2Int.zero);
        }
    }

    public void SetCrosshairText(string text)
    {
        if (crosshairText != null)
        {
            crosshairText.text = text;
        }
    }

    public void SetRigidTransformPickupCounter(int? count, Color color)
    {
        if (rigidTransformPickupCounter == null) return;
        // A null count deactivates the label and clears its text; a count of 5 shows "5" in the
        // given color.
        rigidTransformPickupCounter.gameObject.SetActive(count != null);
        rigidTransformPickupCounter.text = count?.ToString() ?? string.Empty;
        rigidTransformPickupCounter.color = color;
    }

    public void ShowInteract(bool show)
    {
        if (interact != null)
        {
            interact.enabled = show;
        }
    }

    /// <summary>
    /// Low-level crosshair setup from a raw sprite, rotation, and pixel offset.
    /// Prefer <see cref="SetCrosshair"/> which handles style lookup automatically.
    /// </summary>
    private void _InternalSetCrosshair(Sprite sprite, float rotationDegrees, Vector2Int offset)
    {
        if (crosshairImage == null)
        {
            Debug.LogError("Crosshair Image reference is not assigned!", this);
            return;
        }

        // 1. Assign the sprite
        crosshairImage.sprite = sprite;

        // Get the RectTransform of the image
        RectTransform rectTransform = crosshairImage.rectTransform;

        // 2. Set Offset and Rotation
        rectTransform.anchoredPosition = new Vector2(offset.x, offset.y);
        // The Z rotation turns the image around the pivot that is set below for non-null sprites.
        rectTransform.localRotation = Quaternion.Euler(0, 0, rotationDegrees);

        if (sprite != null)
        {
            // 3. Normalize Pivot relative to the Sprite's pivot
            Vector2 normalizedPivot = new Vector2(
                sprite.pivot.x / sprite.rect.width,
                sprite.pivot.y / sprite.rect.height);
            // Sprite.pivot is in pixels within the sprite rect, so dividing by the rect size gives
            // the 0–1 RectTransform pivot; for example, (8,8) in a 16×16 rect gives (0.5,0.5).
            rectTransform.pivot = normalizedPivot;

            // 4. Set Size to Sprite's native pixel size * multiplier
            rectTransform.sizeDelta = new Vector2(
                sprite.rect.width * sizeMultiplier,
                sprite.rect.height * sizeMultiplier);
            // With the default multiplier of 2, a 16×16 sprite becomes 32×32.
            crosshairImage.preserveAspect = true;
        }
        else
        {
            // Reset pivot to center if cursor is hidden
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            // A zero size keeps the empty image from drawing anything visible.
            rectTransform.sizeDelta = Vector2.zero;
        }
    }

    private void EnsureSpriteArraySize()
    {
        int count = System.Enum.GetValues(typeof(CrosshairStyle)).Length;
        // A null array, as on a freshly added component, is also allocated here, because
        // Array.Resize creates a new array when given null.
        if (crosshairSprites == null || crosshairSprites.Length != count)
        {
            System.Array.Resize(ref crosshairSprites, count);
        }
    }
}
