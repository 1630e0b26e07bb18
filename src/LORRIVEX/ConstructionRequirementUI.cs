/*
 * Shows one construction requirement as an icon with its amount written as whole-number text.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LORRIVEX
{
    public class ConstructionRequirementUI : MonoBehaviour
    {
        [SerializeField] private Image iconImage;
        [SerializeField] private TMP_Text amountText;

        public void Initialize(Sprite icon, int amount)
        {
            iconImage.sprite = icon;
            amountText.text = amount.ToString();
        }
    }
}
