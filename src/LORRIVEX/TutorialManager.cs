/*
 * Keeps an ordered queue of tutorial steps and drops the head once it is completed. Complete only
 * advances when the named step is the one now shown, so completing a later or already-done step
 * does nothing. While the component is enabled, choosing a build part in buildPartUI completes
 * BLUEPRINT_MENU.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public class TutorialManager : MonoBehaviour
    {
        [SerializeField] private BuildPartUI buildPartUI;
        [Tooltip("The steps still to do, in order; the first one is shown.")]
        [SerializeField] private List<TutorialEnum> steps = new List<TutorialEnum>();

        public TutorialEnum? ActiveTutorial => steps.Count > 0 ? steps[0] : (TutorialEnum?)null;

        private void OnEnable()
        {
            buildPartUI.onBuildPartSelected += OnBuildPartSelected;
        }

        private void OnDisable()
        {
            buildPartUI.onBuildPartSelected -= OnBuildPartSelected;
        }

        private void OnBuildPartSelected(BuildPart part)
        {
            Complete(TutorialEnum.BLUEPRINT_MENU);
        }

        public void Complete(TutorialEnum step)
        {
            if (ActiveTutorial == step)
            {
                steps.RemoveAt(0);
            }
        }
    }
}
