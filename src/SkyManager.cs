/*
 * Turns a time of day into sky lighting. Keyframes from a SkySettings asset are sorted by hour,
 * and the two around the current time are interpolated with wrap-around at midnight. The result is
 * optionally blended toward an override frame, then pushed to global shader values, the skybox
 * material, the sun light and public static fields. Time changes (SetTimeOfDay, LerpToTime) and
 * override changes (SetActiveSkyFrameOverride) all end in Apply, and coroutines animate both over
 * time. orderedFrames must be rebuilt after frames change, because interpolation assumes ascending
 * order.
 */
using UnityEngine;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System;

[DisallowMultipleComponent]
public class SkyManager : MonoBehaviour
{
    /// <summary>
    /// These base cloud values are not keyframed; only an active override changes what reaches the
    /// current cloud statics.
    /// </summary>
    [Header("Default Clouds")]
    [Range(0.0f, 1.0f)][SerializeField] float cloudDensity = 0.27f;
    [Range(0.0f, 200.0f)] [SerializeField] float cloudVolumetric = 96f;
    [ColorUsage(true, true)][SerializeField] Color cloudColor1 = new(1f, 1f, 1f, 0f);
    [ColorUsage(true, true)][SerializeField] Color cloudColor2 = new(2.99607849f, 2.99607849f, 2.99607849f, 0.25098041f);
        
    [Range(0f, 24f)]
    [SerializeField] float timeOfDay = 12f; // 0–24

    /// <summary>
    /// Static results of the last Apply, shared by every instance; ambientAddColor is instead an
    /// input added into ambientColor on each Apply.
    /// </summary>
    public static Color ambientColor = Color.white;
    public static Color ambientAddColor = Color.black;
    public static Color fogColor = Color.white;
    public static float fogStart;
    public static float fogEnd = 1000f;
    public static float fogHeight = 255f;
    public static float skyFog = 0f;
    public static float currentCloudDensity = 0.27f;
    public static float currentCloudVolumetric = 96f;
    public static Color currentCloudColor1 = new(1f, 1f, 1f, 0f);
    public static Color currentCloudColor2 = new(2.99607849f, 2.99607849f, 2.99607849f, 0.25098041f);
    
    public Material skyMaterial;
    public Light sunLight;

    [NonSerialized]
    public SkySettings.SkyFrame[] orderedFrames = Array.Empty<SkySettings.SkyFrame>();
    private Coroutine currentLerpCoroutine;
    private Coroutine skyFrameOverrideBlendCoroutine;
    private SkyFrameOverride activeSkyFrameOverride;
    /// <summary>
    /// 0 means no override effect and 1 means full override; the override object stays set while
    /// this fades, so Apply can still blend toward it.
    /// </summary>
    private float skyFrameOverrideBlend;

    [SerializeField]
    public SkySettings skySettings;

    void OnEnable()
    {
        // Clears any add color left in the static from an earlier enable before the first Apply.
        ambientAddColor = Color.black;
        RebuildOrderedFrames();
        Apply(orderedFrames, timeOfDay);
    }

    public void RebuildOrderedFrames() {
        if (skySettings == null || skySettings.frames == null || skySettings.frames.Length == 0)
        {
            orderedFrames = Array.Empty<SkySettings.SkyFrame>();
            return;
        }

        // Sorting matters because EvaluateTints finds the bracketing frames by scanning for the
        // first hour greater than t; OrderBy keeps equal hours in their asset order.
        orderedFrames = skySettings.frames
            .Where(f => f != null)
            .OrderBy(f => f.timeOfDay)
            .ToArray();
    }

