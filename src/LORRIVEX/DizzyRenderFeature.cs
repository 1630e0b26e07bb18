using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Control of the dizzy screen effect shown while the player is knocked out: the values go to the shader globals
    /// that the effect's pass reads.
    /// </summary>
    public static class DizzyRenderFeature
    {
        /// <summary>Shows the effect with these values; <paramref name="time"/> is the effect's clock in seconds.</summary>
        public static void Enable(float strength, float radius, float speed, float time, float blink)
        {
            Shader.SetGlobalFloat(Constants.dizzyStrengthID, strength);
            Shader.SetGlobalFloat(Constants.dizzyRadiusID, radius);
            Shader.SetGlobalFloat(Constants.dizzySpeedID, speed);
            Shader.SetGlobalFloat(Constants.dizzyTimeID, time);
            Shader.SetGlobalFloat(Constants.dizzyBlinkTransitionID, blink);
        }

        /// <summary>Hides the effect: every value goes back to zero.</summary>
        public static void Disable()
        {
            Enable(0f, 0f, 0f, 0f, 0f);
        }
    }
}
