/*
 * Tracks which chunks on the XZ grid lie within a circular radius of the main camera and announces
 * changes as per-chunk visible and invisible events. Work happens only when the camera crosses
 * into a different chunk. The new set is then built into a spare hash set, compared against the
 * current one, and the two sets are swapped. New subscribers are replayed the current set, so they
 * can treat every visible chunk alike no matter when they joined.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public class CameraChunkChangeListener : MonoBehaviour
    {
        [Tooltip("Radius (in chunks, fractional allowed) around the camera that should be visible.")]
        public float chunkRadius = 2.5f;

        [Tooltip("World-space size of one chunk on the XZ plane.")]
        public int chunkSize = 16;

        [Range(1, 16)]
        [Tooltip("Divides the XY thread-group dispatch when generating instances that use this listener. A value > 1 strides cell indices so only 1-in-N cells are processed, reducing GPU cost for large sparse distant-chunk meshes at the cost of visible gaps between instances.")]
        public int threadPerformanceDivisor = 1;

        public event Action<Vector2Int> onChunkBecameVisible;
        public event Action<Vector2Int> onChunkBecameInvisible;

        public IReadOnlyCollection<Vector2Int> CurrentlyVisible => currentVisible;

        /// <summary>
        /// Holds (int.MinValue, int.MinValue) until the first Update that finds a main camera;
        /// HasCurrentCameraChunk tests for that value.
        /// </summary>
        public Vector2Int CurrentCameraChunk => lastCameraChunk;

        public bool HasCurrentCameraChunk =>
            lastCameraChunk.x != int.MinValue && lastCameraChunk.y != int.MinValue;

        public void OnDrawGizmosSelected()
        {
            Camera camera = Camera.main;
            if (camera == null)
            {
                return;
            }

            Gizmos.color = Color.cyan;
            // Drawn in world units: the default 2.5 chunks of size 16 give a 40-unit sphere around
            // the camera.
            float radius = chunkSize * chunkRadius;
            Gizmos.DrawWireSphere(camera.transform.position, radius);
        }

        /// <summary>
        /// Upper bound on how many chunks can be visible simultaneously,
        /// derived from ceil(chunkRadius). Size any per-chunk instance buffer
        /// at least this large to avoid ComputeBuffer overflow.
        /// </summary>
        public int MaxChunkCount
        {
            get
            {
                // Example: chunkRadius 2.5 rounds up to 3, giving a 7x7 square of 49 chunks, of
                // which the circle test in Update keeps 21.
                int halfExtent = Mathf.CeilToInt(chunkRadius);
                int side = 2 * halfExtent + 1;
                return side * side;
            }
        }

        private HashSet<Vector2Int> currentVisible = new HashSet<Vector2Int>();
        private HashSet<Vector2Int> nextVisible = new HashSet<Vector2Int>();
        private Vector2Int lastCameraChunk = new Vector2Int(int.MinValue, int.MinValue);

        public void Subscribe(Action<Vector2Int> onAdd, Action<Vector2Int> onRemove)
        {
            if (onAdd != null)
            {
                onChunkBecameVisible += onAdd;
                // Replay chunks already visible before this caller subscribed
                // so they get the same initial-load treatment as chunks
                // loaded after subscription.
                foreach (Vector2Int chunk in currentVisible)
                {
                    onAdd(chunk);
                }
            }

            if (onRemove != null)
            {
                onChunkBecameInvisible += onRemove;
            }
        }

        public void Unsubscribe(Action<Vector2Int> onAdd, Action<Vector2Int> onRemove)
        {
            if (onAdd != null)
            {
                onChunkBecameVisible -= onAdd;
            }

            if (onRemove != null)
            {
                onChunkBecameInvisible -= onRemove;
            }
        }

        void Update()
        {
            Camera camera = Camera.main;
            if (camera == null)
            {
                return;
            }

            Vector3 position = camera.transform.position;

            // Chunk size is clamped to at least 1 to avoid dividing by zero.
            float invChunkSize = 1f / Mathf.Max(1, chunkSize);
            // Flooring maps negative coordinates to the right chunk: x = -1 with size 16 gives
            // chunk -1, whereas truncation would give 0.
            int cameraChunkX = Mathf.FloorToInt(position.x * invChunkSize);
            int cameraChunkZ = Mathf.FloorToInt(position.z * invChunkSize);
            Vector2Int cameraChunk = new Vector2Int(cameraChunkX, cameraChunkZ);

            // Staying inside the same chunk skips all work, so a changed chunkRadius takes effect
            // only at the next chunk crossing.
            if (cameraChunk == lastCameraChunk)
            {
                return;
            }
            lastCameraChunk = cameraChunk;

            int halfExtent = Mathf.CeilToInt(chunkRadius);
            float radiusSqr = chunkRadius * chunkRadius;

            nextVisible.Clear();
            for (int dz = -halfExtent; dz <= halfExtent; dz++)
            {
                for (int dx = -halfExtent; dx <= halfExtent; dx++)
                {
                    // Distance is measured in chunk units between chunk indices. With radius 2.5
                    // (squared 6.25), offset (2, 1) at 5 is kept, while (2, 2) at 8 and (3, 0) at
                    // 9 are dropped.
                    float distSqr = dx * dx + dz * dz;
                    if (distSqr > radiusSqr)
                    {
                        continue;
                    }

                    nextVisible.Add(new Vector2Int(cameraChunkX + dx, cameraChunkZ + dz));
                }
            }

            // Newly visible chunks are announced before lost ones.
            foreach (Vector2Int chunk in nextVisible)
            {
                if (!currentVisible.Contains(chunk))
                {
                    onChunkBecameVisible?.Invoke(chunk);
                }
            }

            foreach (Vector2Int chunk in currentVisible)
            {
                if (!nextVisible.Contains(chunk))
                {
                    onChunkBecameInvisible?.Invoke(chunk);
                }
            }

            // Swap sets: reuse the current buffers for next update.
            HashSet<Vector2Int> swap = nextVisible;
            nextVisible = currentVisible;
            currentVisible = swap;
        }
    }
}
