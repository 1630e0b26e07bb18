/*
 * Keeps transforms and per-instance data for many instances in CPU arrays mirrored into two
 * ComputeBuffers, and addresses them through handles that carry a stable index. Insert and
 * DeleteInstance shift the parallel arrays (_physicalToStable, _matrices, _infos, _flags) and move
 * the start of every later template entry. RemapAndUpload then rewrites the stable-to-physical map
 * from the first touched slot and re-uploads that tail. Freed stable indices are queued and handed
 * out again by later inserts, so a stable index can name a different instance after
 * onHandleDeleted fired for it. Creation callbacks are queued on _pendingCreated and run when
 * Update drains it. A world load validates the whole section before ReplaceInstances swaps in the
 * new state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace LORRIVEX
{
    // Physical indices are grouped by template in entry order and stay compact: creating or deleting an instance moves
    // the ones after it.
    public class LORRIVEXManager : MonoBehaviour, IWorldSerializationParticipant
    {
        /// <summary>
        /// Key under which RegisterWorldSerialization hands this component's save and load routines
        /// to the WorldSerializer.
        /// </summary>
        private const string WorldSerializationSectionId = "lorrivex.instances";
        /// <summary>
        /// Sixteen 4-byte floats, the size of one Matrix4x4 element in _matricesBuffer.
        /// </summary>
        private const int MatrixStride = 64;
        /// <summary>
        /// Starting length of the four parallel arrays and both buffers; EnsureCapacity grows them
        /// all together to the next power of two.
        /// </summary>
        private const int InitialCapacity = 64;
        /// <summary>
        /// The info buffer's element stride is the struct's marshalled size, so each GPU element
        /// lines up with one LORRIVEXInstanceInfo.
        /// </summary>
        private static readonly int InfoStride = Marshal.SizeOf<LORRIVEXInstanceInfo>();

        /// <summary>
        /// Array order is the physical layout. Each non-null entry owns the slots startIndex to
        /// startIndex + count - 1, and the ranges follow one another in array order, skipping null
        /// entries.
        /// </summary>
        [SerializeField] private LORRIVEXTemplateEntry[] templates;
        /// <summary>
        /// Resolved to an index on every read of ghostTemplateIndex; the result is -1 when it is
        /// not among the entries.
        /// </summary>
        [SerializeField] private Template ghostTemplate;

        /// <summary>
        /// Raised only after the stable index was freed, so IsHandleValid is already false for the
        /// handle inside a listener.
        /// </summary>
        public event Action<Handle, DeletionReason> onHandleDeleted;
        /// <summary>
        /// Raised only when existing instances changed physical slot, which makes any physical
        /// index a listener cached stale.
        /// </summary>
        public event Action onLORRIVEXInstanceLayoutChanged;
        public event Action onLORRIVEXInstanceCountChanged;

        /// <summary>
        /// Slots 0 to instanceCount - 1 of every parallel array are occupied, with no gaps.
        /// </summary>
        public int instanceCount { get; private set; }
        public int ghostTemplateIndex => GetTemplateIndex(ghostTemplate);

        /// <summary>
        /// Indexed by stable index; ushort.MaxValue marks a free stable index. It only grows,
        /// except that a load rebuilds it.
        /// </summary>
        private readonly List<ushort> _stableToPhysical = new List<ushort>();
        /// <summary>
        /// FIFO, so the index freed earliest is reused first.
        /// </summary>
        private readonly Queue<ushort> _freeStableIndices = new Queue<ushort>();
        /// <summary>
        /// Inverse of _stableToPhysical; only entries below instanceCount are meaningful.
        /// </summary>
        private ushort[] _physicalToStable = new ushort[InitialCapacity];
        private Matrix4x4[] _matrices = new Matrix4x4[InitialCapacity];
        private LORRIVEXInstanceInfo[] _infos = new LORRIVEXInstanceInfo[InitialCapacity];
        /// <summary>
        /// Flags stay on the CPU; nothing in this class uploads them.
        /// </summary>
        private InstanceFlags[] _flags = new InstanceFlags[InitialCapacity];
        private ComputeBuffer _matricesBuffer;
        private ComputeBuffer _infoBuffer;
        private readonly LaterFrameQueue _pendingCreated = new LaterFrameQueue();

        private void Awake()
        {
            // A missing serialized array becomes empty, so every loop over templates still runs.
            templates ??= new LORRIVEXTemplateEntry[0];
            // The buffers exist only from Awake on, so any call that uploads needs Awake to have
            // run first.
            _matricesBuffer = new ComputeBuffer(InitialCapacity, MatrixStride);
            _infoBuffer = new ComputeBuffer(InitialCapacity, InfoStride);
        }

        private void Update()
        {
            PlayerController player = World.playerController;
            Vector2 direction = player != null ? player.MovementDirectionXZ : Vector2.zero;
            // Each frame the player's XZ movement direction and speed are published to shaders;
            // both are zero when there is no player.
            Shader.SetGlobalVector(Constants.possessedMovementDirectionXZID, new Vector4(direction.x, direction.y, 0f, 0f));
            Shader.SetGlobalFloat(Constants.possessedMovementSpeedID, player != null ? player.PossessedMovementSpeed : 0f);
            // Runs the queued creation callbacks here rather than inside CreateInstance or
            // CreateInstances.
            _pendingCreated.RunDue();
        }

        private void OnDestroy()
        {
            // Null-conditional, because the buffers are null if Awake never ran.
            _matricesBuffer?.Release();
            _infoBuffer?.Release();
        }

        public bool IsHandleValid(Handle handle)
        {
            // A handle is valid when it is not null, its index lies inside the map and it is not
            // freed. For example, after deleting the instance behind stable index 5, entry 5 holds
            // ushort.MaxValue and the handle is rejected.
            return !handle.isNull && handle.stableIndex < _stableToPhysical.Count && _stableToPhysical[handle.stableIndex] != ushort.MaxValue;
        }

        public ushort ResolveHandle(Handle handle)
        {
            // Returns ushort.MaxValue for an invalid handle, so callers must test for it before
            // indexing.
            return IsHandleValid(handle) ? _stableToPhysical[handle.stableIndex] : ushort.MaxValue;
        }

        public int GetTemplateIndexFromPhysical(ushort physicalIndex)
        {
            // Linear scan in entry order; the first non-null entry whose range holds the index
            // wins, and -1 means no entry matched.
            for (int i = 0; i < templates.Length; i++)
            {
                if (templates[i] != null && templates[i].IsWithinRange(physicalIndex))
                {
                    return i;
                }
            }

            return -1;
        }

        public Template GetTemplateFromHandle(Handle handle)
        {
            int templateIndex = GetTemplateIndexFromPhysical(ResolveHandle(handle));
            // An invalid handle or an index outside every range yields null.
            return templateIndex >= 0 ? templates[templateIndex].template : null;
        }

        public int GetTemplateIndex(Template template)
        {
            for (int i = 0; i < templates.Length; i++)
            {
                // A null template never matches, so GetTemplateIndex(null) returns -1.
                if (templates[i] != null && templates[i].template != null && templates[i].template == template)
                {
                    return i;
                }
            }

            return -1;
        }

        public IReadOnlyList<LORRIVEXTemplateEntry> GetTemplateEntries()
        {
            // Hands out the live array; the entries' startIndex and count keep changing as
            // instances are added and removed.
            return templates;
        }

        public Handle CreateInstance(Matrix4x4 localToWorld, int templateIndex, Action<Handle> onCreated)
        {
            // A single matrix goes through the batch path; Insert returns null for an unregistered
            // template, which becomes Handle.Null.
            Handle[] handles = Insert(new[] { localToWorld }, templateIndex);
            Handle handle = handles != null ? handles[0] : Handle.Null;
            if (onCreated != null)
            {
                // The callback is deferred to the queue, but the returned handle is already valid
                // when this method returns.
                _pendingCreated.Add(() => onCreated(handle));
            }

            return handle;
        }

        public void CreateInstances(Matrix4x4[] localToWorlds, int templateIndex, Action<Handle[]> onCreated)
        {
            // A null matrix array counts as empty, and an unregistered template gives the callback
            // an empty array instead of null.
            Handle[] handles = Insert(localToWorlds ?? new Matrix4x4[0], templateIndex) ?? new Handle[0];
            if (onCreated != null)
            {
                _pendingCreated.Add(() => onCreated(handles));
            }
        }

        public void DeleteInstance(Handle handle)
        {
            if (!IsHandleValid(handle))
            {
                return;
            }

            int physical = _stableToPhysical[handle.stableIndex];
            int templateIndex = GetTemplateIndexFromPhysical((ushort)physical);
            // Number of slots after the deleted one that shift down by one. With instanceCount 10
            // and physical 3, moved is 6 and slots 4 to 9 move to 3 to 8.
            int moved = instanceCount - physical - 1;
            Array.Copy(_physicalToStable, physical + 1, _physicalToStable, physical, moved);
            Array.Copy(_matrices, physical + 1, _matrices, physical, moved);
            Array.Copy(_infos, physical + 1, _infos, physical, moved);
            Array.Copy(_flags, physical + 1, _flags, physical, moved);
            instanceCount--;
            // Only the owning entry shrinks; every later non-null entry now begins one slot
            // earlier.
            templates[templateIndex].count--;
            for (int i = templateIndex + 1; i < templates.Length; i++)
            {
                if (templates[i] != null)
                {
                    templates[i].startIndex--;
                }
            }

            // Invalidates the stale handle and offers its stable index to the next Insert.
            _stableToPhysical[handle.stableIndex] = ushort.MaxValue;
            _freeStableIndices.Enqueue(handle.stableIndex);
            // Maps the shifted instances to their new slots and re-uploads them from the freed
            // slot on. When the last slot was deleted, start equals instanceCount and nothing is
            // uploaded.
            RemapAndUpload(physical);

            onHandleDeleted?.Invoke(handle, DeletionReason.NONE);
            // The layout event fires only if some instance actually changed slot; the count event
            // always fires.
            if (moved > 0)
            {
                onLORRIVEXInstanceLayoutChanged?.Invoke();
            }

            onLORRIVEXInstanceCountChanged?.Invoke();
        }

        public Matrix4x4? GetInstanceMatrixImmediate(Handle handle)
        {
            // Reads the CPU array, which already holds the latest SetInstanceMatrix value.
            return IsHandleValid(handle) ? _matrices[_stableToPhysical[handle.stableIndex]] : (Matrix4x4?)null;
        }

        public bool TryGetInstancePosition(Handle handle, out Vector3 position)
        {
            Matrix4x4? matrix = GetInstanceMatrixImmediate(handle);
            // Column 3 of a local-to-world matrix holds the translation.
            position = matrix.HasValue ? (Vector3)matrix.Value.GetColumn(3) : Vector3.zero;
            return matrix.HasValue;
        }

        public IEnumerable<Handle> GetHandles()
        {
            // Walks stable indices in order, not physical order, and skips freed ones. It is lazy,
            // so validity is checked as the enumeration advances.
            for (int i = 0; i < _stableToPhysical.Count; i++)
            {
                Handle handle = new Handle { stableIndex = (ushort)i };
                if (IsHandleValid(handle))
                {
                    yield return handle;
                }
            }
        }

        // The player passes the defaults, command ghosts pass three falses; what the three flags select is not known.
        public bool SetInstanceMatrix(Handle handle, Matrix4x4 localToWorld, bool flag0 = true, bool flag1 = true, bool flag2 = true)
        {
            if (!IsHandleValid(handle))
            {
                return false;
            }

            int physical = _stableToPhysical[handle.stableIndex];
            _matrices[physical] = localToWorld;
            // Uploads just this one element to the same index in the GPU buffer.
            _matricesBuffer.SetData(_matrices, physical, physical, 1);
            return true;
        }

        public void SetInstanceInfo(Handle handle, LORRIVEXInstanceInfo info)
        {
            if (!IsHandleValid(handle))
            {
                return;
            }

            int physical = _stableToPhysical[handle.stableIndex];
            _infos[physical] = info;
            _infoBuffer.SetData(_infos, physical, physical, 1);
        }

        public void SetInstanceFlag(Handle handle, InstanceFlags flag, bool value)
        {
            if (!IsHandleValid(handle))
            {
                return;
            }

            int physical = _stableToPhysical[handle.stableIndex];
            // Sets or clears only the given bits on the CPU copy; nothing is uploaded.
            _flags[physical] = value ? _flags[physical] | flag : _flags[physical] & ~flag;
        }

        public ComputeBuffer GetInstanceMatricesBuffer()
        {
            return _matricesBuffer;
        }

        public ComputeBuffer GetInstanceInfoBuffer()
        {
            return _infoBuffer;
        }

        public void RegisterWorldSerialization(WorldSerializer serializer)
        {
            // A null serializer is ignored; the order value places this section among the
            // serializer's other sections.
            serializer?.Register(WorldSerializationSectionId, this, WorldSerializationOrder.LORRIVEXInstances, SaveWorldSerialization, LoadWorldSerialization);
        }

        private IEnumerator SaveWorldSerialization(MemoryStream stream)
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                // Section layout: magic, template count, stable count, instance count, then one
                // record per instance in physical order, then the free queue in dequeue order.
                Tools.WriteSerializationMagic(writer, 'L', 'X', 'I');
                writer.Write(templates.Length);
                writer.Write(_stableToPhysical.Count);
                writer.Write(instanceCount);
                for (int physical = 0; physical < instanceCount; physical++)
                {
                    writer.Write(_physicalToStable[physical]);
                    // The template index is stored per record so the loader can rebuild the counts
                    // and check their ordering.
                    writer.Write(GetTemplateIndexFromPhysical((ushort)physical));
                    // Sixteen floats through the Matrix4x4 indexer; the loader reads them back
                    // through the same indexer.
                    for (int i = 0; i < 16; i++)
                    {
                        writer.Write(_matrices[physical][i]);
                    }

                    LORRIVEXInstanceInfo info = _infos[physical];
                    // Info fields go out one by one as byte, byte, two floats, four bytes and a
                    // bool. LoadWorldSerialization reads them in exactly this order, so both sides
                    // must change together.
                    writer.Write(info.renderMode);
                    writer.Write((byte)info.faction);
                    writer.Write(info.vector.x);
                    writer.Write(info.vector.y);
                    writer.Write(info.data0);
                    writer.Write(info.data1);
                    writer.Write(info.data2);
                    writer.Write(info.bodyType);
                    writer.Write(info.flag);
                    writer.Write((int)_flags[physical]);
                }

                // The queue is saved in order, so stable indices are reused in the same order
                // after a load.
                writer.Write(_freeStableIndices.Count);
                foreach (ushort free in _freeStableIndices)
                {
                    writer.Write(free);
                }
            }

            // Coroutine-shaped to fit the serializer's signature; all the work happens in the
            // first MoveNext.
            yield break;
        }

        private IEnumerator LoadWorldSerialization(MemoryStream stream)
        {
            using (var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true))
            {
                Tools.ReadSerializationMagic(reader, stream, 'L', 'X', 'I', "instance section");
                // Template indices are stored by position, so the saved entry count must equal the
                // current one.
                if (reader.ReadInt32() != templates.Length)
                {
                    throw new InvalidDataException("The instance section was saved with other templates.");
                }

                int stableCount = reader.ReadInt32();
                int count = reader.ReadInt32();
                // Stable indices are ushort, which caps stableCount at 65535. Each instance holds
                // its own stable index, so count cannot exceed stableCount.
                if (stableCount < 0 || stableCount > ushort.MaxValue || count < 0 || count > stableCount)
                {
                    throw new InvalidDataException("The instance section has invalid counts.");
                }

                // The new state is built in local arrays and applied only after everything
                // validated, so a load that throws leaves the current instances as they were.
                var stableToPhysical = new ushort[stableCount];
                // ushort.MaxValue marks an unassigned stable index, which also catches a stable
                // index listed twice.
                Array.Fill(stableToPhysical, ushort.MaxValue);
                var physicalToStable = new ushort[count];
                var templateCounts = new int[templates.Length];
                var matrices = new Matrix4x4[count];
                var infos = new LORRIVEXInstanceInfo[count];
                var flags = new InstanceFlags[count];
                int previousTemplate = 0;
                for (int physical = 0; physical < count; physical++)
                {
                    ushort stableIndex = reader.ReadUInt16();
                    int templateIndex = reader.ReadInt32();
                    // Rejects a stable index out of range or already used, and a template index
                    // that is out of range, names a null entry, or falls below the previous one,
                    // since records must stay grouped in entry order.
                    if (stableIndex >= stableCount || stableToPhysical[stableIndex] != ushort.MaxValue
                        || templateIndex < previousTemplate || templateIndex >= templates.Length || templates[templateIndex] == null)
                    {
                        throw new InvalidDataException("The instance section holds an invalid instance.");
                    }

                    previousTemplate = templateIndex;
                    templateCounts[templateIndex]++;
                    stableToPhysical[stableIndex] = (ushort)physical;
                    physicalToStable[physical] = stableIndex;
                    for (int i = 0; i < 16; i++)
                    {
                        matrices[physical][i] = reader.ReadSingle();
                    }

                    // Arguments are read in the order SaveWorldSerialization wrote the fields.
                    infos[physical] = new LORRIVEXInstanceInfo(
                        reader.ReadByte(), (Faction)reader.ReadByte(), new Vector2(reader.ReadSingle(), reader.ReadSingle()),
                        reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadBoolean());
                    flags[physical] = (InstanceFlags)reader.ReadInt32();
                }

                int freeCount = reader.ReadInt32();
                // Every stable index is either live or free. For example, a stableCount of 10 with
                // 7 instances needs exactly 3 free entries.
                if (freeCount != stableCount - count)
                {
                    throw new InvalidDataException("The instance section has an invalid free list.");
                }

                var free = new ushort[freeCount];
                var isFree = new bool[stableCount];
                for (int i = 0; i < freeCount; i++)
                {
                    free[i] = reader.ReadUInt16();
                    // Each free index must be in range, not live and not repeated. Together with
                    // the count check, the live and free indices then cover every stable index
                    // exactly once.
                    if (free[i] >= stableCount || stableToPhysical[free[i]] != ushort.MaxValue || isFree[free[i]])
                    {
                        throw new InvalidDataException("The instance section has an invalid free list.");
                    }

                    isFree[free[i]] = true;
                }

                // The section must be consumed exactly; leftover bytes reject the load.
                if (stream.Position != stream.Length)
                {
                    throw new InvalidDataException("The instance section contains trailing data.");
                }

                ReplaceInstances(stableToPhysical, physicalToStable, templateCounts, matrices, infos, flags, free);
            }

            yield break;
        }

        // Each replaced instance is reported deleted while no handle is valid.
        private void ReplaceInstances(ushort[] stableToPhysical, ushort[] physicalToStable, int[] templateCounts,
            Matrix4x4[] matrices, LORRIVEXInstanceInfo[] infos, InstanceFlags[] flags, ushort[] free)
        {
            // Handles of the current instances are captured before the state is cleared, so they
            // can still be reported as deleted.
            var replaced = new Handle[instanceCount];
            for (int physical = 0; physical < instanceCount; physical++)
            {
                replaced[physical] = new Handle { stableIndex = _physicalToStable[physical] };
            }

            _stableToPhysical.Clear();
            _freeStableIndices.Clear();
            instanceCount = 0;
            foreach (LORRIVEXTemplateEntry entry in templates)
            {
                if (entry != null)
                {
                    entry.startIndex = 0;
                    entry.count = 0;
                }
            }

            foreach (Handle handle in replaced)
            {
                onHandleDeleted?.Invoke(handle, DeletionReason.NONE);
            }

            int count = physicalToStable.Length;
            // Grows storage while instanceCount is 0, so any reallocation uploads nothing; the
            // full upload below fills the buffers.
            EnsureCapacity(count);
            _stableToPhysical.AddRange(stableToPhysical);
            foreach (ushort stableIndex in free)
            {
                _freeStableIndices.Enqueue(stableIndex);
            }

            Array.Copy(physicalToStable, _physicalToStable, count);
            Array.Copy(matrices, _matrices, count);
            Array.Copy(infos, _infos, count);
            Array.Copy(flags, _flags, count);
            instanceCount = count;
            // Start indices are a running sum over non-null entries. Counts 3, 0 and 5 give starts
            // 0, 3 and 3.
            int start = 0;
            for (int i = 0; i < templates.Length; i++)
            {
                if (templates[i] != null)
                {
                    templates[i].startIndex = start;
                    templates[i].count = templateCounts[i];
                    start += templateCounts[i];
                }
            }

            // The whole occupied range is uploaded, because every slot may have changed.
            _matricesBuffer.SetData(_matrices, 0, 0, count);
            _infoBuffer.SetData(_infos, 0, 0, count);
            // Both events fire on every load, even if the layout ends up identical.
            onLORRIVEXInstanceLayoutChanged?.Invoke();
            onLORRIVEXInstanceCountChanged?.Invoke();
        }

        private Handle[] Insert(Matrix4x4[] localToWorlds, int templateIndex)
        {
            // An index out of range or naming a null entry creates nothing; callers turn the null
            // into Handle.Null or an empty array.
            if (templateIndex < 0 || templateIndex >= templates.Length || templates[templateIndex] == null)
            {
                Debug.LogWarning($"[LORRIVEX] Cannot create instances of template index {templateIndex}: it is not registered.", this);
                return null;
            }

            int added = localToWorlds.Length;
            var handles = new Handle[added];
            // An empty batch returns before any state changes, so no events fire.
            if (added == 0)
            {
                return handles;
            }

            LORRIVEXTemplateEntry entry = templates[templateIndex];
            // New instances go at the end of their template's range. With A at start 0 and count
            // 4, B at start 4 and count 3, and 7 instances in all, adding 2 to A gives insertAt 4
            // and moved 3. B's slots shift to 6 to 8, and B's start becomes 6.
            int insertAt = entry.startIndex + entry.count;
            int moved = instanceCount - insertAt;
            // Storage grows before shifting. Array.Copy handles the overlapping source and
            // destination within one array.
            EnsureCapacity(instanceCount + added);
            Array.Copy(_physicalToStable, insertAt, _physicalToStable, insertAt + added, moved);
            Array.Copy(_matrices, insertAt, _matrices, insertAt + added, moved);
            Array.Copy(_infos, insertAt, _infos, insertAt + added, moved);
            Array.Copy(_flags, insertAt, _flags, insertAt + added, moved);

            // Every new instance gets the same info: the template's faction, with all other fields
            // at their defaults.
            var info = new LORRIVEXInstanceInfo { faction = entry.template != null ? entry.template.faction : default };
            for (int i = 0; i < added; i++)
            {
                ushort stableIndex;
                // A freed stable index is reused first; otherwise the map grows by one. Its
                // ushort.MaxValue placeholder is filled in by RemapAndUpload.
                if (_freeStableIndices.Count > 0)
                {
                    stableIndex = _freeStableIndices.Dequeue();
                }
                else
                {
                    stableIndex = (ushort)_stableToPhysical.Count;
                    _stableToPhysical.Add(ushort.MaxValue);
                }

                handles[i] = new Handle { stableIndex = stableIndex };
                _physicalToStable[insertAt + i] = stableIndex;
                _matrices[insertAt + i] = localToWorlds[i];
                _infos[insertAt + i] = info;
                // New instances start with Collision and Movement set.
                _flags[insertAt + i] = InstanceFlags.Collision | InstanceFlags.Movement;
            }

            instanceCount += added;
            entry.count += added;
            for (int i = templateIndex + 1; i < templates.Length; i++)
            {
                if (templates[i] != null)
                {
                    templates[i].startIndex += added;
                }
            }

            // Starting at insertAt maps both the new instances and the shifted ones, and uploads
            // them.
            RemapAndUpload(insertAt);
            if (moved > 0)
            {
                onLORRIVEXInstanceLayoutChanged?.Invoke();
            }

            onLORRIVEXInstanceCountChanged?.Invoke();
            return handles;
        }

        private void RemapAndUpload(int start)
        {
            // Rewrites the map entry of every instance from start to the end, because each of them
            // may have changed slot.
            for (int i = start; i < instanceCount; i++)
            {
                _stableToPhysical[_physicalToStable[i]] = (ushort)i;
            }

            // Nothing to upload when start is at the end, as after deleting the last slot.
            if (start < instanceCount)
            {
                _matricesBuffer.SetData(_matrices, start, start, instanceCount - start);
                _infoBuffer.SetData(_infos, start, start, instanceCount - start);
            }
        }

        private void EnsureCapacity(int capacity)
        {
            // _matrices' length stands for all four arrays, which are always resized together.
            if (capacity <= _matrices.Length)
            {
                return;
            }

            // A request for 65 slots grows storage to 128.
            int newCapacity = Mathf.NextPowerOfTwo(capacity);
            Array.Resize(ref _physicalToStable, newCapacity);
            Array.Resize(ref _matrices, newCapacity);
            Array.Resize(ref _infos, newCapacity);
            Array.Resize(ref _flags, newCapacity);

            // ComputeBuffers cannot grow, so new ones are made and refilled. A buffer fetched
            // earlier through GetInstanceMatricesBuffer or GetInstanceInfoBuffer is released here
            // and must be fetched again.
            _matricesBuffer.Release();
            _infoBuffer.Release();
            _matricesBuffer = new ComputeBuffer(newCapacity, MatrixStride);
            _infoBuffer = new ComputeBuffer(newCapacity, InfoStride);
            _matricesBuffer.SetData(_matrices, 0, 0, instanceCount);
            _infoBuffer.SetData(_infos, 0, 0, instanceCount);
        }
    }
}
