/*
 * Makes a wolf defend itself against non-player combat sources. It scans for them on the GPU,
 * tracks the closest one and turns toward it, roars when that attacker comes near, and on request
 * scares a whole group away. Update runs a periodic closest scan, or a one-shot scare scan after
 * TriggerScareAttackers. Results come back through AsyncGPUReadback callbacks that feed
 * ProcessClosestResults or ProcessScareResults. Only one scan is in flight at a time: _scanPending
 * blocks new dispatches until FinishReadback clears it, and a request serial plus a buffer
 * identity check drop results from a superseded or disabled scan. Many failure paths call
 * ClearTrackedAttacker, which undoes everything set up for the tracked attacker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace LORRIVEX
{
    /// <summary>
    /// The attribute allows one instance per GameObject, so each wolf has only one scan loop and
    /// one set of GPU buffers; the required components are the ones fetched in Awake.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(WolfMama))]
    [RequireComponent(typeof(Animator))]
    [RequireComponent(typeof(WolfMamaIdleBehaviors))]
    public sealed class WolfMamaProtectBehavior : MonoBehaviour
    {
        /// <summary>
        /// Its ScanCombat kernel does the source scan; when unassigned, _scanKernel stays -1 and
        /// every DispatchScan fails.
        /// </summary>
        [SerializeField] private ComputeShader protectionShader = null!;
        [SerializeField] private AudioGroup roarAudioGroup = null!;

        [Header("Detection")]
        [SerializeField, Min(0.05f)] private float scanFrequency = 2f;
        /// <summary>
        /// Passed squared to the closest scan; a tracked attacker farther away than this is dropped
        /// in UpdateTrackedAttacker.
        /// </summary>
        [SerializeField, Min(0f)] private float defendRadius = 7f;
        /// <summary>
        /// Entering this radius starts a roar, and it is the radius given to the scare scan.
        /// </summary>
        [SerializeField, Min(0f)] private float defendScareAwayRadius = 5f;

        [Header("Facing")]
        [SerializeField, Min(0f)] private float rotationSpeed = 8f;
        /// <summary>
        /// Multiplies rotationSpeed only for the per-frame turn in LateUpdate; the roar coroutine
        /// uses rotationSpeed alone.
        /// </summary>
        [SerializeField, Min(0f)] private float rootRotationSpeedMultiplier = 1f;

        [Header("Roar")]
        [SerializeField, Min(0f)] private float scareRunAwayDuration = 5f;
        /// <summary>
        /// TryStartRoar enforces at least 3 seconds between roars, even when this is set lower.
        /// </summary>
        [SerializeField, Min(2.5f)] private float roarCooldown = 3f;

        /// <summary>
        /// Property IDs are resolved once, so each dispatch sets shader inputs by integer ID rather
        /// than by name.
        /// </summary>
        private static readonly int LorrivexInstanceMatricesID = Shader.PropertyToID("_LORRIVEXInstanceMatrices");
        private static readonly int LorrivexInstanceInfoID = Shader.PropertyToID("_LORRIVEXInstanceInfo");
        private static readonly int LorrivexSubAnimationInfosID = Shader.PropertyToID("_LORRIVEXSubAnimationInfos");
        private static readonly int SourcePhysicalIndicesID = Shader.PropertyToID("_SourcePhysicalIndices");
        private static readonly int ClosestResultsID = Shader.PropertyToID("_ClosestResults");
        private static readonly int ScareResultsID = Shader.PropertyToID("_ScareResults");
        private static readonly int SourceCountID = Shader.PropertyToID("_SourceCount");
        private static readonly int SourceOutputOffsetID = Shader.PropertyToID("_SourceOutputOffset");
        private static readonly int ScanModeID = Shader.PropertyToID("_ScanMode");
        private static readonly int TotalInstanceCountID = Shader.PropertyToID("_TotalInstanceCount");
        private static readonly int WolfMamaOriginID = Shader.PropertyToID("_WolfMamaOrigin");
        private static readonly int WolfMamaRadiusSqID = Shader.PropertyToID("_WolfMamaRadiusSq");
        /// <summary>
        /// Marks an empty result slot; IsValidResult rejects a result with this value in either
        /// index.
        /// </summary>
        private const ushort InvalidStableIndex = ushort.MaxValue;
        private const string StandingRoarAnimation = "standing_scare";

        /// <summary>
        /// Byte size of one ProtectResult: three 4-byte fields plus a three-float Vector3, 24
        /// bytes. It is used as the GPU buffer stride, so elements line up with
        /// GetData&lt;ProtectResult&gt; on readback.
        /// </summary>
        private static int ResultStride => Marshal.SizeOf<ProtectResult>();

        private WolfMama _wolfMama = null!;
        private WolfMamaIdleBehaviors _idleBehaviors = null!;
        private Animator _animator = null!;
        /// <summary>
        /// The wolf's own instance handle, refreshed from WolfMama by TrySyncFakeLORRIVEXHandle;
        /// used for the look target, the movement flag and position lookups.
        /// </summary>
        private Handle _fakeLORRIVEXHandle = Handle.Null;
        /// <summary>
        /// Registered with the fake manager while held and unregistered in ClearTrackedAttacker.
        /// </summary>
        private Handle _trackedAttacker = Handle.Null;
        private Vector3 _trackedAttackerPosition;
        private bool _hasTrackedAttackerPosition;
        private bool _lookTargetLocked;
        /// <summary>
        /// Scare-range state from the previous frame, so a roar fires only on the frame the
        /// attacker crosses inward.
        /// </summary>
        private bool _wasInScareRange;
        private bool _roarInProgress;
        private float _scanTimer;
        /// <summary>
        /// Negative infinity lets the first roar pass the cooldown check at once.
        /// </summary>
        private float _lastRoarTime = float.NegativeInfinity;
        private bool _movementFlagInitialized;
        /// <summary>
        /// Last value sent for the movement flag; together with _movementFlagInitialized it stops
        /// an unchanged flag from being resent every frame.
        /// </summary>
        private bool _movementDisabled;
        /// <summary>
        /// Set by a successful dispatch and cleared by that dispatch's FinishReadback; while set it
        /// blocks new scans and defers buffer release.
        /// </summary>
        private bool _scanPending;
        private bool _scareScanRequested;
        /// <summary>
        /// Set when ReleaseBuffers is called during a scan; FinishReadback then performs the
        /// release.
        /// </summary>
        private bool _releaseBuffersAfterReadback;
        private int _scanKernel = -1;
        /// <summary>
        /// Incremented on each dispatch and on disable; a readback whose serial no longer equals it
        /// has its results ignored.
        /// </summary>
        private int _requestSerial;
        private int _pendingRequestSerial;
        private ScanMode _pendingScanMode;
        /// <summary>
        /// Result slots written by the pending closest scan: the sum of the dispatched group
        /// counts.
        /// </summary>
        private int _pendingClosestResultCount;
        private Coroutine _fleeCoroutine;
        private Coroutine _roarRotationCoroutine;
        private ComputeBuffer _closestResults;
        private ComputeBuffer _scareResults;
        private ComputeBuffer _scareCountBuffer;

        /// <summary>
        /// Cast to int and sent as _ScanMode: Closest as 0, Scare as 1.
        /// </summary>
        private enum ScanMode
        {
            Closest,
            Scare
        }

        /// <summary>
        /// GPU result elements are decoded as this struct, so its field order and sizes decide how
        /// each element is read.
        /// </summary>
        private struct ProtectResult
        {
            /// <summary>
            /// Unsigned in the buffer, but converted to a ushort Handle stable index when used.
            /// </summary>
            public uint sourceStableIndex;
            public uint targetStableIndex;
            public float distanceSq;
            public Vector3 sourcePosition;
        }

        /// <summary>
        /// The kernel is looked up once; without a shader _scanKernel stays -1, which DispatchScan
        /// treats as a failure.
        /// </summary>
        private void Awake()
        {
            _wolfMama = GetComponent<WolfMama>();
            _idleBehaviors = GetComponent<WolfMamaIdleBehaviors>();
            _animator = GetComponent<Animator>();
            if (protectionShader != null)
            {
                _scanKernel = protectionShader.FindKernel("ScanCombat");
            }
        }

        /// <summary>
        /// Draws the defend radius in yellow and the scare radius in red around the transform, then
        /// restores the previous gizmo color.
        /// </summary>
        private void OnDrawGizmos()
        {
            Color previousColor = Gizmos.color;
            Vector3 origin = transform.position;

            Gizmos.color = Color.yellow;
            Gizmos.DrawWireSphere(origin, Mathf.Max(0f, defendRadius));

            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(origin, Mathf.Max(0f, defendScareAwayRadius));

            Gizmos.color = previousColor;
        }

        /// <summary>
        /// Zeroing the timer lets the first closest scan dispatch on the next Update. The deletion
        /// handler is subscribed only if World.lorrivex exists at enable time.
        /// </summary>
        private void OnEnable()
        {
            _scanTimer = 0f;
            _scareScanRequested = false;
            if (World.lorrivex != null)
            {
                World.lorrivex.onHandleDeleted += OnHandleDeleted;
            }
        }

        /// <summary>
        /// The handle is synced first so that movement, roar and tracking all use the current wolf
        /// instance. A pending scare request takes priority over the periodic scan and waits for
        /// any scan already in flight. The scan timer does not count down while either is active.
        /// </summary>
        private void Update()
        {
            TrySyncFakeLORRIVEXHandle();

            UpdateMovementFlag();
            UpdateRoarState();
            UpdateTrackedAttacker();

            if (_scareScanRequested)
            {
                if (_scanPending)
                {
                    return;
                }

                // A failed scare dispatch clears the request inside FailScan, so each trigger is
                // attempted once and not retried.
                if (DispatchScan(ScanMode.Scare, defendScareAwayRadius))
                {
                    _scareScanRequested = false;
                }

                return;
            }

            if (_scanPending)
            {
                return;
            }

            _scanTimer -= Time.deltaTime;
            if (_scanTimer > 0f)
            {
                return;
            }

            // The interval is re-armed before dispatching, so a failed dispatch waits a full
            // interval before the next attempt.
            _scanTimer = Mathf.Max(0.05f, 1f / Mathf.Max(0.05f, scanFrequency));
            DispatchScan(ScanMode.Closest, defendRadius);
        }

        /// <summary>
        /// Turns toward the last known attacker position with y zeroed, so height differences are
        /// left out of the direction. Negative speeds clamp to 0, and either speed field at 0 stops
        /// this turn.
        /// </summary>
        private void LateUpdate()
        {
            if (!_hasTrackedAttackerPosition || _trackedAttacker.isNull || _wolfMama == null)
            {
                return;
            }

            Vector3 wolfPosition = GetWolfMamaPosition();
            Vector3 towardsAttacker = _trackedAttackerPosition - wolfPosition;
            towardsAttacker.y = 0f;
            _wolfMama.LerpTransformForward(
                towardsAttacker,
                Mathf.Max(0f, rotationSpeed) * Mathf.Max(0f, rootRotationSpeedMultiplier));
        }

        /// <summary>
        /// Queues a scare scan for the next Update instead of dispatching here, so it cannot
        /// collide with a scan in flight. It cancels the idle animation, resets the roar flag and
        /// plays the roar audio at once. It does nothing while disabled or without a valid wolf
        /// handle.
        /// </summary>
        public void TriggerScareAttackers()
        {
            if (!isActiveAndEnabled || !TrySyncFakeLORRIVEXHandle())
            {
                return;
            }

            _idleBehaviors?.CancelIdleAnimation();
            _scareScanRequested = true;
            _roarInProgress = false;
            World.soundManager.PlayAudioGroup(
                GetWolfMamaPosition(),
                roarAudioGroup);
        }

        /// <summary>
        /// Drops the attacker when it is no longer assigned in smart combat, its handle is invalid,
        /// or it is beyond defendRadius; if only the position lookup fails, the old position is
        /// kept. Example with scare radius 5: the squared limit is 25, and squared distances of 30
        /// then 20 start a roar on the second frame only.
        /// </summary>
        private void UpdateTrackedAttacker()
        {
            if (_trackedAttacker.isNull)
            {
                return;
            }

            LORRIVEXSmartCombatBehavior? smartCombat = World.lorrivexSmartCombatBehavior;
            if (World.lorrivex == null || smartCombat == null || !smartCombat.IsAssigned(_trackedAttacker) ||
                !World.lorrivex.IsHandleValid(_trackedAttacker) || World.fakeLORRIVEXManager == null)
            {
                ClearTrackedAttacker();
                return;
            }

            if (!World.fakeLORRIVEXManager.TryGetPosition(_trackedAttacker.stableIndex, out Vector3 attackerPosition))
            {
                return;
            }

            Vector3 wolfPosition = GetWolfMamaPosition();
            Vector3 toAttacker = attackerPosition - wolfPosition;
            float distanceSq = toAttacker.sqrMagnitude;
            if (distanceSq > GetRadiusSq(defendRadius))
            {
                ClearTrackedAttacker();
                return;
            }

            _trackedAttackerPosition = attackerPosition;
            _hasTrackedAttackerPosition = true;

            bool inScareRange = distanceSq <= GetRadiusSq(defendScareAwayRadius);
            if (inScareRange && !_wasInScareRange)
            {
                TryStartRoar();
            }

            _wasInScareRange = inScareRange;
        }

        /// <summary>
        /// Example: with a cooldown of 3 and a roar at time 10, calls before time 13 return early.
        /// A started roar also hands the wolf's handle, position and defendRadius to
        /// MoveUnassignedAgentsTo.
        /// </summary>
        private void TryStartRoar()
        {
            if (_roarInProgress || Time.time < _lastRoarTime + Mathf.Max(3f, roarCooldown))
            {
                return;
            }

            _roarInProgress = true;
            _lastRoarTime = Time.time;
            _idleBehaviors?.CancelIdleAnimation();
            _wolfMama.PlayAnimation(StandingRoarAnimation, BodyState.STANDING);
            _roarRotationCoroutine = StartCoroutine(RotateTowardsTrackedAttackerDuringRoar());
            World.commandService?.MoveUnassignedAgentsTo(
                _fakeLORRIVEXHandle,
                GetWolfMamaPosition(),
                defendRadius);
        }

        /// <summary>
        /// During a transition, the current state is still the one being left, so the flag is kept.
        /// Once layer 0 has settled outside standing_scare, the roar counts as over.
        /// </summary>
        private void UpdateRoarState()
        {
            if (!_roarInProgress || _animator == null || _animator.IsInTransition(0))
            {
                return;
            }

            _roarInProgress = _animator.GetCurrentAnimatorStateInfo(0).IsName(StandingRoarAnimation);
        }

        /// <summary>
        /// Turns at rotationSpeed each frame while layer 0 is transitioning or playing the roar.
        /// LateUpdate also turns the wolf on these frames when an attacker is tracked, so both
        /// rotations apply.
        /// </summary>
        private IEnumerator RotateTowardsTrackedAttackerDuringRoar()
        {
            while (isActiveAndEnabled &&
                   _animator != null &&
                   (_animator.IsInTransition(0) ||
                    _animator.GetCurrentAnimatorStateInfo(0).IsName(StandingRoarAnimation)))
            {
                if (_hasTrackedAttackerPosition)
                {
                    Vector3 towardsAttacker = _trackedAttackerPosition - GetWolfMamaPosition();
                    towardsAttacker.y = 0f;
                    _wolfMama.LerpTransformForward(towardsAttacker, rotationSpeed);
                }

                yield return null;
            }

            _roarRotationCoroutine = null;
        }

        /// <summary>
        /// Disables the instance movement flag while MovementAlpha is 0.5 or less: 0.3 disables it
        /// and 0.8 enables it. The flag is sent on the first call after initialisation and
        /// otherwise only when the decision changes.
        /// </summary>
        private void UpdateMovementFlag()
        {
            if (_fakeLORRIVEXHandle.isNull || World.lorrivex == null)
            {
                return;
            }

            bool shouldDisableMovement = _wolfMama.MovementAlpha <= 0.5f;
            if (_movementFlagInitialized && shouldDisableMovement == _movementDisabled)
            {
                return;
            }

            _movementFlagInitialized = true;
            _movementDisabled = shouldDisableMovement;
            World.lorrivex.SetInstanceFlag(_fakeLORRIVEXHandle, InstanceFlags.Movement, !shouldDisableMovement);
        }

        /// <summary>
        /// Binds the buffers, then dispatches once per non-player combat group, each group writing
        /// from a running offset; groups of 40 and 30 fill slots 0–39 and 40–69. It fails through
        /// FailScan when a dependency is missing, the visit fails, or every group was a player
        /// group. It returns true only once a readback is queued.
        /// </summary>
        private bool DispatchScan(ScanMode mode, float radius)
        {
            if (_scanPending)
            {
                return false;
            }

            if (protectionShader == null || _scanKernel < 0 || World.lorrivex == null ||
                World.lorrivexAnimationManager == null || !TrySyncFakeLORRIVEXHandle())
            {
                return FailScan(mode);
            }

            LORRIVEXSmartCombatBehavior? smartCombat = World.lorrivexSmartCombatBehavior;
            if (smartCombat == null)
            {
                return FailScan(mode);
            }

            ComputeBuffer? instanceMatrices = World.lorrivex.GetInstanceMatricesBuffer();
            ComputeBuffer? instanceInfo = World.lorrivex.GetInstanceInfoBuffer();
            ComputeBuffer? subAnimationInfos = World.lorrivexAnimationManager.GetSubAnimationInfosBuffer();
            if (instanceMatrices == null || instanceInfo == null || subAnimationInfos == null)
            {
                return FailScan(mode);
            }

            // At least one slot is requested, so the buffers are never created with zero elements.
            int requiredSourceCount = Mathf.Max(1, smartCombat.ActiveSourceCount);
            EnsureClosestResults(requiredSourceCount);
            EnsureScareResults(requiredSourceCount);

            Vector3 wolfPosition = GetWolfMamaPosition();
            protectionShader.SetBuffer(_scanKernel, LorrivexInstanceMatricesID, instanceMatrices);
            protectionShader.SetBuffer(_scanKernel, LorrivexInstanceInfoID, instanceInfo);
            protectionShader.SetBuffer(_scanKernel, LorrivexSubAnimationInfosID, subAnimationInfos);
            protectionShader.SetBuffer(_scanKernel, ClosestResultsID, _closestResults);
            protectionShader.SetBuffer(_scanKernel, ScareResultsID, _scareResults);
            protectionShader.SetInt(TotalInstanceCountID, World.lorrivex.instanceCount);
            protectionShader.SetVector(
                WolfMamaOriginID,
                new Vector4(wolfPosition.x, wolfPosition.y, wolfPosition.z, 0f));
            protectionShader.SetFloat(WolfMamaRadiusSqID, GetRadiusSq(radius));
            protectionShader.SetInt(ScanModeID, (int)mode);

            if (mode == ScanMode.Scare)
            {
                // Only scare scans use the append counter, so it is reset only for them.
                _scareResults.SetCounterValue(0u);
            }

            int outputOffset = 0;
            bool dispatched = false;
            if (!smartCombat.VisitActiveCombatGroups(
                (ComputeBuffer sourcePhysicalIndices, int count, Faction sourceFaction) =>
                {
                    if (sourceFaction == Faction.PLAYER)
                    {
                        return;
                    }

                    protectionShader.SetBuffer(_scanKernel, SourcePhysicalIndicesID, sourcePhysicalIndices);
                    protectionShader.SetInt(SourceCountID, count);
                    protectionShader.SetInt(SourceOutputOffsetID, outputOffset);
                    // One thread group per 64 sources, rounded up: 100 sources give (100+63)/64 =
                    // 2 groups.
                    protectionShader.Dispatch(_scanKernel, (count + 63) / 64, 1, 1);
                    outputOffset += count;
                    dispatched = true;
                }) || !dispatched)
            {
                return FailScan(mode);
            }

            // The callbacks capture this serial, so each can tell whether it still belongs to the
            // latest dispatch.
            int requestSerial = ++_requestSerial;
            _scanPending = true;
            _pendingRequestSerial = requestSerial;
            _pendingScanMode = mode;
            _pendingClosestResultCount = outputOffset;

            if (mode == ScanMode.Closest)
            {
                ComputeBuffer resultBuffer = _closestResults;
                // FinishReadback runs whether or not the results are used, so _scanPending cannot
                // stay set.
                AsyncGPUReadback.Request(resultBuffer, request =>
                {
                    if (IsCurrentReadback(requestSerial, resultBuffer) && !request.hasError &&
                        !World.isShuttingDown)
                    {
                        ProcessClosestResults(request, _pendingClosestResultCount);
                    }

                    FinishReadback(requestSerial);
                });
            }
            else
            {
                ComputeBuffer resultBuffer = _scareResults;
                ComputeBuffer countBuffer = _scareCountBuffer;
                // Copies the append counter into the one-element count buffer, so the number of
                // appended results is read back before the results themselves.
                ComputeBuffer.CopyCount(resultBuffer, countBuffer, 0);
                AsyncGPUReadback.Request(countBuffer, countRequest =>
                {
                    if (!IsCurrentReadback(requestSerial, resultBuffer) || countRequest.hasError ||
                        World.isShuttingDown)
                    {
                        FinishReadback(requestSerial);
                        return;
                    }

                    // A zero count finishes without a second readback; otherwise the results
                    // buffer is read and only its first resultCount entries are processed.
                    int resultCount = (int)countRequest.GetData<uint>()[0];
                    if (resultCount <= 0)
                    {
                        FinishReadback(requestSerial);
                        return;
                    }

                    AsyncGPUReadback.Request(resultBuffer, dataRequest =>
                    {
                        if (IsCurrentReadback(requestSerial, resultBuffer) && !dataRequest.hasError &&
                            !World.isShuttingDown)
                        {
                            ProcessScareResults(dataRequest, resultCount);
                        }

                        FinishReadback(requestSerial);
                    });
                });
            }

            return true;
        }

        /// <summary>
        /// A failed closest scan drops the tracked attacker; a failed scare scan cancels the
        /// pending request. It always returns false, so callers can return its result directly.
        /// </summary>
        private bool FailScan(ScanMode mode)
        {
            if (mode == ScanMode.Closest)
            {
                ClearTrackedAttacker();
            }
            else
            {
                _scareScanRequested = false;
            }

            return false;
        }

        /// <summary>
        /// Picks the valid result with the smallest squared distance and skips NaN. On a tie the
        /// earlier slot wins, because equal distances are skipped. At most resultCount entries are
        /// read. With no valid result the tracked attacker is cleared; otherwise the winning source
        /// is tracked at its reported position.
        /// </summary>
        private void ProcessClosestResults(AsyncGPUReadbackRequest request, int resultCount)
        {
            NativeArray<ProtectResult> results = request.GetData<ProtectResult>();
            int count = Mathf.Min(resultCount, results.Length);
            ProtectResult closest = default;
            float closestDistanceSq = float.PositiveInfinity;
            bool foundResult = false;

            for (int i = 0; i < count; i++)
            {
                ProtectResult result = results[i];
                if (!IsValidResult(result) || float.IsNaN(result.distanceSq) ||
                    result.distanceSq >= closestDistanceSq)
                {
                    continue;
                }

                closest = result;
                closestDistanceSq = result.distanceSq;
                foundResult = true;
            }

            if (!foundResult)
            {
                ClearTrackedAttacker();
                return;
            }

            SetTrackedAttacker(new Handle { stableIndex = (ushort)closest.sourceStableIndex },
                closest.sourcePosition);
        }

        /// <summary>
        /// Collects the valid sources and plays the alert animation on them with repeatCount 0.
        /// Each is then blocked from attacking for scareRunAwayDuration, their attacks are stopped,
        /// the tracked attacker is dropped if it is among them, and they are made to flee. With no
        /// valid source or no smart-combat behaviour, nothing changes.
        /// </summary>
        private void ProcessScareResults(AsyncGPUReadbackRequest request, int resultCount)
        {
            NativeArray<ProtectResult> results = request.GetData<ProtectResult>();
            int count = Mathf.Min(resultCount, results.Length);
            List<Handle> attackers = new List<Handle>(count);
            for (int i = 0; i < count; i++)
            {
                ProtectResult result = results[i];
                if (!IsValidResult(result))
                {
                    continue;
                }

                attackers.Add(new Handle { stableIndex = (ushort)result.sourceStableIndex });
            }

            LORRIVEXSmartCombatBehavior? smartCombat = World.lorrivexSmartCombatBehavior;
            if (attackers.Count == 0 || smartCombat == null)
            {
                return;
            }

            Handle[] attackerArray = attackers.ToArray();
            World.lorrivexAnimationManager?.PlayAnimations(
                attackerArray,
                AnimationEnum.ALERT,
                repeatCount: 0);

            for (int i = 0; i < attackerArray.Length; i++)
            {
                smartCombat.PreventAttacker(attackerArray[i], scareRunAwayDuration);
            }

            smartCombat.StopAttacking(attackerArray);

            if (Array.IndexOf(attackerArray, _trackedAttacker) >= 0)
            {
                ClearTrackedAttacker();
            }

            StartFlee(attackerArray);
        }

        /// <summary>
        /// Both indices must differ from the sentinel, and both handles must still be valid at
        /// readback time.
        /// </summary>
        private static bool IsValidResult(ProtectResult result)
        {
            return result.sourceStableIndex != InvalidStableIndex &&
                   result.targetStableIndex != InvalidStableIndex &&
                   World.lorrivex != null &&
                   World.lorrivex.IsHandleValid(new Handle { stableIndex = (ushort)result.sourceStableIndex }) &&
                   World.lorrivex.IsHandleValid(new Handle { stableIndex = (ushort)result.targetStableIndex });
        }

        /// <summary>
        /// Only one flee runs at a time; a new scare stops the previous coroutine, so the earlier
        /// group is no longer pushed away.
        /// </summary>
        private void StartFlee(Handle[] sources)
        {
            if (_fleeCoroutine != null)
            {
                StopCoroutine(_fleeCoroutine);
            }

            _fleeCoroutine = StartCoroutine(Flee(sources));
        }

        /// <summary>
        /// Each frame until the duration ends, keeps only the still-valid handles and moves them
        /// away from the wolf's current position. Frames skipped because a dependency is missing
        /// still count toward the duration.
        /// </summary>
        private IEnumerator Flee(Handle[] sources)
        {
            float endTime = Time.time + Mathf.Max(0f, scareRunAwayDuration);
            while (isActiveAndEnabled && Time.time < endTime)
            {
                if (World.lorrivex != null && World.lorrivexUtilities != null)
                {
                    List<Handle> validSources = new List<Handle>(sources.Length);
                    for (int i = 0; i < sources.Length; i++)
                    {
                        if (World.lorrivex.IsHandleValid(sources[i]))
                        {
                            validSources.Add(sources[i]);
                        }
                    }

                    if (validSources.Count > 0)
                    {
                        World.lorrivexUtilities.SetInstancesMoveAwayFromPointImmediate(
                            validSources.ToArray(),
                            GetWolfMamaPosition());
                    }
                }

                yield return null;
            }

            _fleeCoroutine = null;
        }

        /// <summary>
        /// Switching attacker clears the old one and registers the new handle; if registration
        /// fails, nothing is tracked. For the same attacker, only the position is updated. The
        /// look-target result is stored so that ClearTrackedAttacker unlocks only a lock that was
        /// actually set.
        /// </summary>
        private void SetTrackedAttacker(Handle attacker, Vector3 position)
        {
            if (_trackedAttacker != attacker)
            {
                ClearTrackedAttacker();
                if (World.fakeLORRIVEXManager == null || !World.fakeLORRIVEXManager.RegisterHandle(attacker))
                {
                    return;
                }

                _trackedAttacker = attacker;
                if (!_fakeLORRIVEXHandle.isNull && World.lorrivexSightBehavior != null)
                {
                    _lookTargetLocked = World.lorrivexSightBehavior.SetLookTarget(
                        new[] { _fakeLORRIVEXHandle },
                        attacker,
                        lockTarget: true);
                }
            }

            _trackedAttackerPosition = position;
            _hasTrackedAttackerPosition = true;
        }

        /// <summary>
        /// Undoes the look lock and registration, and resets the scare-range and roar flags, so the
        /// next attacker entering scare range can roar again. With nothing tracked, it only resets
        /// the fields.
        /// </summary>
        private void ClearTrackedAttacker()
        {
            if (_lookTargetLocked && !_fakeLORRIVEXHandle.isNull)
            {
                World.lorrivexSightBehavior?.SetLookTarget(
                    new[] { _fakeLORRIVEXHandle },
                    null,
                    lockTarget: false);
            }

            if (!_trackedAttacker.isNull)
            {
                World.fakeLORRIVEXManager?.UnregisterHandle(_trackedAttacker);
            }

            _trackedAttacker = Handle.Null;
            _trackedAttackerPosition = Vector3.zero;
            _hasTrackedAttackerPosition = false;
            _lookTargetLocked = false;
            _wasInScareRange = false;
            _roarInProgress = false;
        }

        /// <summary>
        /// Returns true only when WolfMama reports a handle and the fake manager exists. A changed
        /// handle drops the tracked attacker, forces a scan on the next Update and makes the
        /// movement flag be resent for the new instance.
        /// </summary>
        private bool TrySyncFakeLORRIVEXHandle()
        {
            if (_wolfMama == null || !_wolfMama.TryGetHandle(out Handle handle))
            {
                ClearTrackedAttacker();
                _fakeLORRIVEXHandle = Handle.Null;
                return false;
            }

            if (_fakeLORRIVEXHandle != handle)
            {
                ClearTrackedAttacker();
                _fakeLORRIVEXHandle = handle;
                _scanTimer = 0f;
                _movementFlagInitialized = false;
            }

            if (World.fakeLORRIVEXManager == null)
            {
                ClearTrackedAttacker();
                return false;
            }

            return !_fakeLORRIVEXHandle.isNull;
        }

        /// <summary>
        /// Uses the fake manager's position for the wolf's instance and falls back to the transform
        /// when that is unavailable.
        /// </summary>
        private Vector3 GetWolfMamaPosition()
        {
            if (World.fakeLORRIVEXManager != null && !_fakeLORRIVEXHandle.isNull &&
                World.fakeLORRIVEXManager.TryGetPosition(_fakeLORRIVEXHandle.stableIndex, out Vector3 position))
            {
                return position;
            }

            return transform.position;
        }

        /// <summary>
        /// Any deletion zeroes the timer, so a closest scan follows on the next Update when none is
        /// pending. Deleting the tracked attacker or the wolf's own instance drops tracking at
        /// once.
        /// </summary>
        private void OnHandleDeleted(Handle handle, DeletionReason reason)
        {
            if (handle == _trackedAttacker || handle == _fakeLORRIVEXHandle)
            {
                ClearTrackedAttacker();
            }

            _scanTimer = 0f;
        }

        /// <summary>
        /// A readback counts only while the component is enabled and its serial matches both the
        /// pending and the latest serial. The buffer must also be the same object as the current
        /// one for the pending mode, so results from a disabled period or a replaced buffer are
        /// ignored.
        /// </summary>
        private bool IsCurrentReadback(int requestSerial, ComputeBuffer resultBuffer)
        {
            return isActiveAndEnabled &&
                   _scanPending &&
                   _pendingRequestSerial == requestSerial &&
                   _requestSerial == requestSerial &&
                   ((_pendingScanMode == ScanMode.Closest && ReferenceEquals(_closestResults, resultBuffer)) ||
                    (_pendingScanMode == ScanMode.Scare && ReferenceEquals(_scareResults, resultBuffer)));
        }

        /// <summary>
        /// Compares against the pending serial, not the latest one, so a scan invalidated by
        /// OnDisable still clears _scanPending and runs any deferred release.
        /// </summary>
        private void FinishReadback(int requestSerial)
        {
            if (_pendingRequestSerial != requestSerial)
            {
                return;
            }

            _scanPending = false;
            if (_releaseBuffersAfterReadback)
            {
                _releaseBuffersAfterReadback = false;
                ReleaseBuffers();
            }
        }

        /// <summary>
        /// Grows to a power of two of at least 16 and never shrinks: 5 needs 16, and 40 needs 64.
        /// The buffer is replaced only when too small.
        /// </summary>
        private void EnsureClosestResults(int requiredCount)
        {
            if (_closestResults != null && _closestResults.count >= requiredCount)
            {
                return;
            }

            int capacity = Mathf.NextPowerOfTwo(Mathf.Max(16, requiredCount));
            _closestResults?.Release();
            _closestResults = new ComputeBuffer(capacity, ResultStride,
                ComputeBufferType.Structured);
        }

        /// <summary>
        /// The append buffer is resized to exactly requiredCount only when too small; the one-uint
        /// count buffer is created once.
        /// </summary>
        private void EnsureScareResults(int requiredCount)
        {
            if (_scareResults == null || _scareResults.count < requiredCount)
            {
                _scareResults?.Release();
                _scareResults = new ComputeBuffer(requiredCount, ResultStride, ComputeBufferType.Append);
            }

            _scareCountBuffer ??= new ComputeBuffer(1, sizeof(uint), ComputeBufferType.Raw);
        }

        /// <summary>
        /// While a scan is pending, release is deferred to FinishReadback, so buffers the readback
        /// still reads stay allocated.
        /// </summary>
        private void ReleaseBuffers()
        {
            if (_scanPending)
            {
                _releaseBuffersAfterReadback = true;
                return;
            }

            _closestResults?.Release();
            _scareResults?.Release();
            _scareCountBuffer?.Release();
            _closestResults = null;
            _scareResults = null;
            _scareCountBuffer = null;
        }

        /// <summary>
        /// Negative radii clamp to 0; a radius of 7 gives 49.
        /// </summary>
        private static float GetRadiusSq(float radius)
        {
            float clamped = Mathf.Max(0f, radius);
            return clamped * clamped;
        }

        /// <summary>
        /// Bumping the serial makes any in-flight readback discard its results, while its callback
        /// still clears _scanPending. The rest stops both coroutines, drops tracking, restores
        /// movement, unsubscribes and releases or defers the buffers.
        /// </summary>
        private void OnDisable()
        {
            _requestSerial++;
            _scareScanRequested = false;
            if (_fleeCoroutine != null)
            {
                StopCoroutine(_fleeCoroutine);
                _fleeCoroutine = null;
            }

            if (_roarRotationCoroutine != null)
            {
                StopCoroutine(_roarRotationCoroutine);
                _roarRotationCoroutine = null;
            }

            ClearTrackedAttacker();
            _idleBehaviors?.CancelIdleAnimation();
            RestoreMovement();
            if (World.lorrivex != null)
            {
                World.lorrivex.onHandleDeleted -= OnHandleDeleted;
            }

            ReleaseBuffers();
        }

        /// <summary>
        /// Re-enables movement only if this component had sent the flag, then marks it
        /// uninitialised so the next sync resends it.
        /// </summary>
        private void RestoreMovement()
        {
            if (!_movementFlagInitialized || _fakeLORRIVEXHandle.isNull || World.lorrivex == null)
            {
                return;
            }

            World.lorrivex.SetInstanceFlag(_fakeLORRIVEXHandle, InstanceFlags.Movement, true);
            _movementFlagInitialized = false;
            _movementDisabled = false;
        }

        /// <summary>
        /// Covers destruction; if a scan is still pending, the release stays deferred to
        /// FinishReadback.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseBuffers();
        }
    }
}
