using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Base of the command behaviours that walk a group of creatures to a destination on a flow field and then act there.
    /// A subclass makes its own <see cref="Command"/> type in <see cref="CreateCommand"/> and acts in the arrival hooks.
    /// The walking is the GPU's; each tick reads arrival from the instance manager's matrices. A command's result (fail or
    /// complete) is queued and raised at the end of the tick; the first result wins.
    /// </summary>
    public abstract class LORRIVEXGoToAndAct : MonoBehaviour
    {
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

            internal bool isActive;
            internal bool hasResult;
            internal FailReason? failReason;
            internal bool allArrived;
            internal bool ownsFlowField;
            internal readonly HashSet<Handle> arrivedAgents = new HashSet<Handle>();

            internal void RaiseResult()
            {
                if (failReason.HasValue)
                {
                    onFail?.Invoke(failReason.Value);
                }
                else
                {
                    onComplete?.Invoke();
                }
            }
        }

        private readonly List<Command> _activeCommands = new List<Command>();
        private readonly List<Command> _queuedResults = new List<Command>();

        /// <summary>True while <paramref name="command"/> runs; false for null.</summary>
        public bool IsCommandActive(Command command)
        {
            return command != null && command.isActive;
        }

        /// <summary>Makes a new, empty command of this behaviour's type.</summary>
        protected virtual Command CreateCommand()
        {
            return new Command();
        }

        /// <summary>A command, made through <see cref="CreateCommand"/>, that has already failed for <paramref name="reason"/>.</summary>
        protected Command CreateFailedCommand(FailReason reason)
        {
            Command command = CreateCommand();
            command.hasResult = true;
            command.failReason = reason;
            return command;
        }

        /// <summary>
        /// Starts walking <paramref name="agents"/> to <paramref name="destination"/> on a new flow field, arriving within
        /// <paramref name="goalRadius"/> cells; the command is made through <see cref="CreateCommand"/> and shows
        /// <paramref name="icon"/> over the agents.
        /// </summary>
        protected Command BeginGoTo(Handle[] agents, int groupCount, Vector3 destination, int goalRadius, ScreenIcon icon)
        {
            if (agents == null || agents.Length == 0)
            {
                return CreateFailedCommand(FailReason.CreationFail);
            }

            FloodPathRequest request = World.navManager != null ? World.navManager.RequestFloodPath(destination, goalRadius) : null;
            if (request == null)
            {
                return CreateFailedCommand(FailReason.CreationFail);
            }

            Command command = CreateCommand();
            command.agentHandles = agents;
            command.floodPathRequest = request;
            command.ownsFlowField = true;
            command.isActive = true;
            request.AddToFlowField(agents);
            World.lorrivexUtilities?.SetInstancesScreenIconIndex(agents, icon);
            _activeCommands.Add(command);
            return command;
        }

        /// <summary>Stops <paramref name="command"/> without a result: its agents leave the flow field and lose its icon.</summary>
        protected void StopCommand(Command command)
        {
            if (!IsCommandActive(command))
            {
                return;
            }

            Finish(command);
        }

        /// <summary>
        /// Advances <paramref name="command"/> by one tick: each agent whose matrix puts it at the destination arrives once,
        /// then, when every live agent has arrived, the whole command does. With no live agent left it fails.
        /// </summary>
        protected virtual void TickCommand(Command command)
        {
            if (!IsCommandActive(command) || command.hasResult)
            {
                return;
            }

            bool anyAlive = false;
            bool allArrived = true;
            foreach (Handle agent in command.agentHandles)
            {
                if (World.lorrivex == null || !World.lorrivex.IsHandleValid(agent))
                {
                    continue;
                }

                anyAlive = true;
                if (command.arrivedAgents.Contains(agent))
                {
                    continue;
                }

                if (command.floodPathRequest.HasArrived(agent))
                {
                    command.arrivedAgents.Add(agent);
                    OnAgentReachedDestination(command, agent);
                }
                else
                {
                    allArrived = false;
                }
            }

            if (!anyAlive)
            {
                QueueFail(command, FailReason.Interrupted);
            }
            else if (allArrived && !command.allArrived && !command.hasResult)
            {
                command.allArrived = true;
                OnAllAgentsReachedDestination(command, command.floodPathRequest);
            }
        }

        /// <summary>Fails <paramref name="command"/> for <paramref name="reason"/> unless it already has a result.</summary>
        protected void QueueFail(Command command, FailReason reason)
        {
            QueueResult(command, reason);
        }

        /// <summary>Completes <paramref name="command"/> unless it already has a result; the first result wins.</summary>
        protected void QueueComplete(Command command)
        {
            QueueResult(command, null);
        }

        /// <summary>Moves the destination of <paramref name="command"/> to <paramref name="destination"/>.</summary>
        protected void UpdatePathEnd(Command command, Vector3 destination)
        {
            command?.floodPathRequest?.SetDestination(destination);
        }

        /// <summary>Called when <paramref name="agentHandle"/> of <paramref name="command"/> reaches the destination.</summary>
        protected virtual void OnAgentReachedDestination(Command command, Handle agentHandle)
        {
        }

        /// <summary>Called when every agent of <paramref name="command"/> has reached the destination; completes it.</summary>
        protected virtual void OnAllAgentsReachedDestination(Command command, FloodPathRequest request)
        {
            QueueComplete(command);
        }

        private void Update()
        {
            foreach (Command command in _activeCommands.ToArray())
            {
                if (IsCommandActive(command))
                {
                    TickCommand(command);
                }
            }

            DeliverQueuedResults();
        }

        private void QueueResult(Command command, FailReason? reason)
        {
            if (command == null || command.hasResult)
            {
                return;
            }

            command.hasResult = true;
            command.failReason = reason;
            _queuedResults.Add(command);
        }

        private void DeliverQueuedResults()
        {
            while (_queuedResults.Count > 0)
            {
                Command command = _queuedResults[0];
                _queuedResults.RemoveAt(0);
                if (!IsCommandActive(command))
                {
                    continue;
                }

                Finish(command);
                command.RaiseResult();
            }
        }

        private void Finish(Command command)
        {
            command.isActive = false;
            _activeCommands.Remove(command);
            World.lorrivexUtilities?.SetInstancesScreenIconIndex(command.agentHandles, ScreenIcon.NONE);
            command.floodPathRequest?.RemoveFromFlowField(command.agentHandles);
            if (command.ownsFlowField)
            {
                command.floodPathRequest.Dispose();
            }
        }
    }
}
