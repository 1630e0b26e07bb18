using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// The player's hand: what it aims at, grabbing, carrying, throwing and holstering, and the crosshair that shows it.
    /// Lives on the player's GameObject, beside <see cref="GrassHarvestController"/>.
    /// </summary>
    public class HandService : MonoBehaviour
    {
        private const string HandIssueTitle = "Physics items and the hand: rigid items, props, grabbing, carrying, throwing, holstering, and using objects";

        /// <summary>What a carry slot holds.</summary>
        public enum WorldCarryKind : byte
        {
            None,
            LORRIVEXInstance,
            Rigid
        }

        /// <summary>The content of one carry slot.</summary>
        public struct WorldCarryAssignment
        {
            public WorldCarryKind kind;
            public Handle handle;
            public RigidTransform rigid;
        }

        [SerializeField] private Camera handCamera;
        [SerializeField] private float reachDistance = 3f;
        [SerializeField] private float farMaxDistance = 50f;

        /// <summary>Raised when the far hovered creature changes.</summary>
        public event Action onDistantHoverChanged;
        public event Action<RigidTransform> onRigidHoverEnter;
        public event Action<RigidTransform> onRigidHoverExit;
        public event Action<RigidTransform> onRigidGrabAttempted;

        public Camera Camera => handCamera;
        /// <summary>How far the hand reaches to grab.</summary>
        public float ReachDistance => reachDistance;
        /// <summary>How far the far hover ray reaches.</summary>
        public float FarMaxDistance => farMaxDistance;

        public bool HasLastWorldHit { get; private set; }
        public World.HitInfo LastWorldHit { get; private set; }
        public bool IsGrabLocked { get; private set; }
        public bool IsHandCarrying { get; private set; }
        public int WorldCarrySlotCount { get; private set; }

        /// <summary>The last aim hit, when it is within <paramref name="maxDistance"/>.</summary>
        public bool TryGetLastWorldHit(float maxDistance, out World.HitInfo hit)
        {
            throw new NotImplementedException(HandIssueTitle);
        }

        /// <summary>
        /// The far hovered creature that passes <paramref name="filter"/> (null accepts any).
        /// </summary>
        public bool TryGetDistantHoverHandle(out Handle handle, out Vector3 lastKnownPosHint, out World.LORRIVEXInstanceRaycastCandidate candidate, Func<World.LORRIVEXInstanceRaycastCandidate, bool> filter)
        {
            throw new NotImplementedException("Command mode: the command service, children following the player, attack commands, hover outlines and HUD markers");
        }

        /// <summary>
        /// The far hovered creature that passes <paramref name="filter"/> and is not yet in <paramref name="processed"/>.
        /// </summary>
        public bool TryGetNextDistantHoverHandle(HashSet<Handle> processed, out Handle handle, out Vector3 lastKnownPosHint, Func<World.LORRIVEXInstanceRaycastCandidate, bool> filter)
        {
            throw new NotImplementedException("Command mode: the command service, children following the player, attack commands, hover outlines and HUD markers");
        }

        /// <summary>
        /// The hovered prop among <paramref name="candidates"/>; <paramref name="fraction"/> is measured along
        /// <paramref name="maxDistance"/>.
        /// </summary>
        public bool TryGetHoveredProp(float maxDistance, EnvironmentMesh[] candidates, float maxCutDistance, out PropChunkManager.PropCollisionInstance prop, out float fraction, out float heightFraction)
        {
            throw new NotImplementedException("Tools: chop trees with the axe, dig and raise terrain with the shovel, rip grass by hand");
        }

        public bool TryGetWorldCarryAssignment(int slot, out WorldCarryAssignment assignment)
        {
            throw new NotImplementedException(HandIssueTitle);
        }

        public bool RestoreWorldCarryAssignment(int slot, WorldCarryAssignment assignment)
        {
            throw new NotImplementedException(HandIssueTitle);
        }

        /// <summary>Drops every carried thing without side effects, before a world load.</summary>
        public void ClearForWorldLoad()
        {
            IsGrabLocked = false;
            IsHandCarrying = false;
            HasLastWorldHit = false;
            LastWorldHit = default;
        }

        /// <summary>Shows the current tool's crosshair, turned by <paramref name="rotation"/> degrees when given.</summary>
        public void SetToolCrosshair(CrosshairStyle style, float? rotation = null)
        {
            throw new NotImplementedException("Player actions: tool selection and use, quick save and load of the whole game, knock-out, pause menu, screen icons, cursor");
        }

        public void RefreshCrosshair()
        {
            throw new NotImplementedException("Tools: chop trees with the axe, dig and raise terrain with the shovel, rip grass by hand");
        }

        public void UseHandPrimary(bool started)
        {
            throw new NotImplementedException(HandIssueTitle);
        }

        public void UseHandSecondary(bool started)
        {
            throw new NotImplementedException(HandIssueTitle);
        }

        public void GrabRigidImmediately(RigidTransform rigid)
        {
            throw new NotImplementedException(HandIssueTitle);
        }
    }
}
