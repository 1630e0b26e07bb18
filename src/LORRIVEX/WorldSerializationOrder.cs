namespace LORRIVEX
{
    /// <summary>
    /// The order in which world sections are saved and loaded; lower runs first.
    /// </summary>
    public static class WorldSerializationOrder
    {
        public const int Day = 10;
    }
}
