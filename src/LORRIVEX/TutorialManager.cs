using UnityEngine;

namespace LORRIVEX
{
    /// <summary>The tutorial steps (<see cref="World.tutorialManager"/>).</summary>
    public class TutorialManager : MonoBehaviour
    {
        /// <summary>The tutorial step being shown, or null when none is.</summary>
        public TutorialEnum? ActiveTutorial { get; private set; }
    }
}
