using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// How one <see cref="HungerType"/> is shown on the HUD.
    /// </summary>
    [Serializable]
    public class HungerTypeInfo
    {
        public Sprite icon;
    }
}
