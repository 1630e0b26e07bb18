namespace LORRIVEX
{
    /// <summary>Control of the screen icons drawn over the creatures (set through <see cref="World.lorrivexUtilities"/>).</summary>
    public static class LORRIVEXScreenIconsRenderFeature
    {
        /// <summary>True while the icons are drawn; the feature's pass skips them otherwise.</summary>
        public static bool IsVisible { get; private set; } = true;

        /// <summary>Shows the icons if they are hidden, hides them if they are shown.</summary>
        public static void ToggleVisibility()
        {
            IsVisible = !IsVisible;
        }
    }
}
