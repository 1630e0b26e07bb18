using System;

namespace LORRIVEX
{
    /// <summary>
    /// Makes the children that no other command holds follow the player on a flow field, and hands groups between
    /// following and the other commands.
    /// </summary>
    public class FollowController
    {
        private const string IssueTitle = "Command mode: the command service, children following the player, attack commands, hover outlines and HUD markers";

        /// <summary>True while children follow the player.</summary>
        public bool IsFollowing { get; private set; }

        /// <summary>The flow field that the following children walk on.</summary>
        public FloodPathRequest FollowFlowFieldRequest { get; private set; }

        public bool HasFollowSession(CommandAgentGroup group)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Makes <paramref name="agents"/> (or the agents of <paramref name="group"/>) follow the player.</summary>
        public void StartFollowingAgents(Handle[] agents, FloodPathRequest flowField, CommandAgentGroup group)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void StartFollowingAvailableAgents()
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void StopAvailableFollowSessions()
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void SuspendFollowing()
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Lets the agents of <paramref name="group"/>, who carry an item, follow on <paramref name="carryFlowField"/>.</summary>
        public void AdoptCarryingAgents(CommandAgentGroup group, FloodPathRequest carryFlowField)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Stops <paramref name="group"/> following; <paramref name="addToFollowQueue"/> rejoins later.</summary>
        public void StopFollowingAgents(CommandAgentGroup group, CommandAgentGroup addToFollowQueue = null)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void StopFollowing(bool resetTransformOrientation)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void ResumeFollowingIfIdle()
        {
            throw new NotImplementedException(IssueTitle);
        }
    }
}
