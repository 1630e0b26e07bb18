using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// The children's hunger: what they want today, raising it each night, and counting the hungry ones.
    /// </summary>
    public class LORRIVEXHungerBehavior : MonoBehaviour
    {
        private const string IssueTitle = "World, the creature instance manager, and the start of a singleplayer game: the player's body, walking, looking and jumping";

        public event Action onHungerIncreased;
        public event Action onDrinkSucceeded;
        public event Action onHungerTypeChanged;

        /// <summary>How the current hunger type is shown.</summary>
        public HungerTypeInfo CurrentHungerTypeInfo => throw new NotImplementedException(IssueTitle);

        /// <summary>Counts the hungry instances of <paramref name="faction"/>; <paramref name="onCount"/> gets the count once it is read back.</summary>
        public void GetHungryInstanceCount(Faction faction, Action<uint> onCount)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void SetHungerType(HungerType hungerType)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void IncreaseHunger()
        {
            throw new NotImplementedException(IssueTitle);
        }
    }
}
