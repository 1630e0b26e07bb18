/*
 * Shows a build part's construction requirements as a row of cloned prefab entries, each with an
 * amount label and a material sprite sized from the sprite's pixel rect.
 * DisplayConstructionRequirements destroys the previous clones before building new ones. Disabling
 * the component passes null through it, which clears the display and forgets the shown part, so a
 * later call with the same part draws it again.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LORRIVEX
{
    public class BuildPartIcons : MonoBehaviour
    {
        [SerializeField]
        private RectTransform requirementPrefab;

        [SerializeField]
        private List<Sprite> materialSprites = new List<Sprite>();

        [SerializeField]
        private float spriteSizeMultiplier = 0.5f;

        /// <summary>
        /// Clones owned by this component; ClearDisplay destroys each one and empties the list.
        /// </summary>
        private readonly List<RectTransform> _requirementInstances = new List<RectTransform>();
        private BuildPart _displayedBuildPart;

        public void DisplayConstructionRequirements(BuildPart buildPart)
        {
            // Reference comparison: asking again for the part already shown keeps the existing
            // clones instead of rebuilding them.
            if (_displayedBuildPart == buildPart)
            {
                return;
            }

            _displayedBuildPart = buildPart;
            ClearDisplay();

            if (buildPart == null || requirementPrefab == null || buildPart.constructionRequirements == null)
            {
                return;
            }

            for (int requirementIndex = 0; requirementIndex < buildPart.constructionRequirements.Length; requirementIndex++)
            {
                ConstructionRequirement requirement = buildPart.constructionRequirements[requirementIndex];
                if (requirement == null)
                {
                    continue;
                }

                // The clone is parented under this object and activated below, so it shows even if
                // the prefab is kept inactive.
                RectTransform requirementInstance = Instantiate(requirementPrefab, transform);
                TMP_Text requirementText = requirementInstance.GetComponentInChildren<TMP_Text>();
                Image requirementImage = requirementInstance.GetComponentInChildren<Image>();

                if (requirementText != null)
                {
                    requirementText.text = requirement.amount.ToString();
                }

                if (requirementImage != null)
                {
                    requirementImage.sprite = GetMaterialSprite(requirement.req);

                    LayoutElement layoutElement = requirementImage.GetComponent<LayoutElement>();
                    if (requirementImage.sprite != null && layoutElement != null)
                    {
                        // Example: a 128x64 pixel sprite with the default multiplier 0.5 gives a
                        // preferred size of 64x32.
                        Vector2 spriteSize = requirementImage.sprite.rect.size * spriteSizeMultiplier;
                        layoutElement.preferredWidth = spriteSize.x;
                        layoutElement.preferredHeight = spriteSize.y;
                    }
                }

                _requirementInstances.Add(requirementInstance);
                requirementInstance.gameObject.SetActive(true);
            }
        }

        private void OnDisable()
        {
            DisplayConstructionRequirements(null);
        }

        private void ClearDisplay()
        {
            for (int index = 0; index < _requirementInstances.Count; index++)
            {
                if (_requirementInstances[index] != null)
                {
                    Destroy(_requirementInstances[index].gameObject);
                }
            }

            _requirementInstances.Clear();
        }

        public Sprite GetMaterialSprite(ConstructionMaterial material)
        {
            // The material enum's numeric value indexes the sprite list directly, so the list
            // order must follow the enum; a value past the end of the list yields null and leaves
            // the image without a sprite.
            int index = (int)material;
            if (materialSprites == null || index < 0 || index >= materialSprites.Count)
            {
                return null;
            }

            return materialSprites[index];
        }
    }
}
