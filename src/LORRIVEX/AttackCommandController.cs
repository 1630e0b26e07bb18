/*
 * Keeps a queue of attack targets picked by hovering with the player's hand, splits the workers
 * claimed from the ownership service across them, and starts one attack command per target through
 * the attack behavior. Toggling a target, a continuous drag selection or a stopped command all
 * lead back to Rebalance or ReassignFreedAgents. Those drop invalid targets, then either start
 * commands or hand agents to the Follow controller when nothing is queued. Queued targets are also
 * registered with the fake-instance manager for position tracking, and the registered handles are
 * remembered so each is unregistered once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public sealed class AttackCommandController
    {
        /// <summary>
        /// One queued target, with the position hint taken from the hover hit and later passed to
        /// CommandAttack.
        /// </summary>
        private sealed class AttackTarget
        {
            public Handle handle;
            public Vector3 lastKnownTargetPosHint;
        }

        private readonly CommandOwnershipService _ownershipService;
        private readonly AudioGroup _commandAttackAudio;
        private readonly AudioGroup _queueAddAudio;
        private readonly AudioGroup _queueRemoveAudio;
        private readonly List<AttackTarget> _targets = new List<AttackTarget>();
        /// <summary>
        /// Commands started by StartAttackCommands; an entry leaves when its onStopped callback
        /// runs or when StopAll clears the list.
        /// </summary>
        private readonly List<LORRIVEXAttackBehavior.AttackCommand> _sessions = new List<LORRIVEXAttackBehavior.AttackCommand>();
        /// <summary>
        /// Handles already added or removed during the current continuous selection, so a target
        /// hovered again in the same drag is not toggled back.
        /// </summary>
        private readonly HashSet<Handle> _continuousProcessed = new HashSet<Handle>();
        /// <summary>
        /// Holds only handles for which RegisterHandle returned true, so UnregisterTargetPosition
        /// calls UnregisterHandle just for those.
        /// </summary>
        private readonly HashSet<Handle> _positionRegisteredTargets = new HashSet<Handle>();
        /// <summary>
        /// Set only while StopAll runs, so any onStopped callback raised by StopAllAttacks returns
        /// without reassigning agents.
        /// </summary>
        private bool _rebalancing;
        /// <summary>
        /// True once a start has played the command attack sound; it selects the queue-add sound
        /// for later targets and is reset when the queue empties or is cancelled.
        /// </summary>
        private bool _hasStartedCommand;
        private bool _continuousActive;
        /// <summary>
        /// Fixed when a continuous selection begins: true if the first target was not queued, so
        /// the whole drag adds; false makes the drag remove.
        /// </summary>
        private bool _continuousAdds;

        public AttackCommandController(CommandOwnershipService ownershipService, AudioGroup commandAttackAudio,
            AudioGroup queueAddAudio, AudioGroup queueRemoveAudio)
        {
            _ownershipService = ownershipService;
            _commandAttackAudio = commandAttackAudio;
            _queueAddAudio = queueAddAudio;
            _queueRemoveAudio = queueRemoveAudio;
        }

        public FollowController Follow { get; set; }
        public bool HasActiveTargets => _targets.Count > 0;
        public bool IsBusy => _targets.Count > 0 || _sessions.Count > 0;
        public bool ContinuousSelectionActive => _continuousActive;
        public int ActiveTargetCount => _targets.Count;

        /// <summary>
        /// Returns false for an out-of-range index or a null handle; as a side effect it makes sure
        /// the returned target is registered for position tracking.
        /// </summary>
        public bool TryGetActiveTarget(int index, out Handle targetHandle)
        {
            targetHandle = Handle.Null;
            if (index < 0 || index >= _targets.Count)
                return false;
            targetHandle = _targets[index].handle;
            RegisterTargetPosition(targetHandle);
            return !targetHandle.isNull;
        }

        public bool TryGetAttackCommandTarget(out Handle targetHandle, out Vector3 lastKnownTargetPosHint)
        {
            targetHandle = Handle.Null;
            lastKnownTargetPosHint = Vector3.zero;

            var hand = PlayerController.hand;
            return hand != null &&
                   hand.TryGetDistantHoverHandle(out targetHandle, out lastKnownTargetPosHint, out _,
                       IsAttackableCandidate);
        }

        /// <summary>
        /// Accepts factions ordered after PASSIVE in the enum, so PASSIVE and anything before it
        /// can't be targeted.
        /// </summary>
        private static bool IsAttackableCandidate(World.LORRIVEXInstanceRaycastCandidate candidate)
        {
            return candidate.Faction > Faction.PASSIVE;
        }

        /// <summary>
        /// Needs the world, its sight behavior, a hovered attackable target and an attack behavior;
        /// only then does it toggle the hovered target, stop follow sessions and rebalance all
        /// agents over the queue.
        /// </summary>
        public bool TryStartAttackCommand()
        {
            if (World.lorrivex == null || World.lorrivexSightBehavior == null)
                return false;

            if (!TryGetAttackCommandTarget(out var targetHandle, out var lastKnownTargetPosHint))
                return false;

            if (World.lorrivexCommandManager?.GetCommand<LORRIVEXAttackBehavior>() == null)
                return false;

            ToggleTarget(targetHandle, lastKnownTargetPosHint);
            Follow?.StopAvailableFollowSessions();
            Rebalance();
            return true;
        }

        private int FindTarget(Handle targetHandle)
        {
            for (var i = 0; i < _targets.Count; i++)
            {
                if (_targets[i].handle == targetHandle)
                    return i;
            }

            return -1;
        }

        private bool RemoveTarget(Handle targetHandle)
        {
            var index = FindTarget(targetHandle);
            if (index < 0)
                return false;
            _targets.RemoveAt(index);
            UnregisterTargetPosition(targetHandle);
            return true;
        }

        /// <summary>
        /// Picking a queued target removes it with the remove sound; otherwise it is appended. The
        /// add sound is skipped for the first target of a fresh command because StartAttackCommands
        /// plays the command sound then.
        /// </summary>
        private void ToggleTarget(Handle targetHandle, Vector3 lastKnownTargetPosHint)
        {
            var index = FindTarget(targetHandle);
            if (index >= 0)
            {
                _targets.RemoveAt(index);
                UnregisterTargetPosition(targetHandle);
                CommandAudio.Play(_queueRemoveAudio);
                return;
            }

            var wasQueued = _targets.Count > 0;
            _targets.Add(new AttackTarget
            {
                handle = targetHandle,
                lastKnownTargetPosHint = lastKnownTargetPosHint
            });
            RegisterTargetPosition(targetHandle);
            if (wasQueued || _hasStartedCommand)
                CommandAudio.Play(_queueAddAudio);
        }

        /// <summary>
        /// Restarts every attack from scratch: stops all sessions, prunes dead targets, then either
        /// returns agents to following or claims workers and splits them again.
        /// </summary>
        public void Rebalance()
        {
            // Captured before StopAll so callbacks from the commands started below can tell
            // whether ownership has moved on since.
            var generation = _ownershipService.Generation;
            StopAll();
            RemoveInvalidTargets();
            if (_targets.Count == 0)
            {
                _hasStartedCommand = false;
                Follow?.StartFollowingAvailableAgents();
                return;
            }

            Follow?.StopAvailableFollowSessions();
            var claimedAgents = _ownershipService.FindAvailableWorkers(World.lorrivex.instanceCount);
            // No commands are started if the world began shutting down by the time workers were
            // claimed.
            if (World.isShuttingDown)
                return;
            StartAttackCommands(claimedAgents, generation);
        }

        private void StartAttackCommands(Handle[] claimedAgents, int generation)
        {
            var behavior = World.lorrivexCommandManager?.GetCommand<LORRIVEXAttackBehavior>();
            if (behavior == null || claimedAgents == null || claimedAgents.Length == 0)
            {
                Follow?.StartFollowingAvailableAgents();
                return;
            }

            var queuedCount = _targets.Count;
            if (queuedCount == 0)
            {
                Follow?.StartFollowingAvailableAgents();
                return;
            }

            // Agents are split as evenly as possible, with earlier targets taking the remainder: 7
            // agents over 3 targets gives base 2 and remainder 1, so groups of 3, 2 and 2; 2
            // agents over 3 targets gives 1, 1 and 0, and the third target is skipped.
            var baseGroupSize = claimedAgents.Length / queuedCount;
            var remainder = claimedAgents.Length % queuedCount;
            var nextIndex = 0;
            var started = false;

            for (var targetIndex = 0; targetIndex < queuedCount; targetIndex++)
            {
                var groupSize = baseGroupSize + (targetIndex < remainder ? 1 : 0);
                if (groupSize <= 0)
                    continue;

                var attackTarget = _targets[targetIndex];
                // An invalid target is skipped before any agents are copied, so nextIndex does not
                // advance for it.
                if (!World.lorrivex.IsHandleValid(attackTarget.handle))
                    continue;

                var agents = new Handle[groupSize];
                Array.Copy(claimedAgents, nextIndex, agents, 0, groupSize);
                nextIndex += groupSize;

                var command = behavior.CommandAttack(agents, attackTarget.handle, _ownershipService.WorkerTemplateIndex,
                    attackTarget.lastKnownTargetPosHint);
                // Commands that did not become active are not tracked and get no stop callback.
                if (!behavior.IsCommandActive(command))
                    continue;
                _sessions.Add(command);
                // The closure keeps the generation of this start, which OnAttackCommandStopped
                // compares against the current one.
                command.onStopped += () => OnAttackCommandStopped(command, generation);
                started = true;
            }

            if (!started)
            {
                Follow?.StartFollowingAvailableAgents();
                return;
            }
            // The command sound plays once per command run; later starts after reassignment stay
            // silent.
            if (_hasStartedCommand)
                return;

            _hasStartedCommand = true;
            CommandAudio.Play(_commandAttackAudio);
        }

        /// <summary>
        /// Drops the finished session; unless StopAll is running, the ownership generation changed
        /// or the world is shutting down, it removes the target if its handle is no longer valid
        /// and restarts the freed agents on the remaining targets.
        /// </summary>
        private void OnAttackCommandStopped(LORRIVEXAttackBehavior.AttackCommand command, int generation)
        {
            if (command == null)
                return;
            _sessions.Remove(command);
            if (_rebalancing || generation != _ownershipService.Generation || World.isShuttingDown)
                return;

            if (World.lorrivex == null || !World.lorrivex.IsHandleValid(command.targetHandle))
                RemoveTarget(command.targetHandle);

            ReassignFreedAgents(command.FreedAgentHandles, generation);
        }

        /// <summary>
        /// Unlike Rebalance, this splits only the agents freed by one command and leaves other
        /// running sessions alone.
        /// </summary>
        private void ReassignFreedAgents(Handle[] freedAgents, int generation)
        {
            RemoveInvalidTargets();
            if (_targets.Count == 0)
            {
                _hasStartedCommand = false;
                Follow?.StartFollowingAvailableAgents();
                return;
            }

            if (freedAgents == null || freedAgents.Length == 0)
                return;

            StartAttackCommands(freedAgents, generation);
        }

        private void RemoveInvalidTargets()
        {
            // Walks backwards so RemoveAt doesn't shift entries still to be checked; with no world
            // every target is dropped.
            for (var i = _targets.Count - 1; i >= 0; i--)
            {
                var handle = _targets[i].handle;
                if (World.lorrivex == null || !World.lorrivex.IsHandleValid(handle))
                {
                    UnregisterTargetPosition(handle);
                    _targets.RemoveAt(i);
                }
            }
        }

        private void RegisterTargetPosition(Handle targetHandle)
        {
            if (targetHandle.isNull || _positionRegisteredTargets.Contains(targetHandle))
                return;

            if (World.fakeLORRIVEXManager != null && World.fakeLORRIVEXManager.RegisterHandle(targetHandle))
                _positionRegisteredTargets.Add(targetHandle);
        }

        private void UnregisterTargetPosition(Handle targetHandle)
        {
            if (!_positionRegisteredTargets.Remove(targetHandle))
                return;
            World.fakeLORRIVEXManager?.UnregisterHandle(targetHandle);
        }

        /// <summary>
        /// Stops every attack on the behavior, not only this controller's sessions, and clears the
        /// session list without touching the target queue.
        /// </summary>
        public void StopAll()
        {
            var behavior = World.lorrivexCommandManager?.GetCommand<LORRIVEXAttackBehavior>();
            _rebalancing = true;
            behavior?.StopAllAttacks();
            _sessions.Clear();
            _rebalancing = false;
        }

        /// <summary>
        /// Empties the queue and unregisters each target, without restarting follow sessions as
        /// Rebalance would.
        /// </summary>
        public void CancelForExclusiveCommand()
        {
            StopAll();
            _hasStartedCommand = false;
            for (var i = 0; i < _targets.Count; i++)
                UnregisterTargetPosition(_targets[i].handle);
            _targets.Clear();
        }

        /// <summary>
        /// The add or remove mode is fixed by the first target, the processed set is reset, and the
        /// first target is applied at once.
        /// </summary>
        public void BeginContinuousSelection(Handle firstTarget, Vector3 lastKnownTargetPosHint)
        {
            _continuousActive = true;
            _continuousAdds = FindTarget(firstTarget) < 0;
            _continuousProcessed.Clear();
            ApplyContinuousSelection(firstTarget, lastKnownTargetPosHint);
        }

        public void UpdateContinuousSelection()
        {
            if (!_continuousActive)
                return;

            var hand = PlayerController.hand;
            // Each call applies at most one newly hovered handle; the processed set is handed to
            // the lookup together with the attackable filter.
            if (hand == null || !hand.TryGetNextDistantHoverHandle(_continuousProcessed,
                    out var hoverHandle, out var lastKnownTargetPosHint, IsAttackableCandidate))
            {
                return;
            }

            ApplyContinuousSelection(hoverHandle, lastKnownTargetPosHint);
        }

        private void ApplyContinuousSelection(Handle targetHandle, Vector3 lastKnownTargetPosHint)
        {
            // Add returning false means the handle was already handled in this drag.
            if (targetHandle.isNull || !_continuousProcessed.Add(targetHandle))
                return;

            if (_continuousAdds)
            {
                if (FindTarget(targetHandle) < 0)
                {
                    var wasQueued = _targets.Count > 0;
                    _targets.Add(new AttackTarget
                    {
                        handle = targetHandle,
                        lastKnownTargetPosHint = lastKnownTargetPosHint
                    });
                    if (wasQueued || _hasStartedCommand)
                        CommandAudio.Play(_queueAddAudio);
                    // Every added or removed target triggers a full Rebalance, so a drag over
                    // three targets rebalances three times.
                    Rebalance();
                }
            }
            else if (RemoveTarget(targetHandle))
            {
                CommandAudio.Play(_queueRemoveAudio);
                Rebalance();
            }
        }

        public void StopContinuousSelection()
        {
            _continuousActive = false;
            _continuousProcessed.Clear();
        }

        /// <summary>
        /// Unlike CancelForExclusiveCommand, it also clears the registered-position set outright,
        /// forgetting any registration not matched by a queued target.
        /// </summary>
        public void ClearForWorldLoad()
        {
            StopAll();
            for (var i = 0; i < _targets.Count; i++)
                UnregisterTargetPosition(_targets[i].handle);
            _hasStartedCommand = false;
            _targets.Clear();
            _sessions.Clear();
            _positionRegisteredTargets.Clear();
        }
    }
}
