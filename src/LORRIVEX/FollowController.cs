/*
 * Makes workers that are free follow the player's possessed instance. One follow session, a
 * CommandAgentGroup led by that handle, owns the followers, whose handles sit in
 * FollowFlowFieldRequest, a flood path aimed at the player. Groups busy carrying keep their own
 * flow fields, which this class only re-aims. Tick prunes emptied carry groups, drops the session
 * when the leader changes, moves every destination to the leader, and recruits new followers
 * unless suspended. EnsureSession makes the session lazily and the flood path once; the flood path
 * outlives released sessions until StopFollowing disposes it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public class FollowController
    {
        private readonly CommandOwnershipService _ownershipService;
        private readonly int _goalRadius;
        /// <summary>
        /// Carry groups mapped to their own flow fields; a value may be null, which the re-aiming
        /// skips.
        /// </summary>
        private readonly Dictionary<CommandAgentGroup, FloodPathRequest> _carrySessions = new Dictionary<CommandAgentGroup, FloodPathRequest>();
        /// <summary>
        /// Reused list so emptied groups can be removed after the dictionary walk, not during it.
        /// </summary>
        private readonly List<CommandAgentGroup> _scratchGroups = new List<CommandAgentGroup>();
        private CommandAgentGroup _session;
        /// <summary>
        /// While set, Tick still re-aims flow fields but recruits nobody.
        /// </summary>
        private bool _suspended;

        // goalRadius is in cells from the player, where the followers count as arrived.
        public FollowController(CommandOwnershipService ownershipService, int goalRadius)
        {
            _ownershipService = ownershipService;
            _goalRadius = goalRadius;
        }

        public bool IsFollowing { get; private set; }

        public FloodPathRequest FollowFlowFieldRequest { get; private set; }

        public bool HasFollowSession(CommandAgentGroup group)
        {
            return group != null && (group == _session || _carrySessions.ContainsKey(group));
        }

        public void Tick()
        {
            // Pruning runs every tick, even when not following.
            PruneStoppedCarrySessions();
            if (!IsFollowing || !TryGetLeader(out Handle leader, out Vector3 leaderPosition))
            {
                return;
            }

            // When the player possesses another handle the session is released; the next
            // recruitment builds one with the new leader.
            if (_session != null && _session.TargetHandle != leader)
            {
                ReleaseSession();
            }

            FollowFlowFieldRequest?.SetDestination(leaderPosition);
            foreach (FloodPathRequest carryFlowField in _carrySessions.Values)
            {
                if (carryFlowField != null && !carryFlowField.IsDisposed)
                {
                    carryFlowField.SetDestination(leaderPosition);
                }
            }

            if (!_suspended)
            {
                AddAvailableAgents();
            }
        }

        public void StartFollowingAgents(Handle[] agents, FloodPathRequest flowField, CommandAgentGroup group)
        {
            IsFollowing = true;
            // With no agents given, the group's current agents are taken.
            agents ??= group?.GetAgentSnapshot();
            if (agents == null || agents.Length == 0 || !EnsureSession())
            {
                return;
            }

            // From a group the agents are transferred into the session; otherwise they count as
            // joined if AddAgents took at least one.
            bool joined = group != null ? group.TransferAgentsTo(_session, agents) : _session.AddAgents(agents).Length > 0;
            if (!joined)
            {
                return;
            }

            // The old flow field lets the agents go only once they have joined, so a failed join
            // leaves them where they were.
            flowField?.RemoveFromFlowField(agents);
            Join(agents);
        }

        public void StartFollowingAvailableAgents()
        {
            IsFollowing = true;
            _suspended = false;
            AddAvailableAgents();
        }

        public void StopAvailableFollowSessions()
        {
            ReleaseSession();
        }

        public void SuspendFollowing()
        {
            _suspended = true;
            // IsFollowing stays true, so carry groups keep being re-aimed;
            // StartFollowingAvailableAgents clears the suspension.
            ReleaseSession();
        }

        public void AdoptCarryingAgents(CommandAgentGroup group, FloodPathRequest carryFlowField)
        {
            if (group == null || group.AgentCount == 0)
            {
                return;
            }

            // A second adoption of the same group replaces its flow field.
            _carrySessions[group] = carryFlowField;
            if (TryGetLeader(out _, out Vector3 leaderPosition))
            {
                // Aimed at once, not at the next Tick, when the leader's position is known.
                carryFlowField?.SetDestination(leaderPosition);
            }
        }

        // addToFollowQueue rejoins later, through StartFollowingAgents or AdoptCarryingAgents, when its owner is done with it.
        public void StopFollowingAgents(CommandAgentGroup group, CommandAgentGroup addToFollowQueue = null)
        {
            if (group == null)
            {
                return;
            }

            if (group == _session)
            {
                ReleaseSession();
            }
            else
            {
                _carrySessions.Remove(group);
            }
        }

        // resetTransformOrientation would also reset the followers' turn, which is the GPU's; the callers pass false.
        public void StopFollowing(bool resetTransformOrientation)
        {
            IsFollowing = false;
            _suspended = false;
            ReleaseSession();
            _carrySessions.Clear();
            // The follow flood path is disposed only here; the next EnsureSession requests a fresh
            // one.
            FollowFlowFieldRequest?.Dispose();
            FollowFlowFieldRequest = null;
        }

        public void ResumeFollowingIfIdle()
        {
            if (!IsFollowing)
            {
                StartFollowingAvailableAgents();
            }
        }

        private void AddAvailableAgents()
        {
            if (!IsFollowing || !TryGetLeader(out _, out _))
            {
                return;
            }

            // IsFollowable filters out handles assigned to a station.
            Handle[] available = _ownershipService.FindAvailableWorkers(int.MaxValue, null, -1f, IsFollowable);
            var newcomers = new List<Handle>(available.Length);
            foreach (Handle handle in available)
            {
                if (_session == null || !_session.Contains(handle))
                {
                    newcomers.Add(handle);
                }
            }

            if (newcomers.Count == 0 || !EnsureSession())
            {
                return;
            }

            // Only the handles AddAgents accepted join the flow field.
            Join(_session.AddAgents(newcomers.ToArray()));
        }

        private bool EnsureSession()
        {
            if (_session != null)
            {
                return true;
            }

            if (!TryGetLeader(out Handle leader, out Vector3 leaderPosition))
            {
                return false;
            }

            if (FollowFlowFieldRequest == null)
            {
                FollowFlowFieldRequest = World.navManager != null ? World.navManager.RequestFloodPath(leaderPosition, _goalRadius) : null;
                if (FollowFlowFieldRequest == null)
                {
                    return false;
                }
            }

            // Declared before Create so the stop callback can capture the group it belongs to.
            CommandAgentGroup session = null;
            session = CommandAgentGroup.Create(
                CommandOwnershipKind.Follow,
                null,
                leader,
                null,
                () => OnSessionStopped(session),
                countsTowardWorkerAvailability: false);
            // A session whose ownership did not start active is not kept, and EnsureSession
            // reports failure.
            if (session.Ownership == null || !session.Ownership.IsActive)
            {
                return false;
            }

            _session = session;
            return true;
        }

        private void Join(Handle[] agents)
        {
            if (agents == null || agents.Length == 0)
            {
                return;
            }

            FollowFlowFieldRequest.AddToFlowField(agents);
            _session.SetScreenIcon(ScreenIcon.FOLLOWING);
        }

        private void ReleaseSession()
        {
            CommandAgentGroup session = _session;
            if (session == null)
            {
                return;
            }

            // _session is cleared before Dispose, so if the stop callback runs during it, it no
            // longer matches and does nothing.
            _session = null;
            Handle[] agents = session.GetAgentSnapshot();
            FollowFlowFieldRequest?.RemoveFromFlowField(agents);
            World.lorrivexUtilities?.SetInstancesScreenIconIndex(agents, ScreenIcon.NONE);
            session.Dispose();
        }

        // A session that stopped on its own (one of its children was deleted) lets its children go and is made again next tick.
        private void OnSessionStopped(CommandAgentGroup session)
        {
            if (session != null && session == _session)
            {
                _session = null;
                // The agents are read from the follow flow field rather than from the stopped
                // session.
                Handle[] agents = FollowFlowFieldRequest?.GetAgents();
                FollowFlowFieldRequest?.RemoveFromFlowField(agents);
                World.lorrivexUtilities?.SetInstancesScreenIconIndex(agents, ScreenIcon.NONE);
            }
        }

        private void PruneStoppedCarrySessions()
        {
            _scratchGroups.Clear();
            foreach (CommandAgentGroup group in _carrySessions.Keys)
            {
                if (group.AgentCount == 0)
                {
                    _scratchGroups.Add(group);
                }
            }

            foreach (CommandAgentGroup group in _scratchGroups)
            {
                _carrySessions.Remove(group);
            }
        }

        private static bool IsFollowable(Handle handle)
        {
            // Compared with != true, so a missing station manager leaves every handle followable.
            return World.lorrivexStationManager?.IsHandleAssignedToStation(handle) != true;
        }

        private static bool TryGetLeader(out Handle leader, out Vector3 position)
        {
            // Without a player controller the leader is Handle.Null, and whether that has a
            // position is up to TryGetInstancePosition.
            leader = World.playerController != null ? World.playerController.PossessedHandle : Handle.Null;
            position = Vector3.zero;
            return World.lorrivex != null && World.lorrivex.TryGetInstancePosition(leader, out position);
        }
    }
}
