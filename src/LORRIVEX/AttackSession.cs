/*
 * Holds one attack on a target: the target handle and optional position hint given at
 * construction, plus a command group attached later. Once a group is attached, target handle and
 * agent count come from it. Stopping is tracked by a flag, and only NotifyStopped raises
 * onStopped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public sealed class AttackSession
    {
        public event Action<AttackSession> onStopped;

        private readonly Handle _targetHandle;
        private readonly Vector3? _lastKnownTargetPosHint;
        private CommandAgentGroup _group;
        private bool _stopped;

        public AttackSession(Handle targetHandle, Vector3? lastKnownTargetPosHint)
        {
            _targetHandle = targetHandle;
            _lastKnownTargetPosHint = lastKnownTargetPosHint;
        }

        public Vector3? LastKnownTargetPosHint => _lastKnownTargetPosHint;

        public Handle TargetHandle => _group?.TargetHandle ?? _targetHandle;
        public int AgentCount => _group?.AgentCount ?? 0;
        public bool IsStopped => _stopped;

        internal CommandAgentGroup Group => _group;

        /// <summary>
        /// A session without a group leaves destination empty.
        /// </summary>
        internal void CopyAgentSnapshotTo(List<Handle> destination)
        {
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));
            _group?.CopyAgentSnapshotTo(destination);
            if (_group == null)
                destination.Clear();
        }

        /// <summary>
        /// Allowed once; if the session already stopped, the group is disposed right away rather
        /// than kept.
        /// </summary>
        internal void AttachGroup(CommandAgentGroup group)
        {
            if (_group != null)
                throw new InvalidOperationException("AttackSession already has a command group.");
            _group = group;
            if (_stopped)
                _group.Dispose();
        }

        internal void MarkStopped()
        {
            _stopped = true;
        }

        internal void NotifyStopped()
        {
            _stopped = true;
            onStopped?.Invoke(this);
        }
    }
}
