using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>The command behaviour that walks creatures carrying an item to a place and puts it down there.</summary>
    public class LORRIVEXDropoffBehavior : LORRIVEXGoToAndAct
    {
        private const string IssueTitle = "Command mode: children carry items (pickup workers), deliver them, and fetch water";

        /// <summary>A drop-off order for the carriers of a pickup.</summary>
        public class DropoffCommand : Command
        {
            /// <summary>When set, ending this command leaves the pickup (and the carried item) in place.</summary>
            public bool keepPickupOnCleanup;

            /// <summary>Raised on arrival, before the item is put down.</summary>
            public event Action onBeforeComplete;
        }

        /// <summary>
        /// Walks the carriers of <paramref name="pickup"/> to <paramref name="position"/>, to within
        /// <paramref name="goalRadius"/> when set, starting from <paramref name="flowField"/>.
        /// </summary>
        public DropoffCommand CommandDropoff(LORRIVEXPickupBehavior.PickupCommand pickup, Vector3 position, int? goalRadius, FloodPathRequest flowField)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void StopDropoff(DropoffCommand command)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Stops <paramref name="command"/> but keeps its pickup running.</summary>
        public void StopDropoffAndKeepPickup(DropoffCommand command)
        {
            throw new NotImplementedException(IssueTitle);
        }
    }
}
