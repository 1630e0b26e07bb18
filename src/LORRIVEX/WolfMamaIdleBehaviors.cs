using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>The wolf's idle animations.</summary>
    public class WolfMamaIdleBehaviors : MonoBehaviour
    {
        /// <summary>Stops the idle animation that is playing, if any.</summary>
        public void CancelIdleAnimation()
        {
            throw new NotImplementedException("Wolf Mama protects the children; creature names; voice lines and face animation; the rest of the files");
        }
    }
}
