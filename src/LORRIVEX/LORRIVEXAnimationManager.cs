/*
 * Records, per instance stableIndex, the last animation and motion set requested, and returns
 * defaults for instances with no record. Entries are merged field by field, so playing an
 * animation keeps the motion set and the reverse also holds. Entries are dropped when the manager
 * reports the handle deleted. The class also owns a GPU buffer of 16-byte records sized to the
 * manager's instance-matrix buffer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    // Keeps what each instance was told to play; the GPU animates it.
    public class LORRIVEXAnimationManager : MonoBehaviour
    {
        /// <summary>
        /// The default value (motion set 0, no animation, repeat count 0) is what
        /// GetInstanceAnimation returns for an instance with no recorded request.
        /// </summary>
        public struct InstanceAnimation
        {
            public int motionSet;
            public bool motionSetIsIdle;
            public AnimationEnum? animation;
            public int repeatCount;
        }

        /// <summary>
        /// Keyed by stableIndex rather than the whole handle, so handles sharing a stableIndex
        /// share one entry.
        /// </summary>
        private readonly Dictionary<ushort, InstanceAnimation> _instances = new Dictionary<ushort, InstanceAnimation>();

        private ComputeBuffer _subAnimationInfos;

        // 16 bytes per instance slot, written by the animation shaders (not in the repo).
        public ComputeBuffer GetSubAnimationInfosBuffer()
        {
            ComputeBuffer matrices = World.lorrivex != null ? World.lorrivex.GetInstanceMatricesBuffer() : null;
            // Recreated only when missing or smaller than the matrix buffer, so there is one slot
            // per instance slot. Returns null if no matrix buffer has ever existed.
            if (matrices != null && (_subAnimationInfos == null || _subAnimationInfos.count < matrices.count))
            {
                _subAnimationInfos?.Release();
                _subAnimationInfos = new ComputeBuffer(matrices.count, 16);
            }

            return _subAnimationInfos;
        }

        private void OnDestroy()
        {
            _subAnimationInfos?.Release();
        }

        public InstanceAnimation GetInstanceAnimation(Handle handle)
        {
            return _instances.TryGetValue(handle.stableIndex, out InstanceAnimation state) ? state : default;
        }

        public void PlayAnimations(Handle[] handles, AnimationEnum anim, int repeatCount = -1, Template template = null)
        {
            foreach (Handle handle in handles)
            {
                // TryGetValue leaves state at its default when absent, so a new entry starts from
                // default fields plus the ones set here.
                _instances.TryGetValue(handle.stableIndex, out InstanceAnimation state);
                state.animation = anim;
                state.repeatCount = repeatCount;
                _instances[handle.stableIndex] = state;
            }
        }

        public void SetInstanceMotionSets(Handle[] handles, int motionSetIndex, int templateIndex, bool alsoAssignAsIdleAnimation)
        {
            foreach (Handle handle in handles)
            {
                _instances.TryGetValue(handle.stableIndex, out InstanceAnimation state);
                state.motionSet = motionSetIndex;
                state.motionSetIsIdle = alsoAssignAsIdleAnimation;
                _instances[handle.stableIndex] = state;
            }
        }

        private void OnEnable()
        {
            if (World.lorrivex != null)
            {
                World.lorrivex.onHandleDeleted += OnHandleDeleted;
            }
        }

        private void OnDisable()
        {
            if (World.lorrivex != null)
            {
                World.lorrivex.onHandleDeleted -= OnHandleDeleted;
            }
        }

        private void OnHandleDeleted(Handle handle, DeletionReason reason)
        {
            _instances.Remove(handle.stableIndex);
        }
    }
}
