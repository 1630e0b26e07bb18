using System;

namespace LORRIVEX
{
    /// <summary>Control of the screen icons drawn over the creatures (set through <see cref="World.lorrivexUtilities"/>).</summary>
    public static class LORRIVEXScreenIconsRenderFeature
    {
        /// <summary>Shows the icons if they are hidden, hides them if they are shown.</summary>
        public static void ToggleVisibility()
        {
            throw new NotImplementedException("Player actions: tool selection and use, quick save and load of the whole game, knock-out, pause menu, screen icons, cursor");
        }
    }
}
