/*
 * Fills a build-menu button from a BuildPart with a title, a thumbnail and one requirement widget
 * per non-null construction requirement, and reports clicks through the callback given to
 * Initialize. Initialize can run again on the same button: it destroys the previous requirement
 * widgets and removes the click listener before adding it back, so each click fires the callback
 * once. A null build part blanks the title and thumbnail and adds no requirements.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace LORRIVEX
{
    /// <summary>
    /// Visual entry for a BuildPart in the build menu. Sets the thumbnail, title and
    /// one ConstructionRequirementUI per requirement.
    /// </summary>
    public class BuildPartButton : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private RawImage thumbnail;
        [SerializeField] private TMP_Text title;
        [SerializeField] private HorizontalLayoutGroup requirementsContainer;

        private readonly List<ConstructionRequirementUI> _requirementInstances = new();
        private BuildPart _buildPart;
        private System.Action<BuildPart> _onSelected;

        /// <summary>
        /// Also resets the button to interactable. Requirement icons come from World.buildPartIcons
        /// and are null when that is missing.
        /// </summary>
        public void Initialize(
            BuildPart buildPart,
            ConstructionRequirementUI requirementPrefab,
            System.Action<BuildPart> onSelected)
        {
            _buildPart = buildPart;
            _onSelected = onSelected;
            SetInteractable(true);

            if (title != null)
            {
                title.text = buildPart != null ? buildPart.displayName : string.Empty;
            }

            SetThumbnail(buildPart != null ? buildPart.thumbnailAsset : null);
            ClearRequirements();

            if (buildPart != null && requirementPrefab != null && requirementsContainer != null
                && buildPart.constructionRequirements != null)
            {
                for (int i = 0; i < buildPart.constructionRequirements.Length; i++)
                {
                    ConstructionRequirement requirement = buildPart.constructionRequirements[i];
                    if (requirement == null) continue;

                    ConstructionRequirementUI instance = Instantiate(
                        requirementPrefab, requirementsContainer.transform);
                    Sprite icon = World.buildPartIcons != null
                        ? World.buildPartIcons.GetMaterialSprite(requirement.req)
                        : null;
                    instance.Initialize(icon, requirement.amount);
                    instance.gameObject.SetActive(true);
                    _requirementInstances.Add(instance);
                }
            }

            if (button != null)
            {
                // Removing before adding keeps one listener registered however often Initialize
                // runs.
                button.onClick.RemoveListener(HandleClicked);
                button.onClick.AddListener(HandleClicked);
            }
        }

        public void SetInteractable(bool interactable)
        {
            if (button != null)
                button.interactable = interactable;
        }

        /// <summary>
        /// Textures with zero width or height clear the image instead of being shown.
        /// </summary>
        private void SetThumbnail(Texture2D texture)
        {
            if (thumbnail == null)
                return;

            thumbnail.texture = texture != null && texture.width > 0 && texture.height > 0 ? texture : null;
        }

        private void HandleClicked()
        {
            _onSelected?.Invoke(_buildPart);
        }

        /// <summary>
        /// Entries already destroyed are skipped; the list is emptied at once even though Unity
        /// destroys the objects at the end of the frame.
        /// </summary>
        private void ClearRequirements()
        {
            for (int i = 0; i < _requirementInstances.Count; i++)
                if (_requirementInstances[i] != null)
                    Destroy(_requirementInstances[i].gameObject);
            _requirementInstances.Clear();
        }

        private void OnDestroy()
        {
            ClearRequirements();
        }
    }
}
