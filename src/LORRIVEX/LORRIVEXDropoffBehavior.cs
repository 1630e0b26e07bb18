using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// The command behaviour that walks creatures carrying an item to a place and puts it down there. The carriers leave
    /// their pickup's flow field for the drop-off's; when the drop-off ends they put the item down, or, when the pickup is
    /// kept, go back to the pickup's flow field still carrying it.
    /// </summary>
    public class LORRIVEXDropoffBehavior : LORRIVEXGoToAndAct
    {
        /// <summary>A drop-off order for the carriers of a pickup.</summary>
        public class DropoffCommand : Command
        {
            /// <summary>When set, ending this command leaves the pickup (and the carried item) in place.</summary>
            public bool keepPickupOnCleanup;

            internal LORRIVEXPickupBehavior.PickupCommand pickup;

            /// <summary>Raised on arrival, before the item is put down and before <see cref="Command.onComplete"/>.</summary>
            public event Action onBeforeComplete;

            internal void RaiseBeforeComplete() => onBeforeComplete?.Invoke();
        }

        [SerializeField] private int goalRadius = 1;

        /// <summary>
        /// Walks the carriers of <paramref name="pickup"/> to <paramref name="position"/>, to within
        /// <paramref name="goalRadius"/> cells when set, taking them off <paramref name="flowField"/>, where they walked.
        /// </summary>
        public DropoffCommand CommandDropoff(LORRIVEXPickupBehavior.PickupCommand pickup, Vector3 position, int? goalRadius, FloodPathRequest flowField)
        {
            if (Pickups?.IsCommandActive(pickup) != true || !pickup.isCarrying)
            {
                return (DropoffCommand)CreateFailedCommand(FailReason.CreationFail);
            }

            var command = (DropoffCommand)BeginGoTo(pickup.agentHandles, 1, position, goalRadius ?? this.goalRadius, pickup.pickedUpScreenIcon);
            if (!IsCommandActive(command))
            {
                return command;
            }

            command.pickup = pickup;
            flowField?.RemoveFromFlowField(pickup.agentHandles);
            pickup.floodPathRequest?.RemoveFromFlowField(pickup.agentHandles);
            command.onComplete += () =>
            {
                command.RaiseBeforeComplete();
                Cleanup(command);
            };
            command.onFail += _ => Cleanup(command);
            return command;
        }

        public void StopDropoff(DropoffCommand command)
        {
            if (!IsCommandActive(command))
            {
                return;
            }

            StopCommand(command);
            Cleanup(command);
        }

        /// <summary>Stops <paramref name="command"/> but keeps its pickup running.</summary>
        public void StopDropoffAndKeepPickup(DropoffCommand command)
        {
            if (command != null)
            {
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
                pickup.floodPathRequest.SetDestination(pickup.target.position);
            }

            pickup.floodPathRequest.AddToFlowField(pickup.agentHandles);
            World.lorrivexUtilities?.SetInstancesScreenIconIndex(pickup.agentHandles, pickup.pickedUpScreenIcon);
        }
    }
}
