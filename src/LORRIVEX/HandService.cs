/*
 * Runs the player's hand: what the hand camera looks at, grabbing, throwing and holstering carried
 * things, and the crosshair that shows this. Each Update clears dead slots and raycasts from the
 * camera. It then caches the nearest hit, tracks the hovered rigid body and the creature nearest
 * the view ray, updates grass state and redraws the crosshair if needed. LateUpdate places carried
 * things in camera space. Two slots, hand and holster, each hold nothing, a creature handle or a
 * rigid body. Every change to the slots passes through OnCarryChanged, which locks the creature in
 * the hand against command ownership, sets or clears the sprint limit for heavy rigid bodies and
 * redraws the crosshair.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public class HandService : MonoBehaviour
    {
        /// <summary>
        /// Only the hand slot can throw or grab; the holster slot is reached only by swapping in
        /// UseHandSecondary or by restoring an assignment.
        /// </summary>
        private const int HandSlot = 0;
        private const int HolsterSlot = 1;

        /// <summary>
        /// None is the default value, so a default assignment is an empty slot.
        /// </summary>
        public enum WorldCarryKind : byte
        {
            None,
            LORRIVEXInstance,
            Rigid
        }

        /// <summary>
        /// Only the field that matches kind is read: rigid for Rigid and handle for
        /// LORRIVEXInstance.
        /// </summary>
        public struct WorldCarryAssignment
        {
            public WorldCarryKind kind;
            public Handle handle;
            public RigidTransform rigid;
        }

        [SerializeField] private Camera handCamera;
        [SerializeField] private float reachDistance = 3f;
        [SerializeField] private float farMaxDistance = 50f;
        [Tooltip("How far from the view ray a creature still counts as hovered.")]
        [SerializeField] private float distantHoverRadius = 0.5f;
        [SerializeField] private float throwSpeed = 8f;
        [Tooltip("Where a carried creature is held, in the camera's space.")]
        [SerializeField] private Vector3 creatureCarryPosition = new Vector3(0f, -0.3f, 0.8f);

        public event Action onDistantHoverChanged;
        public event Action<RigidTransform> onRigidHoverEnter;
        public event Action<RigidTransform> onRigidHoverExit;
        public event Action<RigidTransform> onRigidGrabAttempted;

        private readonly WorldCarryAssignment[] _slots = new WorldCarryAssignment[2];
        private RigidTransform _hoveredRigid;
        /// <summary>
        /// Creature found by the hover search in the latest Update; a change raises
        /// onDistantHoverChanged.
        /// </summary>
        private Handle _distantHover = Handle.Null;
        /// <summary>
        /// Distance along the view ray to the first blocking hit, or farMaxDistance when none;
        /// creatures beyond this plus the hover radius count as hidden.
        /// </summary>
        private float _distantBlockDistance;
        /// <summary>
        /// Last hand style applied, null when the tool's style is showing; Update compares against
        /// it to decide whether to redraw.
        /// </summary>
        private CrosshairStyle? _handStyle;
        private CrosshairStyle _toolStyle = CrosshairStyle.DEFAULT;
        private float _toolRotation;
        private GrassHarvestController _grass;
        /// <summary>
        /// Creature currently locked in the command ownership service because it is in the hand.
        /// </summary>
        private Handle _lockedCreature = Handle.Null;

        public Camera Camera => handCamera;
        public float ReachDistance => reachDistance;
        public float FarMaxDistance => farMaxDistance;

        public bool HasLastWorldHit { get; private set; }
        public World.HitInfo LastWorldHit { get; private set; }
        /// <summary>True from the Primary press that put something in the hand until its release.</summary>
        public bool IsGrabLocked { get; private set; }
        public bool IsHandCarrying => _slots[HandSlot].kind != WorldCarryKind.None;
        public int WorldCarrySlotCount => _slots.Length;
        private Tool SelectedTool => World.playerController != null ? World.playerController.CurrentTool : null;

        private void Awake()
        {
            _grass = GetComponent<GrassHarvestController>();
        }

        // The far hovered creature is hidden by terrain and blocks but not by boxes.
        private void Update()
        {
            // Empties slots whose rigid body is gone or whose creature handle is no longer valid
            // before anything reads them.
            ClearDeadSlots();
            if (handCamera == null)
            {
                return;
            }

            Transform view = handCamera.transform;
            // The nearest hit within farMaxDistance is cached; reach checks later compare its
            // distance with their own limit.
            HasLastWorldHit = World.Raycast(view.position, view.forward, farMaxDistance, out World.HitInfo hit, CPUCollisionMask.DEFAULT);
            LastWorldHit = hit;

            _distantBlockDistance = farMaxDistance;
            if (World.RaycastAll(view.position, view.forward, farMaxDistance, out IReadOnlyList<World.HitInfo> hits))
            {
                foreach (World.HitInfo each in hits)
                {
                    // A hit with a CPU collision type and no block, such as a box, is looked past;
                    // the first other hit in list order caps the hover range.
                    if (each.blockId.HasValue || !each.cpuCollisionType.HasValue)
                    {
                        _distantBlockDistance = each.distance;
                        break;
                    }
                }
            }

            RigidTransform hovered = HasLastWorldHit && hit.rigidId.HasValue && RigidTransform.TryGetById(hit.rigidId.Value, out RigidTransform rigid) ? rigid : null;
            if (hovered != _hoveredRigid)
            {
                // Exit fires for the old body before enter fires for the new one.
                RigidTransform previous = _hoveredRigid;
                _hoveredRigid = hovered;
                if (previous != null)
                {
                    onRigidHoverExit?.Invoke(previous);
                }

                if (hovered != null)
                {
                    onRigidHoverEnter?.Invoke(hovered);
                }
            }

            // No filter or processed set is passed, so this tracks the nearest creature near the
            // ray that is not the ghost template.
            FindDistantHover(null, null, out Handle distant, out _, out _);
            if (distant != _distantHover)
            {
                _distantHover = distant;
                onDistantHoverChanged?.Invoke();
            }

            _grass?.UpdateGrassAvailability();
            _grass?.UpdateGrassRip();
            // The crosshair is redrawn only when the hand style changes, not every frame.
            if (GetHandStyle() != _handStyle)
            {
                RefreshCrosshair();
            }
        }

        private void LateUpdate()
        {
            if (handCamera == null)
            {
                return;
            }

            Transform view = handCamera.transform;
            for (int slot = 0; slot < _slots.Length; slot++)
            {
                WorldCarryAssignment carried = _slots[slot];
                if (carried.kind == WorldCarryKind.LORRIVEXInstance)
                {
                    // A carried creature sits at creatureCarryPosition in camera space and turns
                    // with the camera yaw only, so it stays upright; the default (0, -0.3, 0.8) is
                    // 0.3 below the view and 0.8 in front.
                    World.lorrivex?.SetInstanceMatrix(carried.handle, Matrix4x4.TRS(view.TransformPoint(creatureCarryPosition), Quaternion.Euler(0f, view.eulerAngles.y, 0f), Vector3.one));
                }
                else if (carried.kind == WorldCarryKind.Rigid && carried.rigid != null)
                {
                    // Rigid bodies use carry info for the slot they are in; with no info they sit
                    // at the camera origin with no extra turn.
                    CarryInfo info = slot == HandSlot ? carried.rigid.HandCarryInfo : carried.rigid.HolsterCarryInfo;
                    Vector3 local = info != null ? info.localPosition : Vector3.zero;
                    Quaternion turn = Quaternion.Euler(info != null ? info.localEulerAngles : Vector3.zero);
                    if (info != null && info.scaleLocalXByAspectRatio)
                    {
                        // Stretches the sideways offset by the view's width-to-height ratio, e.g.
                        // x 0.2 at aspect 1.5 becomes 0.3.
                        local.x *= handCamera.aspect;
                    }

                    // The per-item offset and extra rotation apply only in the hand, not in the
                    // holster.
                    if (slot == HandSlot)
                    {
                        local.z += carried.rigid.CarryOffset;
                        turn *= Quaternion.Euler(carried.rigid.CarryRotationOffset);
                    }

                    carried.rigid.SetPosition(view.TransformPoint(local));
                    carried.rigid.SetRotation(view.rotation * turn);
                }
            }
        }

        public bool TryGetLastWorldHit(float maxDistance, out World.HitInfo hit)
        {
            // Reads the hit cached by the last Update; a hit farther than maxDistance still fills
            // hit but returns false.
            hit = LastWorldHit;
            return HasLastWorldHit && hit.distance <= maxDistance;
        }

        public bool TryGetDistantHoverHandle(out Handle handle, out Vector3 lastKnownPosHint, out World.LORRIVEXInstanceRaycastCandidate candidate, Func<World.LORRIVEXInstanceRaycastCandidate, bool> filter)
        {
            // Returns the nearest creature near the view ray that passes filter, together with its
            // position at the time of this call.
            return FindDistantHover(filter, null, out handle, out lastKnownPosHint, out candidate);
        }

        public bool TryGetNextDistantHoverHandle(HashSet<Handle> processed, out Handle handle, out Vector3 lastKnownPosHint, Func<World.LORRIVEXInstanceRaycastCandidate, bool> filter)
        {
            // Skips handles in processed, so adding each result to the set steps through the
            // creatures until false comes back.
            return FindDistantHover(filter, processed, out handle, out lastKnownPosHint, out _);
        }

        // fraction is measured along maxDistance, heightFraction up the trunk.
        public bool TryGetHoveredProp(float maxDistance, EnvironmentMesh[] candidates, float maxCutDistance, out PropChunkManager.PropCollisionInstance prop, out float fraction, out float heightFraction)
        {
            // Outputs are reset first, so every false return leaves them at default and zero.
            prop = default;
            fraction = 0f;
            heightFraction = 0f;
            PropChunkManager props = World.propChunkManager;
            if (props == null || handCamera == null || candidates == null || maxDistance <= 0f)
            {
                return false;
            }

            Vector3 origin = handCamera.transform.position;
            Vector3 direction = handCamera.transform.forward;
            Vector3 end = origin + direction * maxDistance;
            Vector2 flat = new Vector2(direction.x, direction.z);
            float best = float.MaxValue;
            // Visits the whole-unit x-z cells under the ray's span, widened by maxCutDistance;
            // e.g. a ray from x 0.5 to x 3.2 with a cut distance of 1 covers x from -1 to 4.
            for (int x = Mathf.FloorToInt(Mathf.Min(origin.x, end.x) - maxCutDistance); x <= Mathf.FloorToInt(Mathf.Max(origin.x, end.x) + maxCutDistance); x++)
            {
                for (int z = Mathf.FloorToInt(Mathf.Min(origin.z, end.z) - maxCutDistance); z <= Mathf.FloorToInt(Mathf.Max(origin.z, end.z) + maxCutDistance); z++)
                {
                    // Skips empty cells, props with no collision height and props whose mesh is
                    // not one of the candidates.
                    if (!props.TryGetProp(x, z, out PropChunkManager.PropCollisionInstance candidate)
                        || candidate.collisionHeight <= 0f
                        || Array.IndexOf(candidates, candidate.prop) < 0)
                    {
                        continue;
                    }

                    // The point of the ray nearest the trunk's axis seen from above, and the trunk's height beside it.
                    Vector2 toRoot = new Vector2(candidate.rootPos.x - origin.x, candidate.rootPos.z - origin.z);
                    // Dividing by the flat squared length turns the projection into a distance
                    // along the full 3D ray, clamped to the ray; a view straight up or down gives
                    // 0.
                    float along = flat.sqrMagnitude > 1e-8f ? Mathf.Clamp(Vector2.Dot(toRoot, flat) / flat.sqrMagnitude, 0f, maxDistance) : 0f;
                    Vector3 point = origin + direction * along;
                    // Height on the trunk level with that ray point, kept between the root and the
                    // top of the collision.
                    float height = Mathf.Clamp(point.y - candidate.rootPos.y, 0f, candidate.collisionHeight);
                    // Keeps only the prop nearest along the ray, and rejects it if the ray point
                    // is farther than maxCutDistance from the trunk at that height.
                    if (along >= best || (point - (candidate.rootPos + Vector3.up * height)).magnitude > maxCutDistance)
                    {
                        continue;
                    }

                    best = along;
                    prop = candidate;
                    // E.g. along 1.5 with maxDistance 3 gives fraction 0.5, and height 2 on a
                    // trunk 4 high gives heightFraction 0.5.
                    fraction = along / maxDistance;
                    heightFraction = height / candidate.collisionHeight;
                }
            }

            return best < float.MaxValue;
        }

        public bool TryGetWorldCarryAssignment(int slot, out WorldCarryAssignment assignment)
        {
            ClearDeadSlots();
            // Only the index decides the result; an empty slot still returns true with a default
            // assignment.
            bool valid = slot >= 0 && slot < _slots.Length;
            assignment = valid ? _slots[slot] : default;
            return valid;
        }

        public bool RestoreWorldCarryAssignment(int slot, WorldCarryAssignment assignment)
        {
            // Rejects out-of-range slots, Rigid entries without a body and creature entries whose
            // handle is not valid now.
            if (slot < 0 || slot >= _slots.Length
                || (assignment.kind == WorldCarryKind.Rigid && assignment.rigid == null)
                || (assignment.kind == WorldCarryKind.LORRIVEXInstance && (World.lorrivex == null || !World.lorrivex.IsHandleValid(assignment.handle))))
            {
                return false;
            }

            if (assignment.kind == WorldCarryKind.Rigid)
            {
                assignment.rigid.SetCarriedState(true);
            }

            // A None assignment stores default, dropping any stray handle or body; unlike Grab,
            // restoring sets no grab lock and leaves stations untouched.
            _slots[slot] = assignment.kind == WorldCarryKind.None ? default : assignment;
            OnCarryChanged();
            return true;
        }

        public void ClearForWorldLoad()
        {
            // Drops all carry state without calling SetCarriedState on held bodies and without
            // raising hover exit.
            IsGrabLocked = false;
            HasLastWorldHit = false;
            LastWorldHit = default;
            Array.Clear(_slots, 0, _slots.Length);
            _hoveredRigid = null;
            _grass?.ClearForWorldLoad();
            OnCarryChanged();
        }

        public void SetToolCrosshair(CrosshairStyle style, float? rotation = null)
        {
            // The selected tool is put away before the next one is selected: what it resets then is no longer shown.
            if (SelectedTool != null && !SelectedTool.isActiveAndEnabled)
            {
                return;
            }

            // The stored style shows only while the hand has no style of its own; rotation
            // defaults to 0.
            _toolStyle = style;
            _toolRotation = rotation ?? 0f;
            RefreshCrosshair();
        }

        public void RefreshCrosshair()
        {
            _handStyle = GetHandStyle();
            // A hand style always wins and draws unrotated; otherwise the tool's style and
            // rotation are used.
            World.crosshair?.SetCrosshair(_handStyle ?? _toolStyle, _handStyle.HasValue ? 0f : _toolRotation);
        }

        public void UseHandPrimary(bool started)
        {
            if (!started)
            {
                // Releasing the button ends the grab lock and any grass rip, so the next press can
                // throw what was grabbed.
                IsGrabLocked = false;
                _grass?.CancelGrassRip();
                RefreshCrosshair();
                return;
            }

            // While the press that grabbed is still held, further presses do nothing, so one press
            // cannot grab and throw.
            if (IsGrabLocked)
            {
                return;
            }

            WorldCarryAssignment held = _slots[HandSlot];
            // A press with something in the hand lets it go; only a rigid body gets a velocity,
            // throwSpeed along the view.
            if (held.kind != WorldCarryKind.None)
            {
                _slots[HandSlot] = default;
                if (held.kind == WorldCarryKind.Rigid && held.rigid != null)
                {
                    held.rigid.SetCarriedState(false);
                    held.rigid.SetLinearVelocity(handCamera.transform.forward * throwSpeed);
                }

                OnCarryChanged();
                return;
            }

            // Order of preference: a rigid body in reach, the hovered creature within reach of the
            // camera, an interactive object in reach, then grass ripping.
            bool inReach = TryGetLastWorldHit(reachDistance, out World.HitInfo hit);
            if (inReach && hit.rigidId.HasValue && RigidTransform.TryGetById(hit.rigidId.Value, out RigidTransform rigid))
            {
                onRigidGrabAttempted?.Invoke(rigid);
                Grab(new WorldCarryAssignment { kind = WorldCarryKind.Rigid, rigid = rigid });
            }
            else if (FindDistantHover(null, null, out Handle creature, out Vector3 position, out _)
                     && Vector3.Distance(handCamera.transform.position, position) <= reachDistance)
            {
                Grab(new WorldCarryAssignment { kind = WorldCarryKind.LORRIVEXInstance, handle = creature });
            }
            else if (inReach && hit.interactivityData?.manager != null)
            {
                hit.interactivityData.manager.OnPrimary(hit.interactivityData);
            }
            else
            {
                _grass?.TryBeginGrassRip();
            }
        }

        public void UseHandSecondary(bool started)
        {
            WorldCarryAssignment inHand = _slots[HandSlot];
            WorldCarryAssignment holstered = _slots[HolsterSlot];
            // A swap needs a press, no creature in the hand, holster placement for a rigid body in
            // the hand, and at least one slot filled.
            if (!started
                || inHand.kind == WorldCarryKind.LORRIVEXInstance
                || (inHand.kind == WorldCarryKind.Rigid && inHand.rigid.HolsterCarryInfo == null)
                || (inHand.kind == WorldCarryKind.None && holstered.kind == WorldCarryKind.None))
            {
                return;
            }

            _slots[HandSlot] = holstered;
            _slots[HolsterSlot] = inHand;
            OnCarryChanged();
        }

        public void GrabRigidImmediately(RigidTransform rigid)
        {
            // Ignored when the hand is full; this path raises no onRigidGrabAttempted.
            if (rigid != null && !IsHandCarrying)
            {
                Grab(new WorldCarryAssignment { kind = WorldCarryKind.Rigid, rigid = rigid });
            }
        }

        private void Grab(WorldCarryAssignment assignment)
        {
            if (assignment.rigid != null)
            {
                assignment.rigid.SetCarriedState(true);
            }

            if (assignment.kind == WorldCarryKind.LORRIVEXInstance)
            {
                // A grabbed creature is first taken out of every station.
                LORRIVEXStation.RemoveInstancesFromAllStations(new[] { assignment.handle });
            }

            _slots[HandSlot] = assignment;
            // Set here so the same held press cannot also throw; UseHandPrimary(false) clears it.
            IsGrabLocked = true;
            OnCarryChanged();
        }

        private void OnCarryChanged()
        {
            // Only a creature in the hand is locked; one in the holster is not.
            Handle creature = _slots[HandSlot].kind == WorldCarryKind.LORRIVEXInstance ? _slots[HandSlot].handle : Handle.Null;
            if (creature != _lockedCreature)
            {
                // Unlocks the old creature before locking the new one; SetLocked ignores null
                // handles, so an empty hand on either side is fine.
                World.commandOwnershipService?.SetLocked(_lockedCreature, false);
                World.commandOwnershipService?.SetLocked(creature, true);
                _lockedCreature = creature;
            }

            RigidTransform held = _slots[HandSlot].rigid;
            BoolLimitGroup<PlayerController.SlowPlayerReasons> preventSprinting = World.playerController != null ? World.playerController.preventSprinting : null;
            // The sprint limit applies only while a rigid body that asks for it is in the hand,
            // not in the holster.
            if (_slots[HandSlot].kind == WorldCarryKind.Rigid && held != null && held.PreventPlayerRunningWhileHolding)
            {
                preventSprinting?.Add(PlayerController.SlowPlayerReasons.HEAVY_RIGID_TRANSFORM);
            }
            else
            {
                preventSprinting?.Remove(PlayerController.SlowPlayerReasons.HEAVY_RIGID_TRANSFORM);
            }

            RefreshCrosshair();
        }

        private void ClearDeadSlots()
        {
            for (int slot = 0; slot < _slots.Length; slot++)
            {
                WorldCarryAssignment carried = _slots[slot];
                // Each emptied slot calls OnCarryChanged, so the lock and sprint state follow.
                if ((carried.kind == WorldCarryKind.Rigid && carried.rigid == null)
                    || (carried.kind == WorldCarryKind.LORRIVEXInstance && (World.lorrivex == null || !World.lorrivex.IsHandleValid(carried.handle))))
                {
                    _slots[slot] = default;
                    OnCarryChanged();
                }
            }
        }

        private CrosshairStyle? GetHandStyle()
        {
            // Priority: grab lock, carrying, a tool that has a target (null lets the tool style
            // show), then what is under the crosshair within reach.
            if (IsGrabLocked)
            {
                return CrosshairStyle.GRABBING;
            }

            if (IsHandCarrying)
            {
                return CrosshairStyle.THROWING;
            }

            if ((SelectedTool != null && SelectedTool.HasTarget) || !TryGetLastWorldHit(reachDistance, out World.HitInfo hit))
            {
                return null;
            }

            return hit.rigidId.HasValue ? CrosshairStyle.GRAB_AVAILABLE
                : hit.interactivityData != null ? CrosshairStyle.INTERACTIVE
                : _grass != null && _grass.HasGrassAvailable ? CrosshairStyle.GRASS_AVAILABLE
                : (CrosshairStyle?)null;
        }

        // Never a command's ghost, which is only a look target.
        private bool FindDistantHover(Func<World.LORRIVEXInstanceRaycastCandidate, bool> filter, HashSet<Handle> processed, out Handle handle, out Vector3 position, out World.LORRIVEXInstanceRaycastCandidate candidate)
        {
            handle = Handle.Null;
            position = default;
            candidate = default;
            LORRIVEXManager lorrivex = World.lorrivex;
            if (lorrivex == null || handCamera == null)
            {
                return false;
            }

            Transform view = handCamera.transform;
            Handle possessed = World.playerController != null ? World.playerController.PossessedHandle : Handle.Null;
            float best = float.MaxValue;
            foreach (Handle each in lorrivex.GetHandles())
            {
                // The creature's position is the translation column of its instance matrix.
                Vector3 at = lorrivex.GetInstanceMatrixImmediate(each).Value.GetColumn(3);
                // Distance of the creature's projection along the view direction; negative means
                // behind the camera.
                float along = Vector3.Dot(at - view.position, view.forward);
                // Skips the possessed and carried creatures, those behind or no nearer than the
                // best, those past the blocking distance plus radius, and those farther than
                // distantHoverRadius from the ray; with radius 0.5 a creature 0.6 off the ray is
                // skipped.
                if (each == possessed || IsCarriedInstance(each) || along < 0f || along >= best
                    || along > _distantBlockDistance + distantHoverRadius
                    || (view.position + view.forward * along - at).sqrMagnitude > distantHoverRadius * distantHoverRadius)
                {
                    continue;
                }

                Template template = lorrivex.GetTemplateFromHandle(each);
                var found = new World.LORRIVEXInstanceRaycastCandidate { Faction = template != null ? template.faction : default };
                // Ghost-template creatures, creatures the filter rejects and handles already
                // processed are dropped only after the cheaper geometric tests.
                if ((template != null && lorrivex.GetTemplateIndex(template) == lorrivex.ghostTemplateIndex)
                    || (filter != null && !filter(found)) || (processed != null && processed.Contains(each)))
                {
                    continue;
                }

                best = along;
                handle = each;
                position = at;
                candidate = found;
            }

            // The smallest along value wins; a null handle means nothing qualified.
            return !handle.isNull;
        }

        private bool IsCarriedInstance(Handle handle)
        {
            // Checks both slots, so a holstered creature is excluded from hovering too.
            foreach (WorldCarryAssignment carried in _slots)
            {
                if (carried.kind == WorldCarryKind.LORRIVEXInstance && carried.handle == handle)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