    public void Apply(SkySettings.SkyFrame[] _orderedFrames, float _timeOfDay)
    {
        if (_orderedFrames == null || _orderedFrames.Length == 0)
        {
            return;
        }

        // Intensities start at 1, so without an override, ambient, fog and sun are unscaled.
        float ambientIntensity = 1f;
        float fogIntensity = 1f;
        float sunIntensity = 1f;

        // Evaluate everything at the same frame.timeOfDay:
        EvaluateTints(
            _orderedFrames,
            _timeOfDay,
            out var skyTint,
            out var sunTint,
            out var cloudTint,
            out var atmosphereThickness,
            out var lightColor,
            out Color fogColorValue,
            out float fogStartValue,
            out float fogEndValue,
            out float fogHeightValue,
            out float skyFogValue
        );

        float cloudDensityValue = cloudDensity;
        float cloudVolumetricValue = cloudVolumetric;
        Color cloudColor1Value = cloudColor1;
        Color cloudColor2Value = cloudColor2;

        // Blend towards the active override frame
        if (activeSkyFrameOverride != null && skyFrameOverrideBlend > 0f)
        {
            fogStartValue = Mathf.Lerp(fogStartValue, activeSkyFrameOverride.fogStart, skyFrameOverrideBlend);
            fogEndValue = Mathf.Lerp(fogEndValue, activeSkyFrameOverride.fogEnd, skyFrameOverrideBlend);
            fogHeightValue = Mathf.Lerp(fogHeightValue, activeSkyFrameOverride.fogHeight, skyFrameOverrideBlend);
            cloudDensityValue = Mathf.Lerp(cloudDensityValue, activeSkyFrameOverride.cloudDensity, skyFrameOverrideBlend);
            cloudVolumetricValue = Mathf.Lerp(cloudVolumetricValue, activeSkyFrameOverride.cloudVolumetric, skyFrameOverrideBlend);
            cloudColor1Value = Color.Lerp(cloudColor1Value, activeSkyFrameOverride.cloudColor1, skyFrameOverrideBlend);
            cloudColor2Value = Color.Lerp(cloudColor2Value, activeSkyFrameOverride.cloudColor2, skyFrameOverrideBlend);
            skyFogValue = Mathf.Lerp(skyFogValue, activeSkyFrameOverride.skyFog, skyFrameOverrideBlend);
            ambientIntensity = Mathf.Lerp(1f, activeSkyFrameOverride.ambientIntensity, skyFrameOverrideBlend);
            fogIntensity = Mathf.Lerp(1f, activeSkyFrameOverride.fogIntensity, skyFrameOverrideBlend);
            sunIntensity = Mathf.Lerp(1f, activeSkyFrameOverride.sunIntensity, skyFrameOverrideBlend);
        }

        // Only RGB is scaled by fogIntensity; fog alpha passes through.
        fogColorValue.r *= fogIntensity;
        fogColorValue.g *= fogIntensity;
        fogColorValue.b *= fogIntensity;

        Shader.SetGlobalColor(Constants.skyTintID, skyTint);
        Shader.SetGlobalColor(Constants.sunTintID, sunTint);
        Shader.SetGlobalColor(Constants.cloudTintID, cloudTint);
        Shader.SetGlobalColor(Constants.fogColorID, fogColorValue);
        Shader.SetGlobalFloat(Constants.atmosphereThicknessID, atmosphereThickness);
        Shader.SetGlobalFloat(Constants.skyFogID, skyFogValue);
        Shader.SetGlobalFloat(Constants.skySunVisibilityID, sunIntensity);
        
        // Optionally also update the skybox material
        if (skyMaterial != null)
        {
            skyMaterial.SetColor(Constants.skyTintID, skyTint);
            skyMaterial.SetColor(Constants.sunTintID, sunTint);
            skyMaterial.SetFloat(Constants.atmosphereThicknessID, atmosphereThickness);
        }

        fogColor = fogColorValue;
        fogStart = fogStartValue;
        fogEnd = fogEndValue;
        fogHeight = fogHeightValue;
        skyFog = skyFogValue;

        // EvaluateTints has just overwritten the static ambientColor with the keyframe ambience,
        // so this scaling and add start fresh each call and do not compound.
        ambientColor = ambientColor * ambientIntensity + ambientAddColor;
        
        currentCloudDensity = cloudDensityValue;
        currentCloudVolumetric = cloudVolumetricValue;
        currentCloudColor1 = cloudColor1Value;
        currentCloudColor2 = cloudColor2Value;
        
        // Optionally also update the directional light
        if (sunLight != null)
        {
            // Rotate sun based on time of day
            // 12:00 should be noon (directly overhead), 0:00 should be midnight (directly below)
            float sunAngle = (_timeOfDay / 24f) * 360f - 90f;
            // Worked values: 6:00 gives 0 degrees around X (horizon), 12:00 gives 90, 18:00 gives
            // 180 and 0:00 gives -90.
            sunLight.transform.rotation = Quaternion.Euler(sunAngle, 0f, 0f);
            sunLight.color = lightColor;
            sunLight.intensity = sunIntensity;
        }
    }

    /// <summary>
    /// The add color is stored statically and reapplied at the current time, so it stays until
    /// changed or until the component is re-enabled.
    /// </summary>
    public void SetAmbientAddColor(Color addColor)
    {
        ambientAddColor = addColor;
        Apply(orderedFrames, timeOfDay);
    }

    // -----------------------------
    // Evaluate gradient at a given t
    // -----------------------------

