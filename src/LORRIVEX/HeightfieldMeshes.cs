/*
 * Places instances of each configured EnvironmentMesh on the world heightfield with a compute
 * shader. A near and a distant chunk listener report camera chunk changes. Each change marks dirty
 * every mesh that uses that listener, and RegenerateForDef or RegenerateAllMeshes mark meshes on
 * request. LateUpdate then places each dirty mesh once: it uploads the listener's visible chunks
 * and dispatches one GPU pass that writes instance matrices into that mesh's buffer. The buffers
 * grow when needed and are released on disable.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public class HeightfieldMeshes : MonoBehaviour
    {
        /// <summary>
        /// Used to round gridSize up to whole thread groups; for example, a gridSize of 20 gives
        /// (20 + 7) / 8 = 3 groups per axis.
        /// </summary>
        private const int ThreadsPerGroup = 8;
        /// <summary>
        /// Bytes per element: 64 holds one 4x4 float matrix, and ChunkStride's 8 holds one
        /// Vector2Int.
        /// </summary>
        private const int MatrixStride = 64;
        private const int ChunkStride = 8;

        [SerializeField] private EnvironmentMesh[] meshes;
        [SerializeField] private CameraChunkChangeListener chunkListener;
        [SerializeField] private CameraChunkChangeListener distantChunkListener;
        [SerializeField] private ComputeShader placementShader;

        /// <summary>
        /// Holds one instance buffer per mesh, kept across frames and replaced only when it is
        /// smaller than the required capacity.
        /// </summary>
        private readonly Dictionary<EnvironmentMesh, ComputeBuffer> _instanceBuffers = new Dictionary<EnvironmentMesh, ComputeBuffer>();
        /// <summary>
        /// Because this is a set, several change events in one frame still lead to a single Place
        /// per mesh.
        /// </summary>
        private readonly HashSet<EnvironmentMesh> _dirty = new HashSet<EnvironmentMesh>();
        private readonly List<Vector2Int> _chunks = new List<Vector2Int>();
        private ComputeBuffer _chunkBuffer;
        /// <summary>
        /// Stays -1 until Awake finds the kernel, and Place does nothing while it is negative.
        /// </summary>
        private int _placeKernel = -1;

        private void Awake()
        {
            if (placementShader != null)
            {
                _placeKernel = placementShader.FindKernel("PlaceInstances");
            }
        }

        private void OnEnable()
        {
            chunkListener?.Subscribe(OnNearChunkChanged, OnNearChunkChanged);
            distantChunkListener?.Subscribe(OnDistantChunkChanged, OnDistantChunkChanged);
        }

        private void OnDisable()
        {
            chunkListener?.Unsubscribe(OnNearChunkChanged, OnNearChunkChanged);
            distantChunkListener?.Unsubscribe(OnDistantChunkChanged, OnDistantChunkChanged);
            // Buffers are released here and recreated lazily in Place, so after re-enabling they
            // are rebuilt on the next placement.
            foreach (ComputeBuffer buffer in _instanceBuffers.Values)
            {
                buffer.Release();
            }

            _instanceBuffers.Clear();
            _chunkBuffer?.Release();
            _chunkBuffer = null;
        }

        private void LateUpdate()
        {
            foreach (EnvironmentMesh def in _dirty)
            {
                Place(def);
            }

            // Cleared after the loop rather than inside it, because a HashSet cannot be changed
            // while it is being enumerated.
            _dirty.Clear();
        }

        public void RegenerateForDef(EnvironmentMesh def)
        {
            // Only non-null meshes from the serialized array are queued; anything else is ignored.
            if (def != null && meshes != null && System.Array.IndexOf(meshes, def) >= 0)
            {
                _dirty.Add(def);
            }
        }

        public void RegenerateAllMeshes()
        {
            for (int i = 0; meshes != null && i < meshes.Length; i++)
            {
                RegenerateForDef(meshes[i]);
            }
        }

        /// <summary>
        /// The chunk argument is not read, because any change reprocesses every visible chunk for
        /// the affected meshes.
        /// </summary>
        private void OnNearChunkChanged(Vector2Int chunk) => MarkDirty(distant: false);

        private void OnDistantChunkChanged(Vector2Int chunk) => MarkDirty(distant: true);

        private void MarkDirty(bool distant)
        {
            for (int i = 0; meshes != null && i < meshes.Length; i++)
            {
                if (meshes[i] != null && meshes[i].useDistantChunks == distant)
                {
                    _dirty.Add(meshes[i]);
                }
            }
        }

        private void Place(EnvironmentMesh def)
        {
            // Chooses the listener by the mesh's useDistantChunks flag, the same flag MarkDirty
            // matched on.
            CameraChunkChangeListener listener = def.useDistantChunks ? distantChunkListener : chunkListener;
            if (placementShader == null || _placeKernel < 0 || listener == null || World.heightfield == null)
            {
                return;
            }

            int chunkCount = listener.CurrentlyVisible.Count;
            // Sized for the worst case so the buffer need not grow as visibility changes; for
            // example, MaxChunkCount 9 and gridSize 16 give 9 * 16 * 16 = 2304 matrices. It is at
            // least 1 because a ComputeBuffer needs a positive count.
            int capacity = Mathf.Max(1, listener.MaxChunkCount * def.gridSize * def.gridSize);
            // The buffer only grows; an existing buffer that is large enough is kept.
            if (!_instanceBuffers.TryGetValue(def, out ComputeBuffer instances) || instances.count < capacity)
            {
                instances?.Release();
                instances = new ComputeBuffer(capacity, MatrixStride);
                _instanceBuffers[def] = instances;
            }

            if (_chunkBuffer == null || _chunkBuffer.count < listener.MaxChunkCount)
            {
                _chunkBuffer?.Release();
                _chunkBuffer = new ComputeBuffer(Mathf.Max(1, listener.MaxChunkCount), ChunkStride);
            }

            _chunks.Clear();
            _chunks.AddRange(listener.CurrentlyVisible);
            // Copies the reused list into the GPU buffer; only the first chunkCount entries are
            // read, as passed below.
            _chunkBuffer.SetData(_chunks);

            World.heightfield.BindToComputeShader(placementShader, _placeKernel);
            placementShader.SetBuffer(_placeKernel, Constants.hfmInstanceMatricesID, instances);
            placementShader.SetBuffer(_placeKernel, Constants.newChunksID, _chunkBuffer);
            placementShader.SetInt(Constants.newChunkCountID, chunkCount);
            placementShader.SetInt(Constants.chunkSizeID, listener.chunkSize);
            placementShader.SetInt(Constants.gridSizeID, def.gridSize);
            placementShader.SetFloat(Constants.densityID, def.density);
            // Dispatches one thread group in z per visible chunk, and still one group when none is
            // visible. For example, gridSize 20 with 5 chunks dispatches 3 x 3 x 5 groups.
            placementShader.Dispatch(
                _placeKernel,
                (def.gridSize + ThreadsPerGroup - 1) / ThreadsPerGroup,
                (def.gridSize + ThreadsPerGroup - 1) / ThreadsPerGroup,
                Mathf.Max(1, chunkCount));
        }
    }
}
