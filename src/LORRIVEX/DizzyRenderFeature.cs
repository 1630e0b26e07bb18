/*
 * Drives a screen dizziness effect through global shader values: Enable sets five floats that
 * every shader can read, and Disable sets them all to zero.
 */
using UnityEngine;

namespace LORRIVEX
{
    public static class DizzyRenderFeature
    {
        // time is the effect's clock, in seconds.
        public static void Enable(float strength, float radius, float speed, float time, float blink)
        {
            Shader.SetGlobalFloat(Constants.dizzyStrengthID, strength);
            Shader.SetGlobalFloat(Constants.dizzyRadiusID, radius);
            Shader.SetGlobalFloat(Constants.dizzySpeedID, speed);
            Shader.SetGlobalFloat(Constants.dizzyTimeID, time);
            Shader.SetGlobalFloat(Constants.dizzyBlinkTransitionID, blink);
        }

        public static void Disable()
        {
            // All five values go back to zero, the effect clock included.
            Enable(0f, 0f, 0f, 0f, 0f);
        }
    }
}
