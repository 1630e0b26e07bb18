using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Which command owns which creature (<see cref="World.commandOwnershipService"/>), over a
    /// <see cref="CommandOwnershipLedger"/>, and the search for children that no command holds.
    /// </summary>
    public class CommandOwnershipService
    {
        private readonly CommandOwnershipLedger _ledger = new CommandOwnershipLedger();
        private readonly List<Handle> _candidates = new List<Handle>();
        private LORRIVEXManager _subscribedLORRIVEX;

        /// <summary>Raised when creatures that <c>token</c> owns are deleted.</summary>
        public event Action<CommandOwnershipToken> onOwnedHandlesDeleted;

        /// <summary>Raised when a creature that <c>token</c> owns is locked by something else.</summary>
        public event Action<CommandOwnershipToken, Handle> onCommandOwnershipLocked;

        /// <summary>Changes whenever earlier worker claims stop being current.</summary>
        public int Generation { get; private set; }

        /// <summary>The template index of the children that commands use as workers, or -1.</summary>
        public int WorkerTemplateIndex
        {
            get
            {
                Template template = World.commandService != null ? World.commandService.CommandTemplate : null;
                return World.lorrivex != null && template != null ? World.lorrivex.GetTemplateIndex(template) : -1;
            }
        }

        /// <summary>How many workers no command holds.</summary>
        public int AvailableWorkerCount => CollectAvailableWorkers(null, -1f, null);

        /// <summary>
        /// Takes ownership of <paramref name="handles"/> for a new command of <paramref name="kind"/>; when
        /// <paramref name="countsTowardWorkerAvailability"/> is set, the command's creatures are no longer available workers.
        /// </summary>
        public bool TryAcquire(CommandOwnershipKind kind, Handle[] handles, bool countsTowardWorkerAvailability, out CommandOwnershipToken token)
        {
            SubscribeToLORRIVEX();
            if (!_ledger.TryAcquire(kind, handles, out token))
            {
                return false;
            }

            token.CountsTowardWorkerAvailability = countsTowardWorkerAvailability;
            return true;
        }

        /// <summary>Starts a command of <paramref name="kind"/> that owns nothing yet.</summary>
        public bool TryAcquireEmpty(CommandOwnershipKind kind, bool countsTowardWorkerAvailability, out CommandOwnershipToken token)
        {
            SubscribeToLORRIVEX();
            if (!_ledger.TryAcquireEmpty(kind, out token))
            {
                return false;
            }

            token.CountsTowardWorkerAvailability = countsTowardWorkerAvailability;
            return true;
        }

        public bool TryAdd(CommandOwnershipToken token, Handle[] handles)
        {
            return _ledger.TryAdd(token, handles);
        }

        public bool TryRemove(CommandOwnershipToken token, Handle[] handles)
        {
            return _ledger.TryRemove(token, handles);
        }

        public bool TryTransfer(CommandOwnershipToken source, CommandOwnershipToken destination, Handle[] handles)
        {
            return _ledger.TryTransfer(source, destination, handles);
        }

        public bool TryTransferAll(CommandOwnershipToken source, CommandOwnershipToken destination)
        {
            return _ledger.TryTransferAll(source, destination);
        }

        public bool ReleaseCommandOwnership(CommandOwnershipToken token)
        {
            return _ledger.ReleaseCommandOwnership(token);
        }

        /// <summary>
        /// Locks <paramref name="handle"/> while something outside the commands holds it, so that no command can claim it,
        /// and tells the command that owns it; or unlocks it.
        /// </summary>
        public void SetLocked(Handle handle, bool locked)
        {
            if (handle.isNull)
            {
                return;
            }

            SubscribeToLORRIVEX();
            _ledger.SetLocked(handle.stableIndex, locked);
            CommandOwnershipToken owner = _ledger.GetOwner(handle.stableIndex);
            if (locked && owner != null)
            {
                onCommandOwnershipLocked?.Invoke(owner, handle);
            }
        }

        /// <summary>Makes the worker claims and attack rebalances made so far stale, when a world load drops every command.</summary>
        public void AdvanceGeneration()
        {
            Generation++;
        }

        /// <summary>
        /// Up to <paramref name="count"/> workers that no command holds, nearest to <paramref name="near"/> first, within
        /// <paramref name="maxDistance"/> of it when that is not negative, and passing <paramref name="filter"/> when it is set.
        /// Creatures held by a command that does not count toward worker availability (following) are available.
        /// </summary>
        public Handle[] FindAvailableWorkers(int count, Vector3? near = null, float maxDistance = -1f, Func<Handle, bool> filter = null)
        {
            CollectAvailableWorkers(near, maxDistance, filter);
            if (near.HasValue)
            {
                Vector3 origin = near.Value;
                _candidates.Sort((a, b) => SqrDistance(a, origin).CompareTo(SqrDistance(b, origin)));
            }

            int taken = Mathf.Clamp(count, 0, _candidates.Count);
            Handle[] workers = new Handle[taken];
            _candidates.CopyTo(0, workers, 0, taken);
            return workers;
        }

        /// <summary>True when <paramref name="handle"/> stands within <paramref name="maxDistance"/> of <paramref name="position"/>.</summary>
        public bool IsHandleWithinDistance(Handle handle, Vector3 position, float maxDistance)
        {
            return TryGetPosition(handle, out Vector3 handlePosition)
                && (handlePosition - position).sqrMagnitude <= maxDistance * maxDistance;
        }

        /// <summary>Fills <see cref="_candidates"/> with the available workers, in stable index order, and returns their count.</summary>
        private int CollectAvailableWorkers(Vector3? near, float maxDistance, Func<Handle, bool> filter)
        {
            _candidates.Clear();
            LORRIVEXManager lorrivex = World.lorrivex;
            int workerTemplateIndex = WorkerTemplateIndex;
            if (lorrivex == null || workerTemplateIndex < 0)
            {
                return 0;
            }

            SubscribeToLORRIVEX();
            Handle possessed = World.playerController != null ? World.playerController.PossessedHandle : Handle.Null;
            // Stable indices are handed out densely, so the live ones all lie below the point where instanceCount are found.
            int found = 0;
            for (int i = 0; i < CommandOwnershipLedger.StableHandleCapacity - 1 && found < lorrivex.instanceCount; i++)
            {
                Handle handle = new Handle { stableIndex = (ushort)i };
                if (!lorrivex.IsHandleValid(handle))
                {
                    continue;
                }

                found++;
                if (handle == possessed
                    || lorrivex.GetTemplateIndexFromPhysical(lorrivex.ResolveHandle(handle)) != workerTemplateIndex
                    || _ledger.IsLocked(handle.stableIndex))
                {
                    continue;
                }

                CommandOwnershipToken owner = _ledger.GetOwner(handle.stableIndex);
                if ((owner != null && owner.CountsTowardWorkerAvailability)
                    || (near.HasValue && maxDistance >= 0f && !IsHandleWithinDistance(handle, near.Value, maxDistance))
                    || (filter != null && !filter(handle)))
                {
                    continue;
                }

                _candidates.Add(handle);
            }

            return _candidates.Count;
        }

        private static float SqrDistance(Handle handle, Vector3 origin)
        {
            return TryGetPosition(handle, out Vector3 position) ? (position - origin).sqrMagnitude : float.MaxValue;
        }

        private static bool TryGetPosition(Handle handle, out Vector3 position)
        {
            Matrix4x4? matrix = World.lorrivex != null ? World.lorrivex.GetInstanceMatrixImmediate(handle) : null;
            position = matrix.HasValue ? (Vector3)matrix.Value.GetColumn(3) : Vector3.zero;
            return matrix.HasValue;
        }

        /// <summary>Follows the instance manager's deletions, which free the deleted creatures from their commands.</summary>
        private void SubscribeToLORRIVEX()
        {
            if (_subscribedLORRIVEX == World.lorrivex)
            {
                return;
            }

            if (_subscribedLORRIVEX != null)
            {
                _subscribedLORRIVEX.onHandleDeleted -= OnHandleDeleted;
            }

            _subscribedLORRIVEX = World.lorrivex;
            if (_subscribedLORRIVEX != null)
            {
                _subscribedLORRIVEX.onHandleDeleted += OnHandleDeleted;
            }
        }

        private void OnHandleDeleted(Handle handle, DeletionReason reason)
        {
            if (_ledger.TryRemoveHandle(handle, out CommandOwnershipToken token, out _) && token != null && token.IsActive)
            {
                onOwnedHandlesDeleted?.Invoke(token);
            }
        }
    }
}
