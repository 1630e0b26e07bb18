/*
 * Turns player commands into pickup workers: groups of agents taken from the ownership service
 * that walk to a rigid or an environment prop, carry it, and may deliver it for an attached job
 * such as a manual drop-off or a water-well bucket fill. A claim creates a worker and a
 * CommandAgentGroup. The group's ready callback starts a pickup command. The carry-started event
 * then either starts a drop-off for the job or hands the carriers to the follow controller, and
 * drop-off arrival or completion finishes the pickup and releases the agents to follow or attack.
 * Each event handler captures the worker's assignment number, and each worker records the service
 * generation, so events from an earlier pickup or a reset service are ignored. A separate
 * selection list, with a drag-to-paint mode, picks which rigids the drop-off and water commands
 * act on, and outlines and state-changed listeners are refreshed after each change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX {
    /// <summary>
    /// The Attack and Follow collaborators are optional; every use of them is guarded by a null
    /// check or a null-conditional call.
    /// </summary>
    public sealed class PickupWorkerScheduler {
        /// <summary>
        /// Holds what a worker is sent to: either a rigid (prop fields cleared) or a prop given by
        /// its mesh type and root position; both null means empty. When a prop is lifted and
        /// becomes a rigid, ReplaceWith switches the same instance to rigid form, so every list
        /// holding it sees the change.
        /// </summary>
        private sealed class PrimaryTarget {
            public RigidTransform rigid;
            private EnvironmentMesh propType;
            private Vector3 propPosition;

            public PrimaryTarget(RigidTransform rigid) {
                this.rigid = rigid;
                this.propType = null;
                this.propPosition = Vector3.zero;
            }

            public PrimaryTarget(PropChunkManager.PropCollisionInstance prop) {
                rigid = null;
                propType = prop.prop;
                propPosition = prop.rootPos;
            }

            public bool IsRigid => rigid != null;
            public bool IsProp => propType != null;
            public bool IsEmpty => rigid == null && propType == null;
            /// <summary>
            /// Rigid targets report the rigid's live position; prop targets report the fixed root
            /// position captured at construction.
            /// </summary>
            public Vector3 Position => rigid != null ? rigid.position : propPosition;

            public void ReplaceWith(RigidTransform replacement) {
                rigid = replacement;
                propType = null;
                propPosition = Vector3.zero;
            }

            /// <summary>
            /// Rebuilds a collision instance from the stored fields, flooring the root position to
            /// world cell indices; for a rigid target this gives a null prop in cell (0, 0).
            /// Example: a root of (3.7, 0, -1.2) gives worldX 3 and worldZ -2.
            /// </summary>
            public PropChunkManager.PropCollisionInstance GetProp() =>
                new PropChunkManager.PropCollisionInstance {
                    rootPos = propPosition,
                    worldX = Mathf.FloorToInt(propPosition.x),
                    worldZ = Mathf.FloorToInt(propPosition.z),
                    prop = propType
                };

            /// <summary>
            /// Compares only the floored x and z cells, not the mesh type, so two props whose roots
            /// fall in the same cell count as the same target; a rigid target never matches.
            /// </summary>
            public bool MatchesProp(PropChunkManager.PropCollisionInstance prop) =>
                IsProp && Mathf.FloorToInt(propPosition.x) == prop.worldX && Mathf.FloorToInt(propPosition.z) == prop.worldZ;
        }

        /// <summary>
        /// Mutable state for one agent group working one target. assignment is bumped by each
        /// StartPickup and captured by every event handler, so callbacks from a replaced pickup or
        /// drop-off do nothing. The handler fields keep the exact delegates subscribed so
        /// DetachWorkerEvents can remove them.
        /// </summary>
        private sealed class PickupWorker {
            /// <summary>
            /// Ownership-service generation at creation; IsCurrent rejects the worker once the
            /// service's generation has moved on.
            /// </summary>
            public int creationGeneration;
            public int assignment;
            public int agentCount;
            /// <summary>
            /// Primary while this worker still holds the scheduler's single primary-claim flag;
            /// reset to None when the group becomes ready or the worker stops.
            /// </summary>
            public ClaimKind claim = ClaimKind.None;
            /// <summary>
            /// Set once the agent group reports ready; StartPickup does nothing before that, and
            /// HasPendingClaims counts workers that are not yet ready.
            /// </summary>
            public bool ready;
            /// <summary>
            /// Set first in StopPickupWorker; it makes the stop run once and removes the worker
            /// from every query and assignment check.
            /// </summary>
            public bool stopping;
            /// <summary>
            /// True while the carrying agents are driven by the follow controller instead of a
            /// drop-off; StartDropoff, RestartPickup and FinishPickup stop that following before
            /// taking over.
            /// </summary>
            public bool followingPickup;
            public CommandAgentGroup group;
            public RigidTransform rigid;
            public PrimaryTarget primary;
            public PickupJobHandle job;
            public LORRIVEXPickupBehavior.PickupCommand pickupCommand;
            public LORRIVEXDropoffBehavior.DropoffCommand dropoffCommand;
            public Action carryStartedHandler;
            public Action<LORRIVEXGoToAndAct.FailReason> pickupFailedHandler;
            public Action<RigidTransform> propConvertedHandler;
            public Action<LORRIVEXGoToAndAct.FailReason> dropoffFailedHandler;
            public Action dropoffBeforeCompleteHandler;
            public Action dropoffCompletedHandler;
            /// <summary>
            /// Set by RestartPickup and consumed on the next Tick, so the restart happens there
            /// rather than inside the fail callback that asked for it.
            /// </summary>
            public bool restartPending;
        }

        /// <summary>
        /// One request to create a worker: how many agents, whether it holds the primary-claim
        /// flag, the target, and an optional job attached from the start.
        /// </summary>
        private readonly struct PendingClaim {
            public readonly int agentCount;
            public readonly ClaimKind claim;
            public readonly PrimaryTarget target;
            public readonly PickupJobHandle job;

            public PendingClaim(int agentCount, ClaimKind claim, PrimaryTarget target, PickupJobHandle job) {
                this.agentCount = agentCount;
                this.claim = claim;
                this.target = target;
                this.job = job;
            }
        }

        /// <summary>
        /// Only Primary affects _primaryClaimPending; claims created for jobs use None.
        /// </summary>
        private enum ClaimKind {
            None,
            Primary
        }

        private readonly CommandOwnershipService _ownershipService;
        private readonly CommandVisuals _visuals;
        private readonly AudioGroup _commandStartAudio;
        private readonly AudioGroup _commandStopAudio;
        private readonly AudioGroup _dropOffStartAudio;
        private readonly AudioGroup _selectionAddAudio;
        private readonly AudioGroup _selectionRemoveAudio;
        /// <summary>
        /// Live workers in creation order. StopPickupWorker removes entries, so loops that can stop
        /// workers iterate over a ToArray copy.
        /// </summary>
        private readonly List<PickupWorker> _workers = new List<PickupWorker>();
        /// <summary>
        /// Targets not yet lifted; an entry leaves on carry start, finish or stop, and
        /// TryGetActivePickupTarget exposes them by index.
        /// </summary>
        private readonly List<PrimaryTarget> _activePickupTargets = new List<PrimaryTarget>();
        /// <summary>
        /// _selectedRigids and _selectedRigidSet are kept in step: the list keeps selection order
        /// for iteration and the set answers membership.
        /// </summary>
        private readonly List<RigidTransform> _selectedRigids = new List<RigidTransform>();
        private readonly HashSet<RigidTransform> _selectedRigidSet = new HashSet<RigidTransform>();
        /// <summary>
        /// Rigids already handled during the current drag gesture, so each is toggled at most once
        /// per gesture.
        /// </summary>
        private readonly HashSet<RigidTransform> _continuousProcessed = new HashSet<RigidTransform>();
        /// <summary>
        /// Reused buffers cleared before each use; _jobRigidScratch and _jobHandleScratch are
        /// parallel lists passed together to TryClaimNewWorkersForJobs.
        /// </summary>
        private readonly List<CommandVisuals.PrimaryOutlineEntry> _outlineScratch = new List<CommandVisuals.PrimaryOutlineEntry>();
        private readonly List<RigidTransform> _jobRigidScratch = new List<RigidTransform>();
        private readonly List<PickupJobHandle> _jobHandleScratch = new List<PickupJobHandle>();
        /// <summary>
        /// True from StartPrimaryClaim until that claim's worker becomes ready or stops, or the
        /// claim is rejected.
        /// </summary>
        private bool _primaryClaimPending;
        private bool _continuousActive;
        /// <summary>
        /// Mode of the current drag: true adds rigids, false removes them; fixed by the first
        /// rigid's state.
        /// </summary>
        private bool _continuousAdds;

        public PickupWorkerScheduler(
            CommandOwnershipService ownershipService,
            CommandVisuals visuals,
            AudioGroup commandStartAudio,
            AudioGroup commandStopAudio,
            AudioGroup dropOffStartAudio,
            AudioGroup selectionAddAudio,
            AudioGroup selectionRemoveAudio) {
            _ownershipService = ownershipService;
            _visuals = visuals;
            _commandStartAudio = commandStartAudio;
            _commandStopAudio = commandStopAudio;
            _dropOffStartAudio = dropOffStartAudio;
            _selectionAddAudio = selectionAddAudio;
            _selectionRemoveAudio = selectionRemoveAudio;
        }

        /// <summary>
        /// Raised from a manual drop-off job's OnDelivered after its worker has been finished and
        /// released.
        /// </summary>
        public event Action onManualDropoffCompleted;

        /// <summary>
        /// When set and it has active targets, released agents go to its rebalance instead of the
        /// follow controller.
        /// </summary>
        public AttackCommandController Attack { get; set; }
        public FollowController Follow { get; set; }
        public event Action onStateChanged;
        public bool PrimaryClaimPending => _primaryClaimPending;
        public int AvailableWorkerCount => _ownershipService.AvailableWorkerCount;
        public int SelectedCount => _selectedRigids.Count;
        public int ActivePickupTargetCount => _activePickupTargets.Count;
        /// <summary>
        /// Taken from the first non-stopping worker, in list order, whose job is a manual drop-off;
        /// null when there is none.
        /// </summary>
        public Vector3? ActiveDropoffHudPosition => FindActiveJobHudPosition(manualDropoff: true);
        public Vector3? ActiveWaterCollectionTargetPosition => FindActiveJobHudPosition(manualDropoff: false);
        public bool ContinuousSelectionActive => _continuousActive;
        /// <summary>
        /// Returns the live set itself, so holders see later selection changes.
        /// </summary>
        public ICollection<RigidTransform> SelectedRigids => _selectedRigidSet;

        /// <summary>
        /// index counts into _activePickupTargets in insertion order; an out-of-range index gives
        /// false and a zero position. ActivePickupTargetCount is the bound.
        /// </summary>
        public bool TryGetActivePickupTarget(int index, out Vector3 position) {
            position = Vector3.zero;
            if (index < 0 || index >= _activePickupTargets.Count) {
                return false;
            }
            position = _activePickupTargets[index].Position;
            return true;
        }

        /// <summary>
        /// Mirrors the branches of TryTogglePrimaryPickup without side effects. It is true when the
        /// toggle would deselect the rigid or cancel an existing pickup of it, and false when
        /// another worker already holds it. Otherwise it is true only for a non-Blank shape whose
        /// required agent count is positive and fits availableAgentCount. Example: a shape needing
        /// 2 agents with 1 available gives false.
        /// </summary>
        public bool CanTogglePrimaryPickup(RigidTransform rigid, int availableAgentCount) {
            if (rigid == null || rigid.IsCarried) {
                return false;
            }
            if (_selectedRigidSet.Contains(rigid)) {
                return true;
            }

            var pickupBehavior = World.lorrivexCommandManager?.GetCommand<LORRIVEXPickupBehavior>();
            if (pickupBehavior == null) {
                return false;
            }
            if (pickupBehavior.HasActivePickupCommand(rigid)) {
                return true;
            }
            if (IsRigidAssigned(rigid)) {
                return false;
            }

            int required = LORRIVEXPickupBehavior.RequiredAgents(rigid.CommandShape);
            return rigid.CommandShape != LORRIVEXPickupBehavior.CommandShape.Blank &&
                   required > 0 &&
                   availableAgentCount >= required;
        }

        /// <summary>
        /// Same checks for a prop, using the prefab's shape for the agent count; there is no
        /// selection step because props are never put in the selection.
        /// </summary>
        public bool CanTogglePrimaryPickup(PropChunkManager.PropCollisionInstance prop, RigidTransform pickupPrefab, int availableAgentCount) {
            if (pickupPrefab == null || pickupPrefab.CommandShape == LORRIVEXPickupBehavior.CommandShape.Blank) {
                return false;
            }

            var pickupBehavior = World.lorrivexCommandManager?.GetCommand<LORRIVEXPickupBehavior>();
            if (pickupBehavior == null) {
                return false;
            }
            if (pickupBehavior.HasActivePickupCommand(prop)) {
                return true;
            }
            if (IsPropAssigned(prop)) {
                return false;
            }

            int required = LORRIVEXPickupBehavior.RequiredAgents(pickupPrefab.CommandShape);
            return required > 0 && availableAgentCount >= required;
        }

        /// <summary>
        /// Counts a worker whose rigid is set or that still holds the primary claim, so a primary
        /// claim counts even before its group is ready.
        /// </summary>
        public bool HasActivePickup() {
            for (int i = 0; i < _workers.Count; i++) {
                var worker = _workers[i];
                if (worker.stopping) {
                    continue;
                }
                if (worker.rigid != null || worker.claim == ClaimKind.Primary) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A non-stopping worker that is not ready is still gathering its agents.
        /// </summary>
        public bool HasPendingClaims() {
            for (int i = 0; i < _workers.Count; i++) {
                var worker = _workers[i];
                if (!worker.stopping && !worker.ready) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches by reference against each worker whose carriers are currently handed to the
        /// follow controller.
        /// </summary>
        public bool IsFollowingPickupGroup(CommandAgentGroup group) {
            if (group == null) {
                return false;
            }
            for (int i = 0; i < _workers.Count; i++) {
                if (_workers[i].followingPickup && ReferenceEquals(_workers[i].group, group)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drops invalid selection entries, then handles workers whose pickup asked for a restart,
        /// walking backwards so removals keep indices valid. For each request: a vanished target
        /// stops the worker and disposes its group, a target that is already carried finishes the
        /// pickup as Interrupted, and anything else gets a fresh pickup without the start sound.
        /// </summary>
        public void Tick() {
            PruneInvalidSelection();
            for (int i = _workers.Count - 1; i >= 0; i--) {
                var worker = _workers[i];
                if (!worker.restartPending) {
                    continue;
                }

                // Cleared first so each request is handled once; a new RestartRequired failure
                // sets it again.
                worker.restartPending = false;
                var target = worker.primary.rigid;
                if (!IsCurrent(worker)) {
                    continue;
                }
                if (target == null) {
                    StopPickupWorker(worker, disposeBehavior: true);
                }
                else if (target.IsCarried) {
                    // Restored because RestartPickup cleared it, so FinishPickup reports this
                    // rigid to the job and sees it as carried; the assignment number still matches
                    // because RestartPickup does not bump it.
                    worker.rigid = target;
                    FinishPickup(worker, worker.assignment, completed: false, LORRIVEXGoToAndAct.FailReason.Interrupted);
                }
                else {
                    // StartPickup bumps the assignment, so any late event from the failed command
                    // is ignored.
                    StartPickup(worker, worker.primary, suppressStartAudio: true);
                }
            }
        }

        /// <summary>
        /// Removes null entries and rigids whose shape has become Blank, walking backwards so
        /// RemoveAt keeps the unvisited indices valid; outlines and listeners are updated only when
        /// something was removed.
        /// </summary>
        private void PruneInvalidSelection() {
            bool changed = false;
            for (int i = _selectedRigids.Count - 1; i >= 0; i--) {
                var rigid = _selectedRigids[i];
                if (rigid == null || rigid.CommandShape == LORRIVEXPickupBehavior.CommandShape.Blank) {
                    _selectedRigids.RemoveAt(i);
                    _selectedRigidSet.Remove(rigid);
                    changed = true;
                }
            }

            if (!changed) {
                return;
            }

            _visuals.RefreshSelectionOutline(_selectedRigidSet);
            onStateChanged?.Invoke();
        }

        /// <summary>
        /// The predicate is called with the group of each worker handed to follow; that group can
        /// be null after the group stopped while following.
        /// </summary>
        public bool AnyFollowingPickupWithoutSession(Func<CommandAgentGroup, bool> hasFollowSession) {
            for (int i = 0; i < _workers.Count; i++) {
                var worker = _workers[i];
                if (worker.followingPickup && !hasFollowSession(worker.group)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Agents of each worker that was following get their icon set back to CARRYING; the flag
        /// is then cleared on every worker, following or not.
        /// </summary>
        public void ResetFollowingPickupFlags() {
            for (int i = 0; i < _workers.Count; i++) {
                var worker = _workers[i];
                if (worker.followingPickup) {
                    World.lorrivexUtilities?.SetInstancesScreenIconIndex(worker.pickupCommand?.agentHandles, ScreenIcon.CARRYING);
                }
                worker.followingPickup = false;
            }
        }

        /// <summary>
        /// Appends, without clearing results, the rigid of each non-stopping worker that has a
        /// pickup command and no job and whose rigid is not yet carried.
        /// </summary>
        public void CollectUnassignedCarryingRigids(List<RigidTransform> results) {
            for (int i = 0; i < _workers.Count; i++) {
                var worker = _workers[i];
                if (!worker.stopping && worker.job == null && worker.rigid != null && !worker.rigid.IsCarried && worker.pickupCommand != null) {
                    results.Add(worker.rigid);
                }
            }
        }

        /// <summary>
        /// Swaps a carried item for another object; the water-job callbacks pass this method to the
        /// well manager. The first worker holding source whose pickup behavior accepts the swap
        /// gets both its rigid and its primary target replaced, so assignment checks and outlines
        /// follow the new object.
        /// </summary>
        public bool TryReplaceCarriedRigid(RigidTransform source, RigidTransform replacement) {
            if (source == null || replacement == null) {
                return false;
            }

            var pickupBehavior = World.lorrivexCommandManager?.GetCommand<LORRIVEXPickupBehavior>();
            if (pickupBehavior == null) {
                return false;
            }

            for (int i = 0; i < _workers.Count; i++) {
                var worker = _workers[i];
                if (worker.stopping || worker.rigid != source || worker.pickupCommand == null) {
                    continue;
                }
                if (!pickupBehavior.ReplaceCarriedRigid(worker.pickupCommand, source, replacement)) {
                    continue;
                }
                worker.rigid = replacement;
                worker.primary.ReplaceWith(replacement);
                RefreshPrimaryOutline();
                onStateChanged?.Invoke();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Needs the hand's last world hit to be a well that offers both a collection target and a
        /// route target. availableHandCount caps how many buckets are sent: existing workers are
        /// converted first, then unassigned selected empty buckets get new workers. Example: the
        /// well reports 3 and one worker converts, leaving 2; with four selected empty buckets only
        /// the first two in selection order are claimed.
        /// </summary>
        public bool TryStartWaterCollection() {
            var hand = PlayerController.hand;
            var waterWell = World.waterWellLogicManager;
            if (hand == null || waterWell == null || !hand.HasLastWorldHit || hand.LastWorldHit.interactivityData == null) {
                return false;
            }

            var wellData = hand.LastWorldHit.interactivityData;
            if (!waterWell.TryGetWaterCollectionTarget(wellData, out var wellPosition, out int availableHandCount)) {
                return false;
            }
            if (!waterWell.TryGetWaterCollectionRouteTarget(wellData, out var routePosition)) {
                return false;
            }

            bool started = false;
            // A copy, because a conversion whose StartDropoff fails can finish the worker and
            // remove it from _workers.
            var workers = _workers.ToArray();
            for (int i = 0; i < workers.Length && availableHandCount > 0; i++) {
                var worker = workers[i];
                var rigid = worker?.rigid != null ? worker.rigid : worker?.primary?.rigid;
                // With a selection, only workers whose current or target rigid is selected are
                // converted; with no selection every eligible worker is tried.
                if (_selectedRigids.Count > 0 && !_selectedRigidSet.Contains(rigid)) {
                    continue;
                }
                // A failed conversion does not use up a hand.
                if (!TryConvertWorkerToWaterCollection(worker, waterWell, wellData, routePosition, wellPosition)) {
                    continue;
                }

                started = true;
                availableHandCount--;
            }

            _jobRigidScratch.Clear();
            _jobHandleScratch.Clear();
            for (int i = 0; i < _selectedRigids.Count && availableHandCount > 0; i++) {
                var rigid = _selectedRigids[i];
                if (rigid == null || IsRigidAssigned(rigid) || !waterWell.IsEmptyBucket(rigid)) {
                    continue;
                }

                _jobRigidScratch.Add(rigid);
                _jobHandleScratch.Add(CreateWaterCollectionJob(waterWell, wellData, routePosition, wellPosition));
                availableHandCount--;
            }
            if (_jobRigidScratch.Count > 0) {
                // Claims that find too few free agents are dropped; started becomes true if at
                // least one new worker was created.
                started |= TryClaimNewWorkersForJobs(_jobRigidScratch, _jobHandleScratch) > 0;
            }

            if (started) {
                RefreshPrimaryOutline();
                onStateChanged?.Invoke();
            }
            return started;
        }

        /// <summary>
        /// Only a worker with no job whose item is an empty bucket qualifies. A drop-off left
        /// running without a job is stopped with the carry kept before the water job is attached. A
        /// worker already carrying goes straight to StartDropoff, and the job is removed again if
        /// that fails; one not yet carrying keeps walking and OnCarryStarted starts the drop-off
        /// later.
        /// </summary>
        private bool TryConvertWorkerToWaterCollection(PickupWorker worker, WaterWellLogicManager waterWell, LogicData wellData, Vector3 routePosition, Vector3 wellPosition) {
            if (worker.stopping || worker.job != null) {
                return false;
            }

            var rigid = worker.rigid != null ? worker.rigid : worker.primary?.rigid;
            if (!waterWell.IsEmptyBucket(rigid)) {
                return false;
            }

            if (worker.dropoffCommand != null) {
                var dropoffBehavior = World.lorrivexCommandManager?.GetCommand<LORRIVEXDropoffBehavior>();
                if (dropoffBehavior == null) {
                    return false;
                }

                DetachDropoffEvents(worker);
                dropoffBehavior.StopDropoffAndKeepPickup(worker.dropoffCommand);
                worker.dropoffCommand = null;
            }

            worker.job = CreateWaterCollectionJob(waterWell, wellData, routePosition, wellPosition);
            if (worker.pickupCommand != null && worker.pickupCommand.isCarrying && !StartDropoff(worker, worker.assignment)) {
                worker.job = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Agents walk to routePosition while the HUD marks wellPosition. On arrival TryFillBucket
        /// gets TryReplaceCarriedRigid so it can swap the carried bucket; its result goes to
        /// OnJobArrived, where true keeps the agents carrying with the job removed and false
        /// finishes the pickup as delivered.
        /// </summary>
        private PickupJobHandle CreateWaterCollectionJob(WaterWellLogicManager waterWell, LogicData wellData, Vector3 routePosition, Vector3 wellPosition) =>
            new PickupJobHandle {
                IsWaterCollection = true,
                CarryIcon = ScreenIcon.CARRYING,
                DropoffPosition = routePosition,
                HudPosition = wellPosition,
                OnArrived = rigid => waterWell.TryFillBucket(wellData, rigid, (source, replacement) => TryReplaceCarriedRigid(source, replacement))
            };

        /// <summary>
        /// Returns true only when a new primary claim created a worker. Deselecting a selected
        /// rigid and cancelling an existing pickup command on it are also toggles, but they return
        /// false, as do a rigid already held by a worker, a Blank shape and a non-positive agent
        /// count.
        /// </summary>
        public bool TryTogglePrimaryPickup(RigidTransform rigid) {
            if (rigid == null || rigid.IsCarried) {
                return false;
            }

            var pickupBehavior = World.lorrivexCommandManager?.GetCommand<LORRIVEXPickupBehavior>();
            if (pickupBehavior == null) {
                return false;
            }

            if (_selectedRigidSet.Contains(rigid)) {
                RemoveSelectedRigid(rigid, playAudio: true);
                return false;
            }

            if (pickupBehavior.CancelExistingPickupCommand(rigid)) {
                CommandAudio.Play(_commandStopAudio);
                onStateChanged?.Invoke();
                return false;
            }
            if (IsRigidAssigned(rigid)) {
                return false;
            }

            var shape = rigid.CommandShape;
            int required = LORRIVEXPickupBehavior.RequiredAgents(shape);
            if (shape == LORRIVEXPickupBehavior.CommandShape.Blank || required <= 0) {
                return false;
            }

            return StartPrimaryClaim(required, new PrimaryTarget(rigid));
        }

        /// <summary>
        /// Same flow for a prop; the prefab's shape sets the agent count, and StartPrimaryClaim
        /// returns false when that count is not positive.
        /// </summary>
        public bool TryTogglePrimaryPickup(PropChunkManager.PropCollisionInstance prop, RigidTransform pickupPrefab) {
            if (pickupPrefab == null || pickupPrefab.CommandShape == LORRIVEXPickupBehavior.CommandShape.Blank) {
                return false;
            }

            var pickupBehavior = World.lorrivexCommandManager?.GetCommand<LORRIVEXPickupBehavior>();
            if (pickupBehavior == null) {
                return false;
            }

            if (pickupBehavior.CancelExistingPickupCommand(prop)) {
                CommandAudio.Play(_commandStopAudio);
                onStateChanged?.Invoke();
                return false;
            }
            if (IsPropAssigned(prop)) {
                return false;
            }

            int required = LORRIVEXPickupBehavior.RequiredAgents(pickupPrefab.CommandShape);
            return StartPrimaryClaim(required, new PrimaryTarget(prop));
        }


        /// <summary>
        /// Adds or removes one rigid with the matching sound and a selection-outline refresh; no
        /// shape check happens here, so invalid entries are removed later by PruneInvalidSelection.
        /// </summary>
        public void ToggleSelectedRigid(RigidTransform rigid) {
            if (rigid == null) {
                return;
            }
            if (_selectedRigidSet.Contains(rigid)) {
                RemoveSelectedRigid(rigid, playAudio: true);
                return;
            }

            _selectedRigidSet.Add(rigid);
            _selectedRigids.Add(rigid);
            CommandAudio.Play(_selectionAddAudio);
            _visuals.RefreshSelectionOutline(_selectedRigidSet);
            onStateChanged?.Invoke();
        }

        public void RemoveSelectedRigid(RigidTransform rigid, bool playAudio = true) {
            // The set's Remove result doubles as the membership test, so a rigid that is not
            // selected is ignored without sound or notification.
            if (rigid == null || !_selectedRigidSet.Remove(rigid)) {
                return;
            }
            _selectedRigids.Remove(rigid);
            _visuals.SuppressHover(rigid);
            if (playAudio) {
                CommandAudio.Play(_selectionRemoveAudio);
            }
            _visuals.RefreshSelectionOutline(_selectedRigidSet);
            onStateChanged?.Invoke();
        }

        /// <summary>
        /// Plays no sound, and does nothing at all when the selection is already empty.
        /// </summary>
        public void ClearSelectedRigids() {
            if (_selectedRigids.Count == 0) {
                return;
            }
            _selectedRigids.Clear();
            _selectedRigidSet.Clear();
            _visuals.RefreshSelectionOutline(_selectedRigidSet);
            onStateChanged?.Invoke();
        }

        /// <summary>
        /// Sends items to dropoffPosition in two passes. First, each worker with a pickup but no
        /// job, limited to selected rigids when a selection exists, gets a manual drop-off job: one
        /// already carrying starts its drop-off at once, one still walking starts it from
        /// OnCarryStarted. Second, only with a selection, selected rigids that are idle and
        /// pickable get new workers with the same kind of job. Sound and notifications happen only
        /// if something started.
        /// </summary>
        public bool TryStartDropoffCommand(Vector3 dropoffPosition, Vector3 dropoffHudPosition) {
            bool usingSelection = _selectedRigids.Count > 0;
            bool started = false;

            foreach (var worker in _workers.ToArray()) {
                if (worker.stopping || worker.job != null || worker.rigid == null || worker.pickupCommand == null) {
                    continue;
                }
                if (usingSelection && !_selectedRigidSet.Contains(worker.rigid)) {
                    continue;
                }
                worker.job = CreateManualDropoffJob(dropoffPosition, dropoffHudPosition);
                // Set on the command now so the delivering icon shows as soon as the item is
                // lifted, and RefreshPrimaryOutline treats the worker as a drop-off.
                worker.pickupCommand.pickedUpScreenIcon = ScreenIcon.DELIVERING;
                if (worker.pickupCommand.isCarrying) {
                    World.lorrivexUtilities?.SetInstancesScreenIconIndex(worker.pickupCommand.agentHandles, ScreenIcon.DELIVERING);
                    StartDropoff(worker, worker.assignment);
                }
                started = true;
            }

            _jobRigidScratch.Clear();
            _jobHandleScratch.Clear();
            if (usingSelection) {
                for (int i = 0; i < _selectedRigids.Count; i++) {
                    var rigid = _selectedRigids[i];
                    if (rigid == null || rigid.IsCarried || IsRigidAssigned(rigid) || rigid.CommandShape == LORRIVEXPickupBehavior.CommandShape.Blank) {
                        continue;
                    }
                    _jobRigidScratch.Add(rigid);
                    _jobHandleScratch.Add(CreateManualDropoffJob(dropoffPosition, dropoffHudPosition));
                }
                started |= TryClaimNewWorkersForJobs(_jobRigidScratch, _jobHandleScratch) > 0;
            }

            if (!started) {
                return false;
            }
            RefreshPrimaryOutline();
            onStateChanged?.Invoke();
            CommandAudio.Play(_dropOffStartAudio);
            return true;
        }

        /// <summary>
        /// OnArrived always returns false, so OnJobArrived finishes the worker as delivered and
        /// then raises OnDelivered; before that, the well manager gets a chance to dump a bucket at
        /// the drop-off point, with TryReplaceCarriedRigid passed for the swap.
        /// </summary>
        private PickupJobHandle CreateManualDropoffJob(Vector3 dropoffPosition, Vector3 dropoffHudPosition) =>
            new PickupJobHandle {
                IsManualDropoff = true,
                DropoffPosition = dropoffPosition,
                HudPosition = dropoffHudPosition,
                OnArrived = rigid => {
                    World.waterWellLogicManager?.TryDumpBucket(rigid, dropoffPosition, (source, replacement) => TryReplaceCarriedRigid(source, replacement));
                    return false;
                },
                OnDelivered = _ => onManualDropoffCompleted?.Invoke()
            };

        /// <summary>
        /// The first rigid fixes the gesture mode: if it is not selected the drag adds, otherwise
        /// it removes. The processed set is reset and the first rigid is handled at once.
        /// </summary>
        public void BeginContinuousSelection(RigidTransform firstRigid) {
            _continuousActive = true;
            _continuousAdds = !_selectedRigidSet.Contains(firstRigid);
            _continuousProcessed.Clear();
            ApplyContinuousSelection(firstRigid);
        }

        /// <summary>
        /// Called repeatedly while dragging; each call handles at most one new rigid found along
        /// the view ray.
        /// </summary>
        public void UpdateContinuousSelection() {
            if (!_continuousActive) {
                return;
            }
            if (TryGetNextContinuousSelectionRigid(out var rigid)) {
                ApplyContinuousSelection(rigid);
            }
        }

        /// <summary>
        /// Raycasts along the camera's forward direction up to the hand's far distance and takes
        /// the first listed hit that is a rigid with a non-Blank shape not yet handled in this
        /// gesture.
        /// </summary>
        private bool TryGetNextContinuousSelectionRigid(out RigidTransform rigid) {
            rigid = null;
            var hand = PlayerController.hand;
            var camera = hand?.Camera;
            if (camera == null || !World.RaycastAll(camera.transform.position, camera.transform.forward, hand.FarMaxDistance, out var hits)) {
                return false;
            }

            for (int i = 0; i < hits.Count; i++) {
                var hit = hits[i];
                if (hit.rigidId.HasValue && RigidTransform.TryGetById(hit.rigidId.Value, out var hitRigid) &&
                    hitRigid != null && hitRigid.CommandShape != LORRIVEXPickupBehavior.CommandShape.Blank) {
                    if (_continuousProcessed.Contains(hitRigid)) {
                        continue;
                    }
                    rigid = hitRigid;
                    return true;
                }
                // A hit on a block, or one with no CPU collision type, ends the scan, so rigids
                // listed after it are not considered.
                if (hit.blockId.HasValue || !hit.cpuCollisionType.HasValue) {
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// Add returning false means the rigid was already handled in this gesture. Add mode
        /// toggles only unselected rigids and remove mode only selected ones, so a drag never flips
        /// a rigid back.
        /// </summary>
        private void ApplyContinuousSelection(RigidTransform rigid) {
            if (rigid == null || !_continuousProcessed.Add(rigid)) {
                return;
            }

            if (_continuousAdds) {
                if (!_selectedRigidSet.Contains(rigid)) {
                    ToggleSelectedRigid(rigid);
                }
            }
            else if (_selectedRigidSet.Contains(rigid)) {
                ToggleSelectedRigid(rigid);
            }
        }

        public void StopContinuousSelection() {
            _continuousActive = false;
            _continuousProcessed.Clear();
        }

        /// <summary>
        /// Stops the worker without disposing its group, so the agents can be handed on first. When
        /// the attack controller has targets, the group is disposed and Rebalance runs; otherwise
        /// the follow controller receives the group and the group is disposed afterwards.
        /// </summary>
        private void ReleaseWorkerToFollow(PickupWorker worker) {
            var workerGroup = worker?.group;
            StopPickupWorker(worker, disposeBehavior: false);
            if (Attack != null && Attack.HasActiveTargets) {
                workerGroup?.Dispose();
                Attack.Rebalance();
                return;
            }

            Follow?.StartFollowingAgents(null, null, workerGroup);
            workerGroup?.Dispose();
        }

        /// <summary>
        /// Raises the primary-claim flag before creating the worker; CreatePickupWorkers lowers it
        /// through CompletePendingClaim when the claim is rejected, and the worker lowers it when
        /// ready or stopped.
        /// </summary>
        private bool StartPrimaryClaim(int agentCount, PrimaryTarget target) {
            if (agentCount <= 0) {
                return false;
            }
            _primaryClaimPending = true;
            var claims = new List<PendingClaim>(1) { new(agentCount, ClaimKind.Primary, target, null) };
            return CreatePickupWorkers(claims) > 0;
        }

        /// <summary>
        /// Rejects claims with no agents, an empty target or a target already held, then asks the
        /// ownership service for exactly agentCount free agents near the target; a short result or
        /// a world shutdown drops the claim. Rejected claims still release their primary flag. The
        /// return value counts workers whose groups started.
        /// </summary>
        private int CreatePickupWorkers(List<PendingClaim> claims) {
            if (claims == null || claims.Count == 0) {
                return 0;
            }

            int createdCount = 0;
            for (int i = 0; i < claims.Count; i++) {
                var claim = claims[i];
                if (claim.agentCount <= 0 || claim.target.IsEmpty ||
                    (claim.target.IsRigid && IsRigidAssigned(claim.target.rigid)) ||
                    (claim.target.IsProp && IsPropAssigned(claim.target.GetProp()))) {
                    CompletePendingClaim(claim.claim);
                    continue;
                }
                var agents = _ownershipService.FindAvailableWorkers(claim.agentCount, claim.target.Position);
                if (agents.Length != claim.agentCount || World.isShuttingDown) {
                    CompletePendingClaim(claim.claim);
                    continue;
                }

                var worker = new PickupWorker {
                    creationGeneration = _ownershipService.Generation,
                    agentCount = claim.agentCount,
                    claim = claim.claim,
                    primary = claim.target,
                    job = claim.job
                };
                // Registered before the group is built; if the stopped callback runs during
                // creation, StopPickupWorker removes it again instead of leaving a stopped worker
                // in the lists.
                _activePickupTargets.Add(worker.primary);
                _workers.Add(worker);
                // Following is suspended for each created worker; OnPickupWorkerReady and
                // OnPickupWorkerStopped start it again for the agents still available.
                Follow?.SuspendFollowing();
                if (StartPickupWorkerBehavior(worker, agents)) {
                    createdCount++;
                }
                else if (!worker.stopping) {
                    StopPickupWorker(worker, true);
                }
            }

            if (createdCount > 0) {
                RefreshPrimaryOutline();
                onStateChanged?.Invoke();
            }
            return createdCount;
        }

        /// <summary>
        /// Builds the agent group with a ghost target at the target's position; its ready callback
        /// starts the pickup and its stopped callback tears the worker down. The group is stored
        /// before the checks so teardown can reach it. If the worker stopped during creation, or
        /// the group holds a different number of agents than requested, the group is disposed and
        /// false is returned.
        /// </summary>
        private bool StartPickupWorkerBehavior(PickupWorker worker, Handle[] agents) {
            if (!IsCurrent(worker)) {
                return false;
            }

            var workerGroup = CommandAgentGroup.CreateWithGhostTarget(
                CommandOwnershipKind.PickupWorker,
                agents,
                CommandGeometry.CreateTargetMatrix(worker.primary.Position),
                _ => OnPickupWorkerReady(worker),
                () => OnPickupWorkerStopped(worker),
                true);
            worker.group = workerGroup;

            if (worker.stopping) {
                workerGroup.Dispose();
                return false;
            }
            if (workerGroup.AgentCount != worker.agentCount) {
                workerGroup.Dispose();
                if (!worker.stopping) {
                    // disposeBehavior is false because the group was just disposed above.
                    StopPickupWorker(worker, disposeBehavior: false);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Marks the worker ready, releases the primary flag, starts the pickup, and lets the
        /// follow controller take any agents still free.
        /// </summary>
        private void OnPickupWorkerReady(PickupWorker worker) {
            if (!IsCurrent(worker)) {
                return;
            }

            worker.ready = true;
            CompleteWorkerClaim(worker);
            StartPickup(worker, worker.primary);
            Follow?.StartFollowingAvailableAgents();
            onStateChanged?.Invoke();
        }

        /// <summary>
        /// Stops begun by this scheduler are ignored through the stopping flag. While the carriers
        /// are following, only the group reference is dropped and the worker stays listed.
        /// Otherwise the job is cleared before StopPickupWorker so that method does not report the
        /// cancel; it is reported here instead, only when the item is not being carried, with
        /// wasCarrying false.
        /// </summary>
        private void OnPickupWorkerStopped(PickupWorker worker) {
            if (worker.stopping) {
                return;
            }
            if (worker.followingPickup) {
                worker.group = null;
                return;
            }

            var target = worker.primary.rigid;
            var rigid = worker.rigid;
            var job = worker.job;
            CompleteWorkerClaim(worker);
            if (job != null) {
                worker.job = null;
            }
            StopPickupWorker(worker, disposeBehavior: false);
            var cancelledRigid = rigid != null ? rigid : target;
            if (job != null && cancelledRigid != null && !cancelledRigid.IsCarried) {
                job.OnCancelled?.Invoke(cancelledRigid, false);
            }
            Follow?.StartFollowingAvailableAgents();
            onStateChanged?.Invoke();
        }

        /// <summary>
        /// Clearing worker.claim makes a second call harmless, since CompletePendingClaim ignores
        /// None.
        /// </summary>
        private void CompleteWorkerClaim(PickupWorker worker) {
            CompletePendingClaim(worker.claim);
            worker.claim = ClaimKind.None;
        }

        private void CompletePendingClaim(ClaimKind claim) {
            if (claim == ClaimKind.Primary) {
                _primaryClaimPending = false;
            }
        }

        /// <summary>
        /// A changed ownership generation or a started stop turns every later callback for this
        /// worker into a no-op.
        /// </summary>
        private bool IsCurrent(PickupWorker worker) =>
            worker != null && !worker.stopping && worker.creationGeneration == _ownershipService.Generation;

        /// <summary>
        /// Also needs the event's assignment number to match and the worker to still hold a rigid,
        /// pickup command or primary target; once FinishPickup clears all three, late events from
        /// that assignment do nothing.
        /// </summary>
        private bool IsAssignmentCurrent(PickupWorker worker, int assignment) =>
            IsCurrent(worker) && worker.assignment == assignment && (worker.rigid != null || worker.pickupCommand != null || worker.primary != null);

        /// <summary>
        /// Starts a pickup only for a ready, current worker with no rigid, pickup or drop-off yet.
        /// Each failure after the assignment bump goes through FinishPickup with the new number, so
        /// the worker is released and any job is cancelled.
        /// </summary>
        private void StartPickup(PickupWorker worker, PrimaryTarget target, bool suppressStartAudio = false) {
            if (!IsCurrent(worker) || !worker.ready) {
                return;
            }
            if (worker.rigid != null || worker.pickupCommand != null || worker.dropoffCommand != null) {
                return;
            }

            // New assignment number: the handlers created below capture it, and events carrying an
            // older number are ignored.
            worker.assignment++;
            int assignment = worker.assignment;
            worker.rigid = target.rigid;
            RefreshPrimaryOutline();

            var targetPosition = target.Position;
            // A prop target is lifted through its mesh type's pickup prefab; a missing prefab
            // fails the pickup as NullTarget.
            var pickupPrefab = target.rigid != null ? target.rigid : target.GetProp().prop?.pickupRigidPrefab;
            if (pickupPrefab == null) {
                FinishPickup(worker, assignment, completed: false, LORRIVEXGoToAndAct.FailReason.NullTarget);
                return;
            }

            // Job workers show the job's carry icon; plain pickups show CARRYING.
            var carryIcon = worker.job != null ? worker.job.CarryIcon : ScreenIcon.CARRYING;
            if (!worker.group.ChangeTarget(CommandGeometry.CreateTargetMatrix(targetPosition))) {
                FinishPickup(worker, assignment, completed: false, LORRIVEXGoToAndAct.FailReason.Interrupted);
                return;
            }

            var pickupBehavior = World.lorrivexCommandManager?.GetCommand<LORRIVEXPickupBehavior>();
            if (pickupBehavior == null) {
                FinishPickup(worker, assignment, completed: false, LORRIVEXGoToAndAct.FailReason.CreationFail);
                return;
            }

            var agentHandles = worker.group.GetAgentSnapshot();
            var pickup = target.IsRigid
                ? pickupBehavior.CommandPickup(agentHandles, target.rigid, carryIcon)
                : pickupBehavior.CommandPickup(agentHandles, target.GetProp(), pickupPrefab, carryIcon);
            // Stored even if inactive; FinishPickup's StopWorkerCommands only stops commands the
            // behavior still reports active.
            worker.pickupCommand = pickup;
            if (!pickupBehavior.IsCommandActive(pickup)) {
                FinishPickup(worker, assignment, completed: false, LORRIVEXGoToAndAct.FailReason.CreationFail);
                return;
            }

            // The delegates are kept on the worker so DetachWorkerEvents can unsubscribe exactly
            // these instances.
            worker.carryStartedHandler = () => OnCarryStarted(worker, assignment);
            worker.pickupFailedHandler = reason => FinishPickup(worker, assignment, completed: false, reason);
            worker.propConvertedHandler = converted => OnPropConverted(worker, assignment, converted);
            pickup.onCarryStarted += worker.carryStartedHandler;
            pickup.onFail += worker.pickupFailedHandler;
            pickup.onPropConverted += worker.propConvertedHandler;
            // No start sound for Tick restarts or for pickups that carry a job.
            if (!suppressStartAudio && worker.job == null) {
                CommandAudio.Play(_commandStartAudio);
            }
            onStateChanged?.Invoke();
        }

        /// <summary>
        /// Once the prop has become a real rigid, both the worker's rigid and the shared primary
        /// target switch to it, so IsRigidAssigned, outlines and later jobs refer to the rigid.
        /// </summary>
        private void OnPropConverted(PickupWorker worker, int assignment, RigidTransform rigid) {
            if (!IsCurrent(worker) || worker.assignment != assignment || rigid == null) {
                return;
            }
            worker.rigid = rigid;
            worker.primary.ReplaceWith(rigid);
            RefreshPrimaryOutline();
            onStateChanged?.Invoke();
        }

        /// <summary>
        /// The target leaves the pending-pickup markers once lifted. With a job the drop-off starts
        /// at once; without one, if the follow controller is following, the carriers are handed to
        /// it; otherwise the agents just keep carrying.
        /// </summary>
        private void OnCarryStarted(PickupWorker worker, int assignment) {
            if (!IsAssignmentCurrent(worker, assignment)) {
                return;
            }

            _activePickupTargets.Remove(worker.primary);
            if (worker.job != null) {
                StartDropoff(worker, assignment);
                return;
            }
            if (Follow != null && Follow.IsFollowing) {
                worker.followingPickup = true;
                TransferCarryingPickupToFollow(worker, assignment);
            }
        }

        /// <summary>
        /// The follow controller adopts the group's agents together with the pickup command's flood
        /// path request, only while the assignment is current and the worker is still marked as
        /// following.
        /// </summary>
        private void TransferCarryingPickupToFollow(PickupWorker worker, int assignment) {
            var carryFlowField = worker.pickupCommand?.floodPathRequest;
            if (!IsAssignmentCurrent(worker, assignment) || !worker.followingPickup) {
                return;
            }
            Follow?.AdoptCarryingAgents(worker.group, carryFlowField);
        }

        /// <summary>
        /// Needs a current assignment and a job. Carriers handed to follow are taken back first,
        /// and the follow controller's flow field replaces the pickup's. Exactly one completion
        /// route is wired: with OnArrived the job runs on onBeforeComplete through OnJobArrived,
        /// otherwise OnJobDelivered runs on onComplete. Failures go through FinishPickup with their
        /// reason.
        /// </summary>
        private bool StartDropoff(PickupWorker worker, int assignment) {
            if (!IsAssignmentCurrent(worker, assignment)) {
                return false;
            }
            if (worker.job == null) {
                return false;
            }

            var dropoffPosition = worker.job.DropoffPosition;
            var dropoffGoalRadius = worker.job.DropoffGoalRadius;
            var pickupFlowField = worker.pickupCommand?.floodPathRequest;
            if (worker.followingPickup) {
                pickupFlowField = Follow?.FollowFlowFieldRequest;
                // The group is passed as addToFollowQueue, and followingPickup is cleared so
                // FinishPickup does not stop following a second time.
                Follow?.StopFollowingAgents(worker.group, addToFollowQueue: worker.group);
                worker.followingPickup = false;
            }

            var dropoffBehavior = World.lorrivexCommandManager?.GetCommand<LORRIVEXDropoffBehavior>();
            if (dropoffBehavior == null) {
                FinishPickup(worker, assignment, completed: false, LORRIVEXGoToAndAct.FailReason.CreationFail);
                return false;
            }

            var dropoff = dropoffBehavior.CommandDropoff(worker.pickupCommand, dropoffPosition, dropoffGoalRadius, pickupFlowField);
            worker.dropoffCommand = dropoff;
            if (!dropoffBehavior.IsCommandActive(dropoff)) {
                FinishPickup(worker, assignment, completed: false, LORRIVEXGoToAndAct.FailReason.CreationFail);
                return false;
            }

            worker.dropoffFailedHandler = reason => FinishPickup(worker, assignment, completed: false, reason);
            bool hasArrivalHandler = worker.job.OnArrived != null;
            worker.dropoffBeforeCompleteHandler = hasArrivalHandler ? () => OnJobArrived(worker, assignment) : null;
            worker.dropoffCompletedHandler = hasArrivalHandler ? null : () => OnJobDelivered(worker, assignment);
            dropoff.onFail += worker.dropoffFailedHandler;
            if (worker.dropoffBeforeCompleteHandler != null) {
                dropoff.onBeforeComplete += worker.dropoffBeforeCompleteHandler;
            }
            if (worker.dropoffCompletedHandler != null) {
                dropoff.onComplete += worker.dropoffCompletedHandler;
            }

            // Icon and outline change only when the job's icon differs from the one already shown.
            var jobIcon = worker.job.CarryIcon;
            bool iconChanged = worker.pickupCommand.pickedUpScreenIcon != jobIcon;
            if (iconChanged) {
                worker.pickupCommand.pickedUpScreenIcon = jobIcon;
                World.lorrivexUtilities?.SetInstancesScreenIconIndex(worker.pickupCommand.agentHandles, jobIcon);
            }

            if (iconChanged) {
                RefreshPrimaryOutline();
            }
            onStateChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Runs before the drop-off completes. If OnArrived returns true the agents keep the item:
        /// the drop-off keeps the pickup on cleanup, its events and the job are removed, and the
        /// icon returns to CARRYING, leaving a plain carrying worker. If it returns false the
        /// drop-off is detached and cleared before FinishPickup, so StopWorkerCommands does not
        /// stop the drop-off that is completing, and OnDelivered runs after the worker is released.
        /// </summary>
        private void OnJobArrived(PickupWorker worker, int assignment) {
            if (!IsAssignmentCurrent(worker, assignment) || worker.job?.OnArrived == null) {
                return;
            }

            var job = worker.job;
            var rigid = worker.rigid;
            if (job.OnArrived(rigid)) {
                worker.dropoffCommand.keepPickupOnCleanup = true;
                DetachDropoffEvents(worker);
                worker.dropoffCommand = null;
                worker.job = null;
                worker.pickupCommand.pickedUpScreenIcon = ScreenIcon.CARRYING;
                World.lorrivexUtilities?.SetInstancesScreenIconIndex(worker.pickupCommand.agentHandles, ScreenIcon.CARRYING);
                RefreshPrimaryOutline();
                onStateChanged?.Invoke();
                return;
            }

            DetachDropoffEvents(worker);
            worker.dropoffCommand = null;
            FinishPickup(worker, assignment, completed: true, null);
            job.OnDelivered?.Invoke(rigid);
        }

        /// <summary>
        /// Route for jobs without OnArrived: job and rigid are read before FinishPickup clears
        /// them, then OnDelivered receives the rigid.
        /// </summary>
        private void OnJobDelivered(PickupWorker worker, int assignment) {
            if (!IsAssignmentCurrent(worker, assignment) || worker.job == null) {
                return;
            }

            var job = worker.job;
            var rigid = worker.rigid;
            FinishPickup(worker, assignment, completed: true, null);
            job.OnDelivered?.Invoke(rigid);
        }

        /// <summary>
        /// Ends the current assignment. A RestartRequired failure on an item not yet lifted becomes
        /// a deferred restart instead. Otherwise following is stopped, events and commands are
        /// detached, all per-assignment fields are cleared, a failed job gets OnCancelled, and the
        /// agents are released to attack or follow.
        /// </summary>
        private void FinishPickup(PickupWorker worker, int assignment, bool completed, LORRIVEXGoToAndAct.FailReason? reason) {
            if (!IsAssignmentCurrent(worker, assignment)) {
                return;
            }

            if (!completed && reason == LORRIVEXGoToAndAct.FailReason.RestartRequired && worker.rigid != null && !worker.rigid.IsCarried) {
                RestartPickup(worker);
                return;
            }

            var rigid = worker.rigid;
            var job = worker.job;
            // True when the job failed while the item was in the agents' hands.
            bool wasCarrying = !completed && job != null && rigid != null && rigid.IsCarried;
            if (worker.followingPickup) {
                Follow?.StopFollowingAgents(worker.group);
            }
            DetachWorkerEvents(worker);
            StopWorkerCommands(worker);
            worker.dropoffCommand = null;
            worker.pickupCommand = null;
            worker.rigid = null;
            _activePickupTargets.Remove(worker.primary);
            worker.primary = null;
            worker.followingPickup = false;
            worker.job = null;
            RefreshPrimaryOutline();
            onStateChanged?.Invoke();
            // Runs after the state is cleared, so code in OnCancelled sees the worker without this
            // job.
            if (!completed && job != null) {
                job.OnCancelled?.Invoke(rigid, wasCarrying);
            }
            // After a carried cancel the worker is checked again, since code in OnCancelled may
            // have changed it; it is released only if it is still current and holds no rigid.
            if (wasCarrying) {
                if (IsCurrent(worker) && worker.rigid == null) {
                    ReleaseWorkerToFollow(worker);
                }
                return;
            }
            ReleaseWorkerToFollow(worker);
        }

        /// <summary>
        /// Clears the pickup and drop-off but keeps primary target, assignment, group and job, then
        /// flags the worker for Tick, which decides whether to start over, finish or stop.
        /// </summary>
        private void RestartPickup(PickupWorker worker) {
            if (worker.followingPickup) {
                Follow?.StopFollowingAgents(worker.group, addToFollowQueue: worker.group);
            }
            DetachWorkerEvents(worker);
            StopWorkerCommands(worker);
            worker.dropoffCommand = null;
            worker.pickupCommand = null;
            worker.rigid = null;
            worker.followingPickup = false;
            worker.restartPending = true;
            RefreshPrimaryOutline();
            onStateChanged?.Invoke();
        }

        /// <summary>
        /// Unsubscribes the stored pickup delegates from the current pickup command and the
        /// drop-off delegates through DetachDropoffEvents, then forgets them; it reaches the
        /// commands through the worker's fields, so it must run before those are nulled.
        /// </summary>
        private void DetachWorkerEvents(PickupWorker worker) {
            if (worker.pickupCommand != null) {
                if (worker.carryStartedHandler != null) {
                    worker.pickupCommand.onCarryStarted -= worker.carryStartedHandler;
                }
                if (worker.pickupFailedHandler != null) {
                    worker.pickupCommand.onFail -= worker.pickupFailedHandler;
                }
                if (worker.propConvertedHandler != null) {
                    worker.pickupCommand.onPropConverted -= worker.propConvertedHandler;
                }
            }
            DetachDropoffEvents(worker);
            worker.carryStartedHandler = null;
            worker.pickupFailedHandler = null;
            worker.propConvertedHandler = null;
        }

        /// <summary>
        /// The delegate fields are cleared even when no drop-off command is set.
        /// </summary>
        private static void DetachDropoffEvents(PickupWorker worker) {
            if (worker.dropoffCommand != null) {
                if (worker.dropoffFailedHandler != null) {
                    worker.dropoffCommand.onFail -= worker.dropoffFailedHandler;
                }
                if (worker.dropoffBeforeCompleteHandler != null) {
                    worker.dropoffCommand.onBeforeComplete -= worker.dropoffBeforeCompleteHandler;
                }
                if (worker.dropoffCompletedHandler != null) {
                    worker.dropoffCommand.onComplete -= worker.dropoffCompletedHandler;
                }
            }
            worker.dropoffFailedHandler = null;
            worker.dropoffBeforeCompleteHandler = null;
            worker.dropoffCompletedHandler = null;
        }

        /// <summary>
        /// Stops only commands the behaviors still report active, so finished or never-started
        /// commands are left alone.
        /// </summary>
        private static void StopWorkerCommands(PickupWorker worker) {
            var commandManager = World.lorrivexCommandManager;
            var dropoffBehavior = commandManager?.GetCommand<LORRIVEXDropoffBehavior>();
            var pickupBehavior = commandManager?.GetCommand<LORRIVEXPickupBehavior>();
            if (dropoffBehavior?.IsCommandActive(worker.dropoffCommand) == true) {
                dropoffBehavior.StopDropoff(worker.dropoffCommand);
            }
            if (pickupBehavior?.IsCommandActive(worker.pickupCommand) == true) {
                pickupBehavior.StopPickup(worker.pickupCommand);
            }
        }

        /// <summary>
        /// Final teardown, run at most once per worker through the stopping flag. The job is taken
        /// and cleared first, then claim, events, commands, target marker and list entry are
        /// removed and listeners notified. The group is disposed only when asked, because
        /// ReleaseWorkerToFollow hands it on first. The job's OnCancelled runs last, told whether
        /// the item was held.
        /// </summary>
        private void StopPickupWorker(PickupWorker worker, bool disposeBehavior) {
            if (worker.stopping) {
                return;
            }

            worker.stopping = true;
            var job = worker.job;
            // Falls back to the primary target so a cancel before the pickup started still names
            // the item.
            var rigid = worker.rigid != null ? worker.rigid : worker.primary?.rigid;
            bool wasCarrying = rigid != null && rigid.IsCarried;
            worker.job = null;
            CompleteWorkerClaim(worker);
            DetachWorkerEvents(worker);
            StopWorkerCommands(worker);
            _activePickupTargets.Remove(worker.primary);
            worker.primary = null;
            _workers.Remove(worker);
            RefreshPrimaryOutline();
            onStateChanged?.Invoke();
            if (disposeBehavior) {
                worker.group?.Dispose();
            }
            job?.OnCancelled?.Invoke(rigid, wasCarrying);
        }

        /// <summary>
        /// Iterates over a copy because each stop removes its worker from _workers.
        /// </summary>
        public void StopAllPickupWorkers() {
            var workers = _workers.ToArray();
            for (int i = 0; i < workers.Length; i++) {
                StopPickupWorker(workers[i], disposeBehavior: true);
            }
            _workers.Clear();
        }

        /// <summary>
        /// Workers not carrying anything are stopped outright. Carrying workers keep their load:
        /// any drop-off is stopped with the carry kept, the icon reverts to CARRYING, the job is
        /// cancelled with wasCarrying true and removed, and the worker is marked as following;
        /// StartFollowSessionsForCarryingWorkers does the handover to the follow controller.
        /// </summary>
        public void PrepareCarryingWorkersForFollow() {
            foreach (var worker in _workers.ToArray()) {
                if (worker.pickupCommand == null || !worker.pickupCommand.isCarrying) {
                    StopPickupWorker(worker, disposeBehavior: true);
                    continue;
                }

                if (worker.dropoffCommand != null) {
                    var dropoffBehavior = World.lorrivexCommandManager?.GetCommand<LORRIVEXDropoffBehavior>();
                    DetachDropoffEvents(worker);
                    dropoffBehavior?.StopDropoffAndKeepPickup(worker.dropoffCommand);
                    worker.dropoffCommand = null;
                }
                worker.pickupCommand.pickedUpScreenIcon = ScreenIcon.CARRYING;
                World.lorrivexUtilities?.SetInstancesScreenIconIndex(worker.pickupCommand.agentHandles, ScreenIcon.CARRYING);
                worker.job?.OnCancelled?.Invoke(worker.rigid, true);
                worker.job = null;
                worker.followingPickup = true;
            }

            RefreshPrimaryOutline();
            onStateChanged?.Invoke();
        }

        /// <summary>
        /// A negative or NaN distance does nothing. Each carrying worker with at least one agent
        /// within maxDistance of worldPosition is stopped and its group disposed, but only the
        /// agents in range are added to startledHandles, without duplicates. Example: a three-agent
        /// worker with one agent in range adds that one handle yet is stopped as a whole.
        /// </summary>
        public void DropCarryingWorkersWithinDistance(Vector3 worldPosition, float maxDistance, List<Handle> startledHandles) {
            if (startledHandles == null || maxDistance < 0f || float.IsNaN(maxDistance)) {
                return;
            }

            foreach (var worker in _workers.ToArray()) {
                var agentHandles = worker.pickupCommand?.agentHandles;
                if (worker.stopping || worker.pickupCommand == null || !worker.pickupCommand.isCarrying || agentHandles == null) {
                    continue;
                }

                bool nearbyAgentFound = false;
                for (int i = 0; i < agentHandles.Length; i++) {
                    var handle = agentHandles[i];
                    if (!_ownershipService.IsHandleWithinDistance(handle, worldPosition, maxDistance)) {
                        continue;
                    }

                    nearbyAgentFound = true;
                    if (!startledHandles.Contains(handle)) {
                        startledHandles.Add(handle);
                    }
                }

                if (!nearbyAgentFound) {
                    continue;
                }
                StopPickupWorker(worker, disposeBehavior: true);
            }
        }

        /// <summary>
        /// For each worker marked as following whose group has no follow session yet, hands the
        /// carriers to the follow controller under the worker's current assignment.
        /// </summary>
        public void StartFollowSessionsForCarryingWorkers() {
            for (int i = 0; i < _workers.Count; i++) {
                var worker = _workers[i];
                if (!worker.followingPickup || Follow?.HasFollowSession(worker.group) == true) {
                    continue;
                }
                TransferCarryingPickupToFollow(worker, worker.assignment);
            }
        }

        /// <summary>
        /// Attaches a job to a worker already assigned to material that has no job and no drop-off.
        /// A worker already carrying shows the job icon and starts its drop-off now; one still
        /// walking gets the icon on its command and starts the drop-off from OnCarryStarted.
        /// </summary>
        public bool TryAttachJobToActiveWorker(RigidTransform material, PickupJobHandle job) {
            if (material == null || job == null) {
                return false;
            }

            var worker = FindAttachableWorker(material);
            if (worker == null) {
                return false;
            }

            worker.job = job;
            worker.pickupCommand.pickedUpScreenIcon = job.CarryIcon;
            if (worker.pickupCommand.isCarrying) {
                World.lorrivexUtilities?.SetInstancesScreenIconIndex(worker.pickupCommand.agentHandles, job.CarryIcon);
            }
            RefreshPrimaryOutline();
            if (worker.pickupCommand.isCarrying) {
                StartDropoff(worker, worker.assignment);
            }
            return true;
        }

        /// <summary>
        /// All-or-nothing check: a null material, one held by a worker that cannot take a job, or
        /// one with no agent requirement fails it. Materials an active worker can take cost
        /// nothing; the rest add up their required agents, which are subtracted from
        /// availableAgentCount only on success. Example: one attachable material, one needing 2 and
        /// one needing 3, with 6 available, returns true and leaves 1.
        /// </summary>
        public bool CanAssignCompleteJob(IReadOnlyList<RigidTransform> materials, ref int availableAgentCount) {
            if (materials == null) {
                return false;
            }

            int requiredAgentCount = 0;
            for (int i = 0; i < materials.Count; i++) {
                var material = materials[i];
                if (material == null) {
                    return false;
                }
                if (FindAttachableWorker(material) != null) {
                    continue;
                }
                if (IsRigidAssigned(material)) {
                    return false;
                }
                int required = LORRIVEXPickupBehavior.RequiredAgents(material.CommandShape);
                if (required <= 0) {
                    return false;
                }
                requiredAgentCount += required;
            }

            if (requiredAgentCount > availableAgentCount) {
                return false;
            }
            availableAgentCount -= requiredAgentCount;
            return true;
        }

        /// <summary>
        /// First non-stopping worker whose rigid is material and that has a pickup command but no
        /// job or drop-off.
        /// </summary>
        private PickupWorker FindAttachableWorker(RigidTransform material) {
            for (int i = 0; i < _workers.Count; i++) {
                var worker = _workers[i];
                if (!worker.stopping && worker.job == null && worker.dropoffCommand == null &&
                    worker.rigid == material && worker.pickupCommand != null) {
                    return worker;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches the current rigid or the primary target's rigid, so a worker still gathering its
        /// group already holds its target.
        /// </summary>
        private bool IsRigidAssigned(RigidTransform rigid) {
            for (int i = 0; i < _workers.Count; i++) {
                var worker = _workers[i];
                if (!worker.stopping && (worker.rigid == rigid || worker.primary?.rigid == rigid)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Prop identity is the floored cell used by MatchesProp.
        /// </summary>
        private bool IsPropAssigned(PropChunkManager.PropCollisionInstance prop) {
            for (int i = 0; i < _workers.Count; i++) {
                var worker = _workers[i];
                if (!worker.stopping && worker.primary != null && worker.primary.MatchesProp(prop)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// materials and jobs are parallel: job i goes to the worker for material i. Mismatched or
        /// empty lists claim nothing, and null pairs are skipped. Claims use ClaimKind.None so they
        /// never touch the primary flag; the result is the number of workers whose groups started.
        /// </summary>
        public int TryClaimNewWorkersForJobs(IReadOnlyList<RigidTransform> materials, IReadOnlyList<PickupJobHandle> jobs) {
            if (materials == null || jobs == null || materials.Count != jobs.Count || materials.Count == 0) {
                return 0;
            }

            var claims = new List<PendingClaim>(materials.Count);
            for (int i = 0; i < materials.Count; i++) {
                var material = materials[i];
                var job = jobs[i];
                if (material == null || job == null) {
                    continue;
                }
                claims.Add(new PendingClaim(
                    LORRIVEXPickupBehavior.RequiredAgents(material.CommandShape),
                    ClaimKind.None,
                    new PrimaryTarget(material),
                    job));
            }
            return CreatePickupWorkers(claims);
        }

        /// <summary>
        /// The job is cleared from each worker before it ends, so neither FinishPickup nor
        /// StopPickupWorker calls this job's OnCancelled. Workers holding a rigid are finished with
        /// the given reason and released; workers without one are stopped and their groups
        /// disposed.
        /// </summary>
        public void CancelWorkersForJob(PickupJobHandle job, LORRIVEXGoToAndAct.FailReason reason) {
            if (job == null) {
                return;
            }
            foreach (var worker in _workers.ToArray()) {
                if (!ReferenceEquals(worker.job, job)) {
                    continue;
                }
                var material = worker.rigid;
                worker.job = null;
                if (material != null) {
                    FinishPickup(worker, worker.assignment, completed: false, reason);
                }
                else {
                    StopPickupWorker(worker, disposeBehavior: true);
                }
            }
        }

        /// <summary>
        /// Removes the job reference from its workers without stopping their commands or raising
        /// any job callback.
        /// </summary>
        public void DetachJob(PickupJobHandle job) {
            if (job == null) {
                return;
            }
            for (int i = 0; i < _workers.Count; i++) {
                if (ReferenceEquals(_workers[i].job, job)) {
                    _workers[i].job = null;
                }
            }
        }

        /// <summary>
        /// Returns the HUD position of the first non-stopping worker, in list order, whose job
        /// matches the requested kind.
        /// </summary>
        private Vector3? FindActiveJobHudPosition(bool manualDropoff) {
            for (int i = 0; i < _workers.Count; i++) {
                var worker = _workers[i];
                var job = worker.job;
                if (worker.stopping || job == null || (manualDropoff ? !job.IsManualDropoff : !job.IsWaterCollection)) {
                    continue;
                }
                return job.HudPosition;
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the outline set from rigid primary targets only, so prop targets stay
        /// unoutlined until converted. A job supplies its own outline kind; without one, a drop-off
        /// command or the DELIVERING icon gives Dropoff, otherwise Primary.
        /// </summary>
        private void RefreshPrimaryOutline() {
            _outlineScratch.Clear();
            for (int i = 0; i < _workers.Count; i++) {
                var worker = _workers[i];
                if (worker.stopping || worker.primary == null) {
                    continue;
                }

                var rigid = worker.primary.rigid;
                if (rigid == null) {
                    continue;
                }

                var transform = rigid.transform;
                if (transform == null) {
                    continue;
                }

                var kind = worker.job != null ? worker.job.OutlineKind :
                    worker.dropoffCommand != null || (worker.pickupCommand != null && worker.pickupCommand.pickedUpScreenIcon == ScreenIcon.DELIVERING) ?
                    CommandVisuals.PrimaryOutlineKind.Dropoff : CommandVisuals.PrimaryOutlineKind.Primary;
                _outlineScratch.Add(new CommandVisuals.PrimaryOutlineEntry(transform, kind));
            }
            _visuals.RefreshPrimaryOutline(_outlineScratch);
        }

        /// <summary>
        /// Stops every worker with its group disposed, empties the selection, ends any drag gesture
        /// and notifies listeners.
        /// </summary>
        public void ClearForWorldLoad() {
            _primaryClaimPending = false;
            StopAllPickupWorkers();
            ClearSelectedRigids();
            StopContinuousSelection();
            onStateChanged?.Invoke();
        }
    }
}
