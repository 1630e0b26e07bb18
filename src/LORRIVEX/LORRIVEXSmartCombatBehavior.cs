using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// The creatures' own fighting (<see cref="World.lorrivexSmartCombatBehavior"/>): groups of attackers per source
    /// faction, kept on the GPU.
    /// </summary>
    public class LORRIVEXSmartCombatBehavior : MonoBehaviour
    {
        private const string WolfIssueTitle = "Wolf Mama protects the children; creature names; voice lines and face animation; the rest of the files";

        /// <summary>How many attacking creatures the active combat groups hold.</summary>
        public int ActiveSourceCount => throw new NotImplementedException(WolfIssueTitle);

        /// <summary>True when <paramref name="handle"/> is in a combat group.</summary>
        public bool IsAssigned(Handle handle)
        {
            throw new NotImplementedException(WolfIssueTitle);
        }

        /// <summary>
        /// Calls <paramref name="visitor"/> with each active combat group's buffer of attacker physical indices, their count and
        /// their faction; false when there is nothing to visit.
        /// </summary>
        public bool VisitActiveCombatGroups(Action<ComputeBuffer, int, Faction> visitor)
        {
            throw new NotImplementedException(WolfIssueTitle);
        }

        /// <summary>Keeps <paramref name="handle"/> from attacking for <paramref name="duration"/> seconds.</summary>
        public void PreventAttacker(Handle handle, float duration)
        {
            throw new NotImplementedException(WolfIssueTitle);
        }

        public void StopAttacking(Handle[] handles)
        {
            throw new NotImplementedException(WolfIssueTitle);
        }

        /// <summary>Stops the attacks of every creature that <paramref name="owner"/> holds.</summary>
        public void StopAttacking(CommandOwnershipToken owner)
        {
            throw new NotImplementedException("Command mode: send children to stations such as beds and seats");
        }
    }
}
