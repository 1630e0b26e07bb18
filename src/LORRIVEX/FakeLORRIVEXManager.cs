/*
 * Follows the poses of instances created or registered here by reading their world matrices on the
 * GPU and smoothing the results on the CPU. LateUpdate dispatches a compute kernel and an async
 * readback when none is in flight, the readback callback stores each handle's latest raw position,
 * forward and estimated velocity, and Update eases the smoothed pose toward a velocity-predicted
 * target and raises onPositionsUpdated. A version counter is bumped whenever the tracked set or
 * instance layout changes or the component is disabled or destroyed, so a callback whose captured
 * version no longer matches discards its data. Query buffers are released right away only when no
 * readback is pending; otherwise the callback releases them once it finishes.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace LORRIVEX
{
    /// <summary>
    /// The very early execution order makes Awake and Update run before most other scripts, so
    /// ActiveInstance is set and smoothed poses are current when other components read them in the
    /// same frame.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-9999)]
    public sealed class FakeLORRIVEXManager : MonoBehaviour
    {
        /// <summary>
        /// Per-handle state: the target fields hold the latest GPU sample, the smoothed fields are
        /// what the getters return, hasSample allows velocity to be computed from lastRawPosition
        /// and lastSampleTime, and hasSmoothedPosition gates both smoothing and the getters.
        /// </summary>
        private sealed class TrackedFakeLORRIVEX
        {
            public Handle handle;
            public Vector3 targetPosition;
            public Vector3 targetForward = Vector3.forward;
            public Vector3 targetUp = Vector3.up;
            public Vector3 smoothedPosition;
            public Vector3 smoothedForward = Vector3.forward;
            public Vector3 smoothedUp = Vector3.up;
            public Vector3 rawVelocity;
            public Vector3 smoothVelocity;
            public Vector3 lastRawPosition;
            public float lastSampleTime;
            public bool hasSample;
            public bool hasSmoothedPosition;
            /// <summary>
            /// Counts RegisterHandle calls; UnregisterHandle removes the record when it reaches
            /// zero, while DeleteFakeLORRIVEX and external deletion remove it regardless of the
            /// count.
            /// </summary>
            public int registrationCount;
        }

        /// <summary>
        /// Must match the kernel's output layout: two packed float3 values, 24 bytes, which is
        /// PositionResultStrideBytes.
        /// </summary>
        private struct PositionQueryResult
        {
            public Vector3 position;
            public Vector3 forward;
        }

        private const int PositionResultStrideBytes = 24;

        [Header("Fake LORRIVEX")]
        [SerializeField] private Template defaultTemplate;
        [SerializeField] private ComputeShader positionQueryShader;
        /// <summary>
        /// Seconds; Update clamps it to at least 0.001.
        /// </summary>
        [SerializeField] private float positionSmoothTime = 0.04f;
        /// <summary>
        /// How many frames of raw velocity the smoothing target leads by; negative values act as
        /// zero.
        /// </summary>
        [SerializeField] private float predictionFrames = 2f;

        /// <summary>
        /// Keyed by stableIndex, so a different handle sharing a stableIndex replaces the older
        /// record; pose setters and the readback callback compare tracked.handle to detect that.
        /// </summary>
        private readonly Dictionary<ushort, TrackedFakeLORRIVEX> _trackedByStableIndex = new Dictionary<ushort, TrackedFakeLORRIVEX>();
        /// <summary>
        /// Stays -1 when no shader is assigned, which makes LateUpdate skip dispatching.
        /// </summary>
        private int _positionQueryKernel = -1;
        private ComputeBuffer _physicalIndicesBuffer;
        private ComputeBuffer _positionResultsBuffer;
        /// <summary>
        /// Element capacity of both query buffers, a power of two, or zero after release.
        /// </summary>
        private int _queryBufferCapacity;
        private int _queryVersion;
        /// <summary>
        /// Allows only one readback in flight; LateUpdate does not dispatch while it is set.
        /// </summary>
        private bool _readbackPending;
        private bool _destroying;
        /// <summary>
        /// Tells the readback callback to release the buffers that disable or destroy could not
        /// free while a readback was pending.
        /// </summary>
        private bool _releaseBuffersWhenSafe;
        private LORRIVEXManager _subscribedLORRIVEX;

        public static FakeLORRIVEXManager ActiveInstance { get; private set; }

        public event System.Action onPositionsUpdated;

        private void Awake()
        {
            // A second manager disables itself instead of replacing the active one.
            if (ActiveInstance != null && ActiveInstance != this)
            {
                Debug.LogError("[FakeLORRIVEXManager] Only one active manager is supported.", this);
                enabled = false;
                return;
            }

            ActiveInstance = this;
            if (positionQueryShader != null)
            {
                _positionQueryKernel = positionQueryShader.FindKernel("ExtractFakePositions");
            }
        }

        private void OnEnable()
        {
            // Reclaims the static slot that OnDisable cleared, for example when the component is
            // re-enabled.
            if (ActiveInstance == null)
            {
                ActiveInstance = this;
            }

            // Cleared so a readback finishing after re-enable keeps its buffers and stores results
            // again.
            _destroying = false;
            _releaseBuffersWhenSafe = false;
            TrySubscribeToLORRIVEX();
        }

        private void OnDisable()
        {
            UnsubscribeFromLORRIVEX();
            // Invalidates any in-flight readback so its results are dropped.
            _queryVersion++;
            _releaseBuffersWhenSafe = true;
            // With a readback pending, its callback releases the buffers instead, so they are not
            // freed while the GPU copy is still outstanding.
            if (!_readbackPending)
            {
                ReleaseQueryBuffers();
            }

            if (ActiveInstance == this)
            {
                ActiveInstance = null;
            }
        }

        private void OnDestroy()
        {
            // Makes any later readback callback discard its data.
            _destroying = true;
            UnsubscribeFromLORRIVEX();
            _queryVersion++;
            _releaseBuffersWhenSafe = true;
            if (!_readbackPending)
            {
                ReleaseQueryBuffers();
            }

            if (ActiveInstance == this)
            {
                ActiveInstance = null;
            }
        }

        private void Update()
        {
            // Rechecked every frame so handlers move to a new instance if World.lorrivex is
            // replaced.
            TrySubscribeToLORRIVEX();
            if (World.isShuttingDown)
            {
                return;
            }

            // Clamped so a zero frame time cannot produce a zero divisor below.
            float deltaTime = Mathf.Max(Time.deltaTime, 0.0001f);
            float smoothTime = Mathf.Max(0.001f, positionSmoothTime);
            // Frame-rate-independent blend: with deltaTime 0.016 and smoothTime 0.04, the factor
            // is 1 - e^-0.4, about 0.33 of the remaining angle per frame.
            float rotationLerpFactor = 1f - Mathf.Exp(-deltaTime / smoothTime);
            bool positionsUpdated = false;
            foreach (TrackedFakeLORRIVEX tracked in _trackedByStableIndex.Values)
            {
                // Registered handles stay here until their first readback, so they do not glide in
                // from the origin.
                if (!tracked.hasSmoothedPosition)
                {
                    continue;
                }

                // Leads the raw target by the averaged velocity; with velocity (2,0,0),
                // predictionFrames 2 and deltaTime 0.016, the target moves 0.064 along x.
                Vector3 predictedTarget = tracked.targetPosition
                    + tracked.rawVelocity * (Mathf.Max(0f, predictionFrames) * deltaTime);
                // Infinite max speed; smoothVelocity persists between frames and is what
                // TryGetVelocity reports.
                tracked.smoothedPosition = Vector3.SmoothDamp(
                    tracked.smoothedPosition,
                    predictedTarget,
                    ref tracked.smoothVelocity,
                    smoothTime,
                    Mathf.Infinity,
                    deltaTime);
                tracked.smoothedForward = Vector3.Slerp(tracked.smoothedForward, tracked.targetForward, rotationLerpFactor);
                // Renormalized after Slerp, falling back to world forward or up if the result is
                // near zero.
                tracked.smoothedForward = GetSafeForward(tracked.smoothedForward);
                tracked.smoothedUp = Vector3.Slerp(tracked.smoothedUp, tracked.targetUp, rotationLerpFactor);
                tracked.smoothedUp = GetSafeUp(tracked.smoothedUp);
                // Set whenever any record has a pose, so the event fires every frame that has one,
                // not only when fresh GPU data arrives.
                positionsUpdated = true;
            }

            if (positionsUpdated)
            {
                onPositionsUpdated?.Invoke();
            }
        }

        private void LateUpdate()
        {
            TrySubscribeToLORRIVEX();
            // Skipping while a readback is pending keeps at most one query in flight.
            if (World.isShuttingDown || _readbackPending || _trackedByStableIndex.Count == 0
                || positionQueryShader == null || _positionQueryKernel < 0 || World.lorrivex == null)
            {
                return;
            }

            DispatchPositionQuery();
        }

        public Handle CreateFakeLORRIVEX(Vector3 position)
        {
            // Unit scale keeps column 2 of the matrix a unit forward vector for the initial
            // sample.
            return CreateFakeLORRIVEX(Matrix4x4.TRS(position, Quaternion.identity, Vector3.one));
        }

        public Handle CreateFakeLORRIVEX(Vector3 position, Quaternion rotation)
        {
            return CreateFakeLORRIVEX(Matrix4x4.TRS(position, rotation, Vector3.one));
        }

        /// <summary>
        /// Returns Handle.Null if the default template cannot be resolved; otherwise the record
        /// starts with the matrix translation (column 3) and forward axis (column 2) as a sample,
        /// so getters return a pose before the first readback.
        /// </summary>
        public Handle CreateFakeLORRIVEX(Matrix4x4 localToWorldMatrix, System.Action<Handle> onCreated = null)
        {
            if (!TryGetDefaultTemplateIndex(out int templateIndex))
            {
                return Handle.Null;
            }

            Handle handle = World.lorrivex.CreateInstance(localToWorldMatrix, templateIndex, onCreated);
            AddTrackedHandle(
                handle,
                localToWorldMatrix.GetColumn(3),
                localToWorldMatrix.GetColumn(2),
                true);
            return handle;
        }

        /// <summary>
        /// Tracks an existing valid handle; repeat calls only raise the count, and a new record has
        /// no sample, so getters return defaults until the first readback arrives.
        /// </summary>
        public bool RegisterHandle(Handle handle)
        {
            if (handle.isNull || World.lorrivex == null || !World.lorrivex.IsHandleValid(handle))
            {
                return false;
            }

            if (_trackedByStableIndex.TryGetValue(handle.stableIndex, out TrackedFakeLORRIVEX existing))
            {
                existing.registrationCount++;
                return true;
            }

            AddTrackedHandle(handle, Vector3.zero, Vector3.forward, false);
            _trackedByStableIndex[handle.stableIndex].registrationCount = 1;
            return true;
        }

        /// <summary>
        /// Stops tracking without deleting the instance once every registration is released; the
        /// version bump drops any in-flight results.
        /// </summary>
        public void UnregisterHandle(Handle handle)
        {
            if (handle.isNull)
            {
                return;
            }

            if (!_trackedByStableIndex.TryGetValue(handle.stableIndex, out TrackedFakeLORRIVEX tracked)
                || tracked.registrationCount <= 0)
            {
                return;
            }

            tracked.registrationCount--;
            if (tracked.registrationCount == 0 && _trackedByStableIndex.Remove(handle.stableIndex))
            {
                _queryVersion++;
            }
        }

        /// <summary>
        /// Removes tracking regardless of registration count and then deletes the instance; if the
        /// deletion later raises onHandleDeleted, the handler finds nothing left to remove.
        /// </summary>
        public void DeleteFakeLORRIVEX(Handle handle)
        {
            if (handle.isNull)
            {
                return;
            }

            if (_trackedByStableIndex.Remove(handle.stableIndex))
            {
                _queryVersion++;
            }

            World.lorrivex?.DeleteInstance(handle);
        }

        /// <summary>
        /// Returns the origin both for untracked indices and for tracked ones without a first
        /// sample; TryGetPosition tells those apart.
        /// </summary>
        public Vector3 GetPosition(ushort stableIndex)
        {
            return _trackedByStableIndex.TryGetValue(stableIndex, out TrackedFakeLORRIVEX tracked)
                && tracked.hasSmoothedPosition
                ? tracked.smoothedPosition
                : Vector3.zero;
        }

        public Vector3 GetPosition(Handle handle)
        {
            return handle.isNull ? Vector3.zero : GetPosition(handle.stableIndex);
        }

        public bool TryGetPosition(ushort stableIndex, out Vector3 position)
        {
            if (_trackedByStableIndex.TryGetValue(stableIndex, out TrackedFakeLORRIVEX tracked)
                && tracked.hasSmoothedPosition)
            {
                position = tracked.smoothedPosition;
                return true;
            }

            position = Vector3.zero;
            return false;
        }

        public bool TryGetPosition(Handle handle, out Vector3 position)
        {
            // Preset because the short-circuit on a null handle skips the call that would assign
            // it.
            position = Vector3.zero;
            return !handle.isNull && TryGetPosition(handle.stableIndex, out position);
        }

        /// <summary>
        /// Reports the SmoothDamp velocity of the smoothed position, not the raw velocity derived
        /// from GPU samples.
        /// </summary>
        public bool TryGetVelocity(ushort stableIndex, out Vector3 velocity)
        {
            if (_trackedByStableIndex.TryGetValue(stableIndex, out TrackedFakeLORRIVEX tracked)
                && tracked.hasSmoothedPosition)
            {
                velocity = tracked.smoothVelocity;
                return true;
            }

            velocity = Vector3.zero;
            return false;
        }

        public Vector3 GetForward(ushort stableIndex)
        {
            return _trackedByStableIndex.TryGetValue(stableIndex, out TrackedFakeLORRIVEX tracked)
                && tracked.hasSmoothedPosition
                ? tracked.smoothedForward
                : Vector3.forward;
        }

        public Vector3 GetForward(Handle handle)
        {
            return handle.isNull ? Vector3.forward : GetForward(handle.stableIndex);
        }

        public bool TryGetForward(ushort stableIndex, out Vector3 forward)
        {
            if (_trackedByStableIndex.TryGetValue(stableIndex, out TrackedFakeLORRIVEX tracked)
                && tracked.hasSmoothedPosition)
            {
                forward = tracked.smoothedForward;
                return true;
            }

            forward = Vector3.forward;
            return false;
        }

        public bool TryGetUp(ushort stableIndex, out Vector3 up)
        {
            if (_trackedByStableIndex.TryGetValue(stableIndex, out TrackedFakeLORRIVEX tracked)
                && tracked.hasSmoothedPosition)
            {
                up = tracked.smoothedUp;
                return true;
            }

            up = Vector3.up;
            return false;
        }

        /// <summary>
        /// Snaps target and smoothed pose together and zeroes both velocities; marking a sample at
        /// the current time makes the next readback compute velocity from this pose. Later
        /// readbacks overwrite target position and forward but not targetUp, so the up vector given
        /// here stays until ClearImmediatePose resets it.
        /// </summary>
        public bool SetImmediatePose(Handle handle, Vector3 position, Vector3 forward, Vector3 up)
        {
            if (handle.isNull || !_trackedByStableIndex.TryGetValue(handle.stableIndex, out TrackedFakeLORRIVEX tracked)
                || tracked.handle != handle)
            {
                return false;
            }

            Vector3 safeForward = GetSafeForward(forward);
            Vector3 safeUp = GetSafeUp(up);
            tracked.targetPosition = position;
            tracked.targetForward = safeForward;
            tracked.targetUp = safeUp;
            tracked.smoothedPosition = position;
            tracked.smoothedForward = safeForward;
            tracked.smoothedUp = safeUp;
            tracked.rawVelocity = Vector3.zero;
            tracked.smoothVelocity = Vector3.zero;
            tracked.lastRawPosition = position;
            tracked.lastSampleTime = Time.time;
            tracked.hasSample = true;
            tracked.hasSmoothedPosition = true;
            onPositionsUpdated?.Invoke();
            return true;
        }

        /// <summary>
        /// Resets only the up vector to world up; position and forward keep following readbacks.
        /// </summary>
        public bool ClearImmediatePose(Handle handle)
        {
            if (handle.isNull || !_trackedByStableIndex.TryGetValue(handle.stableIndex, out TrackedFakeLORRIVEX tracked)
                || tracked.handle != handle)
            {
                return false;
            }

            tracked.targetUp = Vector3.up;
            tracked.smoothedUp = Vector3.up;
            onPositionsUpdated?.Invoke();
            return true;
        }

        /// <summary>
        /// Logs and fails when the template is unassigned, no manager exists, or the template is
        /// not registered.
        /// </summary>
        private bool TryGetDefaultTemplateIndex(out int templateIndex)
        {
            templateIndex = -1;
            if (defaultTemplate == null)
            {
                Debug.LogError("[FakeLORRIVEXManager] defaultTemplate is not assigned.", this);
                return false;
            }

            if (World.lorrivex == null)
            {
                Debug.LogError("[FakeLORRIVEXManager] Cannot create a fake LORRIVEX without a LORRIVEX manager.", this);
                return false;
            }

            templateIndex = World.lorrivex.GetTemplateIndex(defaultTemplate);
            if (templateIndex < 0)
            {
                Debug.LogError("[FakeLORRIVEXManager] defaultTemplate is not registered with LORRIVEX.", this);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Overwrites any record with the same stableIndex and starts its count at 1.
        /// </summary>
        private void AddTrackedHandle(Handle handle, Vector3 position, Vector3 forward, bool hasInitialSample)
        {
            if (handle.isNull)
            {
                return;
            }

            Vector3 safeForward = GetSafeForward(forward);
            _trackedByStableIndex[handle.stableIndex] = new TrackedFakeLORRIVEX
            {
                handle = handle,
                targetPosition = position,
                targetForward = safeForward,
                targetUp = Vector3.up,
                smoothedPosition = position,
                smoothedForward = safeForward,
                smoothedUp = Vector3.up,
                lastRawPosition = position,
                lastSampleTime = Time.time,
                hasSample = hasInitialSample,
                hasSmoothedPosition = hasInitialSample,
                registrationCount = 1
            };
        }

        private void TrySubscribeToLORRIVEX()
        {
            LORRIVEXManager currentLORRIVEX = World.lorrivex;
            // Compared by reference; when nothing changed, the handlers are not added a second
            // time.
            if (_subscribedLORRIVEX == currentLORRIVEX)
            {
                return;
            }

            UnsubscribeFromLORRIVEX();
            if (currentLORRIVEX == null)
            {
                return;
            }

            _subscribedLORRIVEX = currentLORRIVEX;
            _subscribedLORRIVEX.onLORRIVEXInstanceLayoutChanged += OnLORRIVEXLayoutChanged;
            _subscribedLORRIVEX.onHandleDeleted += OnLORRIVEXHandleDeleted;
        }

        private void UnsubscribeFromLORRIVEX()
        {
            if (_subscribedLORRIVEX == null)
            {
                return;
            }

            _subscribedLORRIVEX.onLORRIVEXInstanceLayoutChanged -= OnLORRIVEXLayoutChanged;
            _subscribedLORRIVEX.onHandleDeleted -= OnLORRIVEXHandleDeleted;
            _subscribedLORRIVEX = null;
        }

        /// <summary>
        /// A layout change can invalidate the physical indices of an in-flight query, so it is
        /// discarded. Clearing hasSample makes the next sample update only the target, so no
        /// velocity is computed across the change and rawVelocity keeps its previous value.
        /// </summary>
        private void OnLORRIVEXLayoutChanged()
        {
            _queryVersion++;
            foreach (TrackedFakeLORRIVEX tracked in _trackedByStableIndex.Values)
            {
                tracked.hasSample = false;
            }
        }

        /// <summary>
        /// Drops tracking for instances deleted by any path and discards results captured with
        /// them.
        /// </summary>
        private void OnLORRIVEXHandleDeleted(Handle handle, DeletionReason reason)
        {
            if (_trackedByStableIndex.Remove(handle.stableIndex))
            {
                _queryVersion++;
            }
        }

        /// <summary>
        /// Buffers are sized for every tracked record even though only resolvable handles are
        /// queued. The per-dispatch arrays are captured by the callback so result i maps back to
        /// capturedHandles[i].
        /// </summary>
        private void DispatchPositionQuery()
        {
            int trackedCount = _trackedByStableIndex.Count;
            EnsureQueryBuffers(trackedCount);

            uint[] physicalIndices = new uint[trackedCount];
            Handle[] capturedHandles = new Handle[trackedCount];
            int queryCount = 0;

            foreach (TrackedFakeLORRIVEX tracked in _trackedByStableIndex.Values)
            {
                ushort physicalIndex = World.lorrivex.ResolveHandle(tracked.handle);
                // Unresolvable handles are skipped, keeping the index and result slots packed.
                if (physicalIndex == ushort.MaxValue)
                {
                    continue;
                }

                physicalIndices[queryCount] = physicalIndex;
                capturedHandles[queryCount] = tracked.handle;
                queryCount++;
            }

            // No readback is requested here, so _readbackPending stays false and the next
            // LateUpdate tries again.
            if (queryCount == 0)
            {
                return;
            }

            _physicalIndicesBuffer.SetData(physicalIndices, 0, 0, queryCount);
            positionQueryShader.SetBuffer(
                _positionQueryKernel,
                Constants.lorrivexInstanceMatricesID,
                World.lorrivex.GetInstanceMatricesBuffer());
            positionQueryShader.SetBuffer(
                _positionQueryKernel,
                Constants.fakeLORRIVEXPhysicalIndicesID,
                _physicalIndicesBuffer);
            positionQueryShader.SetBuffer(
                _positionQueryKernel,
                Constants.fakeLORRIVEXPositionResultsID,
                _positionResultsBuffer);
            // queryCount, not the buffer capacity, is passed as the count.
            positionQueryShader.SetInt(Constants.instanceCountID, queryCount);

            // Ceiling division into groups of 64: 65 queries give 2 groups.
            int dispatchGroups = (queryCount + 63) / 64;
            positionQueryShader.Dispatch(_positionQueryKernel, dispatchGroups, 1, 1);

            // Version and time are captured at dispatch, so velocity uses dispatch times rather
            // than arrival times.
            int requestVersion = _queryVersion;
            float sampleTime = Time.time;
            _readbackPending = true;
            // Reads back only the first queryCount results of the possibly larger buffer.
            AsyncGPUReadback.Request(
                _positionResultsBuffer,
                PositionResultStrideBytes * queryCount,
                0,
                request => OnPositionQueryComplete(request, capturedHandles, queryCount, requestVersion, sampleTime));
        }

        private void OnPositionQueryComplete(
            AsyncGPUReadbackRequest request,
            Handle[] capturedHandles,
            int queryCount,
            int queryVersion,
            float sampleTime)
        {
            try
            {
                // Drops results after destroy or shutdown, on GPU error, or when the tracked set
                // or layout changed since dispatch.
                if (_destroying || World.isShuttingDown || request.hasError || queryVersion != _queryVersion)
                {
                    return;
                }

                NativeArray<PositionQueryResult> results = request.GetData<PositionQueryResult>();
                // Guards against a readback shorter than the query count.
                int resultCount = Mathf.Min(queryCount, results.Length);
                for (int queryIndex = 0; queryIndex < resultCount; queryIndex++)
                {
                    Handle handle = capturedHandles[queryIndex];
                    // Skips records removed since dispatch or replaced by another handle with the
                    // same stableIndex.
                    if (!_trackedByStableIndex.TryGetValue(handle.stableIndex, out TrackedFakeLORRIVEX tracked)
                        || tracked.handle != handle)
                    {
                        continue;
                    }

                    Vector3 pos = results[queryIndex].position;
                    Vector3 forward = GetSafeForward(results[queryIndex].forward);
                    if (tracked.hasSample)
                    {
                        // Example: moving 0.1 units in 0.05 s gives a velocity of 2; blended
                        // halfway with a previous 0, rawVelocity becomes 1.
                        float deltaTime = Mathf.Max(sampleTime - tracked.lastSampleTime, 0.0001f);
                        Vector3 velocity = (pos - tracked.lastRawPosition) / deltaTime;
                        tracked.rawVelocity = Vector3.Lerp(tracked.rawVelocity, velocity, 0.5f);
                    }
                    else if (!tracked.hasSmoothedPosition)
                    {
                        // First sample for a registered handle: snap the smoothed pose to it so
                        // smoothing and the getters start from there. After a layout change both
                        // flags differ, so only the target below is updated.
                        tracked.smoothedPosition = pos;
                        tracked.smoothVelocity = Vector3.zero;
                        tracked.smoothedForward = forward;
                        tracked.hasSmoothedPosition = true;
                    }

                    tracked.targetPosition = pos;
                    tracked.targetForward = forward;
                    tracked.lastRawPosition = pos;
                    tracked.lastSampleTime = sampleTime;
                    tracked.hasSample = true;
                }
            }
            finally
            {
                // Runs on every exit, including early returns, so LateUpdate can dispatch again
                // and deferred releases still happen.
                _readbackPending = false;
                if (_releaseBuffersWhenSafe)
                {
                    ReleaseQueryBuffers();
                }
            }
        }

        private void EnsureQueryBuffers(int count)
        {
            // Rounded up to a power of two, e.g. 5 tracked gives 8; existing buffers are kept
            // while they are large enough.
            int requiredCapacity = Mathf.NextPowerOfTwo(Mathf.Max(1, count));
            if (_queryBufferCapacity >= requiredCapacity
                && _physicalIndicesBuffer != null
                && _positionResultsBuffer != null)
            {
                return;
            }

            // Only called from dispatch, which runs with no readback pending, so releasing here
            // does not free a buffer under an outstanding readback.
            ReleaseQueryBuffers();
            _physicalIndicesBuffer = new ComputeBuffer(requiredCapacity, sizeof(uint));
            _positionResultsBuffer = new ComputeBuffer(requiredCapacity, PositionResultStrideBytes);
            _queryBufferCapacity = requiredCapacity;
        }

        private void ReleaseQueryBuffers()
        {
            _physicalIndicesBuffer?.Release();
            _positionResultsBuffer?.Release();
            _physicalIndicesBuffer = null;
            _positionResultsBuffer = null;
            // Zero forces the next EnsureQueryBuffers to allocate again.
            _queryBufferCapacity = 0;
        }

        private static Vector3 GetSafeForward(Vector3 forward)
        {
            // Vectors shorter than 0.001 fall back to world forward instead of normalizing to an
            // unstable direction.
            return forward.sqrMagnitude > 0.000001f ? forward.normalized : Vector3.forward;
        }

        private static Vector3 GetSafeUp(Vector3 up)
        {
            return up.sqrMagnitude > 0.000001f ? up.normalized : Vector3.up;
        }
    }
}
