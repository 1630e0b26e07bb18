/*
 * Records which command holds each stable index in a packed table, and reaches each command token
 * both by a reusable slot number and by its position in a dense active list. Each method that
 * takes handles first dedupes them into shared scratch buffers, then checks every index before
 * changing any, so a refused call leaves the table and tokens as they were. Tokens also keep their
 * own list of indices, which every mutator updates alongside the table. The scratch buffers are
 * instance fields shared by every call, so calls on one ledger must not overlap.
 */
using System.Collections.Generic;

namespace LORRIVEX
{
    // Each stable index maps to the slot of the command that owns it. Bit 15 is a
    // lock flag stored beside the owner slot, and 0x7FFF marks "no owner".
    // Released command slots are pushed onto a stack and reused. Live commands
    // are kept in a dense list with O(1) add/swap-remove.
    public sealed class CommandOwnershipLedger
    {
        /// <summary>
        /// Sized so that any ushort stable index is a valid table position.
        /// </summary>
        public const int StableHandleCapacity = 65536;

        private const ushort LockMask = 0x8000;
        private const ushort OwnerMask = 0x7FFF;
        /// <summary>
        /// Because NoOwner equals OwnerMask, slot 0x7FFF can never be handed out, and an entry of
        /// 0xFFFF means locked with no owner.
        /// </summary>
        private const ushort NoOwner = OwnerMask;

        private readonly ushort[] _ownerByStableIndex = CreateOwnerTable();
        /// <summary>
        /// Dense list of live tokens; each token's ActiveListIndex must equal its position here.
        /// </summary>
        private readonly List<CommandOwnershipToken> _activeCommands = new List<CommandOwnershipToken>();
        /// <summary>
        /// Slot number to token, with null in slots that were released and wait on the free stack.
        /// </summary>
        private readonly List<CommandOwnershipToken> _commandsBySlot = new List<CommandOwnershipToken>();
        private readonly Stack<ushort> _freeCommandSlots = new Stack<ushort>();
        /// <summary>
        /// Scratch set for deduping handles; RemoveStableIndices also reads it after a collection,
        /// so it holds the last call's indices.
        /// </summary>
        private readonly HashSet<ushort> _inputSet = new HashSet<ushort>();
        /// <summary>
        /// Keeps the deduped indices in input order, e.g. indices 5, 5, 9 become [5, 9].
        /// </summary>
        private readonly List<ushort> _inputIndices = new List<ushort>();

        /// <summary>
        /// Fails on a null or empty array, on one whose handles are all null, or when any index is
        /// locked or already owned.
        /// </summary>
        public bool TryAcquire(CommandOwnershipKind kind, Handle[] handles, out CommandOwnershipToken token)
        {
            token = null;
            if (!CollectUniqueIndices(handles))
                return false;
            return TryAcquireCollected(kind, out token);
        }

        /// <summary>
        /// Creates a token owning nothing; with the scratch list empty, the only way to fail is
        /// running out of slots.
        /// </summary>
        internal bool TryAcquireEmpty(CommandOwnershipKind kind, out CommandOwnershipToken token)
        {
            _inputSet.Clear();
            _inputIndices.Clear();
            return TryAcquireCollected(kind, out token);
        }

        private bool TryAcquireCollected(CommandOwnershipKind kind, out CommandOwnershipToken token)
        {
            token = null;
            // Every index is checked before a slot is taken, so a refusal allocates nothing.
            for (int i = 0; i < _inputIndices.Count; i++)
                if (IsLocked(_inputIndices[i]) || GetOwner(_inputIndices[i]) != null) return false;

            // The token exists before its slot because the slot table stores the token itself.
            token = new CommandOwnershipToken(this, kind);
            if (!TryAllocateCommandSlot(token, out ushort slot))
            {
                token = null;
                return false;
            }

            token.CommandSlotIndex = slot;
            token.ActiveListIndex = _activeCommands.Count;
            _activeCommands.Add(token);
            for (int i = 0; i < _inputIndices.Count; i++)
            {
                ushort stableIndex = _inputIndices[i];
                SetOwner(stableIndex, slot);
                token.StableIndicesInternal.Add(stableIndex);
            }
            return true;
        }

