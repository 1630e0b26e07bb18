/*
 * Sends idle workers to the stations around a position and keeps one session per station until its
 * work ends. StartNearbyStationCommands adds up the free slots of nearby stations, claims that
 * many available workers and splits them among the stations, opening a session and a worker group
 * for each. When a group reports ready, TryStartPendingCommands issues the go-to-station command;
 * it runs from that callback and from Tick, and only while flow-field slots are free.
 * StopStationSession ends a session when its command fails or completes, its station is disposed
 * or its group is lost, and StopAll ends every session; all of these share the _sessions list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public sealed class StationCommandController
    {
        /// <summary>
        /// State for one station. Once stopping is set, late callbacks and repeated stop calls do
        /// nothing; ready and command track how far the session has progressed.
        /// </summary>
        private sealed class StationSession
        {
            /// <summary>
            /// Set once in StopStationSession and never cleared, so a session cannot be stopped or
            /// started twice.
            /// </summary>
            public bool stopping;
            public bool ready;
            public LORRIVEXStation station;
            /// <summary>
            /// The delegate instance is kept so the same instance can later be removed from
            /// station.onDisposed.
            /// </summary>
            public Action stationDisposedHandler;
            /// <summary>
            /// Set right after the group is created and set again by its ready callback, so
            /// StopStationSession can dispose the group before it becomes ready.
            /// </summary>
            public CommandAgentGroup group;
            /// <summary>
            /// Null until TryStartPendingCommands issues a command. It goes back to null if the
            /// command fails to start, fails or completes.
            /// </summary>
            public LORRIVEXStationBehavior.StationCommand command;
        }

        private readonly CommandOwnershipService _ownershipService;
        private readonly LORRIVEXSmartCombatBehavior _combatBehavior;
        private readonly AudioGroup _commandStationAudio;
        private readonly AudioGroup _commandStopAudio;
        /// <summary>
        /// Radius of the sphere searched for stations around the source position.
        /// </summary>
        private readonly float _maxDistanceFromSourceCommand;
        /// <summary>
        /// Makes the station audio play once per batch of sessions. It is reset when the last
        /// session is removed.
        /// </summary>
        private bool _hasStartedCommand;

        /// <summary>
        /// Optional. It is stopped before workers are claimed, and each stopped session asks it to
        /// resume if idle.
        /// </summary>
        public FollowController Follow { get; set; }

        private readonly List<StationSession> _sessions = new List<StationSession>();
        /// <summary>
        /// Reused buffer that is cleared at the start of every StartNearbyStationCommands call.
        /// </summary>
        private readonly List<LORRIVEXStation> _nearbyStations = new List<LORRIVEXStation>();

        public StationCommandController(
            LORRIVEXSmartCombatBehavior combatBehavior,
            CommandOwnershipService ownershipService,
            AudioGroup commandStationAudio,
            AudioGroup commandStopAudio,
            float maxDistanceFromSourceCommand)
        {
            _combatBehavior = combatBehavior;
            _ownershipService = ownershipService;
            _commandStationAudio = commandStationAudio;
            _commandStopAudio = commandStopAudio;
            _maxDistanceFromSourceCommand = maxDistanceFromSourceCommand;
        }

        public int SessionCount => _sessions.Count;

        /// <summary>
        /// Quick check that requests a single worker. It ignores nearby stations and existing
        /// sessions, so StartNearbyStationCommands can still return false after this returns true.
        /// </summary>
        public bool CanStartStationCommand(LORRIVEXStation sourceStation, int availableAgentCount)
        {
            return sourceStation != null
                && !sourceStation.IsDisposed
                && availableAgentCount > 0
                && World.lorrivexCommandManager?.GetCommand<LORRIVEXStationBehavior>() != null
                && sourceStation.AvailableSlotCount > 0
                && _ownershipService.FindAvailableWorkers(1, null, -1f, IsAvailableForStation).Length > 0;
        }

        /// <summary>
        /// Returns true only when at least one worker went to some station. Returns false when no
        /// station has a free slot, no workers were found, or the world is shutting down.
        /// </summary>
        public bool StartNearbyStationCommands(LORRIVEXStation sourceStation, Vector3 sourcePosition)
        {
            if (sourceStation == null
                || World.lorrivexCommandManager?.GetCommand<LORRIVEXStationBehavior>() == null)
            {
                return false;
            }

            _nearbyStations.Clear();
            LORRIVEXStation.GetStationsInSphere(sourcePosition, _maxDistanceFromSourceCommand, _nearbyStations);
            // The source station is always considered, even when the sphere query leaves it out.
            if (!_nearbyStations.Contains(sourceStation))
            {
                _nearbyStations.Add(sourceStation);
            }

            // First pass counts the workers to request. For example, stations with 3, 0 and 2 free
            // slots, none with a live session, give 5.
            int slotsToFill = 0;
            for (int i = 0; i < _nearbyStations.Count; i++)
            {
                LORRIVEXStation station = _nearbyStations[i];
                int availableSlotCount = station?.AvailableSlotCount ?? 0;
                if (availableSlotCount <= 0 || HasSession(station))
                {
                    continue;
                }

                slotsToFill += availableSlotCount;
            }

            if (slotsToFill == 0)
            {
                return false;
            }

            Follow?.StopFollowing(resetTransformOrientation: false);
            Handle[] availableWorkers = _ownershipService.FindAvailableWorkers(slotsToFill, null, -1f, IsAvailableForStation);
            // Checked after the worker query. On shutdown no sessions are created, but Follow has
            // already been stopped.
            if (World.isShuttingDown)
            {
                return false;
            }

            int assignedWorkers = 0;
            // Second pass gives out workers in list order until they run out. For example, if 5
            // were requested but only 4 returned, a 3-slot station gets 3 and the next 2-slot
            // station gets 1. Later stations get none, and the HasSession check also skips any
            // station listed twice.
            for (int i = 0; i < _nearbyStations.Count && assignedWorkers < availableWorkers.Length; i++)
            {
                LORRIVEXStation station = _nearbyStations[i];
                int availableSlotCount = station?.AvailableSlotCount ?? 0;
                if (availableSlotCount <= 0 || HasSession(station))
                {
                    continue;
                }

                StationSession session = new StationSession
                {
                    station = station
                };
                session.stationDisposedHandler = () => OnStationDisposed(session);
                // The session is listed before its group is created, so a stop during creation or
                // a later callback can find it and remove it.
                _sessions.Add(session);
                station.onDisposed += session.stationDisposedHandler;

                // At least 1, because the loop condition keeps workers in hand and the slot count
                // is positive here.
                Handle[] selectedWorkers = new Handle[Mathf.Min(availableSlotCount, availableWorkers.Length - assignedWorkers)];
                Array.Copy(availableWorkers, assignedWorkers, selectedWorkers, 0, selectedWorkers.Length);
                assignedWorkers += selectedWorkers.Length;

                StartStationCommand(session, selectedWorkers);
            }

            return assignedWorkers > 0;
        }

        /// <summary>
        /// Creates the session's worker group around the station position. Without a live station
        /// or any agents, the session is dropped and no command is issued.
        /// </summary>
        private void StartStationCommand(StationSession session, Handle[] agents)
        {
            LORRIVEXStation station = session?.station;
            if (station == null || station.IsDisposed || agents == null || agents.Length == 0)
            {
                StopStationSession(session, stopCommand: false);
                return;
            }

            CommandAgentGroup group = CommandAgentGroup.CreateWithGhostTarget(
                CommandOwnershipKind.Station,
                agents,
                CommandGeometry.CreateTargetMatrix(station.Position),
                readyGroup =>
                {
                    // Ignores a ready signal that arrives after the session has stopped.
                    if (session.stopping)
                    {
                        return;
                    }

                    session.group = readyGroup;
                    session.ready = true;
                    TryStartPendingCommands();
                },
                () => StopStationSession(session, stopCommand: true),
                countsTowardWorkerAvailability: true);
            session.group = group;
            // If the session stopped while the group was being created, its stop may have found no
            // group to dispose, so the group is disposed here.
            if (session.stopping)
            {
                group.Dispose();
            }
        }

        /// <summary>
        /// Retries sessions that are waiting for a flow-field slot or whose command failed to
        /// start.
        /// </summary>
        public void Tick()
        {
            TryStartPendingCommands();
        }

        private void TryStartPendingCommands()
        {
            LORRIVEXStationBehavior stationBehavior = World.lorrivexCommandManager?.GetCommand<LORRIVEXStationBehavior>();
            if (stationBehavior == null || World.navManager == null)
            {
                return;
            }

            for (int i = 0; i < _sessions.Count; i++)
            {
                // Ends the whole pass once no flow-field slot is free. The remaining sessions wait
                // for a later Tick.
                if (!World.navManager.HasAvailableFlowFieldSlot)
                {
                    return;
                }

                StationSession session = _sessions[i];
                if (session.stopping || !session.ready || session.command != null)
                {
                    continue;
                }

                LORRIVEXStation station = session.station;
                if (station == null || station.IsDisposed || session.group == null || session.group.AgentCount == 0)
                {
                    StopStationSession(session, false);
                    // StopStationSession removed this entry from _sessions, so the index steps
                    // back to visit the entry that moved into its place.
                    i--;
                    continue;
                }

                Handle[] agents = session.group.GetAgentSnapshot();
                session.command = stationBehavior.CommandGoToStation(agents, station);
                // A command that is inactive or has no flood path request is withdrawn. The
                // session stays ready with no command, so the next pass tries again.
                if (!stationBehavior.IsCommandActive(session.command) || session.command.floodPathRequest == null)
                {
                    stationBehavior.StopGoToStation(session.command);
                    session.command = null;
                    continue;
                }

                if (!_hasStartedCommand)
                {
                    _hasStartedCommand = true;
                    CommandAudio.Play(_commandStationAudio);
                }
                World.lorrivexUtilities?.SetInstancesScreenIconIndex(agents, ScreenIcon.DELIVERING);
                // Captured so each handler clears session.command only if it still holds this
                // command. The stop passes false because the command has already ended.
                LORRIVEXStationBehavior.StationCommand startedCommand = session.command;
                startedCommand.onFail += (_) =>
                {
                    if (session.command == startedCommand)
                    {
                        session.command = null;
                    }
                    StopStationSession(session, stopCommand: false);
                };
                startedCommand.onComplete += () =>
                {
                    if (session.command == startedCommand)
                    {
                        session.command = null;
                    }
                    StopStationSession(session, stopCommand: false);
                };
            }
        }

        /// <summary>
        /// Looks for a live session on the station. Stopping sessions do not count.
        /// </summary>
        private bool HasSession(LORRIVEXStation station)
        {
            for (int i = 0; i < _sessions.Count; i++)
            {
                StationSession session = _sessions[i];
                if (!session.stopping && session.station == station)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsAvailableForStation(Handle handle)
        {
            // If no station manager exists, the comparison `null != true` holds and every worker
            // counts as available.
            return World.lorrivexStationManager?.IsHandleAssignedToStation(handle) != true;
        }

        private void OnStationDisposed(StationSession session)
        {
            if (session == null || session.stopping)
            {
                return;
            }

            // The station is gone, so any active command is stopped as well.
            StopStationSession(session, true);
        }

        /// <summary>
        /// Only the first call for a session has any effect. The stopping flag is set first, so
        /// callbacks set off by later steps, such as disposing the group, return at once.
        /// </summary>
        private void StopStationSession(StationSession session, bool stopCommand)
        {
            if (session == null || session.stopping)
            {
                return;
            }

            session.stopping = true;
            _sessions.Remove(session);
            if (_sessions.Count == 0)
            {
                _hasStartedCommand = false;
            }

            if (session.station != null && session.stationDisposedHandler != null)
            {
                session.station.onDisposed -= session.stationDisposedHandler;
                session.stationDisposedHandler = null;
            }

            if (_combatBehavior != null && session.group != null)
            {
                _combatBehavior.StopAttacking(session.group.Ownership);
            }

            LORRIVEXStationBehavior stationBehavior = World.lorrivexCommandManager?.GetCommand<LORRIVEXStationBehavior>();
            // stopCommand is false when the command already finished or failed on its own.
            if (stopCommand && session.command != null && stationBehavior != null && stationBehavior.IsCommandActive(session.command))
            {
                stationBehavior.StopGoToStation(session.command);
            }

            session.group?.Dispose();
            Follow?.ResumeFollowingIfIdle();
        }

        public void StopAll()
        {
            // Works on a copy, because each stop removes its session from _sessions.
            StationSession[] sessions = _sessions.ToArray();
            for (int i = 0; i < sessions.Length; i++)
            {
                StopStationSession(sessions[i], stopCommand: true);
            }
            _sessions.Clear();
            _hasStartedCommand = false;
        }

        /// <summary>
        /// Ends every session through StopAll.
        /// </summary>
        public void ClearForWorldLoad()
        {
            StopAll();
        }
    }
}
