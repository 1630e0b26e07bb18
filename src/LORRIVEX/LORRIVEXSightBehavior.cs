using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Points creature instances' gaze at a target instance (<see cref="World.lorrivexSightBehavior"/>).
    /// </summary>
    public class LORRIVEXSightBehavior : MonoBehaviour
    {
        /// <summary>
        /// Makes <paramref name="agents"/> look at <paramref name="target"/>, or stop looking when it is null; false when the
        /// target could not be set.
        /// </summary>
        public bool SetLookTarget(Handle[] agents, Handle? target, bool lockTarget)
        {
            throw new NotImplementedException("Command mode: the command service, children following the player, attack commands, hover outlines and HUD markers");
        }

        /// <summary>As <see cref="SetLookTarget(Handle[], Handle?, bool)"/>, for every instance <paramref name="owner"/> holds.</summary>
        public bool SetLookTarget(CommandOwnershipToken owner, Handle? target, bool lockTarget)
        {
            throw new NotImplementedException("Command mode: the command service, children following the player, attack commands, hover outlines and HUD markers");
        }
    }
}
