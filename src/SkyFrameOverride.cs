/*
 * Asset of sky, fog, lighting and cloud values, created from the Sky menu. Inspector attributes
 * bound each field's slider or minimum, and the two cloud colours are edited as HDR colours with
 * alpha.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Sky/Sky Frame Override", fileName = "SkyFrameOverride")]
public sealed class SkyFrameOverride : ScriptableObject {
    public float fogStart;
    [Range(0, 5)] public float skyFog;
    [Range(0, 1)] public float sunIntensity = 1f;
    [Range(0, 1)] public float ambientIntensity = 1f;
    [Range(0, 1)] public float fogIntensity = 1f;
    [Min(0)] public float fogEnd = 1000;
    [Range(0, 1000)] public float fogHeight = 255;
    [Range(0, 1)] public float cloudDensity = 0.27f;
    [Range(0, 200)] public float cloudVolumetric = 96f;
    [ColorUsage(true, true)] public Color cloudColor1 = new(1, 1, 1, 0f);
    [ColorUsage(true, true)] public Color cloudColor2 = new(2.996078491f, 2.996078491f, 2.996078491f, 0.250980407f);
}
