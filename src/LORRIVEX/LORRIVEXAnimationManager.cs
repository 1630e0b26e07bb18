using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Plays animations and assigns motion sets on creature instances (<see cref="World.lorrivexAnimationManager"/>).
    /// It keeps what each instance was told to play; the GPU animates it.
    /// </summary>
    public class LORRIVEXAnimationManager : MonoBehaviour
    {
        /// <summary>One instance's motion set (0 is the default) and the last animation played on it.</summary>
        public struct InstanceAnimation
        {
            public int motionSet;
            public bool motionSetIsIdle;
            public AnimationEnum? animation;
            public int repeatCount;
        }

        private readonly Dictionary<ushort, InstanceAnimation> _instances = new Dictionary<ushort, InstanceAnimation>();

        private ComputeBuffer _subAnimationInfos;

        /// <summary>
        /// The sub-animation state of each instance slot (16 bytes each), which the animation shaders (not in the repo)
        /// write; it grows with the instance matrices buffer. Null while there is none.
        /// </summary>
        public ComputeBuffer GetSubAnimationInfosBuffer()
        {
            ComputeBuffer matrices = World.lorrivex != null ? World.lorrivex.GetInstanceMatricesBuffer() : null;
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

        /// <summary>
        /// Plays <paramref name="anim"/> on each instance; <paramref name="template"/> names the template when the caller
        /// knows it.
        /// </summary>
        public void PlayAnimations(Handle[] handles, AnimationEnum anim, int repeatCount = -1, Template template = null)
        {
            foreach (Handle handle in handles)
            {
                _instances.TryGetValue(handle.stableIndex, out InstanceAnimation state);
                state.animation = anim;
                state.repeatCount = repeatCount;
                _instances[handle.stableIndex] = state;
            }
        }

        /// <summary>Gives each instance motion set <paramref name="motionSetIndex"/> of template <paramref name="templateIndex"/>.</summary>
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
