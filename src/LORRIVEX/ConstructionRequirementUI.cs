using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>One construction requirement in the blueprint menu: a material icon and an amount.</summary>
    public class ConstructionRequirementUI : MonoBehaviour
    {
        public void Initialize(Sprite icon, int amount)
        {
            throw new NotImplementedException("Build plans: the blueprint menu, placing and removing plans, constructing them");
        }
    }
}
