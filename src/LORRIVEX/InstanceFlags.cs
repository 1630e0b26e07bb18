/*
 * Combinable bit flags: Collision is 1, Movement is 2, and both together are 3.
 */
using System;

namespace LORRIVEX
{
    [Flags]
    public enum InstanceFlags
    {
        Collision = 1 << 0,
        Movement = 1 << 1
    }
}
