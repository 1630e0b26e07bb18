using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Makes the children that no other command holds follow the player on a flow field, and hands groups between
    /// following and the other commands. The available children follow in one <see cref="CommandAgentGroup"/> session that
    /// looks at the player and walks on <see cref="FollowFlowFieldRequest"/>; groups that carry an item follow on their own
    /// flow field. Each tick moves the flow fields' end to the player and takes in the children that became available.
    /// </summary>
    public class FollowController
    {
        private readonly CommandOwnershipService _ownershipService;
        private readonly int _goalRadius;
        private readonly Dictionary<CommandAgentGroup, FloodPathRequest> _carrySessions = new Dictionary<CommandAgentGroup, FloodPathRequest>();
        private readonly List<CommandAgentGroup> _scratchGroups = new List<CommandAgentGroup>();
        private CommandAgentGroup _session;
        private bool _suspended;

        /// <param name="goalRadius">How many cells from the player the followers count as arrived.</param>
        public FollowController(CommandOwnershipService ownershipService, int goalRadius)
        {
            _ownershipService = ownershipService;
            _goalRadius = goalRadius;
        }

        /// <summary>True while children follow the player.</summary>
        public bool IsFollowing { get; private set; }

        /// <summary>The flow field that the following children walk on.</summary>
        public FloodPathRequest FollowFlowFieldRequest { get; private set; }

        public bool HasFollowSession(CommandAgentGroup group)
        {
            return group != null && (group == _session || _carrySessions.ContainsKey(group));
        }

        /// <summary>
        /// Moves the flow fields' end to the player and, unless following is suspended, takes in the available children.
        /// </summary>
        public void Tick()
        {
            PruneStoppedCarrySessions();
            if (!IsFollowing || !TryGetLeader(out Handle leader, out Vector3 leaderPosition))
            {
                return;
            }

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

        /// <summary>
        /// Makes <paramref name="agents"/> (or the agents of <paramref name="group"/>, moved out of it) follow the player;
        /// they leave <paramref name="flowField"/>, the flow field they walked on, when it is given.
        /// </summary>
        public void StartFollowingAgents(Handle[] agents, FloodPathRequest flowField, CommandAgentGroup group)
        {
            IsFollowing = true;
            agents ??= group?.GetAgentSnapshot();
            if (agents == null || agents.Length == 0 || !EnsureSession())
            {
                return;
            }

            bool joined = group != null ? group.TransferAgentsTo(_session, agents) : _session.AddAgents(agents).Length > 0;
            if (!joined)
            {
                return;
            }

            flowField?.RemoveFromFlowField(agents);
            Join(agents);
        }

        public void StartFollowingAvailableAgents()
        {
            IsFollowing = true;
            _suspended = false;
            AddAvailableAgents();
        }

        /// <summary>Lets the available children go, so that another command can claim them; following stays on.</summary>
        public void StopAvailableFollowSessions()
        {
            ReleaseSession();
        }

        /// <summary>Lets the available children go and takes in none until following is started again.</summary>
        public void SuspendFollowing()
        {
            _suspended = true;
            ReleaseSession();
        }

        /// <summary>Lets the agents of <paramref name="group"/>, who carry an item, follow on <paramref name="carryFlowField"/>.</summary>
        public void AdoptCarryingAgents(CommandAgentGroup group, FloodPathRequest carryFlowField)
        {
            if (group == null || group.AgentCount == 0)
            {
                return;
            }

            _carrySessions[group] = carryFlowField;
            if (TryGetLeader(out _, out Vector3 leaderPosition))
            {
                carryFlowField?.SetDestination(leaderPosition);
            }
        }

        /// <summary>
        /// Stops <paramref name="group"/> following; <paramref name="addToFollowQueue"/> is the group that rejoins later,
        /// through <see cref="StartFollowingAgents"/> or <see cref="AdoptCarryingAgents"/>, when its owner is done with it.
        /// </summary>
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

        /// <summary>
        /// Turns following off: every follow session ends and the follow flow field is freed.
        /// <paramref name="resetTransformOrientation"/> would also reset the followers' turn, which is the GPU's; the
        /// callers pass false.
        /// </summary>
        public void StopFollowing(bool resetTransformOrientation)
        {
            IsFollowing = false;
            _suspended = false;
            ReleaseSession();
            _carrySessions.Clear();
            FollowFlowFieldRequest?.Dispose();
            FollowFlowFieldRequest = null;
        }

        /// <summary>Starts following again when following is off.</summary>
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

            Join(_session.AddAgents(newcomers.ToArray()));
        }

        /// <summary>Creates the follow flow field and the empty session of the available children when they are missing.</summary>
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

            CommandAgentGroup session = null;
            session = CommandAgentGroup.Create(
                CommandOwnershipKind.Follow,
                null,
                leader,
                null,
                () => OnSessionStopped(session),
                countsTowardWorkerAvailability: false);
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

        /// <summary>Ends the session of the available children.</summary>
        private void ReleaseSession()
        {
            CommandAgentGroup session = _session;
            if (session == null)
            {
                return;
            }

            _session = null;
            Handle[] agents = session.GetAgentSnapshot();
            FollowFlowFieldRequest?.RemoveFromFlowField(agents);
            World.lorrivexUtilities?.SetInstancesScreenIconIndex(agents, ScreenIcon.NONE);
            session.Dispose();
        }

        /// <summary>A session that stopped on its own (one of its children was deleted or locked) is made again next tick.</summary>
        private void OnSessionStopped(CommandAgentGroup session)
        {
            if (session != null && session == _session)
            {
                _session = null;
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
            return World.lorrivexStationManager?.IsHandleAssignedToStation(handle) != true;
        }

        /// <summary>The player's body, which the children follow, and where it stands.</summary>
        private static bool TryGetLeader(out Handle leader, out Vector3 position)
        {
            leader = World.playerController != null ? World.playerController.PossessedHandle : Handle.Null;
            Matrix4x4? matrix = World.lorrivex != null ? World.lorrivex.GetInstanceMatrixImmediate(leader) : null;
            position = matrix.HasValue ? (Vector3)matrix.Value.GetColumn(3) : Vector3.zero;
            return matrix.HasValue;
        }
    }
}
