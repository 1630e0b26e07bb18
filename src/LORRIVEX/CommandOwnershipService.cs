using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Which command owns which creature (<see cref="World.commandOwnershipService"/>), over a
    /// <see cref="CommandOwnershipLedger"/>, and the search for children that no command holds.
    /// </summary>
    public class CommandOwnershipService
    {
        private const string IssueTitle = "Command mode: the command service, children following the player, attack commands, hover outlines and HUD markers";

        /// <summary>Raised when creatures that <c>token</c> owns are deleted.</summary>
        public event Action<CommandOwnershipToken> onOwnedHandlesDeleted;

        /// <summary>Raised when a creature that <c>token</c> owns is locked by something else.</summary>
        public event Action<CommandOwnershipToken, Handle> onCommandOwnershipLocked;

        /// <summary>Changes whenever earlier worker claims stop being current.</summary>
        public int Generation { get; private set; }

        /// <summary>The template index of the children that commands use as workers.</summary>
        public int WorkerTemplateIndex => throw new NotImplementedException(IssueTitle);

        /// <summary>How many workers no command holds.</summary>
        public int AvailableWorkerCount => throw new NotImplementedException(IssueTitle);

        /// <summary>Takes ownership of <paramref name="handles"/> for a new command of <paramref name="kind"/>.</summary>
        public bool TryAcquire(CommandOwnershipKind kind, Handle[] handles, bool countsTowardWorkerAvailability, out CommandOwnershipToken token)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Starts a command of <paramref name="kind"/> that owns nothing yet.</summary>
        public bool TryAcquireEmpty(CommandOwnershipKind kind, bool countsTowardWorkerAvailability, out CommandOwnershipToken token)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public bool TryAdd(CommandOwnershipToken token, Handle[] handles)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public bool TryRemove(CommandOwnershipToken token, Handle[] handles)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public bool TryTransfer(CommandOwnershipToken source, CommandOwnershipToken destination, Handle[] handles)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public bool TryTransferAll(CommandOwnershipToken source, CommandOwnershipToken destination)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public bool ReleaseCommandOwnership(CommandOwnershipToken token)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>
        /// Up to <paramref name="count"/> workers that no command holds, nearest to <paramref name="near"/> first, within
        /// <paramref name="maxDistance"/> when it is not negative, and passing <paramref name="filter"/> when it is set.
        /// </summary>
        public Handle[] FindAvailableWorkers(int count, Vector3? near = null, float maxDistance = -1f, Func<Handle, bool> filter = null)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public bool IsHandleWithinDistance(Handle handle, Vector3 position, float maxDistance)
        {
            throw new NotImplementedException(IssueTitle);
        }
    }
}