    // t is in [0, 24) representing the 24-hour day
    void EvaluateTints(SkySettings.SkyFrame[] _orderedFrames, float t,
    out Color sky, out Color sun, out Color cloud, out float atmosphereThickness, out Color lightColor,
    out Color fogColor, out float fogStart, out float fogEnd, out float fogHeight, out float skyFog)
    {
        // Apply has already rejected an empty array, and a single frame is copied directly since
        // there is nothing to interpolate. This method writes the static ambientColor directly
        // rather than returning it.
        int count = _orderedFrames.Length;
        if (count == 1)
        {
            sky = _orderedFrames[0].skyTint;
            sun = _orderedFrames[0].sunTint;
            cloud = _orderedFrames[0].cloudTint;
            atmosphereThickness = _orderedFrames[0].atmosphereThickness;
            ambientColor = _orderedFrames[0].ambience;
            lightColor = _orderedFrames[0].lightColor;
            fogColor = _orderedFrames[0].fogColor;
            fogStart = _orderedFrames[0].fogStart;
            fogEnd = _orderedFrames[0].fogEnd;
            fogHeight = _orderedFrames[0].fogHeight;
            skyFog = _orderedFrames[0].skyFog;
            return;
        }

        // Finds the first frame whose hour is greater than t and pairs it with the one before,
        // wrapping. With frames at 6 and 18, t = 3 picks 18 then 6; with t = 20 no hour is
        // greater, so the last frame (18) pairs with the first (6).
        int i0 = 0, i1 = 0;
        for (int i = 0; i < count; i++)
        {
            if (_orderedFrames[i].timeOfDay > t)
            {
                i1 = i;
                i0 = (i - 1 + count) % count;
                break;
            }
            if (i == count - 1)
            {
                i0 = count - 1;
                i1 = 0;
            }
        }
        var f0 = _orderedFrames[i0];
        var f1 = _orderedFrames[i1];
        // Get actual time (0-24) for each frame
        float frame0Time = f0.timeOfDay;
        float frame1Time = f1.timeOfDay;
        
        // Calculate duration and blend factor, handling wrap-around
        float duration, blend;
        if (frame1Time > frame0Time) {
            // Normal case: frames are in order
            duration = frame1Time - frame0Time;
            blend = (t - frame0Time) / duration;
        } else {
            // Wrap-around case: frame1 comes after wrapping around 24:00→0:00
            duration = (24f - frame0Time) + frame1Time;
            if (t >= frame0Time) {
                blend = (t - frame0Time) / duration;
            } else {
                blend = (t + 24f - frame0Time) / duration;
            }
        }
        // Clamping keeps the lerps between the two frames if t lies outside the expected 0..24
        // range.
        blend = Mathf.Clamp01(blend);

        sky = Color.Lerp(f0.skyTint, f1.skyTint, blend);
        sun = Color.Lerp(f0.sunTint, f1.sunTint, blend);
        cloud = Color.Lerp(f0.cloudTint, f1.cloudTint, blend);
        atmosphereThickness = Mathf.Lerp(f0.atmosphereThickness, f1.atmosphereThickness, blend);
        ambientColor = Color.Lerp(f0.ambience, f1.ambience, blend);
        lightColor = Color.Lerp(f0.lightColor, f1.lightColor, blend);
        fogColor = Color.Lerp(f0.fogColor, f1.fogColor, blend);
        fogStart = Mathf.Lerp(f0.fogStart, f1.fogStart, blend);
        fogEnd = Mathf.Lerp(f0.fogEnd, f1.fogEnd, blend);
        fogHeight = Mathf.Lerp(f0.fogHeight, f1.fogHeight, blend);
        skyFog = Mathf.Lerp(f0.skyFog, f1.skyFog, blend);
    }

    /// <summary>
    /// Any running blend is stopped first so only one coroutine drives skyFrameOverrideBlend.
    /// Negative durations become 0, which snaps the override fully on, or fully off for null.
    /// </summary>
    public void SetActiveSkyFrameOverride(SkyFrameOverride overrideFrame, float blendDuration)
    {
        blendDuration = Mathf.Max(0f, blendDuration);
        if (skyFrameOverrideBlendCoroutine != null)
        {
            StopCoroutine(skyFrameOverrideBlendCoroutine);
            skyFrameOverrideBlendCoroutine = null;
        }

        if (blendDuration <= 0f)
        {
            activeSkyFrameOverride = overrideFrame;
            skyFrameOverrideBlend = overrideFrame == null ? 0f : 1f;
            Apply(orderedFrames, timeOfDay);
            return;
        }

        // When removing, it fades out only if an override is visible; otherwise it clears at once.
        if (overrideFrame == null)
        {
            if (activeSkyFrameOverride == null || skyFrameOverrideBlend <= 0f)
            {
                activeSkyFrameOverride = null;
                skyFrameOverrideBlend = 0f;
                Apply(orderedFrames, timeOfDay);
                return;
            }
            skyFrameOverrideBlendCoroutine = StartCoroutine(FadeOutSkyFrameOverride(blendDuration));
            return;
        }

        // Re-requesting the current override blends from its present level back up to 1, for
        // example resuming after a half-finished fade-out.
        if (ReferenceEquals(activeSkyFrameOverride, overrideFrame))
        {
            skyFrameOverrideBlendCoroutine = StartCoroutine(BlendSkyFrameOverride(1f, blendDuration));
            return;
        }

        // A different override while one is visible fades the old one to 0, swaps, then fades in.
        // Each leg takes blendDuration, so the change lasts twice as long.
        if (activeSkyFrameOverride != null && skyFrameOverrideBlend > 0f)
        {
            skyFrameOverrideBlendCoroutine = StartCoroutine(ReplaceSkyFrameOverride(overrideFrame, blendDuration));
            return;
        }

        // With nothing visible, the new override starts at 0 and fades in.
        activeSkyFrameOverride = overrideFrame;
        skyFrameOverrideBlend = 0f;
        skyFrameOverrideBlendCoroutine = StartCoroutine(BlendSkyFrameOverride(1f, blendDuration));
    }

