/*
 * Models one placed station with a fixed array of slots, each holding at most one instance handle.
 * Adding an instance does several things: it registers the handle with
 * World.lorrivexStationManager, turns off its collision, and applies the template's motion set and
 * arrival animation. It may also start a timed jump from the current pose to the slot; Tick
 * advances those jumps and GetWorldSlot reports the pose to draw. Every assignment and removal
 * raises the static onStationAssignmentChange, passing the handle's template on assignment and
 * null on removal. The station listens for deleted handles until Dispose, which empties all slots.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public class LORRIVEXStation
    {
        /// <summary>
        /// Static, so one subscription sees every station; a null template marks a removal.
        /// </summary>
        public static event System.Action<Handle, Template> onStationAssignmentChange;

        /// <summary>
        /// Invoked once by Dispose before the slots are emptied, then cleared.
        /// </summary>
        public event System.Action onDisposed;

        /// <summary>
        /// Per-slot jump state. delayRemaining counts down first, and elapsed only starts to grow
        /// after it reaches zero.
        /// </summary>
        private struct JumpTransition
        {
            public Vector3 worldStart;
            public Vector3 worldEnd;
            public Quaternion worldStartRotation;
            public Quaternion worldEndRotation;
            public float delayRemaining;
            public float elapsed;
        }

        public struct SlotAssignment
        {
            public Handle handle;
            public int slotIndex;
        }

        private readonly LORRIVEXStationTemplate.Slot[] slots;
        /// <summary>
        /// Parallel to slots: occupants[i] is Handle.Null when slot i is free, and jumpTransitions
        /// and activeJumpTransitions use the same index.
        /// </summary>
        private readonly Handle[] occupants;
        private readonly JumpTransition[] jumpTransitions;
        private readonly bool[] activeJumpTransitions;
        private readonly Vector3 position;
        private readonly Quaternion rotation;
        private readonly int setAnimationMotionSet;
        private readonly bool alsoAssignAsIdleAnimation;
        private readonly AnimationEnum? playAnimationWhenReached;
        private readonly float delayJumpAnimationTime;
        private readonly float jumpTransitionTime;
        /// <summary>
        /// Counts registered occupants; moving a handle between slots of this station leaves it
        /// unchanged.
        /// </summary>
        private int assignedCount;
        /// <summary>
        /// Number of true flags in activeJumpTransitions, letting Tick return at once when no jump
        /// runs.
        /// </summary>
        private int activeJumpTransitionCount;
        private bool disposed;

        public int SlotCount => slots.Length;
        public int AssignedCount => assignedCount;
        public int AvailableSlotCount => slots.Length - assignedCount;
        public Vector3 Position => position;
        public Quaternion Rotation => rotation;
        /// <summary>
        /// A station counts as a sleep station only when its arrival animation is SLEEP_START.
        /// </summary>
        public bool IsSleepStation => playAnimationWhenReached == AnimationEnum.SLEEP_START;
        public bool IsDisposed => disposed;

        public LORRIVEXStation(Vector3 position, Quaternion rotation, LORRIVEXStationTemplate template)
        {
            this.position = position;
            this.rotation = rotation;
            // With no template the station gets no slots, motion set -1, no arrival animation and
            // no jump, so every AddInstance fails the slot range check.
            setAnimationMotionSet = template != null ? template.setAnimationMotionSet : -1;
            alsoAssignAsIdleAnimation = template != null && template.alsoAssignAsIdleAnimation;
            playAnimationWhenReached = template?.playAnimationWhenReached;
            // Negative delays clamp to 0; jumpTransitionTime is kept as given, and any value of 0
            // or less disables the jump.
            delayJumpAnimationTime = template != null ? Mathf.Max(0f, template.delayJumpAnimationTime) : 0f;
            jumpTransitionTime = template != null ? template.jumpTransitionTime : 0f;
            // The slot list is copied into an array, so adding or removing template slots later
            // does not resize this station.
            slots = template?.slots != null ? template.slots.ToArray() : System.Array.Empty<LORRIVEXStationTemplate.Slot>();
            occupants = new Handle[slots.Length];
            System.Array.Fill(occupants, Handle.Null);
            jumpTransitions = new JumpTransition[slots.Length];
            activeJumpTransitions = new bool[slots.Length];

            if (World.lorrivex != null)
            {
                // Stays subscribed for the station's lifetime and is removed in Dispose.
                World.lorrivex.onHandleDeleted += RemoveDeletedInstance;
            }
        }

        public static void GetStationsInSphere(Vector3 center, float radius, List<LORRIVEXStation> results)
        {
            results.Clear();
            // results is cleared first, so it holds only what the overlap query finds; with no
            // box3DManager it stays empty.
            World.box3DManager?.SphereOverlapEntities(center, radius, CPUCollisionMask.LORRIVEX_STATION, results);
        }

        /// <summary>
        /// Removes each handle from whichever station the manager records for it; without a station
        /// manager nothing is removed.
        /// </summary>
        public static void RemoveInstancesFromAllStations(Handle[] handles)
        {
            if (handles == null || handles.Length == 0)
                return;

            var stationManager = World.lorrivexStationManager;
            for (int i = 0; i < handles.Length; i++)
            {
                var handle = handles[i];
                if (stationManager != null &&
                    stationManager.TryGetAssignedStation(handle, out var station))
                {
                    station.RemoveInstance(handle);
                }
            }
        }

        /// <summary>
        /// Empties every station that box3DManager returns, walking slots from last to first; each
        /// removal restores motion set and collision.
        /// </summary>
        public static void RemoveInstancesFromAllStations()
        {
            var stations = new List<LORRIVEXStation>();
            World.box3DManager?.GetStations(stations);
            for (int i = 0; i < stations.Count; i++)
            {
                var station = stations[i];
                for (int slotIndex = station.SlotCount - 1; slotIndex >= 0; slotIndex--)
                {
                    var handle = station.GetAssignedHandle(slotIndex);
                    if (!handle.isNull)
                    {
                        station.RemoveInstance(handle);
                    }
                }
            }
        }

        public bool AddInstance(Handle handle, int slotIndex)
        {
            if (disposed)
                return false;

            if (slotIndex < 0 || slotIndex >= slots.Length)
                return false;

            // A handle already at this station is moved rather than added. The same slot succeeds
            // with no change, and an occupied target slot fails. Otherwise the old slot is freed
            // and the handle re-animates and jumps to the new one; the manager is only told that
            // handles changed, since the registration stays the same.
            if (TryGetSlotIndex(handle, out int existingSlotIndex))
            {
                if (existingSlotIndex == slotIndex)
                    return true;

                if (!occupants[slotIndex].isNull)
                    return false;

                ClearSlot(existingSlotIndex);
                occupants[slotIndex] = handle;
                ApplyArrivalAnimation(handle);
                StartJumpTransition(handle, slotIndex);
                NotifyAssignmentChanged(handle);
                World.lorrivexStationManager?.OnInstanceHandlesChanged();
                return true;
            }

            if (!occupants[slotIndex].isNull)
                return false;

            // Faction falls back to the enum default when no template is found.
            Faction faction = World.lorrivex?.GetTemplateFromHandle(handle)?.faction ?? default;
            // If the manager refuses the registration, the slot stays free and nothing else
            // changes.
            if (World.lorrivexStationManager != null &&
                !World.lorrivexStationManager.TryRegisterAssignment(this, handle, faction))
                return false;

            occupants[slotIndex] = handle;
            assignedCount++;

            // Disable collision - managed station agents should not collide mid-transit.
            if (World.lorrivex != null)
            {
                World.lorrivex.SetInstanceFlag(handle, InstanceFlags.Collision, false);
            }

            ApplyArrivalAnimation(handle);
            StartJumpTransition(handle, slotIndex);
            NotifyAssignmentChanged(handle);

            return true;
        }

        /// <summary>
        /// Linear scan over the slots; slotIndex is -1 when the handle is not here. Handle.Null
        /// would match the first free slot, so callers pass real handles.
        /// </summary>
        public bool TryGetSlotIndex(Handle handle, out int slotIndex)
        {
            for (slotIndex = 0; slotIndex < occupants.Length; slotIndex++)
            {
                if (occupants[slotIndex] == handle)
                    return true;
            }

            slotIndex = -1;
            return false;
        }

        /// <summary>
        /// Out-of-range indices return Handle.Null, the same value as an empty slot.
        /// </summary>
        public Handle GetAssignedHandle(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= occupants.Length)
                return Handle.Null;

            return occupants[slotIndex];
        }

        /// <summary>
        /// Clears the list, then fills it with the occupied slots in index order; a null list is
        /// ignored.
        /// </summary>
        public void GetSlotAssignments(List<SlotAssignment> assignments)
        {
            if (assignments == null)
                return;

            assignments.Clear();
            for (int slotIndex = 0; slotIndex < occupants.Length; slotIndex++)
            {
                var handle = occupants[slotIndex];
                if (handle.isNull)
                    continue;

                assignments.Add(new SlotAssignment
                {
                    handle = handle,
                    slotIndex = slotIndex
                });
            }
        }

        /// <summary>
        /// Empties every slot and unregisters each handle before saved assignments are restored;
        /// unlike RemoveInstance it leaves motion sets and collision as they are.
        /// </summary>
        public void ClearAssignmentsForRestore()
        {
            for (int slotIndex = 0; slotIndex < occupants.Length; slotIndex++)
            {
                var handle = occupants[slotIndex];
                if (handle.isNull)
                    continue;

                ClearAssignment(slotIndex, handle);
                NotifyAssignmentRemoved(handle);
            }
        }

        /// <summary>
        /// Puts a handle back into a given slot. Unlike AddInstance, it requires a valid handle,
        /// refuses a handle already at this station, and plays no animation or jump. It still
        /// registers with the manager, disables collision and raises the change event.
        /// </summary>
        public bool RestoreAssignment(Handle handle, int slotIndex)
        {
            if (World.lorrivex == null || !World.lorrivex.IsHandleValid(handle))
                return false;

            if (slotIndex < 0 || slotIndex >= slots.Length)
                return false;

            if (!occupants[slotIndex].isNull)
                return false;

            if (TryGetSlotIndex(handle, out _))
                return false;

            // Faction falls back to UNUSED_1 here when no template is found.
            Faction faction = World.lorrivex.GetTemplateFromHandle(handle)?.faction ?? Faction.UNUSED_1;
            if (World.lorrivexStationManager != null &&
                !World.lorrivexStationManager.TryRegisterAssignment(this, handle, faction))
                return false;

            occupants[slotIndex] = handle;
            assignedCount++;
            World.lorrivex.SetInstanceFlag(handle, InstanceFlags.Collision, false);
            NotifyAssignmentChanged(handle);
            return true;
        }

        /// <summary>
        /// Handles not at this station are ignored; otherwise this undoes everything AddInstance
        /// set up, ending with a removal notice to listeners.
        /// </summary>
        public void RemoveInstance(Handle handle)
        {
            if (!TryGetSlotIndex(handle, out int slotIndex))
                return;

            // Restore default motion set when leaving any station.
            RestoreDefaultMotionSet(handle);

            ClearAssignment(slotIndex, handle);

            // Re-enable collision.
            if (World.lorrivex != null)
            {
                World.lorrivex.SetInstanceFlag(handle, InstanceFlags.Collision, true);
            }

            NotifyAssignmentRemoved(handle);
        }

        /// <summary>
        /// Advances every active jump by Time.deltaTime and returns whether any jump was active at
        /// the start of the call, so it can return true on the tick the last jump ends.
        /// </summary>
        public bool Tick()
        {
            if (activeJumpTransitionCount == 0)
                return false;

            for (int slotIndex = 0; slotIndex < jumpTransitions.Length; slotIndex++)
            {
                if (!activeJumpTransitions[slotIndex])
                    continue;

                var transition = jumpTransitions[slotIndex];

                // Wait for initial delay before starting the transition.
                if (transition.delayRemaining > 0f)
                {
                    // Delay frames do not add to elapsed, so the jump always starts from time zero
                    // once the delay is over.
                    transition.delayRemaining -= Time.deltaTime;
                    jumpTransitions[slotIndex] = transition;
                    continue;
                }

                transition.elapsed += Time.deltaTime;
                // A finished jump is only deactivated; GetWorldSlot then falls back to the fixed
                // slot pose.
                if (transition.elapsed >= jumpTransitionTime)
                {
                    activeJumpTransitions[slotIndex] = false;
                    activeJumpTransitionCount--;
                }
                else
                {
                    jumpTransitions[slotIndex] = transition;
                }
            }

            return true;
        }

        /// <summary>
        /// Mid-jump, returns an arc between the captured start pose and the slot pose; otherwise
        /// returns the slot pose in world space. A handle that is in no slot gets the station's own
        /// pose.
        /// </summary>
        public (Vector3 position, Quaternion rotation) GetWorldSlot(Handle handle)
        {
            if (TryGetSlotIndex(handle, out int slotIndex))
            {
                if (activeJumpTransitions[slotIndex])
                {
                    var transition = jumpTransitions[slotIndex];
                    // During the delay elapsed reads as 0, so the handle stays at its start pose.
                    float elapsed = transition.delayRemaining > 0f ? 0f : Mathf.Min(transition.elapsed, jumpTransitionTime);
                    float t = jumpTransitionTime > 0f
                        ? Mathf.Clamp01(elapsed / jumpTransitionTime)
                        : 1f;
                    Vector3 linearPosition = Vector3.Lerp(
                        transition.worldStart,
                        transition.worldEnd,
                        t);
                    // The offset is zero at elapsed 0 and at jumpTransitionTime, and positive in
                    // between. With jumpTransitionTime 1 and elapsed 0.5 it is -4.905 × 0.5 × -0.5
                    // ≈ +1.23 on y, the top of the arc.
                    Vector3 verticalOffset = new Vector3(0f, -4.905f, 0f) *
                                             elapsed *
                                             (elapsed - jumpTransitionTime);
                    return (
                        linearPosition + verticalOffset,
                        Quaternion.Lerp(
                            transition.worldStartRotation,
                            transition.worldEndRotation,
                            t));
                }

                var slot = slots[slotIndex];
                // Slot offsets and rotations are local to the station and are turned into world
                // space by its position and rotation.
                return (
                    position + rotation * slot.position,
                    rotation * Quaternion.Euler(slot.rotation)
                );
            }

            return (position, rotation);
        }

        /// <summary>
        /// Runs once, guarded by disposed. onDisposed is raised and cleared first, then slots are
        /// walked last to first through RemoveInstance, so each occupant's motion set and collision
        /// are restored.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;

            disposed = true;
            onDisposed?.Invoke();
            onDisposed = null;

            if (World.lorrivex != null)
            {
                World.lorrivex.onHandleDeleted -= RemoveDeletedInstance;
            }

            for (int slotIndex = occupants.Length - 1; slotIndex >= 0; slotIndex--)
            {
                var handle = occupants[slotIndex];
                if (handle.isNull)
                    continue;

                RemoveInstance(handle);
            }
        }

        /// <summary>
        /// For a deleted handle only the bookkeeping is undone; motion set and collision are left
        /// alone.
        /// </summary>
        private void RemoveDeletedInstance(Handle handle, DeletionReason reason)
        {
            if (!TryGetSlotIndex(handle, out int slotIndex))
                return;

            ClearAssignment(slotIndex, handle);
            NotifyAssignmentRemoved(handle);
        }

        /// <summary>
        /// Skipped when jumps are disabled or the current matrix is unavailable, so the handle
        /// snaps to the slot pose. Restarting a slot that is already jumping replaces its state
        /// without counting it twice.
        /// </summary>
        private void StartJumpTransition(Handle handle, int slotIndex)
        {
            if (jumpTransitionTime <= 0f || World.lorrivex == null)
                return;

            var currentMatrix = World.lorrivex.GetInstanceMatrixImmediate(handle);
            if (currentMatrix == null)
                return;

            var slot = slots[slotIndex];
            jumpTransitions[slotIndex] = new JumpTransition
            {
                worldStart = currentMatrix.Value.GetPosition(),
                worldStartRotation = currentMatrix.Value.rotation,
                worldEnd = position + rotation * slot.position,
                worldEndRotation = rotation * Quaternion.Euler(slot.rotation),
                delayRemaining = delayJumpAnimationTime
            };

            if (!activeJumpTransitions[slotIndex])
            {
                activeJumpTransitions[slotIndex] = true;
                activeJumpTransitionCount++;
            }
        }

        /// <summary>
        /// Frees the slot and stops its jump, keeping activeJumpTransitionCount in step;
        /// assignedCount and registration are left to the caller.
        /// </summary>
        private void ClearSlot(int slotIndex)
        {
            occupants[slotIndex] = Handle.Null;

            if (activeJumpTransitions[slotIndex])
            {
                activeJumpTransitions[slotIndex] = false;
                activeJumpTransitionCount--;
            }
        }

        /// <summary>
        /// Full removal bookkeeping: slot, count and manager registration.
        /// </summary>
        private void ClearAssignment(int slotIndex, Handle handle)
        {
            ClearSlot(slotIndex);
            assignedCount--;
            World.lorrivexStationManager?.UnregisterAssignment(this, handle);
        }

        private void ApplyArrivalAnimation(Handle handle)
        {
            if (World.lorrivex == null || World.lorrivexAnimationManager == null)
                return;

            // A negative motion set index means the template sets none; handles that do not
            // resolve, or have no template index, are skipped.
            if (setAnimationMotionSet >= 0)
            {
                ushort physIdx = World.lorrivex.ResolveHandle(handle);
                if (physIdx != ushort.MaxValue)
                {
                    int templateIdx = World.lorrivex.GetTemplateIndexFromPhysical(physIdx);
                    if (templateIdx >= 0)
                    {
                        World.lorrivexAnimationManager.SetInstanceMotionSets(
                            new[] { handle }, setAnimationMotionSet, templateIdx,
                            alsoAssignAsIdleAnimation);
                    }
                }
            }

            if (playAnimationWhenReached.HasValue)
            {
                Template template = World.lorrivex.GetTemplateFromHandle(handle);
                World.lorrivexAnimationManager.PlayAnimations(new[] { handle }, playAnimationWhenReached.Value, template: template);
            }
        }

        /// <summary>
        /// Switches the handle back to motion set 0, also as its idle animation; unresolved handles
        /// are skipped.
        /// </summary>
        private void RestoreDefaultMotionSet(Handle handle)
        {
            if (World.lorrivex == null || World.lorrivexAnimationManager == null)
                return;

            ushort physIdx = World.lorrivex.ResolveHandle(handle);
            if (physIdx == ushort.MaxValue)
                return;

            int templateIdx = World.lorrivex.GetTemplateIndexFromPhysical(physIdx);
            if (templateIdx >= 0)
            {
                World.lorrivexAnimationManager.SetInstanceMotionSets(
                    new[] { handle }, 0, templateIdx, alsoAssignAsIdleAnimation: true);
            }
        }

        /// <summary>
        /// The state display reads the template's faction to decide whose handle this is; a null
        /// template, as when World.lorrivex is missing, is read there as a removal.
        /// </summary>
        private void NotifyAssignmentChanged(Handle handle)
        {
            onStationAssignmentChange?.Invoke(handle, World.lorrivex?.GetTemplateFromHandle(handle));
        }

        private static void NotifyAssignmentRemoved(Handle handle)
        {
            onStationAssignmentChange?.Invoke(handle, null);
        }
    }
}
