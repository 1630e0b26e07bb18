/*
 * Sends a group of agents to a LORRIVEXStation and seats each arriving agent in the first free
 * slot, using the go-to-and-act base for pathing. Each tick re-aims the path at the station, and
 * the command fails with NullTarget if the station is missing or disposed. The command completes
 * once every agent holds a slot, or when the base reports that all agents have arrived.
 */
using UnityEngine;

namespace LORRIVEX
{
    public class LORRIVEXStationBehavior : LORRIVEXGoToAndAct
    {
        protected override Command CreateCommand()
        {
            return new StationCommand();
        }

        public StationCommand CommandGoToStation(Handle[] agents, LORRIVEXStation station)
        {
            // A missing or disposed station yields an already failed command instead of starting a
            // path.
            if (station == null || station.IsDisposed)
                return (StationCommand)CreateFailedCommand(FailReason.NullTarget);

            var cmd = (StationCommand)BeginGoTo(
                agents,
                1,
                station.Position,
                1,
                ScreenIcon.DELIVERING);
            cmd.station = station;
            return cmd;
        }

        public void StopGoToStation(StationCommand command)
        {
            StopCommand(command);
        }

        protected override void TickCommand(Command cmd)
        {
            var stationCommand = (StationCommand)cmd;
            if (stationCommand.station == null || stationCommand.station.IsDisposed)
            {
                QueueFail(cmd, FailReason.NullTarget);
                return;
            }

            // Re-aims the path at the station's position every tick before the base logic runs.
            UpdatePathEnd(cmd, stationCommand.station.Position);
            base.TickCommand(cmd);
        }

        protected override void OnAgentReachedDestination(Command cmd, Handle agentHandle)
        {
            var stationCommand = (StationCommand)cmd;
            if (stationCommand.station == null || stationCommand.station.IsDisposed)
            {
                QueueFail(cmd, FailReason.NullTarget);
                return;
            }

            // An agent already seated here only needs its arrival finished.
            if (stationCommand.station.TryGetSlotIndex(agentHandle, out _))
            {
                CompleteAgentArrival(stationCommand, agentHandle);
                return;
            }

            // Slots are tried from 0 upward, and the first AddInstance that succeeds wins. If
            // every slot refuses, the agent stays unseated and the command is not completed here.
            // nextSlotIdx is reset on each arrival and serves only as the loop cursor.
            stationCommand.nextSlotIdx = 0;
            while (stationCommand.nextSlotIdx < stationCommand.station.SlotCount)
            {
                if (stationCommand.station.AddInstance(agentHandle, stationCommand.nextSlotIdx++))
                {
                    CompleteAgentArrival(stationCommand, agentHandle);
                    return;
                }
            }
        }

        protected override void OnAllAgentsReachedDestination(Command cmd, FloodPathRequest request)
        {
            var stationCommand = (StationCommand)cmd;
            if (stationCommand.agentHandles != null)
            {
                for (int i = 0; i < stationCommand.agentHandles.Length; i++)
                {
                    var agentHandle = stationCommand.agentHandles[i];
                    // Invalid handles are skipped, and the command is queued complete afterwards
                    // even if some agents found no slot.
                    if (World.lorrivex != null && World.lorrivex.IsHandleValid(agentHandle))
                    {
                        OnAgentReachedDestination(cmd, agentHandle);
                    }
                }
            }

            QueueComplete(cmd);
        }

        /// <summary>
        /// Takes the seated agent out of the flow field and clears its screen icon.
        /// </summary>
        private void CompleteAgentArrival(StationCommand command, Handle agentHandle)
        {
            var handles = new[] { agentHandle };
            command.floodPathRequest?.RemoveFromFlowField(handles);
            World.lorrivexUtilities?.SetInstancesScreenIconIndex(handles, ScreenIcon.NONE);

            if (AreAllAgentsAssigned(command))
            {
                QueueComplete(command);
            }
        }

        private static bool AreAllAgentsAssigned(StationCommand command)
        {
            // With no station or no agent list there is nothing to wait for, so this counts as all
            // assigned.
            if (command.station == null || command.agentHandles == null)
                return true;

            for (int i = 0; i < command.agentHandles.Length; i++)
            {
                if (!command.station.TryGetSlotIndex(command.agentHandles[i], out _))
                    return false;
            }

            return true;
        }

        public class StationCommand : Command
        {
            public LORRIVEXStation station;
            internal int nextSlotIdx = 0;
        }
    }
}
