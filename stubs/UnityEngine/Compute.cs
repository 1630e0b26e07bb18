// Stand-in for Unity: ComputeShader, GPU readback and fences. The GPU is a device that runs nothing: Dispatch does
// nothing, kernels and bound values are only recorded, and a readback returns the CPU copy of the buffer's data on the
// next frame.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    public sealed class ComputeShader : Object
    {
        private readonly Dictionary<string, int> kernels = new Dictionary<string, int>();
        private readonly Dictionary<(int kernel, int id), object> resources = new Dictionary<(int, int), object>();
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        // There is no compiled shader to look in: every name gets its own index, the same each time.
        public int FindKernel(string name)
        {
            if (!kernels.TryGetValue(name, out int index)) kernels[name] = index = kernels.Count;
            return index;
        }

        public void SetBuffer(int kernelIndex, int nameID, ComputeBuffer buffer) => resources[(kernelIndex, nameID)] = buffer;
        public void SetTexture(int kernelIndex, int nameID, Texture texture) => resources[(kernelIndex, nameID)] = texture;
        public void SetInt(int nameID, int val) => values[nameID] = val;
        public void SetFloat(int nameID, float val) => values[nameID] = val;
        public void SetVector(int nameID, Vector4 val) => values[nameID] = val;
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsFenceType { CPUSynchronisation }

    [Flags]
    public enum SynchronisationStageFlags { ComputeProcessing = 4 }

    public struct GraphicsFence
    {
        private readonly bool reached;
        internal GraphicsFence(bool reached) { this.reached = reached; }
        public bool passed => reached;
    }

    public struct AsyncGPUReadbackRequest
    {
        internal sealed class State
        {
            public byte[] data;
            public bool done, hasError;
            public int frame;
            public Action<AsyncGPUReadbackRequest> callback;
        }

        private readonly State state;
        internal AsyncGPUReadbackRequest(State state) { this.state = state; }

        public bool hasError => state.hasError;

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (!state.done) throw new InvalidOperationException("Cannot access the data as it is not available yet.");
            if (state.hasError) throw new InvalidOperationException("Cannot access the data as the readback failed.");
            return new NativeArray<T>(MemoryMarshal.Cast<byte, T>(state.data).ToArray(), Allocator.None);
        }
    }

    // A request copies the buffer's CPU data when it is made, as the GPU would read it after the work queued
    // so far, and completes at the start of the next frame, calling its callback then.
    public static class AsyncGPUReadback
    {
        private static readonly List<AsyncGPUReadbackRequest.State> pending = new List<AsyncGPUReadbackRequest.State>();

        static AsyncGPUReadback()
        {
            StandIn.Host.BeforeFrame += CompleteDue;
            StandIn.Host.OnReset += pending.Clear;
        }

        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback = null)
            => Start(src.IsValid() ? src.data : null, 0, src.IsValid() ? src.data.Length : 0, callback);
        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback = null)
            => Start(src.IsValid() ? src.data : null, offset, size, callback);

        private static AsyncGPUReadbackRequest Start(byte[] source, int offset, int size, Action<AsyncGPUReadbackRequest> callback)
        {
            var state = new AsyncGPUReadbackRequest.State { frame = Time.frameCount, callback = callback };
            if (source == null || offset < 0 || size < 0 || offset + size > source.Length) state.hasError = true;
            else state.data = source.AsSpan(offset, size).ToArray();
            lock (pending) pending.Add(state);
            return new AsyncGPUReadbackRequest(state);
        }

        private static void CompleteDue()
        {
            List<AsyncGPUReadbackRequest.State> due;
            lock (pending)
            {
                due = pending.FindAll(s => s.frame < Time.frameCount);
                pending.RemoveAll(s => s.frame < Time.frameCount);
            }
            foreach (AsyncGPUReadbackRequest.State s in due)
            {
                s.done = true;
                try { s.callback?.Invoke(new AsyncGPUReadbackRequest(s)); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
