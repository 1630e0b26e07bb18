/*
 * Sends the carriers of an active, carrying pickup to a position through the base class's go-to
 * flow. Completion raises onBeforeComplete and then Cleanup. Failure and StopDropoff also end in
 * Cleanup. keepPickupOnCleanup decides whether Cleanup ends the pickup or returns the carriers to
 * it.
 */
using System;
using UnityEngine;

namespace LORRIVEX
{
    public class LORRIVEXDropoffBehavior : LORRIVEXGoToAndAct
    {
        public class DropoffCommand : Command
        {
            public bool keepPickupOnCleanup;

            internal LORRIVEXPickupBehavior.PickupCommand pickup;

            /// <summary>Raised on arrival, before the item is put down and before <see cref="Command.onComplete"/>.</summary>
            public event Action onBeforeComplete;

            internal void RaiseBeforeComplete() => onBeforeComplete?.Invoke();
        }

        /// <summary>
        /// Used when the caller passes no goal radius.
        /// </summary>
        [SerializeField] private int goalRadius = 1;

        /// <summary><paramref name="flowField"/> is the one the carriers walked on; they are taken off it.</summary>
        public DropoffCommand CommandDropoff(LORRIVEXPickupBehavior.PickupCommand pickup, Vector3 position, int? goalRadius, FloodPathRequest flowField)
        {
            // Also fails when no pickup behaviour is found, since the null-conditional result is
            // then null rather than true.
            if (Pickups?.IsCommandActive(pickup) != true || !pickup.isCarrying)
            {
                return (DropoffCommand)CreateFailedCommand(FailReason.CreationFail);
            }

            // The cast holds because CreateCommand is overridden to build a DropoffCommand; the 1
            // is the group count.
            var command = (DropoffCommand)BeginGoTo(pickup.agentHandles, 1, position, goalRadius ?? this.goalRadius, pickup.pickedUpScreenIcon);
            if (!IsCommandActive(command))
            {
                return command;
            }

            command.pickup = pickup;
            // BeginGoTo already added the carriers to the new field, so removing them from the
            // caller's field and the pickup's field leaves only the new one steering them.
            flowField?.RemoveFromFlowField(pickup.agentHandles);
            pickup.floodPathRequest?.RemoveFromFlowField(pickup.agentHandles);
            command.onComplete += () =>
            {
                command.RaiseBeforeComplete();
                Cleanup(command);
            };
            // Failure skips onBeforeComplete but still runs Cleanup.
            command.onFail += _ => Cleanup(command);
            return command;
        }

        public void StopDropoff(DropoffCommand command)
        {
            if (!IsCommandActive(command))
            {
                return;
            }

            // StopCommand finishes without raising onComplete or onFail, so Cleanup has to be
            // called here.
            StopCommand(command);
            Cleanup(command);
        }

        public void StopDropoffAndKeepPickup(DropoffCommand command)
        {
            if (command != null)
            {
                // Set before stopping so that Cleanup sees it.
                command.keepPickupOnCleanup = true;
            }

            StopDropoff(command);
        }

        protected override Command CreateCommand()
        {
            return new DropoffCommand();
        }

        private static LORRIVEXPickupBehavior Pickups => World.lorrivexCommandManager?.GetCommand<LORRIVEXPickupBehavior>();

        /// <summary>Puts the item down, or hands the carriers back to their pickup, which now leads to where the item is.</summary>
        private static void Cleanup(DropoffCommand command)
        {
            LORRIVEXPickupBehavior.PickupCommand pickup = command.pickup;
            LORRIVEXPickupBehavior pickups = Pickups;
            // Nothing is done once the pickup has ended elsewhere.
            if (pickups == null || !pickups.IsCommandActive(pickup))
            {
                return;
            }

            if (!command.keepPickupOnCleanup)
            {
                pickups.StopPickup(pickup);
                return;
            }

            if (pickup.target != null)
            {
                // Without a target, the pickup's flow field keeps its previous destination.
                pickup.floodPathRequest.SetDestination(pickup.target.position);
            }

            pickup.floodPathRequest.AddToFlowField(pickup.agentHandles);
            World.lorrivexUtilities?.SetInstancesScreenIconIndex(pickup.agentHandles, pickup.pickedUpScreenIcon);
        }
    }
}
