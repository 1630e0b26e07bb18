namespace LORRIVEX
{
    /// <summary>
    /// One interactive object in the world, as a world ray reports it in <see cref="World.HitInfo.interactivityData"/>:
    /// the entity of the object's Box3DManager box.
    /// </summary>
    public class LogicData
    {
        /// <summary>The manager of this kind of object, whose <see cref="LogicManagerBase.OnPrimary"/> uses it.</summary>
        public LogicManagerBase manager;
    }
}
