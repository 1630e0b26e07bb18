using System;

namespace LORRIVEX
{
    /// <summary>
    /// Per-instance switches set with <see cref="LORRIVEXManager.SetInstanceFlag"/>.
    /// </summary>
    [Flags]
    public enum InstanceFlags
    {
        Collision = 1 << 0,
        Movement = 1 << 1
    }
}
