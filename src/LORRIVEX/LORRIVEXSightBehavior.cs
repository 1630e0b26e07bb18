/*
 * Holds a look target per agent, keyed by stable index, and forgets an agent's entry when the
 * manager reports its handle deleted. Both SetLookTarget overloads first require a manager and a
 * valid target, then set or clear the entry of every agent they are given. OnEnable subscribes to
 * the manager present at that moment, and OnDisable unsubscribes from that same one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// The GPU's look pass turns heads towards each instance's look target; a locked target is not replaced by idle glances.
    /// </summary>
    public class LORRIVEXSightBehavior : MonoBehaviour
    {
        private struct LookTarget
        {
            public Handle target;
            public bool locked;
        }

        private readonly Dictionary<ushort, LookTarget> _lookTargets = new Dictionary<ushort, LookTarget>();
        /// <summary>
        /// Kept so that OnDisable unsubscribes from the manager it subscribed to, even if
        /// World.lorrivex changed since.
        /// </summary>
        private LORRIVEXManager _subscribedLORRIVEX;

        private void OnEnable()
        {
            _subscribedLORRIVEX = World.lorrivex;
            if (_subscribedLORRIVEX != null)
            {
                _subscribedLORRIVEX.onHandleDeleted += OnHandleDeleted;
            }
        }

        private void OnDisable()
        {
            if (_subscribedLORRIVEX != null)
            {
                _subscribedLORRIVEX.onHandleDeleted -= OnHandleDeleted;
                _subscribedLORRIVEX = null;
            }
        }

        public bool SetLookTarget(Handle[] agents, Handle? target, bool lockTarget)
        {
            // A null target is allowed and clears the entries; a refused call changes nothing and
            // returns false.
            if (!CanTarget(target))
            {
                return false;
            }

            if (agents != null)
            {
                foreach (Handle agent in agents)
                {
                    Apply(agent.stableIndex, target, lockTarget);
                }
            }

            return true;
        }

        public bool SetLookTarget(CommandOwnershipToken owner, Handle? target, bool lockTarget)
        {
            if (!CanTarget(target))
            {
                return false;
            }

            if (owner != null)
            {
                foreach (ushort stableIndex in owner.StableIndices)
                {
                    Apply(stableIndex, target, lockTarget);
                }
            }

            return true;
        }

        public Handle? GetLookTarget(Handle agent)
        {
            return _lookTargets.TryGetValue(agent.stableIndex, out LookTarget look) ? look.target : (Handle?)null;
        }

        /// <summary>A deleted instance looks at nothing, so that a new one with its stable index starts afresh.</summary>
        private void OnHandleDeleted(Handle handle, DeletionReason reason)
        {
            _lookTargets.Remove(handle.stableIndex);
        }

        private static bool CanTarget(Handle? target)
        {
            // Also false when there is no manager, even for a null target.
            return World.lorrivex != null && (!target.HasValue || World.lorrivex.IsHandleValid(target.Value));
        }

        private void Apply(ushort stableIndex, Handle? target, bool lockTarget)
        {
            // The null handle's stable index never gets an entry.
            if (stableIndex == Handle.Null.stableIndex)
            {
                return;
            }

            if (target.HasValue)
            {
                // Replaces any earlier entry for this agent, locked or not.
                _lookTargets[stableIndex] = new LookTarget { target = target.Value, locked = lockTarget };
            }
            else
            {
                _lookTargets.Remove(stableIndex);
            }
        }
    }
}
