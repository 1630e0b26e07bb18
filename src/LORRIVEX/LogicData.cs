namespace LORRIVEX
{
    /// <summary>
    /// One interactive object in the world, as a world ray reports it in <see cref="World.HitInfo.interactivityData"/>.
    /// </summary>
    public class LogicData
    {
    }
}
