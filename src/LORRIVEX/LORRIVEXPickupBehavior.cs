using System;

namespace LORRIVEX
{
    /// <summary>
    /// The command behaviour that walks a group of creatures to an item (a rigid or a prop), lifts it and carries it.
    /// </summary>
    public class LORRIVEXPickupBehavior : LORRIVEXGoToAndAct
    {
        private const string IssueTitle = "Command mode: children carry items (pickup workers), deliver them, and fetch water";

        /// <summary>How an item is carried, which fixes how many creatures it takes; Blank items cannot be commanded.</summary>
        public enum CommandShape
        {
            Blank,
        }

        /// <summary>A pickup order: walk to the item, then carry it.</summary>
        public class PickupCommand : Command
        {
            /// <summary>True once the agents hold the item.</summary>
            public bool isCarrying;

            /// <summary>The screen icon the agents show while they carry the item.</summary>
            public ScreenIcon pickedUpScreenIcon;

            public event Action onCarryStarted;

            /// <summary>Raised when the prop being picked up was replaced by the rigid spawned for it.</summary>
            public event Action<RigidTransform> onPropConverted;
        }

        /// <summary>How many creatures an item of <paramref name="shape"/> takes.</summary>
        public static int RequiredAgents(CommandShape shape)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public bool HasActivePickupCommand(RigidTransform rigid)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public bool HasActivePickupCommand(PropChunkManager.PropCollisionInstance prop)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public PickupCommand CommandPickup(Handle[] agents, RigidTransform target, ScreenIcon carryIcon)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Picks up <paramref name="prop"/>, which turns into an instance of <paramref name="pickupPrefab"/> when lifted.</summary>
        public PickupCommand CommandPickup(Handle[] agents, PropChunkManager.PropCollisionInstance prop, RigidTransform pickupPrefab, ScreenIcon carryIcon)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Makes the agents of <paramref name="command"/> carry <paramref name="replacement"/> instead of <paramref name="source"/>.</summary>
        public bool ReplaceCarriedRigid(PickupCommand command, RigidTransform source, RigidTransform replacement)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public bool CancelExistingPickupCommand(RigidTransform rigid)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public bool CancelExistingPickupCommand(PropChunkManager.PropCollisionInstance prop)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void StopPickup(PickupCommand command)
        {
            throw new NotImplementedException(IssueTitle);
        }
    }
}