        /// <summary>
        /// Indices the token already owns are accepted and skipped, but a locked index refuses the
        /// whole call even if the token owns it.
        /// </summary>
        public bool TryAdd(CommandOwnershipToken token, Handle[] handles)
        {
            if (!IsCurrent(token) || !CollectUniqueIndices(handles)) return false;
            for (int i = 0; i < _inputIndices.Count; i++)
            {
                ushort index = _inputIndices[i];
                if (IsLocked(index)) return false;
                CommandOwnershipToken owner = GetOwner(index);
                if (owner != null && !ReferenceEquals(owner, token)) return false;
            }
            for (int i = 0; i < _inputIndices.Count; i++)
            {
                ushort index = _inputIndices[i];
                // Skipping owned indices keeps each index in the token's list at most once.
                if (!ReferenceEquals(GetOwner(index), token))
                {
                    SetOwner(index, token.CommandSlotIndex);
                    token.StableIndicesInternal.Add(index);
                }
            }
            return true;
        }

        public bool TryRemove(CommandOwnershipToken token, Handle[] handles)
        {
            return TryRemove(token, handles, out _);
        }

        /// <summary>
        /// Every index must belong to the token. Lock bits survive removal, so a locked index is
        /// left locked with no owner; e.g. removing three indices with one locked gives lockedCount
        /// 1 and leaves that entry at 0xFFFF.
        /// </summary>
        internal bool TryRemove(CommandOwnershipToken token, Handle[] handles, out int lockedCount)
        {
            lockedCount = 0;
            if (!IsCurrent(token) || !CollectUniqueIndices(handles)) return false;
            for (int i = 0; i < _inputIndices.Count; i++)
                if (!ReferenceEquals(GetOwner(_inputIndices[i]), token)) return false;
            for (int i = 0; i < _inputIndices.Count; i++)
            {
                ushort index = _inputIndices[i];
                if (IsLocked(index)) ++lockedCount;
                SetOwner(index, NoOwner);
            }
            // _inputSet still holds the indices collected above.
            RemoveStableIndices(token, _inputSet);
            return true;
        }

        /// <summary>
        /// Lock bits are neither checked nor cleared, so locked indices move with their locks.
        /// </summary>
        public bool TryTransfer(CommandOwnershipToken source, CommandOwnershipToken destination, Handle[] handles)
        {
            if (!IsCurrent(source) || !IsCurrent(destination) || ReferenceEquals(source, destination) || !CollectUniqueIndices(handles))
                return false;
            for (int i = 0; i < _inputIndices.Count; i++)
                if (!ReferenceEquals(GetOwner(_inputIndices[i]), source)) return false;

            for (int i = 0; i < _inputIndices.Count; i++)
            {
                ushort index = _inputIndices[i];
                SetOwner(index, destination.CommandSlotIndex);
                destination.StableIndicesInternal.Add(index);
            }
            RemoveStableIndices(source, _inputSet);
            return true;
        }

        internal bool TryTransferAll(CommandOwnershipToken source, CommandOwnershipToken destination)
        {
            // Refuses when the source owns nothing, so a true result means something moved.
            if (!IsCurrent(source) || !IsCurrent(destination) || ReferenceEquals(source, destination) || source.StableIndicesInternal.Count == 0)
                return false;
            List<ushort> indices = source.StableIndicesInternal;
            for (int i = 0; i < indices.Count; i++)
                if (!ReferenceEquals(GetOwner(indices[i]), source)) return false;
            for (int i = 0; i < indices.Count; i++)
            {
                ushort index = indices[i];
                SetOwner(index, destination.CommandSlotIndex);
                destination.StableIndicesInternal.Add(index);
            }
            // Cleared only after the loop, which walks this same list.
            indices.Clear();
            return true;
        }

