using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>One line of the children's HUD: an icon and a count.</summary>
    public class LORRIVEXStateDisplayEntry : MonoBehaviour
    {
        public void SetDisplay(Sprite thumbnail, int count)
        {
            throw new NotImplementedException("Sleep in the bed, the overnight pass, the children's HUD, and the weather");
        }
    }
}
