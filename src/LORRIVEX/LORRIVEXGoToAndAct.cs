/*
 * Base for behaviours that walk a group of agents to a point and report one result. BeginGoTo
 * requests a flood-path flow field, adds the agents to it and lists the command. Each Update ticks
 * every active command: agents are marked as they arrive, a failure is queued when no agent is
 * valid, and completion is queued once every valid agent has arrived. Queued results are delivered
 * at the end of the same Update. Each command is finished (icons cleared, agents removed, owned
 * field disposed) before its event is raised.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public abstract class LORRIVEXGoToAndAct : MonoBehaviour
    {
        public enum FailReason
        {
            NullTarget,
            Interrupted,
            CreationFail,
            RestartRequired,
        }

        public class Command
        {
            public Handle[] agentHandles;
            public FloodPathRequest floodPathRequest;

            public event Action<FailReason> onFail;
            public event Action onComplete;

            internal bool isActive;
            internal bool hasResult;
            /// <summary>
            /// Null means success; it is set together with hasResult, so each command gets at most
            /// one result.
            /// </summary>
            internal FailReason? failReason;
            /// <summary>
            /// Latches so OnAllAgentsReachedDestination runs once, even when an override does not
            /// queue a result.
            /// </summary>
            internal bool allArrived;
            /// <summary>
            /// Finish disposes only owned fields; BeginGoTo sets this on every command it
            /// activates.
            /// </summary>
            internal bool ownsFlowField;
            /// <summary>
            /// Lets each agent be reported to OnAgentReachedDestination only once.
            /// </summary>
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

        public bool IsCommandActive(Command command)
        {
            return command != null && command.isActive;
        }

        protected virtual Command CreateCommand()
        {
            return new Command();
        }

        /// <summary>
        /// Returned inactive with a result set but never queued, so no event ever fires for it.
        /// </summary>
        protected Command CreateFailedCommand(FailReason reason)
        {
            Command command = CreateCommand();
            command.hasResult = true;
            command.failReason = reason;
            return command;
        }

        protected Command BeginGoTo(Handle[] agents, int groupCount, Vector3 destination, int goalRadius, ScreenIcon icon)
        {
            if (agents == null || agents.Length == 0)
            {
                return CreateFailedCommand(FailReason.CreationFail);
            }

            // Fails when there is no nav manager or no request comes back; nothing has been
            // changed at that point.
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

        protected void StopCommand(Command command)
        {
            if (!IsCommandActive(command))
            {
                return;
            }

            Finish(command);
        }

        protected virtual void TickCommand(Command command)
        {
            // A command whose result is already queued is not ticked again before delivery.
            if (!IsCommandActive(command) || command.hasResult)
            {
                return;
            }

            bool anyAlive = false;
            bool allArrived = true;
            foreach (Handle agent in command.agentHandles)
            {
                // Invalid agents are skipped and do not block arrival; for example, with 3 agents,
                // 1 deleted and 2 arrived, all count as arrived.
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

            // Checked first because allArrived stays true when every agent is invalid, and that
            // case must fail rather than complete.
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

        protected void QueueFail(Command command, FailReason reason)
        {
            QueueResult(command, reason);
        }

        protected void QueueComplete(Command command)
        {
            QueueResult(command, null);
        }

        protected void UpdatePathEnd(Command command, Vector3 destination)
        {
            command?.floodPathRequest?.SetDestination(destination);
        }

        protected virtual void OnAgentReachedDestination(Command command, Handle agentHandle)
        {
        }

        protected virtual void OnAllAgentsReachedDestination(Command command, FloodPathRequest request)
        {
            QueueComplete(command);
        }

        private void Update()
        {
            // Iterates a copy because ticks and hooks may change the list.
            foreach (Command command in _activeCommands.ToArray())
            {
                if (IsCommandActive(command))
                {
                    TickCommand(command);
                }
            }

            // Runs after all ticks, so result events fire outside the tick loop.
            DeliverQueuedResults();
        }

        private void QueueResult(Command command, FailReason? reason)
        {
            // The first result wins, and later calls are ignored.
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
                // Takes results front-first; handlers may queue more, and this loop delivers those
                // too.
                Command command = _queuedResults[0];
                _queuedResults.RemoveAt(0);
                // A command stopped after queueing is dropped without any event.
                if (!IsCommandActive(command))
                {
                    continue;
                }

                // Finish runs before RaiseResult so the icon reset and flow-field removal cannot
                // undo icons or fields that handlers set, as the dropoff cleanup does.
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
                // floodPathRequest is non-null whenever ownsFlowField is set, because both are
                // assigned together in BeginGoTo.
                command.floodPathRequest.Dispose();
            }
        }
    }
}
