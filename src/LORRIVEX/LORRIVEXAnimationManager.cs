using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Plays animations and assigns motion sets on creature instances (<see cref="World.lorrivexAnimationManager"/>).
    /// </summary>
    public class LORRIVEXAnimationManager : MonoBehaviour
    {
        public ComputeBuffer GetSubAnimationInfosBuffer()
        {
            throw new NotImplementedException("Wolf Mama protects the children; creature names; voice lines and face animation; the rest of the files");
        }

        /// <summary>
        /// Plays <paramref name="anim"/> on each instance; <paramref name="template"/> names the template when the caller
        /// knows it.
        /// </summary>
        public void PlayAnimations(Handle[] handles, AnimationEnum anim, int repeatCount = -1, Template template = null)
        {
            throw new NotImplementedException("Command mode: send children to stations such as beds and seats");
        }

        public void SetInstanceMotionSets(Handle[] handles, int motionSetIndex, int templateIndex, bool alsoAssignAsIdleAnimation)
        {
            throw new NotImplementedException("Command mode: send children to stations such as beds and seats");
        }
    }
}