        /// <summary>
        /// Only entries still naming this token are cleared, and their lock bits stay set; the slot
        /// is freed afterwards by Deactivate.
        /// </summary>
        public bool ReleaseCommandOwnership(CommandOwnershipToken token)
        {
            if (!IsCurrent(token)) return false;
            for (int i = 0; i < token.StableIndicesInternal.Count; i++)
            {
                ushort index = token.StableIndicesInternal[i];
                if (ReferenceEquals(GetOwner(index), token)) SetOwner(index, NoOwner);
            }
            token.StableIndicesInternal.Clear();
            Deactivate(token);
            return true;
        }

        /// <summary>
        /// Returns true when the index was owned, locked or both, and wipes the whole entry; the
        /// token comes back even if it is no longer current.
        /// </summary>
        public bool TryRemoveHandle(Handle handle, out CommandOwnershipToken token, out bool wasLocked)
        {
            token = null; wasLocked = false;
            if (handle.isNull) return false;
            ushort index = handle.stableIndex;
            token = GetOwner(index);
            wasLocked = IsLocked(index);
            if (token == null && !wasLocked) return false;
            _ownerByStableIndex[index] = NoOwner; // also clears the lock bit
            // The table entry is already cleared, so the result is true even when no current
            // token's list is updated.
            if (token == null || !IsCurrent(token)) return true;
            RemoveStableIndex(token, index);
            return true;
        }

        /// <summary>
        /// Detaches every live token so IsCurrent rejects it later, clears all locks, and makes
        /// slot numbering restart at 0.
        /// </summary>
        public void Reset()
        {
            for (int i = 0; i < _activeCommands.Count; i++)
            {
                CommandOwnershipToken token = _activeCommands[i];
                token.StableIndicesInternal.Clear();
                token.IsActive = false;
                token.ActiveListIndex = -1;
                token.CommandSlotIndex = NoOwner;
            }
            System.Array.Fill(_ownerByStableIndex, NoOwner);
            _activeCommands.Clear();
            _commandsBySlot.Clear();
            _freeCommandSlots.Clear();
            _inputSet.Clear();
            _inputIndices.Clear();
        }

        /// <summary>
        /// Clears the scratch buffers even when returning false, so no stale indices survive a
        /// refused call.
        /// </summary>
        private bool CollectUniqueIndices(Handle[] handles)
        {
            _inputSet.Clear();
            _inputIndices.Clear();
            if (handles == null || handles.Length == 0) return false;

            for (int i = 0; i < handles.Length; i++)
            {
                Handle handle = handles[i];
                if (handle.isNull) continue;
                if (_inputSet.Add(handle.stableIndex)) _inputIndices.Add(handle.stableIndex);
            }
            return _inputIndices.Count > 0;
        }

        /// <summary>
        /// Rejects tokens from another ledger, released tokens, and tokens whose recorded positions
        /// no longer match both lists, as after Reset.
        /// </summary>
        private bool IsCurrent(CommandOwnershipToken token)
        {
            return token != null && token.IsActive && ReferenceEquals(token.Ledger, this)
                && token.ActiveListIndex >= 0 && token.ActiveListIndex < _activeCommands.Count
                && ReferenceEquals(_activeCommands[token.ActiveListIndex], token)
                && token.CommandSlotIndex != NoOwner && token.CommandSlotIndex < _commandsBySlot.Count
                && ReferenceEquals(_commandsBySlot[token.CommandSlotIndex], token);
        }

        private static ushort[] CreateOwnerTable()
        {
            ushort[] table = new ushort[StableHandleCapacity];
            System.Array.Fill(table, NoOwner);
            return table;
        }

