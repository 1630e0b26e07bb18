/*
 * Runs compute kernels that copy per-instance GPU buffer data into a new layout and remap stored
 * indices when an instance set changes. It also delays buffer releases and other actions until a
 * GPU fence shows the compute work submitted before them has finished. Kernel indices are looked
 * up from relayoutComputeShader on Awake, or lazily by the first dispatch. Each dispatch binds the
 * indexOffsets buffer and its counts, then launches thread groups of 64. ScheduleAfterGpu records
 * a fence with its action, Update runs actions whose fence has passed, and OnDestroy runs what
 * remains.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LORRIVEX
{
    /// <summary>
    /// GPU-side buffer relayout helper. Owns the kernel dispatches that move
    /// per-instance ComputeBuffer data when a renderer set grows, shrinks, or reorders.
    /// </summary>
    public class BufferRelayoutUtil : MonoBehaviour
    {
        /// <summary>
        /// Raised only by RaiseRelayout with a non-null delta; subscribing does not dispatch any
        /// GPU work.
        /// </summary>
        public event Action<StructuralDelta> onRelayout;

        [SerializeField] private ComputeShader relayoutComputeShader;

        /// <summary>
        /// Kernel indices stay -1 until found; one copy kernel exists per supported element stride
        /// in bytes, plus two remap kernels.
        /// </summary>
        private bool _kernelsInitialized;
        private int _kernel4 = -1;
        private int _kernel8 = -1;
        private int _kernel12 = -1;
        private int _kernel64 = -1;
        private int _kernel72 = -1;
        private int _remapKernel = -1;
        private int _remapLookInfoKernel = -1;

        // Ensure one structural buffer lifetime action runs after the GPU has consumed the submitted
        // compute relayout work, without immediately draining the graphics queue.
        private readonly List<ValueTuple<GraphicsFence, Action>> _pendingGpuActions = new();

        private void Awake()
        {
            InitializeKernels();
        }

        /// <summary>
        /// Without a shader it logs and leaves the flag false, so each later dispatch call retries
        /// and logs again.
        /// </summary>
        private void InitializeKernels()
        {
            if (_kernelsInitialized)
                return;

            if (relayoutComputeShader == null)
            {
                Debug.LogError(
                    "[BufferRelayoutUtil] relayoutComputeShader is not assigned; buffer relayout will lose per-instance data. Assign LORRIVEX_RelayoutBuffers.compute in the inspector.",
                    this);
                return;
            }

            _kernel4 = relayoutComputeShader.FindKernel("RelayoutStride4");
            _kernel8 = relayoutComputeShader.FindKernel("RelayoutStride8");
            _kernel12 = relayoutComputeShader.FindKernel("RelayoutStride12");
            _kernel64 = relayoutComputeShader.FindKernel("RelayoutStride64");
            _kernel72 = relayoutComputeShader.FindKernel("RelayoutStride72");
            _remapKernel = relayoutComputeShader.FindKernel("RemapLODIndices");
            _remapLookInfoKernel = relayoutComputeShader.FindKernel("RemapLookInfoPhysical");

            _kernelsInitialized = true;
        }

        public void RaiseRelayout(StructuralDelta delta)
        {
            if (delta == null)
                return;

            onRelayout?.Invoke(delta);
        }

        /// <summary>
        /// The stride picks the kernel and its source and destination property ids, and any other
        /// stride logs and returns. One thread is launched per old element in groups of 64:
        /// oldCount 130 gives (130 + 63) / 64 = 3 groups. Null buffers or oldCount of zero or less
        /// dispatch nothing.
        /// </summary>
        public void RelayoutStructuredBuffer(
            ComputeBuffer src,
            ComputeBuffer dst,
            ComputeBuffer indexOffsets,
            int oldCount,
            int strideBytes)
        {
            if (!_kernelsInitialized)
                InitializeKernels();

            if (relayoutComputeShader == null || src == null || dst == null || indexOffsets == null || oldCount <= 0)
                return;

            int kernel;
            int srcId;
            int dstId;
            switch (strideBytes)
            {
                case 4:  kernel = _kernel4;  srcId = Constants.relayoutSrc4ID;  dstId = Constants.relayoutDst4ID;  break;
                case 8:  kernel = _kernel8;  srcId = Constants.relayoutSrc8ID;  dstId = Constants.relayoutDst8ID;  break;
                case 12: kernel = _kernel12; srcId = Constants.relayoutSrc12ID; dstId = Constants.relayoutDst12ID; break;
                case 64: kernel = _kernel64; srcId = Constants.relayoutSrc64ID; dstId = Constants.relayoutDst64ID; break;
                case 72: kernel = _kernel72; srcId = Constants.relayoutSrc72ID; dstId = Constants.relayoutDst72ID; break;
                default:
                    Debug.LogError($"[BufferRelayoutUtil] RelayoutStructuredBuffer: unsupported stride {strideBytes}.");
                    return;
            }

            if (kernel < 0)
                return;

            relayoutComputeShader.SetBuffer(kernel, Constants.relayoutIndexOffsetsID, indexOffsets);
            relayoutComputeShader.SetInt(Constants.relayoutOldCountID, oldCount);
            relayoutComputeShader.SetBuffer(kernel, srcId, src);
            relayoutComputeShader.SetBuffer(kernel, dstId, dst);
            relayoutComputeShader.Dispatch(kernel, (oldCount + 63) / 64, 1, 1);
        }

        /// <summary>
        /// Thread groups come from count, while oldCount is only passed to the kernel. The default
        /// sentinel has every bit set, and the unchecked cast sends those same bits as the int -1.
        /// </summary>
        public void RemapPhysicalIndices(
            ComputeBuffer buffer,
            int count,
            int oldCount,
            ComputeBuffer indexOffsets,
            uint sentinel = ~0u)
        {
            if (!_kernelsInitialized)
                InitializeKernels();

            if (relayoutComputeShader == null || _remapKernel < 0 || buffer == null || indexOffsets == null || count <= 0)
                return;

            relayoutComputeShader.SetBuffer(_remapKernel, Constants.relayoutIndexOffsetsID, indexOffsets);
            relayoutComputeShader.SetInt(Constants.remapOldCountID, oldCount);
            relayoutComputeShader.SetInt(Constants.remapCountID, count);
            relayoutComputeShader.SetInt(Constants.remapSentinelID, unchecked((int)sentinel));
            relayoutComputeShader.SetBuffer(_remapKernel, Constants.remapIndicesID, buffer);
            relayoutComputeShader.Dispatch(_remapKernel, (count + 63) / 64, 1, 1);
        }

        /// <summary>
        /// Same binding and group count as RemapPhysicalIndices, but with no sentinel.
        /// </summary>
        public void RemapLookInfoPhysical(
            ComputeBuffer subAnimationInfos,
            int count,
            int oldCount,
            ComputeBuffer indexOffsets)
        {
            if (!_kernelsInitialized)
                InitializeKernels();

            if (relayoutComputeShader == null || _remapLookInfoKernel < 0 || subAnimationInfos == null || indexOffsets == null || count <= 0)
                return;

            relayoutComputeShader.SetBuffer(_remapLookInfoKernel, Constants.relayoutIndexOffsetsID, indexOffsets);
            relayoutComputeShader.SetInt(Constants.remapOldCountID, oldCount);
            relayoutComputeShader.SetInt(Constants.remapCountID, count);
            relayoutComputeShader.SetBuffer(_remapLookInfoKernel, Constants.remapLookInfoBufferID, subAnimationInfos);
            relayoutComputeShader.Dispatch(_remapLookInfoKernel, (count + 63) / 64, 1, 1);
        }

        /// <summary>
        /// The release waits for a fence instead of happening at once.
        /// </summary>
        public void ScheduleBufferRelease(ComputeBuffer buffer)
        {
            if (buffer != null)
                ScheduleAfterGpu(buffer.Release);
        }

        /// <summary>
        /// The fence is created at call time after compute processing, so it waits for compute work
        /// submitted before this call.
        /// </summary>
        public void ScheduleAfterGpu(Action action)
        {
            if (action == null)
                return;

            GraphicsFence fence = Graphics.CreateGraphicsFence(
                GraphicsFenceType.CPUSynchronisation,
                SynchronisationStageFlags.ComputeProcessing);
            _pendingGpuActions.Add((fence, action));
        }

        /// <summary>
        /// Walking backwards keeps RemoveAt from shifting entries not yet visited, and each entry
        /// is removed before its action runs, so it runs only once.
        /// </summary>
        private void Update()
        {
            // Dispatch pending actions whose fence has been reached by the GPU.
            for (int i = _pendingGpuActions.Count - 1; i >= 0; i--)
            {
                (GraphicsFence fence, Action action) = _pendingGpuActions[i];
                if (!fence.passed)
                    continue;

                _pendingGpuActions.RemoveAt(i);
                action?.Invoke();
            }
        }

        /// <summary>
        /// Runs every remaining action without waiting for its fence.
        /// </summary>
        private void OnDestroy()
        {
            for (int i = 0; i < _pendingGpuActions.Count; i++)
                _pendingGpuActions[i].Item2?.Invoke();

            _pendingGpuActions.Clear();
        }
    }
}
