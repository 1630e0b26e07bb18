/*
 * Ties a command ownership token over a set of agent handles to a look target. The target is
 * either an existing handle or a ghost instance that the group creates at a matrix. The factories
 * construct the group and run Begin, which acquires ownership and subscribes to the service's
 * events. For a handle target, Begin applies the target at once; for a ghost, it waits for the
 * creation callback. onReady fires once, when the target is ready and any deferred agent
 * requirement is met. Any failure, deletion of owned handles or non-Follow lock leads to Stop.
 * Stop unsubscribes, clears look targets, releases ownership, deletes the ghost and fires
 * onStopped once. Adding, removing and transferring agents go through the ownership service, and a
 * failed look-target change is rolled back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Dispose simply runs Stop, and repeated calls do nothing further.
    /// </summary>
    public sealed class CommandAgentGroup : IDisposable
    {
        /// <summary>
        /// True when the target is a ghost instance that this group creates and deletes.
        /// </summary>
        private readonly bool _createGhostTarget;
        /// <summary>
        /// When set, onReady also waits until at least one agent is owned.
        /// </summary>
        private readonly bool _deferReadyUntilAgents;
        private readonly Action<CommandAgentGroup> _onReady;
        private readonly Action _onStopped;

        /// <summary>
        /// Set from CreateInstance and again in OnGhostCreated; Stop deletes it if it is not Null.
        /// </summary>
        private Handle _ghostHandle = Handle.Null;
        private Matrix4x4 _ghostMatrix;
        /// <summary>
        /// True once the look target exists and has been applied. Agents added after that point get
        /// the target immediately.
        /// </summary>
        private bool _targetReady;
        /// <summary>
        /// Makes sure onReady fires only once.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Once Stop has run, every mutating call returns without effect.
        /// </summary>
        private bool _stopped;
        /// <summary>
        /// Makes sure onStopped fires only once.
        /// </summary>
        private bool _stoppedNotified;

        private CommandAgentGroup(
            bool createGhostTarget,
            bool deferReadyUntilAgents,
            Handle targetHandle,
            Matrix4x4 ghostMatrix,
            Action<CommandAgentGroup> onReady,
            Action onStopped)
        {
            _createGhostTarget = createGhostTarget;
            _deferReadyUntilAgents = deferReadyUntilAgents;
            _onReady = onReady;
            _onStopped = onStopped;
            _ghostMatrix = ghostMatrix;
            TargetHandle = targetHandle;
        }

        public static CommandAgentGroup Create(
            CommandOwnershipKind ownershipKind,
            Handle[] agents,
            Handle target,
            Action<CommandAgentGroup> onReady,
            Action onStopped,
            bool countsTowardWorkerAvailability,
            bool deferReadyUntilAgents = false)
        {
            CommandAgentGroup commandGroup = new CommandAgentGroup(
                false,
                deferReadyUntilAgents,
                target,
                Matrix4x4.identity,
                onReady,
                onStopped);
            // Begin runs inside the factory, so onReady or onStopped can fire before Create
            // returns. A failed start returns a group that is already stopped.
            commandGroup.Begin(ownershipKind, agents, countsTowardWorkerAvailability);
            return commandGroup;
        }

        public static CommandAgentGroup CreateWithGhostTarget(
            CommandOwnershipKind ownershipKind,
            Handle[] agents,
            Matrix4x4 targetMatrix,
            Action<CommandAgentGroup> onReady,
            Action onStopped,
            bool countsTowardWorkerAvailability)
        {
            // TargetHandle starts as Null and becomes the ghost's handle in OnGhostCreated.
            CommandAgentGroup commandGroup = new CommandAgentGroup(
                true,
                false,
                Handle.Null,
                targetMatrix,
                onReady,
                onStopped);
            commandGroup.Begin(ownershipKind, agents, countsTowardWorkerAvailability);
            return commandGroup;
        }

        public CommandOwnershipToken Ownership { get; private set; }
        public Handle TargetHandle { get; private set; }
        public int AgentCount => Ownership == null ? 0 : Ownership.AgentCount;

        public void SetScreenIcon(ScreenIcon icon)
        {
            if (_stopped || Ownership == null)
                return;

            World.lorrivexUtilities?.SetInstancesScreenIconIndex(Ownership, icon);
        }

        public Handle[] GetAgentSnapshot()
        {
            if (Ownership == null || Ownership.AgentCount == 0)
                return Array.Empty<Handle>();

            Handle[] handles = new Handle[Ownership.AgentCount];
            // Snapshot handles carry only the stable index; every other Handle field keeps its
            // default.
            CopyAgentSnapshotTo(handles);
            return handles;
        }

        public bool Contains(Handle handle)
        {
            // A linear scan that compares only stableIndex.
            if (handle.isNull || Ownership == null)
                return false;

            IReadOnlyList<ushort> stableIndices = Ownership.StableIndices;
            for (int i = 0; i < stableIndices.Count; i++)
            {
                if (stableIndices[i] == handle.stableIndex)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reuses the caller's list after clearing it. The list is left empty when there is no
        /// ownership.
        /// </summary>
        internal void CopyAgentSnapshotTo(List<Handle> destination)
        {
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));

            destination.Clear();
            if (Ownership == null)
                return;

            IReadOnlyList<ushort> stableIndices = Ownership.StableIndices;
            for (int i = 0; i < stableIndices.Count; i++)
                destination.Add(new Handle { stableIndex = stableIndices[i] });
        }

        /// <summary>
        /// The caller sizes destination to AgentCount, so indexing stays within StableIndices.
        /// </summary>
        private void CopyAgentSnapshotTo(Handle[] destination)
        {
            IReadOnlyList<ushort> stableIndices = Ownership.StableIndices;
            for (int i = 0; i < destination.Length; i++)
                destination[i] = new Handle { stableIndex = stableIndices[i] };
        }

        public Handle[] AddAgents(Handle[] handles)
        {
            // Returns an empty array on any failure, and the same array that was passed in on
            // success.
            if (_stopped || Ownership == null || handles == null || handles.Length == 0 ||
                World.commandOwnershipService == null ||
                !World.commandOwnershipService.TryAdd(Ownership, handles))
            {
                return Array.Empty<Handle>();
            }

            // Once the target is ready, new agents must look at it. If that fails, the add is
            // undone, so the group never keeps agents that aren't aimed at its target.
            if (_targetReady)
            {
                bool targetApplied = World.lorrivexSightBehavior?.SetLookTarget(
                    handles,
                    TargetHandle,
                    true) ?? false;
                if (!targetApplied)
                {
                    World.commandOwnershipService.TryRemove(Ownership, handles);
                    return Array.Empty<Handle>();
                }
            }

            // Adding the first agent can complete readiness for a group created with
            // deferReadyUntilAgents.
            FinishReady();

            return handles;
        }

        public Handle[] RemoveAgents(Handle[] handles)
        {
            if (_stopped || Ownership == null || handles == null || handles.Length == 0 ||
                World.commandOwnershipService == null ||
                !World.commandOwnershipService.TryRemove(Ownership, handles))
            {
                return Array.Empty<Handle>();
            }

            // Clears the removed agents' look target; the result of that call is not checked.
            World.lorrivexSightBehavior?.SetLookTarget(handles, null, false);

            return handles;
        }

        public bool TransferAgentsTo(CommandAgentGroup destination, Handle[] handles)
        {
            if (_stopped || destination == null || destination._stopped || Ownership == null || destination.Ownership == null ||
                handles == null || handles.Length == 0 || World.commandOwnershipService == null ||
                !World.commandOwnershipService.TryTransfer(Ownership, destination.Ownership, handles))
            {
                return false;
            }

            if (destination._targetReady)
            {
                bool targetApplied = World.lorrivexSightBehavior?.SetLookTarget(
                    handles,
                    destination.TargetHandle,
                    true) ?? false;
                if (!targetApplied)
                {
                    // If the destination's target can't be applied, the agents are transferred
                    // back.
                    World.commandOwnershipService.TryTransfer(destination.Ownership, Ownership, handles);
                    return false;
                }
            }

            destination.FinishReady();

            return true;
        }

        public bool TransferAllAgentsTo(CommandAgentGroup destination)
        {
            // Moves agents only from a non-empty group into an empty destination.
            if (_stopped || destination == null || destination._stopped || Ownership == null || Ownership.AgentCount == 0 ||
                destination.Ownership == null || destination.Ownership.AgentCount != 0)
            {
                return false;
            }

            if (World.commandOwnershipService == null ||
                !World.commandOwnershipService.TryTransferAll(Ownership, destination.Ownership))
            {
                return false;
            }

            if (destination._targetReady)
            {
                // The whole destination token now holds exactly the moved agents, so the target is
                // applied to the token.
                bool targetApplied = World.lorrivexSightBehavior?.SetLookTarget(
                    destination.Ownership,
                    destination.TargetHandle,
                    true) ?? false;
                if (!targetApplied)
                {
                    World.commandOwnershipService.TryTransferAll(destination.Ownership, Ownership);
                    return false;
                }
            }

            destination.FinishReady();

            return true;
        }

        public bool ChangeTarget(Matrix4x4 ghostMatrix)
        {
            // Only ghost groups can change their target.
            if (_stopped || !_createGhostTarget)
                return false;

            _ghostMatrix = ghostMatrix;
            // Before the ghost exists, the matrix is only stored, and OnGhostCreated applies it
            // later. A return of true here means the matrix was accepted, not applied.
            if (_ghostHandle.isNull)
                return true;

            if (World.lorrivex == null || !World.lorrivex.IsHandleValid(_ghostHandle))
                return false;

            return World.lorrivex.SetInstanceMatrix(_ghostHandle, _ghostMatrix, false, false, false);
        }

        public void Dispose()
        {
            Stop();
        }

        private void Begin(
            CommandOwnershipKind ownershipKind,
            Handle[] agentHandles,
            bool countsTowardWorkerAvailability)
        {
            // A group that does not use a ghost needs a valid target before it starts.
            if (World.commandOwnershipService == null || World.lorrivex == null ||
                (!_createGhostTarget && !World.lorrivex.IsHandleValid(TargetHandle)))
            {
                Stop();
                return;
            }

            // An empty agent list acquires an empty token, so agents can be added later.
            bool ownershipAcquired = agentHandles == null || agentHandles.Length == 0
                ? World.commandOwnershipService.TryAcquireEmpty(ownershipKind, countsTowardWorkerAvailability, out CommandOwnershipToken ownership)
                : World.commandOwnershipService.TryAcquire(ownershipKind, agentHandles, countsTowardWorkerAvailability, out ownership);
            if (!ownershipAcquired)
            {
                Stop();
                return;
            }

            Ownership = ownership;
            // The subscriptions are made only once ownership exists; Stop removes them.
            World.commandOwnershipService.onOwnedHandlesDeleted += OnOwnedHandlesDeleted;
            World.commandOwnershipService.onCommandOwnershipLocked += OnCommandOwnershipLocked;

            if (_createGhostTarget)
            {
                int ghostTemplateIndex = World.lorrivex.ghostTemplateIndex;
                if (ghostTemplateIndex < 0)
                {
                    Stop();
                    return;
                }

                _ghostHandle = World.lorrivex.CreateInstance(_ghostMatrix, ghostTemplateIndex, OnGhostCreated);
            }
            else
            {
                // The target counts as ready at once. With no agents, there is nothing to apply
                // yet.
                _targetReady = true;
                if (AgentCount > 0)
                {
                    bool targetApplied = World.lorrivexSightBehavior?.SetLookTarget(Ownership, TargetHandle, true) ?? false;
                    if (!targetApplied)
                    {
                        Stop();
                        return;
                    }
                }
                FinishReady();
            }
        }

        private void OnGhostCreated(Handle handle)
        {
            // A ghost reported after Stop is deleted rather than kept.
            if (_stopped)
            {
                if (World.lorrivex != null && !handle.isNull)
                    World.lorrivex.DeleteInstance(handle);
                return;
            }

            if (World.lorrivex == null || !World.lorrivex.IsHandleValid(handle))
            {
                Stop();
                return;
            }

            _ghostHandle = handle;
            TargetHandle = handle;
            // Places the ghost at the latest matrix, which ChangeTarget may have changed in the
            // meantime, and then points the agents at it. If either step fails, the group stops.
            bool transformApplied = World.lorrivex.SetInstanceMatrix(_ghostHandle, _ghostMatrix, false, false, false);
            bool targetApplied = transformApplied &&
                (World.lorrivexSightBehavior?.SetLookTarget(Ownership, TargetHandle, true) ?? false);
            if (!targetApplied)
            {
                Stop();
                return;
            }

            _targetReady = true;
            FinishReady();
        }

        private void FinishReady()
        {
            // onReady fires only once, not after Stop, only with the target ready, and (when
            // deferred) only with at least one agent.
            if (_stopped || _ready || !_targetReady || (_deferReadyUntilAgents && AgentCount == 0))
                return;

            _ready = true;
            _onReady?.Invoke(this);
        }

        private void OnOwnedHandlesDeleted(CommandOwnershipToken owner)
        {
            // The service's events cover every token, so only this group's token is acted on.
            if (ReferenceEquals(owner, Ownership))
                Stop();
        }

        private void Stop()
        {
            // Repeated calls return at once. The later steps run in order: unsubscribe, clear look
            // targets (only if they were applied), release ownership, delete the ghost, then
            // notify.
            if (_stopped)
                return;

            _stopped = true;

            if (World.commandOwnershipService != null)
            {
                World.commandOwnershipService.onOwnedHandlesDeleted -= OnOwnedHandlesDeleted;
                World.commandOwnershipService.onCommandOwnershipLocked -= OnCommandOwnershipLocked;
            }

            if (_targetReady)
                World.lorrivexSightBehavior?.SetLookTarget(Ownership, null, false);

            if (World.commandOwnershipService != null && Ownership != null)
                World.commandOwnershipService.ReleaseCommandOwnership(Ownership);

            if (!_ghostHandle.isNull && World.lorrivex != null)
                World.lorrivex.DeleteInstance(_ghostHandle);

            NotifyStopped();
        }

        private void OnCommandOwnershipLocked(CommandOwnershipToken owner, Handle handle)
        {
            // A lock on this group's token ends the group, except for Follow ownership, which
            // continues.
            if (ReferenceEquals(owner, Ownership) && owner.Kind != CommandOwnershipKind.Follow)
                Stop();
        }

        private void NotifyStopped()
        {
            if (_stoppedNotified)
                return;

            _stoppedNotified = true;
            _onStopped?.Invoke();
        }
    }
}
