using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// The creature instance manager behind <see cref="World.lorrivex"/>: stable handles, templates, per-instance matrices,
    /// infos and flags, and the GPU buffers that hold them. Physical indices are grouped by template in entry order and
    /// stay compact: creating or deleting an instance moves the ones after it.
    /// </summary>
    public class LORRIVEXManager : MonoBehaviour
    {
        private const int MatrixStride = 64;
        private const int InitialCapacity = 64;
        private static readonly int InfoStride = Marshal.SizeOf<LORRIVEXInstanceInfo>();

        [SerializeField] private LORRIVEXTemplateEntry[] templates;

        /// <summary>Raised when an instance is deleted.</summary>
        public event Action<Handle, DeletionReason> onHandleDeleted;
        /// <summary>Raised when instances move to other physical indices.</summary>
        public event Action onLORRIVEXInstanceLayoutChanged;
        /// <summary>Raised when the number of instances changes.</summary>
        public event Action onLORRIVEXInstanceCountChanged;

        public int instanceCount { get; private set; }
        /// <summary>The template index of command ghosts; below zero when there is none.</summary>
        public int ghostTemplateIndex { get; private set; } = -1;

        private readonly List<ushort> _stableToPhysical = new List<ushort>();
        private readonly Queue<ushort> _freeStableIndices = new Queue<ushort>();
        private ushort[] _physicalToStable = new ushort[InitialCapacity];
        private Matrix4x4[] _matrices = new Matrix4x4[InitialCapacity];
        private LORRIVEXInstanceInfo[] _infos = new LORRIVEXInstanceInfo[InitialCapacity];
        private InstanceFlags[] _flags = new InstanceFlags[InitialCapacity];
        private ComputeBuffer _matricesBuffer;
        private ComputeBuffer _infoBuffer;
        private readonly List<(int frame, Action callback)> _pendingCreated = new List<(int, Action)>();

        private void Awake()
        {
            templates ??= new LORRIVEXTemplateEntry[0];
            _matricesBuffer = new ComputeBuffer(InitialCapacity, MatrixStride);
            _infoBuffer = new ComputeBuffer(InitialCapacity, InfoStride);
        }

        private void Update()
        {
            PlayerController player = World.playerController;
            Vector2 direction = player != null ? player.MovementDirectionXZ : Vector2.zero;
            Shader.SetGlobalVector(Constants.possessedMovementDirectionXZID, new Vector4(direction.x, direction.y, 0f, 0f));
            Shader.SetGlobalFloat(Constants.possessedMovementSpeedID, player != null ? player.PossessedMovementSpeed : 0f);

            // Callbacks queued on an earlier frame run now; those queued during this frame, or by these callbacks, wait.
            int ready = 0;
            while (ready < _pendingCreated.Count && _pendingCreated[ready].frame < Time.frameCount)
            {
                ready++;
            }

            var due = _pendingCreated.GetRange(0, ready);
            _pendingCreated.RemoveRange(0, ready);
            foreach (var pending in due)
            {
                pending.callback();
            }
        }

        private void OnDestroy()
        {
            _matricesBuffer?.Release();
            _infoBuffer?.Release();
        }

        public bool IsHandleValid(Handle handle)
        {
            return !handle.isNull && handle.stableIndex < _stableToPhysical.Count && _stableToPhysical[handle.stableIndex] != ushort.MaxValue;
        }

        /// <summary>
        /// The physical index of <paramref name="handle"/>, or <see cref="ushort.MaxValue"/> when it is not resident.
        /// </summary>
        public ushort ResolveHandle(Handle handle)
        {
            return IsHandleValid(handle) ? _stableToPhysical[handle.stableIndex] : ushort.MaxValue;
        }

        /// <summary>The template index of a physical index, or -1.</summary>
        public int GetTemplateIndexFromPhysical(ushort physicalIndex)
        {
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
            return templateIndex >= 0 ? templates[templateIndex].template : null;
        }

        /// <summary>The index of a registered template, or -1.</summary>
        public int GetTemplateIndex(Template template)
        {
            for (int i = 0; i < templates.Length; i++)
            {
                if (templates[i] != null && templates[i].template != null && templates[i].template == template)
                {
                    return i;
                }
            }

            return -1;
        }

        public IReadOnlyList<LORRIVEXTemplateEntry> GetTemplateEntries()
        {
            return templates;
        }

        /// <summary>
        /// Returns the new instance's handle at once; <paramref name="onCreated"/> runs on a later frame.
        /// </summary>
        public Handle CreateInstance(Matrix4x4 localToWorld, int templateIndex, Action<Handle> onCreated)
        {
            Handle[] handles = Insert(new[] { localToWorld }, templateIndex);
            Handle handle = handles != null ? handles[0] : Handle.Null;
            if (onCreated != null)
            {
                _pendingCreated.Add((Time.frameCount, () => onCreated(handle)));
            }

            return handle;
        }

        public void CreateInstances(Matrix4x4[] localToWorlds, int templateIndex, Action<Handle[]> onCreated)
        {
            Handle[] handles = Insert(localToWorlds ?? new Matrix4x4[0], templateIndex) ?? new Handle[0];
            if (onCreated != null)
            {
                _pendingCreated.Add((Time.frameCount, () => onCreated(handles)));
            }
        }

        /// <summary>Deletes an instance; deleting it again does nothing.</summary>
        public void DeleteInstance(Handle handle)
        {
            if (!IsHandleValid(handle))
            {
                return;
            }

            int physical = _stableToPhysical[handle.stableIndex];
            int templateIndex = GetTemplateIndexFromPhysical((ushort)physical);
            int moved = instanceCount - physical - 1;
            Array.Copy(_physicalToStable, physical + 1, _physicalToStable, physical, moved);
            Array.Copy(_matrices, physical + 1, _matrices, physical, moved);
            Array.Copy(_infos, physical + 1, _infos, physical, moved);
            Array.Copy(_flags, physical + 1, _flags, physical, moved);
            instanceCount--;
            templates[templateIndex].count--;
            for (int i = templateIndex + 1; i < templates.Length; i++)
            {
                if (templates[i] != null)
                {
                    templates[i].startIndex--;
                }
            }

            _stableToPhysical[handle.stableIndex] = ushort.MaxValue;
            _freeStableIndices.Enqueue(handle.stableIndex);
            RemapAndUpload(physical);

            onHandleDeleted?.Invoke(handle, DeletionReason.NONE);
            if (moved > 0)
            {
                onLORRIVEXInstanceLayoutChanged?.Invoke();
            }

            onLORRIVEXInstanceCountChanged?.Invoke();
        }

        public Matrix4x4? GetInstanceMatrixImmediate(Handle handle)
        {
            return IsHandleValid(handle) ? _matrices[_stableToPhysical[handle.stableIndex]] : (Matrix4x4?)null;
        }

        /// <summary>
        /// Moves an instance. The player passes the defaults, command ghosts pass three falses; what the three flags
        /// select is not known from the callers.
        /// </summary>
        public bool SetInstanceMatrix(Handle handle, Matrix4x4 localToWorld, bool flag0 = true, bool flag1 = true, bool flag2 = true)
        {
            if (!IsHandleValid(handle))
            {
                return false;
            }

            int physical = _stableToPhysical[handle.stableIndex];
            _matrices[physical] = localToWorld;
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
            _flags[physical] = value ? _flags[physical] | flag : _flags[physical] & ~flag;
        }

        /// <summary>The per-instance matrices on the GPU, or null before they exist.</summary>
        public ComputeBuffer GetInstanceMatricesBuffer()
        {
            return _matricesBuffer;
        }

        public ComputeBuffer GetInstanceInfoBuffer()
        {
            return _infoBuffer;
        }

        /// <summary>
        /// Inserts the instances at the end of their template's range and returns their handles, or null (with a warning)
        /// when the template index is not valid.
        /// </summary>
        private Handle[] Insert(Matrix4x4[] localToWorlds, int templateIndex)
        {
            if (templateIndex < 0 || templateIndex >= templates.Length || templates[templateIndex] == null)
            {
                Debug.LogWarning($"[LORRIVEX] Cannot create instances of template index {templateIndex}: it is not registered.", this);
                return null;
            }

            int added = localToWorlds.Length;
            var handles = new Handle[added];
            if (added == 0)
            {
                return handles;
            }

            LORRIVEXTemplateEntry entry = templates[templateIndex];
            int insertAt = entry.startIndex + entry.count;
            int moved = instanceCount - insertAt;
            EnsureCapacity(instanceCount + added);
            Array.Copy(_physicalToStable, insertAt, _physicalToStable, insertAt + added, moved);
            Array.Copy(_matrices, insertAt, _matrices, insertAt + added, moved);
            Array.Copy(_infos, insertAt, _infos, insertAt + added, moved);
            Array.Copy(_flags, insertAt, _flags, insertAt + added, moved);

            var info = new LORRIVEXInstanceInfo { faction = entry.template != null ? entry.template.faction : default };
            for (int i = 0; i < added; i++)
            {
                ushort stableIndex;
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

            RemapAndUpload(insertAt);
            if (moved > 0)
            {
                onLORRIVEXInstanceLayoutChanged?.Invoke();
            }

            onLORRIVEXInstanceCountChanged?.Invoke();
            return handles;
        }

        /// <summary>Points the stable indices of the physical indices from <paramref name="start"/> on at them and uploads them.</summary>
        private void RemapAndUpload(int start)
        {
            for (int i = start; i < instanceCount; i++)
            {
                _stableToPhysical[_physicalToStable[i]] = (ushort)i;
            }

            if (start < instanceCount)
            {
                _matricesBuffer.SetData(_matrices, start, start, instanceCount - start);
                _infoBuffer.SetData(_infos, start, start, instanceCount - start);
            }
        }

        private void EnsureCapacity(int capacity)
        {
            if (capacity <= _matrices.Length)
            {
                return;
            }

            int newCapacity = Mathf.NextPowerOfTwo(capacity);
            Array.Resize(ref _physicalToStable, newCapacity);
            Array.Resize(ref _matrices, newCapacity);
            Array.Resize(ref _infos, newCapacity);
            Array.Resize(ref _flags, newCapacity);

            _matricesBuffer.Release();
            _infoBuffer.Release();
            _matricesBuffer = new ComputeBuffer(newCapacity, MatrixStride);
            _infoBuffer = new ComputeBuffer(newCapacity, InfoStride);
            _matricesBuffer.SetData(_matrices, 0, 0, instanceCount);
            _infoBuffer.SetData(_infos, 0, 0, instanceCount);
        }
    }
}
