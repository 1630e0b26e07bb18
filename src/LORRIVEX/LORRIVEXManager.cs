using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// The creature instance manager behind <see cref="World.lorrivex"/>: stable handles, templates, per-instance matrices,
    /// infos and flags, and the GPU buffers that hold them.
    /// </summary>
    public class LORRIVEXManager : MonoBehaviour
    {
        private const string IssueTitle = "World, the creature instance manager, and the start of a singleplayer game: the player's body, walking, looking and jumping";

        /// <summary>Raised when an instance is deleted.</summary>
        public event Action<Handle, DeletionReason> onHandleDeleted;
        /// <summary>Raised when instances move to other physical indices.</summary>
        public event Action onLORRIVEXInstanceLayoutChanged;
        /// <summary>Raised when the number of instances changes.</summary>
        public event Action onLORRIVEXInstanceCountChanged;

        public int instanceCount { get; private set; }
        /// <summary>The template index of command ghosts; below zero when there is none.</summary>
        public int ghostTemplateIndex { get; private set; } = -1;

        public bool IsHandleValid(Handle handle)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>
        /// The physical index of <paramref name="handle"/>, or <see cref="ushort.MaxValue"/> when it is not resident.
        /// </summary>
        public ushort ResolveHandle(Handle handle)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>The template index of a physical index, or -1.</summary>
        public int GetTemplateIndexFromPhysical(ushort physicalIndex)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public Template GetTemplateFromHandle(Handle handle)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>The index of a registered template, or -1.</summary>
        public int GetTemplateIndex(Template template)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public IReadOnlyList<LORRIVEXTemplateEntry> GetTemplateEntries()
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>
        /// Returns the new instance's handle at once; <paramref name="onCreated"/> runs on a later frame.
        /// </summary>
        public Handle CreateInstance(Matrix4x4 localToWorld, int templateIndex, Action<Handle> onCreated)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void CreateInstances(Matrix4x4[] localToWorlds, int templateIndex, Action<Handle[]> onCreated)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Deletes an instance; deleting it again does nothing.</summary>
        public void DeleteInstance(Handle handle)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public Matrix4x4? GetInstanceMatrixImmediate(Handle handle)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>
        /// Moves an instance. The player passes the defaults, command ghosts pass three falses; what the three flags
        /// select is not known from the callers.
        /// </summary>
        public bool SetInstanceMatrix(Handle handle, Matrix4x4 localToWorld, bool flag0 = true, bool flag1 = true, bool flag2 = true)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void SetInstanceInfo(Handle handle, LORRIVEXInstanceInfo info)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void SetInstanceFlag(Handle handle, InstanceFlags flag, bool value)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>The per-instance matrices on the GPU, or null before they exist.</summary>
        public ComputeBuffer GetInstanceMatricesBuffer()
        {
            throw new NotImplementedException(IssueTitle);
        }

        public ComputeBuffer GetInstanceInfoBuffer()
        {
            throw new NotImplementedException(IssueTitle);
        }
    }
}
