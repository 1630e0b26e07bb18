/*
 * Shows one thumbnail and a count in a UI entry; each serialized reference is optional, and one
 * left unassigned is simply not updated.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LORRIVEX
{
    public class LORRIVEXStateDisplayEntry : MonoBehaviour
    {
        [SerializeField] private Image thumbnailImage;
        [SerializeField] private TMP_Text countText;

        public void SetDisplay(Sprite thumbnail, int count)
        {
            if (thumbnailImage != null)
            {
                thumbnailImage.sprite = thumbnail;
            }

            if (countText != null)
            {
                countText.text = count.ToString();
            }
        }
    }
}
