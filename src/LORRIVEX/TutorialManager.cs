using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>The tutorial steps (<see cref="World.tutorialManager"/>).</summary>
    public class TutorialManager : MonoBehaviour
    {
        [SerializeField] private BuildPartUI buildPartUI;
        [Tooltip("The steps still to do, in order; the first one is shown.")]
        [SerializeField] private List<TutorialEnum> steps = new List<TutorialEnum>();

        /// <summary>The tutorial step being shown, or null when none is.</summary>
        public TutorialEnum? ActiveTutorial => steps.Count > 0 ? steps[0] : (TutorialEnum?)null;

        private void OnEnable()
        {
            buildPartUI.onBuildPartSelected += OnBuildPartSelected;
        }

        private void OnDisable()
        {
            buildPartUI.onBuildPartSelected -= OnBuildPartSelected;
        }

        /// <summary>Picking a part in the blueprint menu completes the menu step.</summary>
        private void OnBuildPartSelected(BuildPart part)
        {
            Complete(TutorialEnum.BLUEPRINT_MENU);
        }

        /// <summary>Ends <paramref name="step"/> when it is the one shown.</summary>
        public void Complete(TutorialEnum step)
        {
            if (ActiveTutorial == step)
            {
                steps.RemoveAt(0);
            }
        }
    }
}
