using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Base of the command behaviours that walk a group of creatures to a destination on a flow field and then act there.
    /// A subclass makes its own <see cref="Command"/> type in <see cref="CreateCommand"/> and acts in the arrival hooks.
    /// </summary>
    public abstract class LORRIVEXGoToAndAct : MonoBehaviour
    {
        private const string IssueTitle = "Command mode: send children to stations such as beds and seats";

        /// <summary>Why a command failed.</summary>
        public enum FailReason
        {
            NullTarget,
            Interrupted,
            CreationFail,
            RestartRequired,
        }

        /// <summary>One go-to order for a group of agents.</summary>
        public class Command
        {
            public Handle[] agentHandles;
            public FloodPathRequest floodPathRequest;

            public event Action<FailReason> onFail;
            public event Action onComplete;
        }

        /// <summary>True while <paramref name="command"/> runs; false for null.</summary>
        public bool IsCommandActive(Command command)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Makes a new, empty command of this behaviour's type.</summary>
        protected virtual Command CreateCommand()
        {
            return new Command();
        }

        /// <summary>A command, made through <see cref="CreateCommand"/>, that has already failed for <paramref name="reason"/>.</summary>
        protected Command CreateFailedCommand(FailReason reason)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>
        /// Starts walking <paramref name="agents"/> to <paramref name="destination"/>; the command is made through
        /// <see cref="CreateCommand"/> and shows <paramref name="icon"/> over the agents.
        /// </summary>
        protected Command BeginGoTo(Handle[] agents, int groupCount, Vector3 destination, int goalRadius, ScreenIcon icon)
        {
            throw new NotImplementedException(IssueTitle);
        }

        protected void StopCommand(Command command)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Advances <paramref name="command"/> by one tick.</summary>
        protected virtual void TickCommand(Command command)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Fails <paramref name="command"/> for <paramref name="reason"/> unless it already has a result.</summary>
        protected void QueueFail(Command command, FailReason reason)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Completes <paramref name="command"/> unless it already has a result; the first result wins.</summary>
        protected void QueueComplete(Command command)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Moves the destination of <paramref name="command"/> to <paramref name="destination"/>.</summary>
        protected void UpdatePathEnd(Command command, Vector3 destination)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Called when <paramref name="agentHandle"/> of <paramref name="command"/> reaches the destination.</summary>
        protected virtual void OnAgentReachedDestination(Command command, Handle agentHandle)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Called when every agent of <paramref name="command"/> has reached the destination.</summary>
        protected virtual void OnAllAgentsReachedDestination(Command command, FloodPathRequest request)
        {
            throw new NotImplementedException(IssueTitle);
        }
    }
}
