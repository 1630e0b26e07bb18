/*
 * Holds the stable indices of the agents owned under one command, together with its kind, active
 * flag and ledger bookkeeping.
 */
using System.Collections.Generic;

namespace LORRIVEX
{
    public sealed class CommandOwnershipToken
    {
        /// <summary>
        /// The same list backs StableIndices, StableIndicesInternal and AgentCount, so changes made
        /// through the internal list show at once.
        /// </summary>
        private readonly List<ushort> _stableIndices = new List<ushort>();

        internal int ActiveListIndex { get; set; } = -1;
        internal ushort CommandSlotIndex { get; set; } = ushort.MaxValue;

        internal CommandOwnershipToken(CommandOwnershipLedger ledger, CommandOwnershipKind kind)
        {
            Ledger = ledger;
            Kind = kind;
            IsActive = true;
        }

        public CommandOwnershipKind Kind { get; }
        public bool IsActive { get; internal set; }
        public int AgentCount => _stableIndices.Count;
        public IReadOnlyList<ushort> StableIndices => _stableIndices;
        internal CommandOwnershipLedger Ledger { get; }
        internal bool CountsTowardWorkerAvailability { get; set; }

        internal List<ushort> StableIndicesInternal => _stableIndices;
    }
}
