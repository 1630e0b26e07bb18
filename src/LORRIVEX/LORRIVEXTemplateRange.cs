/*
 * Maps physical instance indices to template entries, each owning a contiguous index range and its
 * own per-LOD GPU buffers. LORRIVEXTemplateRanges scans its entries in order and uses the first
 * one whose [startIndex, startIndex + count) span contains the index. Each entry keeps its
 * serialized Template alongside runtime-only state: per-LOD write and render append buffers,
 * pooled one-int count buffers, cached and temporary per-LOD counts, runtime materials and
 * readback bookkeeping. EnsureLODBuffersCapacity reallocates through AllocateLODBuffers, which
 * releases the previous set first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public struct LORRIVEXTemplateRanges
    {
        public LORRIVEXTemplateEntry[] entries;

        /// <summary>
        /// A null array or null elements yield false rather than throwing.
        /// </summary>
        public bool IsWithinRange(ushort tgtPhys)
        {
            if (entries == null) return false;
            for (int i = 0; i < entries.Length; i++)
            {
                var e = entries[i];
                if (e != null && e.IsWithinRange(tgtPhys))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Overlapping ranges resolve to the earliest entry, and null is returned when no entry
        /// covers the index.
        /// </summary>
        public LORRIVEXTemplateEntry GetEntryForPhysical(ushort physicalIndex)
        {
            if (entries == null) return null;
            for (int i = 0; i < entries.Length; i++)
            {
                var e = entries[i];
                if (e != null && e.IsWithinRange(physicalIndex))
                    return e;
            }
            return null;
        }
    }

    [System.Serializable]
    public class LORRIVEXTemplateEntry
    {
        [SerializeField]
        public Template template;

        [System.NonSerialized]
        public readonly List<ComputeBuffer> lodWriteBuffers = new();

        [System.NonSerialized]
        public readonly List<ComputeBuffer> lodCountBuffers = new();

        [System.NonSerialized]
        public readonly List<ComputeBuffer> lodRenderBuffers = new();

        [System.NonSerialized]
        public readonly List<int> cachedLodCounts = new();

        [System.NonSerialized]
        public readonly List<int> tempLodCounts = new();

        [System.NonSerialized]
        public readonly List<Material> runtimeMaterials = new();

        [System.NonSerialized]
        public int startIndex;

        [System.NonSerialized]
        public int count;

        /// <summary>True when a LOD readback is outstanding.</summary>
        [System.NonSerialized]
        public bool lodPrepassInProgress;

        [System.NonSerialized]
        public int pendingLodReadbacks;

        [System.NonSerialized]
        public int lodPrepassEpoch;

        /// <summary>
        /// All entries share one pool of raw buffers with an int stride, and count buffers are
        /// returned to it rather than released.
        /// </summary>
        private static readonly ComputeBufferPool LodCountPool = ComputeBufferPool.GetShared(
            sizeof(int), ComputeBufferType.Raw);

        public void AllocateLODBuffers(int capacity, int lodCount)
        {
            ComputeBuffer Eligible()
            {
                // Each element is two ushorts, 4 bytes, and each append buffer holds capacity
                // elements.
                return new ComputeBuffer(capacity, sizeof(ushort) * 2, ComputeBufferType.Append);
            }

            ComputeBuffer Indirect()
            {
                return LodCountPool.Rent(1);
            }

            // Both values are clamped to at least 1, so a capacity of 0 still allocates
            // one-element buffers.
            capacity = Mathf.Max(1, capacity);
            lodCount = Mathf.Max(1, lodCount);

            // Without this release, the lists would append a second set of buffers after the first
            // and leak the old ones.
            ReleaseLODBuffers();

            for (int i = 0; i < lodCount; i++)
            {
                lodWriteBuffers.Add(Eligible());
                lodRenderBuffers.Add(Eligible());
                lodCountBuffers.Add(Indirect());

                cachedLodCounts.Add(0);
                tempLodCounts.Add(0);
            }

            lodPrepassInProgress = false;
            pendingLodReadbacks = 0;
        }

        /// <summary>
        /// Ensures GPU LOD buffers can hold <paramref name="capacity"/> entries. Reallocates when capacity grows.
        /// </summary>
        public void EnsureLODBuffersCapacity(int capacity, int lodCount)
        {
            capacity = Mathf.Max(1, capacity);
            lodCount = Mathf.Max(1, lodCount);
            // Buffers are reused only when the LOD count matches and the first write buffer is
            // large enough. With 256 existing, a request for 200 reuses them, but 300 or a
            // different LOD count reallocates everything and resets the counts.
            if (lodWriteBuffers.Count == lodCount && lodWriteBuffers.Count > 0 &&
                lodWriteBuffers[0] != null && lodWriteBuffers[0].count >= capacity)
                return;
            AllocateLODBuffers(capacity, lodCount);
        }

        public void ReleaseLODBuffers()
        {
            for (int i = 0; i < lodWriteBuffers.Count; i++)
            {
                lodWriteBuffers[i]?.Release();
            }
            for (int i = 0; i < lodCountBuffers.Count; i++)
            {
                // Count buffers came from the shared pool, so they are handed back to it instead
                // of being released.
                LodCountPool.Release(lodCountBuffers[i]);
            }
            for (int i = 0; i < lodRenderBuffers.Count; i++)
            {
                lodRenderBuffers[i]?.Release();
            }
            lodWriteBuffers.Clear();
            lodCountBuffers.Clear();
            lodRenderBuffers.Clear();
            cachedLodCounts.Clear();
            tempLodCounts.Clear();
            // Resetting these means no earlier readback is still counted as pending against the
            // new buffers.
            lodPrepassInProgress = false;
            pendingLodReadbacks = 0;
        }

        public void ReleaseRuntimeMaterials()
        {
            for (int i = 0; i < runtimeMaterials.Count; i++)
            {
                // Each runtime material is destroyed through UnityEngine.Object.Destroy before the
                // list is cleared.
                if (runtimeMaterials[i] != null)
                    Object.Destroy(runtimeMaterials[i]);
            }
            runtimeMaterials.Clear();
        }

        public bool IsWithinRange(ushort physicalIndex)
        {
            // The comparison runs in int, so startIndex 100 with count 50 covers 100 through 149,
            // and a count of 0 covers nothing.
            return physicalIndex >= startIndex && physicalIndex < startIndex + count;
        }
    }
}
