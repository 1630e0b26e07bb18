/*
 * Sends groups of agents to a rigid body or a prop and makes them carry it. CommandPickup checks
 * the target, and Begin starts a go-to command through BeginGoTo, stores the target and, if the
 * command is active, tracks it in _pickups with failure wired to PutDown. Each tick a carried
 * target follows the agents' centre; before the carry, a rigid target steers the path end, and the
 * command fails if the target is gone or is carried. When all agents arrive, a prop is first
 * replaced by a spawned rigid body, then the carry starts and the agents' screen icon changes.
 * Find only sees live commands, so each rigid body or prop cell accepts one live pickup at a time.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace LORRIVEX
{
    public class LORRIVEXPickupBehavior : LORRIVEXGoToAndAct
    {
        public enum CommandShape
        {
            Blank = 0,
            Single = 1,
            Pair = 2,
        }

        public class PickupCommand : Command
        {
            /// <summary>
            /// Becomes true once all agents have arrived and the target is marked carried; PutDown
            /// clears it.
            /// </summary>
            public bool isCarrying;

            public ScreenIcon pickedUpScreenIcon;

            /// <summary>
            /// For prop commands this stays null until TryConvertProp spawns the rigid body.
            /// </summary>
            internal RigidTransform target;
            internal bool isProp;
            internal PropChunkManager.PropCollisionInstance prop;
            /// <summary>
            /// Prefab spawned in place of the prop when the agents arrive.
            /// </summary>
            internal RigidTransform pickupPrefab;

            public event Action onCarryStarted;

            /// <summary>
            /// Raised after conversion with the spawned rigid body, which is now the command's
            /// target.
            /// </summary>
            public event Action<RigidTransform> onPropConverted;

            internal void RaiseCarryStarted() => onCarryStarted?.Invoke();

            internal void RaisePropConverted() => onPropConverted?.Invoke(target);
        }

        /// <summary>
        /// Goal radius handed to BeginGoTo.
        /// </summary>
        [SerializeField] private int goalRadius = 1;

        /// <summary>
        /// Active commands from Begin; PutDown removes them on failure or StopPickup.
        /// </summary>
        private readonly List<PickupCommand> _pickups = new List<PickupCommand>();

        public static int RequiredAgents(CommandShape shape)
        {
            switch (shape)
            {
                case CommandShape.Single: return 1;
                case CommandShape.Pair: return 2;
                // Blank and any unlisted value need no agents.
                default: return 0;
            }
        }

        public bool HasActivePickupCommand(RigidTransform rigid) => Find(rigid) != null;

        public bool HasActivePickupCommand(PropChunkManager.PropCollisionInstance prop) => Find(prop) != null;

        public PickupCommand CommandPickup(Handle[] agents, RigidTransform target, ScreenIcon carryIcon)
        {
            // A target already carried or already picked up by a live command is refused with the
            // same NullTarget failure as a null target.
            if (target == null || target.IsCarried || Find(target) != null)
            {
                return (PickupCommand)CreateFailedCommand(FailReason.NullTarget);
            }

            return Begin(agents, target.position, carryIcon, command => command.target = target);
        }

        public PickupCommand CommandPickup(Handle[] agents, PropChunkManager.PropCollisionInstance prop, RigidTransform pickupPrefab, ScreenIcon carryIcon)
        {
            // Refused when the prefab or the prop is missing, or a live command already targets
            // that prop cell.
            if (pickupPrefab == null || prop.prop == null || Find(prop) != null)
            {
                return (PickupCommand)CreateFailedCommand(FailReason.NullTarget);
            }

            return Begin(agents, prop.rootPos, carryIcon, command =>
            {
                command.isProp = true;
                command.prop = prop;
                command.pickupPrefab = pickupPrefab;
            });
        }

        public bool ReplaceCarriedRigid(PickupCommand command, RigidTransform source, RigidTransform replacement)
        {
            // Only a live command whose current target is source may swap; anything else returns
            // false with nothing changed.
            if (!IsLive(command) || replacement == null || command.target != source)
            {
                return false;
            }

            command.target = replacement;
            // The carried state moves to the replacement only during a carry; before that, the
            // next tick paths to the replacement instead.
            if (command.isCarrying)
            {
                source?.SetCarriedState(false);
                replacement.SetCarriedState(true);
            }

            return true;
        }

        // Fails rather than stops the pickup, so that its owner lets the workers go.
        public bool CancelExistingPickupCommand(RigidTransform rigid) => Cancel(Find(rigid));

        public bool CancelExistingPickupCommand(PropChunkManager.PropCollisionInstance prop) => Cancel(Find(prop));

        public void StopPickup(PickupCommand command)
        {
            if (!IsCommandActive(command))
            {
                return;
            }

            // StopCommand comes first, then PutDown releases the carried target and drops the
            // command from _pickups.
            StopCommand(command);
            PutDown(command);
        }

        protected override Command CreateCommand()
        {
            return new PickupCommand();
        }

        protected override void TickCommand(Command cmd)
        {
            var command = (PickupCommand)cmd;
            // Prop commands have no rigid target until conversion, so only rigid commands fail
            // here.
            if (!command.isProp && command.target == null)
            {
                QueueFail(cmd, FailReason.NullTarget);
                return;
            }

            if (command.isCarrying)
            {
                // If no agent's matrix resolves, the target keeps its position for this tick.
                if (TryGetCarrierCentre(command.agentHandles, out Vector3 centre))
                {
                    command.target.position = centre + Vector3.up * command.target.CarryOffset;
                }
            }
            else if (!command.isProp)
            {
                // A rigid body that is marked carried before these agents arrive fails the command
                // as Interrupted.
                if (command.target.IsCarried)
                {
                    QueueFail(cmd, FailReason.Interrupted);
                    return;
                }

                // The path end follows the target, so a moving rigid body is still reached.
                UpdatePathEnd(cmd, command.target.position);
            }

            base.TickCommand(cmd);
        }

        protected override void OnAllAgentsReachedDestination(Command cmd, FloodPathRequest request)
        {
            var command = (PickupCommand)cmd;
            // A failed conversion has already queued its failure, so the carry does not start.
            if (command.isProp && !TryConvertProp(command))
            {
                return;
            }

            command.isCarrying = true;
            command.target.SetCarriedState(true);
            World.lorrivexUtilities?.SetInstancesScreenIconIndex(command.agentHandles, command.pickedUpScreenIcon);
            command.RaiseCarryStarted();
        }

        private bool TryConvertProp(PickupCommand command)
        {
            PropChunkManager props = World.propChunkManager;
            PropChunkManager.PropCollisionInstance prop = command.prop;
            // The prop must still stand at the recorded cell and be the same prop; otherwise the
            // command fails.
            if (props == null || !props.TryGetProp(prop.worldX, prop.worldZ, out PropChunkManager.PropCollisionInstance standing) || standing.prop != prop.prop)
            {
                QueueFail(command, FailReason.NullTarget);
                return false;
            }

            RigidTransform rigid = World.rigidTransformManager?.Spawn(command.pickupPrefab.gameObject, prop.rootPos, Quaternion.identity);
            if (rigid == null)
            {
                QueueFail(command, FailReason.CreationFail);
                return false;
            }

            // The prop is removed only after the spawn succeeded, so a failed spawn leaves it
            // standing. The signed cell coordinates are reinterpreted unchecked as uint.
            props.RemoveProp(new uint2(unchecked((uint)prop.worldX), unchecked((uint)prop.worldZ)));
            command.isProp = false;
            command.target = rigid;
            command.RaisePropConverted();
            return true;
        }

        private PickupCommand Begin(Handle[] agents, Vector3 destination, ScreenIcon carryIcon, Action<PickupCommand> setTarget)
        {
            // Agents show ScreenIcon.NAVIGATING while walking; pickedUpScreenIcon replaces it when
            // the carry starts.
            var command = (PickupCommand)BeginGoTo(agents, 1, destination, goalRadius, ScreenIcon.NAVIGATING);
            // The target is set even on a failed command, so the caller gets it back filled in.
            setTarget(command);
            command.pickedUpScreenIcon = carryIcon;
            if (IsCommandActive(command))
            {
                // Any failure, including Cancel's Interrupted, releases the target through
                // PutDown.
                command.onFail += _ => PutDown(command);
                _pickups.Add(command);
            }

            return command;
        }

        private void PutDown(PickupCommand command)
        {
            _pickups.Remove(command);
            if (command.isCarrying && command.target != null)
            {
                command.target.SetCarriedState(false);
            }

            command.isCarrying = false;
        }

        private bool Cancel(PickupCommand command)
        {
            if (command == null)
            {
                return false;
            }

            QueueFail(command, FailReason.Interrupted);
            return true;
        }

        /// <summary>
        /// Live means active and without a result yet; a command with a queued failure no longer
        /// blocks a new pickup.
        /// </summary>
        private bool IsLive(PickupCommand command) => IsCommandActive(command) && !command.hasResult;

        private PickupCommand Find(RigidTransform rigid)
        {
            return rigid == null ? null : _pickups.Find(command => IsLive(command) && !command.isProp && command.target == rigid);
        }

        private PickupCommand Find(PropChunkManager.PropCollisionInstance prop)
        {
            // Props are matched by world cell, not by prop identity.
            return _pickups.Find(command => IsLive(command) && command.isProp && command.prop.worldX == prop.worldX && command.prop.worldZ == prop.worldZ);
        }

        private static bool TryGetCarrierCentre(Handle[] agents, out Vector3 centre)
        {
            centre = Vector3.zero;
            int count = 0;
            foreach (Handle agent in agents)
            {
                Matrix4x4? matrix = World.lorrivex != null ? World.lorrivex.GetInstanceMatrixImmediate(agent) : null;
                if (matrix.HasValue)
                {
                    centre += (Vector3)matrix.Value.GetColumn(3);
                    count++;
                }
            }

            // Average position of the agents that resolve; agents at (0,0,0) and (2,0,4) give
            // (1,0,2). Agents that do not resolve are ignored.
            centre = count > 0 ? centre / count : centre;
            return count > 0;
        }
    }
}
