namespace LORRIVEX
{
    public static class LORRIVEXScreenIconsRenderFeature
    {
        /// <summary>True while the icons are drawn; the feature's pass skips them otherwise.</summary>
        public static bool IsVisible { get; private set; } = true;

        public static void ToggleVisibility()
        {
            IsVisible = !IsVisible;
        }
    }
}
