/*
 * Mutable settings and callbacks for one pickup-and-deliver job: carry icon, outline kind, dropoff
 * and HUD positions, optional goal radius, and hooks for arrival, delivery and cancellation.
 */
using System;
using UnityEngine;

namespace LORRIVEX
{
    public sealed class PickupJobHandle
    {
        public ScreenIcon CarryIcon = ScreenIcon.DELIVERING;
        public CommandVisuals.PrimaryOutlineKind OutlineKind = CommandVisuals.PrimaryOutlineKind.Dropoff;
        public bool IsWaterCollection;
        public bool IsManualDropoff;
        public Vector3 DropoffPosition;
        public Vector3 HudPosition;
        public int? DropoffGoalRadius;
        public Func<RigidTransform, bool> OnArrived;
        public Action<RigidTransform> OnDelivered;
        public Action<RigidTransform, bool> OnCancelled;
    }
}
