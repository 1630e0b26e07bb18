/*
 * Asset storing a local position, local Euler angles and a flag for scaling local X by aspect
 * ratio.
 */
using UnityEngine;

namespace LORRIVEX
{
    [CreateAssetMenu(menuName = "LORRIVEX/Carry Info", fileName = "CarryInfo")]
    public class CarryInfo : ScriptableObject
    {
        public bool scaleLocalXByAspectRatio = false;
        public Vector3 localPosition = Vector3.zero;
        public Vector3 localEulerAngles = Vector3.zero;
    }
}
