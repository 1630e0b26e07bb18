/*
 * Each frame, picks the nearest choppable target under the camera ray, either a Box3D rigid body
 * with axe spawn groups or a heightfield tree prop, and runs a multi-swing chop while the primary
 * input is held. LateUpdate feeds UpdateAxeTarget, which stores the winner in _currentTreeTarget
 * and raises onTreeAvailableChange only when the target identity changes. The component subscribes
 * its own UpdateAxeCrosshair to that event, so a target change resets the crosshair and can start
 * a chop. A completed chop removes or destroys the target, spawns its drop items and holds the
 * crosshair at the end pose until release.
 */
using Box3d.Runtime;
using Unity.Mathematics;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Primary and secondary input arrive through UseToolPrimary and UseToolSecondary; both press
    /// and release pass through them, with started telling which.
    /// </summary>
    public class AxeTool : Tool
    {
        [Header("References")]
        [SerializeField] private Camera camera;
        /// <summary>
        /// When set, draws the hovered prop's collision column in red and the query ray up to its
        /// hit point in green, lifted slightly above the ground.
        /// </summary>
        [SerializeField] private bool debugTreeCutCandidates = false;
        [SerializeField] private AudioGroup chopAudioGroup;
        [SerializeField] private AudioGroup treeFellAudioGroup;

        /// <summary>
        /// Snapshot of one chop target: a heightfield prop has a non-negative treeTemplateIndex
        /// into choppableTrees and no rigid body, while a rigid target has index -1 and
        /// rigidTransform set.
        /// </summary>
        [System.Serializable]
        public struct TreeTargetData
        {
            public Vector3 treeRootPos;
            public Vector3 closestChopPos;
            public int treeTemplateIndex;
            public RigidTransform rigidTransform;

            /// <summary>
            /// Either marker makes the target usable, so an invalid target needs both index -1 and
            /// a null rigidTransform, which the default struct value supplies.
            /// </summary>
            public bool IsValid => treeTemplateIndex >= 0 || rigidTransform != null;

            public static TreeTargetData Invalid => new TreeTargetData
            {
                treeTemplateIndex = -1
            };
        }

        [Header("Axe Query")]
        [SerializeField] private EnvironmentMesh[] choppableTrees = System.Array.Empty<EnvironmentMesh>();
        /// <summary>
        /// Length of the camera ray used for props; rigid bodies are searched with the player's
        /// reach distance instead.
        /// </summary>
        [SerializeField] private float maxAxeQueryDistance = 2.0f;
        [SerializeField] private float maxCutDistance = 1.0f;
        [Header("Axe Chop")]
        [SerializeField] private float chopWindUpDuration = 0.4f;
        /// <summary>
        /// Number of swings per tree; values below 1 are treated as 1.
        /// </summary>
        [SerializeField] private int chopsToComplete = 3;

        [Header("Crosshair Animation")]
        [SerializeField] private float chopAnimStartRot = 0f;
        [SerializeField] private float chopAnimEndRot = -30f;
        [SerializeField] private float chopAnimDuration = 0.2f;

        public override Tool.ToolEnum toolEnum => Tool.ToolEnum.AXE;
        public override bool HasTarget => HasChopTarget();
        public event System.Action<TreeTargetData> onTreeAvailableChange;
        public event System.Action onTreeChopped;

        private bool _isPrimaryHeld = false;
        private bool _isHandPrimaryActive = false;
        private bool _isChopAnimating = false;
        /// <summary>
        /// Set once a tree falls; keeps the crosshair at chopAnimEndRot while the button stays
        /// held, which also keeps a new chop from starting on the next target until release.
        /// </summary>
        private bool _holdChopEndPose = false;
        private Coroutine _chopRoutine;
        private Coroutine _releaseCrosshairRoutine;
        private const float ReleaseCrosshairDuration = 0.4f;
        /// <summary>
        /// Reused buffer for RaycastAll, so the per-frame query does not allocate a new list.
        /// </summary>
        private readonly System.Collections.Generic.List<Box3DManager.Hit> _rigidRayHits = new System.Collections.Generic.List<Box3DManager.Hit>();

        private TreeTargetData _currentTreeTarget = TreeTargetData.Invalid;

        private void OnEnable()
        {
            // The tool listens to its own target event, so every target change refreshes the
            // crosshair and may start a chop.
            onTreeAvailableChange += UpdateAxeCrosshair;
            // Applies the crosshair for the target already stored, since the event only fires on a
            // change.
            UpdateAxeCrosshair(_currentTreeTarget);
        }

        private void OnDisable()
        {
            // Unsubscribed first, so ClearTreeTarget below does not run the crosshair handler; the
            // default crosshair is set directly at the end instead.
            onTreeAvailableChange -= UpdateAxeCrosshair;
            // Also nulls the stored handles, so a later TryStartChopRoutine is not blocked by a
            // stale _chopRoutine.
            StopChopRoutine();
            StopReleaseCrosshairRoutine();
            _isPrimaryHeld = false;
            _isHandPrimaryActive = false;
            _holdChopEndPose = false;
            ClearTreeTarget();
            PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE);
        }

        public override void UseToolPrimary(bool started)
        {
            _isPrimaryHeld = started;

            if (started)
            {
                StopReleaseCrosshairRoutine();
                // A press without a valid chop target becomes a plain hand action for the whole
                // press; TryStartChopRoutine refuses to start while this flag is set, even if a
                // target appears mid-hold.
                _isHandPrimaryActive = !HasChopTarget();
                if (_isHandPrimaryActive)
                {
                    PlayerController.hand?.UseHandPrimary(true);
                    return;
                }

                TryStartChopRoutine();
                return;
            }

            // Release always ends a chop in progress, and the swing routine is stopped before any
            // crosshair change.
            StopChopRoutine();
            // After a completed fell, release eases the crosshair back from the end pose instead
            // of snapping it.
            if (_holdChopEndPose)
            {
                _isHandPrimaryActive = false;
                StartReleaseCrosshairRoutine();
                return;
            }

            if (_isHandPrimaryActive)
            {
                PlayerController.hand?.UseHandPrimary(false);
            }

            _isHandPrimaryActive = false;
            // Re-evaluates the crosshair with the button up; since _isPrimaryHeld is now false, no
            // chop can start from here.
            UpdateAxeCrosshair();
        }

        public override void UseToolSecondary(bool started)
        {
            PlayerController.hand?.UseHandSecondary(started);
        }

        private void LateUpdate()
        {
            // Without a camera no ray can be built, so the previous target is left as it was.
            if (camera == null)
            {
                return;
            }

            UpdateAxeTarget();
        }

        private void UpdateAxeTarget()
        {
            // Seeded at MaxValue so the first candidate always wins; a rigid hit below overwrites
            // both values.
            float bestTreeDistance = float.MaxValue;
            float bestCutCandidateFraction = float.MaxValue;
            Vector3 rayStart = camera.transform.position;
            Vector3 rayDelta = camera.transform.forward * maxAxeQueryDistance;
            // With no player controller the reach is 0, and the rigid query returns false before
            // casting.
            float reachDistance = World.playerController != null
                ? Mathf.Max(0f, World.playerController.ReachDistance)
                : 0f;
            TreeTargetData selectedTarget = TreeTargetData.Invalid;

            if (TryFindClosestRigidTarget(rayStart, camera.transform.forward * reachDistance, out TreeTargetData selectedReachTarget, out float selectedRigidDistance))
            {
                selectedTarget = selectedReachTarget;
                bestTreeDistance = selectedRigidDistance;
                // A zero height fraction makes a rigid target win exact distance ties against a
                // prop, which would need a negative height fraction to beat it.
                bestCutCandidateFraction = 0f;
            }

            HandService handService = PlayerController.hand;
            if (handService != null &&
                handService.TryGetHoveredProp(maxAxeQueryDistance, choppableTrees, maxCutDistance, out PropChunkManager.PropCollisionInstance hoveredProp, out float hoveredFraction, out float hoveredHeightFraction))
            {
                int treeIndex = System.Array.IndexOf(choppableTrees, hoveredProp.prop);
                if (treeIndex >= 0)
                {
                    // Converts the prop's ray fraction to metres along the query ray. Example:
                    // with maxAxeQueryDistance 2 and fraction 0.6 the prop is 1.2 away, beating a
                    // rigid hit at fraction 0.5 of a 3-metre reach ray, which is 1.5.
                    float treeDistance = hoveredFraction * rayDelta.magnitude;
                    // Among near-equal distances, the candidate cut lower on the trunk wins.
                    if (treeDistance < bestTreeDistance || (Mathf.Approximately(treeDistance, bestTreeDistance) && hoveredHeightFraction < bestCutCandidateFraction))
                    {
                        selectedTarget = new TreeTargetData
                        {
                            treeRootPos = hoveredProp.rootPos,
                            closestChopPos = rayStart + rayDelta * hoveredFraction,
                            treeTemplateIndex = treeIndex,
                            rigidTransform = null
                        };
                    }

                    if (debugTreeCutCandidates)
                    {
                        Debug.DrawLine(hoveredProp.rootPos, hoveredProp.rootPos + Vector3.up * hoveredProp.collisionHeight, Color.red, Time.deltaTime * 3f);
                        Debug.DrawLine(rayStart + Vector3.up * 0.01f, rayStart + rayDelta * hoveredFraction + Vector3.up * 0.01f, Color.green, Time.deltaTime * 3f);
                    }
                }
            }

            // Invalid here means neither query found a target; ClearTreeTarget raises the event
            // only if a target was stored.
            if (!selectedTarget.IsValid)
            {
                ClearTreeTarget();
                return;
            }

            SetTreeTarget(selectedTarget);
        }

        /// <summary>
        /// Casts against Box3D bodies and keeps the nearest one carrying axe spawn groups; bodies
        /// without them are skipped, so a non-choppable body in front does not hide a choppable one
        /// behind it.
        /// </summary>
        private bool TryFindClosestRigidTarget(Vector3 rayStart, Vector3 rayDelta, out TreeTargetData target, out float distance)
        {
            target = TreeTargetData.Invalid;
            distance = float.MaxValue;

            // A near-zero ray, such as a reach of 0, returns false without casting.
            if (World.box3DManager == null || rayDelta.sqrMagnitude < 1e-6f)
            {
                return false;
            }

            World.box3DManager.RaycastAll(rayStart, rayDelta, CPUCollisionMask.DEFAULT, _rigidRayHits);
            for (int i = 0; i < _rigidRayHits.Count; i++)
            {
                Box3DManager.Hit hit = _rigidRayHits[i];
                RigidTransform rigid = hit.entity as RigidTransform;
                if (rigid == null || rigid.axeSpawnGroups == null || rigid.axeSpawnGroups.Length == 0)
                {
                    continue;
                }

                // The fraction is clamped to 0..1 before scaling, so the distance never exceeds
                // the ray length.
                float hitDistance = Mathf.Clamp01(hit.fraction) * rayDelta.magnitude;
                if (hitDistance >= distance)
                {
                    continue;
                }

                distance = hitDistance;
                target = new TreeTargetData
                {
                    treeRootPos = rigid.position,
                    closestChopPos = hit.point,
                    treeTemplateIndex = -1,
                    rigidTransform = rigid
                };
            }

            return target.IsValid;
        }

        /// <summary>
        /// Stores the target on every call, so closestChopPos stays current, but raises
        /// onTreeAvailableChange only when the tree identity differs; a moving chop point on the
        /// same tree does not reset the crosshair.
        /// </summary>
        private void SetTreeTarget(TreeTargetData target)
        {
            bool treeChanged = !_currentTreeTarget.IsValid
                || _currentTreeTarget.treeTemplateIndex != target.treeTemplateIndex
                || _currentTreeTarget.treeRootPos != target.treeRootPos
                || _currentTreeTarget.rigidTransform != target.rigidTransform;

            _currentTreeTarget = target;

            if (treeChanged)
            {
                onTreeAvailableChange?.Invoke(target);
            }
        }

        /// <summary>
        /// Repeated calls with no stored target raise no event.
        /// </summary>
        private void ClearTreeTarget()
        {
            if (!_currentTreeTarget.IsValid)
            {
                return;
            }

            _currentTreeTarget = TreeTargetData.Invalid;
            onTreeAvailableChange?.Invoke(_currentTreeTarget);
        }

        /// <summary>
        /// Guard order: the button must be held in chop mode, a target must pass HasChopTarget, and
        /// only one chop routine may run at a time.
        /// </summary>
        private void TryStartChopRoutine()
        {
            if (!_isPrimaryHeld || _isHandPrimaryActive)
            {
                return;
            }

            if (!HasChopTarget())
            {
                return;
            }

            if (_chopRoutine != null)
            {
                return;
            }

            _chopRoutine = StartCoroutine(AnimateChopCrosshair());
        }

        private void StopChopRoutine()
        {
            _isChopAnimating = false;
            if (_chopRoutine != null)
            {
                StopCoroutine(_chopRoutine);
                _chopRoutine = null;
            }
        }

        /// <summary>
        /// Heightfield targets need only be valid; a rigid target must also still be active and
        /// still carry spawn groups, so a body disabled mid-chop cancels the swing.
        /// </summary>
        private bool HasChopTarget()
        {
            return _currentTreeTarget.IsValid &&
                   (_currentTreeTarget.rigidTransform == null ||
                    (_currentTreeTarget.rigidTransform.isActiveAndEnabled && _currentTreeTarget.rigidTransform.axeSpawnGroups != null && _currentTreeTarget.rigidTransform.axeSpawnGroups.Length > 0));
        }

        /// <summary>
        /// Runs totalChops swings. Each plays the chop sound, animates the crosshair from start to
        /// end rotation, then waits chopWindUpDuration except after the last swing; with
        /// chopsToComplete 3 that is three swings and two wind-ups. The phase helpers only stop on
        /// lost input or target, so TryContinueChop after each phase performs the cancel.
        /// </summary>
        private System.Collections.IEnumerator AnimateChopCrosshair()
        {
            _isChopAnimating = true;
            int totalChops = Mathf.Max(1, chopsToComplete);
            for (int chop = 0; chop < totalChops; chop++)
            {
                if (!TryContinueChop())
                {
                    yield break;
                }

                World.soundManager?.PlayAudioGroup(_currentTreeTarget.closestChopPos, chopAudioGroup);
                yield return AnimateChopCrosshairPhase(chopAnimStartRot, chopAnimEndRot, chopAnimDuration);
                if (!TryContinueChop())
                {
                    yield break;
                }

                if (chop < totalChops - 1)
                {
                    yield return WaitForChopPhase(chopWindUpDuration);
                }

                if (!TryContinueChop())
                {
                    yield break;
                }
            }

            // Cleared before ChopCurrentTree, whose ClearTreeTarget triggers UpdateAxeCrosshair;
            // with these still set, that handler would call StopChopRoutine on this running
            // routine.
            _isChopAnimating = false;
            _chopRoutine = null;
            ChopCurrentTree();
            // Set after the fell because the event raised inside ChopCurrentTree resets the
            // crosshair; the next line reapplies the end rotation and holds it until release.
            _holdChopEndPose = true;
            PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE, chopAnimEndRot);
        }

        /// <summary>
        /// On failure it resets the chop state and crosshair but does not stop the coroutine, so
        /// the caller must yield break right after.
        /// </summary>
        private bool TryContinueChop()
        {
            if (_isPrimaryHeld && HasChopTarget())
            {
                return true;
            }

            CancelChopAndClearCrosshair();
            return false;
        }

        private void ChopCurrentTree()
        {
            if (!HasChopTarget())
            {
                return;
            }

            // Copied first because ClearTreeTarget below replaces the stored target.
            TreeTargetData target = _currentTreeTarget;
            // Rigid bodies use their current position, since they may have moved after the target
            // was taken.
            Vector3 pos = target.rigidTransform != null ? target.rigidTransform.position : target.treeRootPos;
            if (target.rigidTransform != null)
            {
                SpawnRigidItems(target.rigidTransform.axeSpawnGroups, pos, target.rigidTransform.rotation);
            }
            else
            {
                // Floors the root position to the integer grid cell that keys both the prop
                // removal and the heightfield effects pixel.
                int xIndex = Mathf.FloorToInt(target.treeRootPos.x);
                int zIndex = Mathf.FloorToInt(target.treeRootPos.z);
                World.propChunkManager?.RemoveProp(new uint2((uint)xIndex, (uint)zIndex));
                SpawnTreeItems(target.treeTemplateIndex, target.treeRootPos);

                Heightfield heightfield = World.heightfield;
                if (heightfield != null)
                {
                    heightfield.SetEffectsTexturePixel(xIndex, zIndex, 1f, 0);
                }
            }

            // Played before the rigid body is destroyed, at the position captured above.
            if (treeFellAudioGroup != null)
            {
                World.soundManager?.PlayAudioGroup(pos, treeFellAudioGroup);
            }

            if (target.rigidTransform != null)
            {
                DestroyRigidTarget(target.rigidTransform);
            }

            ClearTreeTarget();
            // Raised after the target is cleared, so listeners see no current target.
            onTreeChopped?.Invoke();
        }

        /// <summary>
        /// Bodies tracked by the rigid transform manager are deleted through it; any other body is
        /// destroyed as a plain GameObject.
        /// </summary>
        private static void DestroyRigidTarget(RigidTransform rigid)
        {
            if (rigid == null)
            {
                return;
            }

            if (World.rigidTransformManager != null && World.rigidTransformManager.TryGetManagedIndex(rigid, out _))
            {
                World.rigidTransformManager.Delete(rigid);
                return;
            }

            Destroy(rigid.gameObject);
        }

        /// <summary>
        /// Bounds-checked, so an out-of-range index spawns nothing.
        /// </summary>
        private void SpawnTreeItems(int treeIndex, Vector3 pos)
        {
            if (treeIndex < 0 || choppableTrees == null || treeIndex >= choppableTrees.Length)
            {
                return;
            }

            EnvironmentMesh mesh = choppableTrees[treeIndex];
            if (mesh == null || mesh.onChopped == null)
            {
                return;
            }

            SpawnRigidItems(mesh.onChopped, pos, Quaternion.identity);
        }

        /// <summary>
        /// Each spawn is placed at pos plus its posOffset and rotated by the parent rotation
        /// followed by its euler offset; null entries and entries without a prefab are skipped.
        /// </summary>
        private void SpawnRigidItems(RigidItemSpawn[] spawns, Vector3 pos, Quaternion parentRotation)
        {
            if (spawns == null)
            {
                return;
            }

            foreach (RigidItemSpawn spawn in spawns)
            {
                if (spawn == null || spawn.prefab == null)
                {
                    continue;
                }

                Vector3 spawnPos = pos + spawn.posOffset;
                Quaternion spawnRot = parentRotation * Quaternion.Euler(spawn.eulerOffset);
                World.rigidTransformManager?.Spawn(spawn.prefab, spawnPos, spawnRot);
            }
        }

        /// <summary>
        /// Stops early, without cleanup, when the button is released or the target is lost, leaving
        /// the cancel to the caller's next TryContinueChop; a negative duration counts as zero and
        /// yields nothing.
        /// </summary>
        private System.Collections.IEnumerator WaitForChopPhase(float duration)
        {
            float elapsed = 0f;
            float clampedDuration = Mathf.Max(0f, duration);

            while (elapsed < clampedDuration)
            {
                if (!_isPrimaryHeld || !HasChopTarget())
                {
                    yield break;
                }

                elapsed += Time.deltaTime;
                yield return null;
            }
        }

        /// <summary>
        /// Eases the crosshair rotation with EaseInQuad, one step per frame, then sets endRotation
        /// exactly; a duration of zero or less jumps straight to the end rotation.
        /// </summary>
        private System.Collections.IEnumerator AnimateChopCrosshairPhase(float startRotation, float endRotation, float duration)
        {
            float clampedDuration = Mathf.Max(0f, duration);
            if (clampedDuration <= 0f)
            {
                PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE, endRotation);
                yield break;
            }

            float elapsed = 0f;
            while (elapsed < clampedDuration)
            {
                if (!_isPrimaryHeld || !HasChopTarget())
                {
                    yield break;
                }

                // Normalised time stays below 1 inside the loop, which is why endRotation is
                // applied again after it.
                float t = elapsed / clampedDuration;
                t = Tools.EaseInQuad(t);
                float rotation = Mathf.Lerp(startRotation, endRotation, t);
                PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE, rotation);

                elapsed += Time.deltaTime;
                yield return null;
            }

            PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE, endRotation);
        }

        /// <summary>
        /// Nulls the coroutine handle without stopping it, because the only callers run inside the
        /// chop routine, which exits right after.
        /// </summary>
        private void CancelChopAndClearCrosshair()
        {
            _isChopAnimating = false;
            _chopRoutine = null;
            _holdChopEndPose = false;
            PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE);
        }

        private void UpdateAxeCrosshair(TreeTargetData _)
        {
            UpdateAxeCrosshair();
        }

        /// <summary>
        /// Priority: a held end pose wins; a missing target resets the crosshair and stops a
        /// running chop; otherwise the crosshair is set to 0 unless mid-swing, and a chop starts if
        /// possible.
        /// </summary>
        private void UpdateAxeCrosshair()
        {
            if (_holdChopEndPose && _isPrimaryHeld)
            {
                PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE, chopAnimEndRot);
                return;
            }

            if (!HasChopTarget())
            {
                if (_isChopAnimating)
                {
                    StopChopRoutine();
                }

                PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE);
                return;
            }

            if (!_isChopAnimating)
            {
                // Skipped mid-swing so the running animation's rotation is not overwritten.
                PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE, 0f);
            }

            TryStartChopRoutine();
        }

        private void StartReleaseCrosshairRoutine()
        {
            StopReleaseCrosshairRoutine();
            // Eases from the end rotation back to the start rotation over
            // ReleaseCrosshairDuration.
            _releaseCrosshairRoutine = StartCoroutine(AnimateCrosshairRelease(chopAnimEndRot, chopAnimStartRot, ReleaseCrosshairDuration));
        }

        private void StopReleaseCrosshairRoutine()
        {
            if (_releaseCrosshairRoutine == null)
            {
                return;
            }

            StopCoroutine(_releaseCrosshairRoutine);
            _releaseCrosshairRoutine = null;
        }

        /// <summary>
        /// Clears _holdChopEndPose at once so a new press is not held at the end pose, eases with
        /// EaseOutQuad, then sets the default crosshair and clears its own handle.
        /// </summary>
        private System.Collections.IEnumerator AnimateCrosshairRelease(float startRotation, float endRotation, float duration)
        {
            _holdChopEndPose = false;
            float clampedDuration = Mathf.Max(0f, duration);
            if (clampedDuration <= 0f)
            {
                PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE);
                _releaseCrosshairRoutine = null;
                yield break;
            }

            float elapsed = 0f;
            while (elapsed < clampedDuration)
            {
                float t = elapsed / clampedDuration;
                t = Tools.EaseOutQuad(t);
                float rotation = Mathf.Lerp(startRotation, endRotation, t);
                PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE, rotation);

                elapsed += Time.deltaTime;
                yield return null;
            }

            PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE);
            _releaseCrosshairRoutine = null;
        }
    }
}
