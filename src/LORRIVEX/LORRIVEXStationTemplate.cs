/*
 * Asset created from the Building menu that stores a station's slot list and animation settings as
 * plain serialized fields, with no logic of its own.
 */
using UnityEngine;
using System.Collections.Generic;

namespace LORRIVEX
{
    [CreateAssetMenu(fileName = "New LORRIVEX Station Template", menuName = "Building/LORRIVEX Station Template", order = 1)]
    public class LORRIVEXStationTemplate : ScriptableObject
    {
        [System.Serializable]
        public struct Slot
        {
            public Vector3 position;
            /// <summary>
            /// Rotation is stored as a Vector3 rather than a Quaternion.
            /// </summary>
            public Vector3 rotation;
        }
        
        public List<Slot> slots = new List<Slot>();

        public bool alsoAssignAsIdleAnimation;

        public int setAnimationMotionSet = -1; //-1 for do not set, other for an index
        public AnimationEnum playAnimationWhenReached = AnimationEnum.SLEEP_START;

        public float delayJumpAnimationTime;
        public float jumpTransitionTime;
    }
}
