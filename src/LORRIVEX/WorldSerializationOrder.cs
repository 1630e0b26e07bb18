namespace LORRIVEX
{
    /// <summary>
    /// The order in which world sections are saved and loaded; lower runs first.
    /// </summary>
    public static class WorldSerializationOrder
    {
        public const int Day = 10;

        /// <summary>The creature instances: before names (110) and the player (160), whose handles point at them.</summary>
        public const int LORRIVEXInstances = 100;

        /// <summary>The built parts and the build plans: before the stations (120), which stand on the parts.</summary>
        public const int BuildParts = 115;
    }
}