    /// <summary>
    /// Only refreshes the sky if this exact object is the active override, for example after its
    /// values were edited; other instances are ignored.
    /// </summary>
    public void ReapplySkyFrameOverride(SkyFrameOverride overrideFrame)
    {
        if (!ReferenceEquals(activeSkyFrameOverride, overrideFrame))
        {
            return;
        }
        Apply(orderedFrames, timeOfDay);
    }

    private IEnumerator FadeOutSkyFrameOverride(float blendDuration)
    {
        yield return BlendSkyFrameOverride(0f, blendDuration);
        // The override object is kept until the fade reaches 0, so Apply blends toward it the
        // whole way; only then is it dropped.
        activeSkyFrameOverride = null;
        skyFrameOverrideBlendCoroutine = null;
        Apply(orderedFrames, timeOfDay);
    }

    private IEnumerator ReplaceSkyFrameOverride(SkyFrameOverride overrideFrame, float blendDuration)
    {
        yield return BlendSkyFrameOverride(0f, blendDuration);
        activeSkyFrameOverride = overrideFrame;
        yield return BlendSkyFrameOverride(1f, blendDuration);
        skyFrameOverrideBlendCoroutine = null;
    }

    /// <summary>
    /// Moves the blend linearly from its current value, not from 0 or 1, so an interrupted blend
    /// continues smoothly. The final assignment lands exactly on the target after the last frame
    /// step.
    /// </summary>
    private IEnumerator BlendSkyFrameOverride(float targetBlend, float blendDuration)
    {
        float startingBlend = skyFrameOverrideBlend;
        float elapsed = 0f;

        while (elapsed < blendDuration)
        {
            elapsed += Time.deltaTime;
            skyFrameOverrideBlend = Mathf.Lerp(startingBlend, targetBlend, Mathf.Clamp01(elapsed / blendDuration));
            Apply(orderedFrames, timeOfDay);
            yield return null;
        }

        skyFrameOverrideBlend = targetBlend;
        Apply(orderedFrames, timeOfDay);
    }

    /// <summary>
    /// Replaces any running lerp; targets outside 0..24 wrap, so 26 becomes 2.
    /// </summary>
    public void LerpToTime(float targetTime, float lerpDuration)
    {
        if (currentLerpCoroutine != null)
        {
            StopCoroutine(currentLerpCoroutine);
        }
        
        // Normalize target time to 0-24 range
        targetTime = Mathf.Repeat(targetTime, 24f);
        
        currentLerpCoroutine = StartCoroutine(LerpToTimeCoroutine(targetTime, lerpDuration));
    }

    private IEnumerator LerpToTimeCoroutine(float targetTime, float lerpDuration)
    {
        float startTime = timeOfDay;
        float elapsed = 0f;
        
        while (elapsed < lerpDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / lerpDuration);
            
            // Apply easing function (quadratic ease-in-out)
            t = Tools.EaseInOutQuad(t);
            
            // Always moves forward through the day: from 22 to 2 the distance is Repeat(-20, 24) =
            // 4 hours passing midnight, while from 2 to 22 it goes 20 hours forward rather than 4
            // back. The eased fraction scales that distance.
            timeOfDay = Mathf.Repeat(startTime + Mathf.Repeat(targetTime - startTime, 24f) * t, 24f);
            
            Apply(orderedFrames, timeOfDay);
            yield return null;
        }
        
        // Ensure we end exactly on the target time
        timeOfDay = targetTime;
        Apply(orderedFrames, timeOfDay);
        currentLerpCoroutine = null;
    }

    /// <summary>
    /// Stops any running lerp so it cannot overwrite this time on its next frame.
    /// </summary>
    public void SetTimeOfDay(float newTimeOfDay)
    {
        timeOfDay = Mathf.Repeat(newTimeOfDay, 24f);
        Apply(orderedFrames, timeOfDay);
        if (currentLerpCoroutine != null)
        {
            StopCoroutine(currentLerpCoroutine);
            currentLerpCoroutine = null;
        }
    }
}
