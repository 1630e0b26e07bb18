/*
 * Tracks which command holds which creature handles and picks creatures that are free to work.
 * Ownership calls go to a ledger keyed by each handle's stable index. Worker searches walk every
 * handle of the current World.lorrivex manager and skip the possessed creature, locked handles,
 * handles of another template, and handles owned by tokens that count toward availability. Matches
 * go into a shared candidate list, which FindAvailableWorkers sorts and copies. Before acquiring,
 * locking or collecting, the service attaches to the manager's deletion event, so deleted handles
 * leave the ledger and their active owner is notified.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public class CommandOwnershipService
    {
        /// <summary>
        /// Holds owner tokens and lock flags per handle stable index; every ownership query and
        /// change goes through it.
        /// </summary>
        private readonly CommandOwnershipLedger _ledger = new CommandOwnershipLedger();
        /// <summary>
        /// Reused scratch list; each collection clears and refills it, and reading
        /// AvailableWorkerCount does too, so results must be copied out before another collection
        /// runs.
        /// </summary>
        private readonly List<Handle> _candidates = new List<Handle>();
        /// <summary>
        /// Manager whose onHandleDeleted currently has OnHandleDeleted attached; compared with
        /// World.lorrivex to notice a replaced manager.
        /// </summary>
        private LORRIVEXManager _subscribedLORRIVEX;

        /// <summary>
        /// Raised with the owning token when one of its handles is deleted while that token is
        /// still active.
        /// </summary>
        public event Action<CommandOwnershipToken> onOwnedHandlesDeleted;

        /// <summary>
        /// Raised only when a handle is locked while some token owns it, not on unlock.
        /// </summary>
        public event Action<CommandOwnershipToken, Handle> onCommandOwnershipLocked;

        /// <summary>Changes whenever earlier worker claims stop being current.</summary>
        public int Generation { get; private set; }

        /// <summary>
        /// Workers are creatures of the command service's command template; -1 when the manager,
        /// the service or the template is missing.
        /// </summary>
        public int WorkerTemplateIndex
        {
            get
            {
                Template template = World.commandService != null ? World.commandService.CommandTemplate : null;
                return World.lorrivex != null && template != null ? World.lorrivex.GetTemplateIndex(template) : -1;
            }
        }

        /// <summary>
        /// Runs a full collection with no position or filter just to count, overwriting the
        /// candidate list.
        /// </summary>
        public int AvailableWorkerCount => CollectAvailableWorkers(null, -1f, null);

        /// <summary>
        /// Subscribes first so deletions of the newly owned handles reach the ledger; the
        /// availability flag is set on the token only when the ledger grants it.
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

        /// <summary>
        /// Acquires a token that owns no handles yet; handles can be added later through TryAdd or
        /// a transfer.
        /// </summary>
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

        /// <summary>
        /// This and the following pass-throughs go straight to the ledger and, unlike the acquire
        /// methods, do not refresh the deletion subscription.
        /// </summary>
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

        public void SetLocked(Handle handle, bool locked)
        {
            // Null handles are ignored, so callers can pass an empty hand's handle.
            if (handle.isNull)
            {
                return;
            }

            SubscribeToLORRIVEX();
            _ledger.SetLocked(handle.stableIndex, locked);
            // Locking keeps a creature out of worker collection whoever owns it; the owner is
            // looked up after the flag is set.
            CommandOwnershipToken owner = _ledger.GetOwner(handle.stableIndex);
            if (locked && owner != null)
            {
                onCommandOwnershipLocked?.Invoke(owner, handle);
            }
        }

        public void AdvanceGeneration()
        {
            // Only this method changes Generation; no ledger operation touches it.
            Generation++;
        }

        // Creatures held by a command that does not count toward worker availability (following) are available.
        public Handle[] FindAvailableWorkers(int count, Vector3? near = null, float maxDistance = -1f, Func<Handle, bool> filter = null)
        {
            // The returned count is ignored because _candidates itself is read next.
            CollectAvailableWorkers(near, maxDistance, filter);
            if (near.HasValue)
            {
                Vector3 origin = near.Value;
                // Nearest first; a handle without a known position gets float.MaxValue and sorts
                // last.
                _candidates.Sort((a, b) => SqrDistance(a, origin).CompareTo(SqrDistance(b, origin)));
            }

            // A negative count yields an empty array and a count above the candidates is cut, e.g.
            // count 5 with 3 candidates returns 3 handles.
            int taken = Mathf.Clamp(count, 0, _candidates.Count);
            Handle[] workers = new Handle[taken];
            _candidates.CopyTo(0, workers, 0, taken);
            return workers;
        }

        public bool IsHandleWithinDistance(Handle handle, Vector3 position, float maxDistance)
        {
            // Compares squared lengths, so no square root is taken; false when there is no manager
            // or the handle has no position.
            return World.lorrivex != null && World.lorrivex.TryGetInstancePosition(handle, out Vector3 handlePosition)
                && (handlePosition - position).sqrMagnitude <= maxDistance * maxDistance;
        }

        private int CollectAvailableWorkers(Vector3? near, float maxDistance, Func<Handle, bool> filter)
        {
            _candidates.Clear();
            LORRIVEXManager lorrivex = World.lorrivex;
            int workerTemplateIndex = WorkerTemplateIndex;
            // With no manager or no worker template nothing qualifies and the list stays empty.
            if (lorrivex == null || workerTemplateIndex < 0)
            {
                return 0;
            }

            SubscribeToLORRIVEX();
            // The creature the player controls is never offered as a worker.
            Handle possessed = World.playerController != null ? World.playerController.PossessedHandle : Handle.Null;
            foreach (Handle handle in lorrivex.GetHandles())
            {
                if (handle == possessed
                    || lorrivex.GetTemplateIndexFromPhysical(lorrivex.ResolveHandle(handle)) != workerTemplateIndex
                    || _ledger.IsLocked(handle.stableIndex))
                {
                    continue;
                }

                CommandOwnershipToken owner = _ledger.GetOwner(handle.stableIndex);
                // Owned handles are skipped only when their token counts toward availability; a
                // negative maxDistance turns the distance test off.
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
            return World.lorrivex != null && World.lorrivex.TryGetInstancePosition(handle, out Vector3 position) ? (position - origin).sqrMagnitude : float.MaxValue;
        }

        private void SubscribeToLORRIVEX()
        {
            // The same manager returns at once, so repeated calls never attach the handler twice.
            if (_subscribedLORRIVEX == World.lorrivex)
            {
                return;
            }

            if (_subscribedLORRIVEX != null)
            {
                // Detaches from the old manager before attaching to the new one, so a replaced
                // manager no longer calls in.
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
            // Removes the handle from the ledger for any deletion reason; only an active owning
            // token is told, and it is given the token alone, not the handle.
            if (_ledger.TryRemoveHandle(handle, out CommandOwnershipToken token, out _) && token != null && token.IsActive)
            {
                onOwnedHandlesDeleted?.Invoke(token);
            }
        }
    }
}
