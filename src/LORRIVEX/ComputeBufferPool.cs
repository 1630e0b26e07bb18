/*
 * Keeps returned compute buffers for reuse, with one shared pool for each pair of element stride
 * and buffer type. Rent gives back a free buffer whose element count matches exactly, or creates a
 * new buffer; Release puts a buffer on the free list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public class ComputeBufferPool
    {
        /// <summary>
        /// Registry for the whole process; a pool is created on its first request and never
        /// removed.
        /// </summary>
        private static readonly Dictionary<(int stride, ComputeBufferType type), ComputeBufferPool> Shared = new();

        private readonly int _stride;
        private readonly ComputeBufferType _type;
        private readonly List<ComputeBuffer> _free = new();

        private ComputeBufferPool(int stride, ComputeBufferType type)
        {
            _stride = stride;
            _type = type;
        }

        public static ComputeBufferPool GetShared(int stride, ComputeBufferType type)
        {
            if (!Shared.TryGetValue((stride, type), out ComputeBufferPool pool))
            {
                pool = new ComputeBufferPool(stride, type);
                Shared.Add((stride, type), pool);
            }

            return pool;
        }

        public ComputeBuffer Rent(int count)
        {
            // Scans from the end so RemoveAt shifts few elements; only an exact count is reused,
            // e.g. a free 64-element buffer is not handed out for a request of 32.
            for (int i = _free.Count - 1; i >= 0; i--)
            {
                ComputeBuffer buffer = _free[i];
                if (buffer.count == count)
                {
                    _free.RemoveAt(i);
                    return buffer;
                }
            }

            return new ComputeBuffer(count, _stride, _type);
        }

        public void Release(ComputeBuffer buffer)
        {
            // Null, disposed or already pooled buffers are ignored, so one buffer cannot sit in
            // the free list twice.
            if (buffer == null || !buffer.IsValid() || _free.Contains(buffer))
            {
                return;
            }

            _free.Add(buffer);
        }
    }
}