        internal CommandOwnershipToken GetOwner(ushort stableIndex)
        {
            // Masking drops the lock bit, e.g. 0x8003 gives slot 3; a freed slot holds null, so it
            // too yields no owner.
            ushort slot = (ushort)(_ownerByStableIndex[stableIndex] & OwnerMask);
            return slot == NoOwner || slot >= _commandsBySlot.Count ? null : _commandsBySlot[slot];
        }

        internal bool IsLocked(ushort stableIndex) => (_ownerByStableIndex[stableIndex] & LockMask) != 0;

        /// <summary>
        /// Only bit 15 changes; the owner slot is kept.
        /// </summary>
        internal void SetLocked(ushort stableIndex, bool locked)
        {
            if (locked) _ownerByStableIndex[stableIndex] |= LockMask;
            else _ownerByStableIndex[stableIndex] &= OwnerMask;
        }

        /// <summary>
        /// Clears every lock and leaves every owner in place.
        /// </summary>
        internal void ClearLocks()
        {
            for (int i = 0; i < _ownerByStableIndex.Length; i++) _ownerByStableIndex[i] &= OwnerMask;
        }

        private void SetOwner(ushort stableIndex, ushort commandSlot)
        {
            // Keeps the lock bit, e.g. a locked entry set to NoOwner becomes 0xFFFF.
            _ownerByStableIndex[stableIndex] = (ushort)((_ownerByStableIndex[stableIndex] & LockMask) | (commandSlot & OwnerMask));
        }

        private bool TryAllocateCommandSlot(CommandOwnershipToken token, out ushort commandSlot)
        {
            // Released slots are reused before the list grows, most recently freed first.
            if (_freeCommandSlots.Count > 0)
            {
                commandSlot = _freeCommandSlots.Pop();
                _commandsBySlot[commandSlot] = token;
                return true;
            }

            // 0x7FFF is the ownership sentinel, so slots must stay below it.
            if (_commandsBySlot.Count >= NoOwner)
            {
                commandSlot = NoOwner;
                return false;
            }

            // Slots grow up to 0x7FFE, so at most 32767 commands are live at once.
            commandSlot = (ushort)_commandsBySlot.Count;
            _commandsBySlot.Add(token);
            return true;
        }

        /// <summary>
        /// Walking backwards lets RemoveAt run without skipping the next element.
        /// </summary>
        private void RemoveStableIndices(CommandOwnershipToken token, HashSet<ushort> stableIndices)
        {
            List<ushort> indices = token.StableIndicesInternal;
            for (int i = indices.Count - 1; i >= 0; i--)
                if (stableIndices.Contains(indices[i])) indices.RemoveAt(i);
        }

        /// <summary>
        /// Stops at the first match, relying on each index being listed at most once.
        /// </summary>
        private static void RemoveStableIndex(CommandOwnershipToken token, ushort stableIndex)
        {
            List<ushort> indices = token.StableIndicesInternal;
            for (int i = indices.Count - 1; i >= 0; i--)
            {
                if (indices[i] != stableIndex) continue;
                indices.RemoveAt(i);
                return;
            }
        }

        /// <summary>
        /// Swap-removes from the active list, updating the moved token's ActiveListIndex so it
        /// stays current. Callers clear the token's table entries first, because the freed slot can
        /// go to the next token acquired.
        /// </summary>
        private void Deactivate(CommandOwnershipToken token)
        {
            ushort slot = token.CommandSlotIndex;
            int index = token.ActiveListIndex;
            int last = _activeCommands.Count - 1;
            if (index != last)
            {
                CommandOwnershipToken moved = _activeCommands[last];
                _activeCommands[index] = moved;
                moved.ActiveListIndex = index;
            }
            _activeCommands.RemoveAt(last);

            // Nulling the slot makes GetOwner treat any entry still naming it as unowned.
            _commandsBySlot[slot] = null;
            _freeCommandSlots.Push(slot);
            token.ActiveListIndex = -1;
            token.CommandSlotIndex = NoOwner;
            token.IsActive = false;
        }
    }
}
