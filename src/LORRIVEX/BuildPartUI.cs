/*
 * Runs the blueprint picker. Opening it fills a grid with one button per visible build part
 * template, and choosing a button hands that part to the one-shot callback given to
 * PickBuildPartFor; the menu then closes itself. Enabling and disabling the object drive the
 * cursor reason, the static IsOpen flag and the lifetime of the buttons, so callers open through
 * PickBuildPartFor and close through Close or deactivation. While the blueprint menu tutorial
 * runs, only parts that need planks can be clicked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LORRIVEX
{
    public class BuildPartUI : MonoBehaviour
    {
        [SerializeField]
        private GridLayoutGroup gridLayoutContainer;

        [SerializeField]
        private BuildPartButton buildPartButtonPrefab;

        [SerializeField]
        private ConstructionRequirementUI buildPartRequirementPrefab;

        [SerializeField]
        private AudioClip openMenuSound;

        private readonly List<BuildPartButton> _buttonInstances = new List<BuildPartButton>();
        /// <summary>
        /// Callback for the current pick; it is cleared on Close, on disable and as soon as a
        /// selection is handled.
        /// </summary>
        private System.Action<BuildPart> _onSelected;

        /// <summary>
        /// Static and shared by all instances; it is set by whichever one was enabled or disabled
        /// last.
        /// </summary>
        public static bool IsOpen { get; private set; }
        public event Action onBuildMenuOpened;
        public event Action<BuildPart> onBuildPartSelected;

        public void PickBuildPartFor(System.Action<BuildPart> onSelected)
        {
            _onSelected = onSelected;
            // An object that is already active gets no OnEnable, so the entries are rebuilt here;
            // otherwise activation triggers OnEnable, which rebuilds them.
            if (gameObject.activeSelf)
            {
                RebuildEntries();
            }
            else
            {
                gameObject.SetActive(true);
            }
            World.soundManager?.PlayOneShot(openMenuSound, 1f);
            onBuildMenuOpened?.Invoke();
        }

        public void Close()
        {
            _onSelected = null;
            if (gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
        }

        private void OnEnable()
        {
            // Paired with the Remove in OnDisable, so the cursor reason lasts exactly as long as
            // the menu is enabled.
            PlayerController.showCursor.Add(PlayerController.ReasonToShowCursor.BUILD_PART_UI);
            IsOpen = true;
            RebuildEntries();
        }

        private void OnDisable()
        {
            IsOpen = false;
            _onSelected = null;
            ClearEntries();

            PlayerController.showCursor.Remove(PlayerController.ReasonToShowCursor.BUILD_PART_UI);
        }

        private void RebuildEntries()
        {
            ClearEntries();

            if (gridLayoutContainer == null || buildPartButtonPrefab == null)
            {
                return;
            }

            IReadOnlyList<BuildPart> templates = World.buildPartManager != null ? World.buildPartManager.BuildPartTemplates : null;
            if (templates == null)
            {
                return;
            }

            for (int templateIndex = 0; templateIndex < templates.Count; templateIndex++)
            {
                BuildPart buildPart = templates[templateIndex];
                if (buildPart == null || buildPart.hideFromBlueprintTool)
                {
                    continue;
                }

                BuildPartButton instance = Instantiate(buildPartButtonPrefab, gridLayoutContainer.transform);
                instance.Initialize(buildPart, buildPartRequirementPrefab, HandleSelection);
                // Outside the blueprint menu tutorial every button is interactable; during it,
                // only parts with a plank requirement are.
                instance.SetInteractable(!IsBlueprintMenuTutorialActive || HasPlankRequirement(buildPart));
                instance.gameObject.SetActive(true);
                _buttonInstances.Add(instance);
            }
        }

        private static bool IsBlueprintMenuTutorialActive
        {
            get
            {
                return World.tutorialManager != null
                    && World.tutorialManager.ActiveTutorial == TutorialEnum.BLUEPRINT_MENU;
            }
        }

        private static bool HasPlankRequirement(BuildPart buildPart)
        {
            if (buildPart == null || buildPart.constructionRequirements == null)
            {
                return false;
            }

            for (int requirementIndex = 0; requirementIndex < buildPart.constructionRequirements.Length; requirementIndex++)
            {
                ConstructionRequirement requirement = buildPart.constructionRequirements[requirementIndex];
                if (requirement != null && requirement.req == ConstructionMaterial.PLANK)
                {
                    return true;
                }
            }

            return false;
        }

        private void HandleSelection(BuildPart buildPart)
        {
            // The callback is taken and cleared before any handler runs, so a repeated selection
            // before the close cannot invoke it a second time.
            System.Action<BuildPart> onSelected = _onSelected;
            _onSelected = null;
            onBuildPartSelected?.Invoke(buildPart);
            onSelected?.Invoke(buildPart);
            // Deactivating here runs OnDisable, which destroys the buttons, including the one that
            // raised this selection.
            Close();
        }

        private void ClearEntries()
        {
            for (int index = 0; index < _buttonInstances.Count; index++)
            {
                if (_buttonInstances[index] != null)
                {
                    Destroy(_buttonInstances[index].gameObject);
                }
            }

            _buttonInstances.Clear();
        }
    }
}
