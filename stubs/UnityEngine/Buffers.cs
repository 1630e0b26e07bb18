// Stand-in for Unity: compute buffers keep their data in a CPU array, so SetData and GetData are real.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    [Flags]
    public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Structured = 16 }

    public class ComputeBuffer : IDisposable
    {
        internal byte[] data;
        public int count { get; }
        public int stride { get; }
        private bool released;

        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default) { }
        public ComputeBuffer(int count, int stride, ComputeBufferType type)
        {
            if (count <= 0) throw new ArgumentException("ComputeBuffer count must be positive.", nameof(count));
            this.count = count;
            this.stride = stride;
            data = new byte[(long)count * stride];
        }

        public bool IsValid() => !released;
        public void Release() { released = true; }
        public void Dispose() => Release();

        public void SetData(Array source) => BufferData.Copy(source, 0, data, 0, source.Length, stride);
        public void SetData<T>(List<T> source) where T : struct => SetData(source.ToArray());
        public void SetData(Array source, int managedBufferStartIndex, int computeBufferStartIndex, int count) => BufferData.Copy(source, managedBufferStartIndex, data, computeBufferStartIndex, count, stride);
        public void GetData(Array destination) => BufferData.CopyOut(data, 0, destination, 0, destination.Length, stride);
        public void GetData(Array destination, int managedBufferStartIndex, int computeBufferStartIndex, int count) => BufferData.CopyOut(data, computeBufferStartIndex, destination, managedBufferStartIndex, count, stride);
        /// <summary>
        /// Both do nothing in this stub, unlike Unity, where SetCounterValue sets an append
        /// buffer's counter and CopyCount writes that counter into dst at the byte offset.
        /// </summary>
        public void SetCounterValue(uint counterValue) { }
        public static void CopyCount(ComputeBuffer src, ComputeBuffer dst, int dstOffsetBytes) { }
    }

    internal static class BufferData
    {
        public static void Copy(Array source, int sourceIndex, byte[] data, int dstElement, int count, int stride)
        {
            int elementSize = Marshal.SizeOf(source.GetType().GetElementType());
            GCHandle h = GCHandle.Alloc(source, GCHandleType.Pinned);
            try
            {
                long bytes = (long)count * elementSize;
                long dstOffset = (long)dstElement * stride;
                if (dstOffset + bytes > data.Length) throw new ArgumentException("SetData would write past the end of the buffer.");
                Marshal.Copy(h.AddrOfPinnedObject() + sourceIndex * elementSize, data, (int)dstOffset, (int)bytes);
            }
            finally { h.Free(); }
        }

        public static void CopyOut(byte[] data, int srcElement, Array destination, int destinationIndex, int count, int stride)
        {
            int elementSize = Marshal.SizeOf(destination.GetType().GetElementType());
            GCHandle h = GCHandle.Alloc(destination, GCHandleType.Pinned);
            try
            {
                long srcOffset = (long)srcElement * stride;
                // A read past the buffer's end is cut short to the bytes there, unlike Unity,
                // which throws for start indices or a count out of range.
                long bytes = Math.Min((long)count * elementSize, data.Length - srcOffset);
                if (bytes > 0) Marshal.Copy(data, (int)srcOffset, h.AddrOfPinnedObject() + destinationIndex * elementSize, (int)bytes);
            }
            finally { h.Free(); }
        }
    }
}
