/*
 * Asset holding the sky keyframes that SkyManager sorts by hour and interpolates; each frame's
 * timeOfDay is a whole hour from 0 to 24.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "SkySettings", menuName = "Sky/Sky Settings")]
public class SkySettings : ScriptableObject
{
    [System.Serializable]
    public class SkyFrame
    {
        [Range(0, 24)]
        public int timeOfDay = 12;
        [ColorUsage(false, true)]
        public Color skyTint = new Color(0.45f, 0.65f, 1f, 1f);
        [ColorUsage(false, true)]
        public Color sunTint = Color.white;
        [ColorUsage(false, true)]
        public Color lightColor = Color.white;
        [ColorUsage(false, true)]
        public Color cloudTint = Color.white;
        public float atmosphereThickness = 1f;
        [ColorUsage(true, true)]
        public Color fogColor = Color.white;
        [Min(0.0f)]
        public float fogEnd = 1000f;
        [Range(0f, 1000f)]
        public float fogHeight = 255f;
        public float fogStart;
        [Range(0.0f, 5.0f)]
        public float skyFog;
        /// <summary>
        /// Written into SkyManager.ambientColor before the intensity and add color are applied.
        /// </summary>
        [ColorUsage(false,false)]
        public Color ambience;
    }

    /// <summary>
    /// Order does not matter and null entries are allowed, since SkyManager drops nulls and sorts
    /// by timeOfDay.
    /// </summary>
    public SkyFrame[] frames = new SkyFrame[0];
}
