/*
 * Shows a counter that grows a cluster of child images. AnimateChildCounter clears a render
 * texture and starts a coroutine that fades the canvas group in. It then stamps one copy of
 * childTexture per child into the texture on a spiral, updating the count text and playing a
 * throttled sound as it goes. Finally it holds, fades out, invokes onComplete and destroys its own
 * GameObject. The render texture is created in Awake, shown through childImage and released in
 * OnDestroy. Draw positions and scale depend on the total count, so the whole cluster fits the
 * texture.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LORRIVEX
{
    public class ChildGrowthAnimation : MonoBehaviour
    {
        /// <summary>
        /// Cap, in seconds, on the total time spent waiting between draws.
        /// </summary>
        private const float MaxGrowthAnimationDuration = 5.0f;
        /// <summary>
        /// Minimum number of seconds between growth sounds.
        /// </summary>
        private const float GrowthSoundInterval = 0.1f;

        [SerializeField] private Texture2D childTexture;
        [SerializeField] private RawImage childImage;
        [SerializeField] private TMP_Text currentCountText;
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private AudioClip growthAudioClip;

        [SerializeField] [Min(1)] private int resolution = 1024;
        [SerializeField] [Min(0.0f)] private float growthInterval = 0.1f;
        [SerializeField] [Min(0.0f)] private float fadeInTime = 0.5f;
        [SerializeField] [Min(0.0f)] private float fadeOutTime = 0.5f;
        /// <summary>
        /// Spacing factor: for more than one child, the cluster radius is this value times the
        /// square root of the count.
        /// </summary>
        [SerializeField] [Min(0.0f)] private float plotRadius = 100.0f;

        private Coroutine animationCoroutine;
        private RenderTexture childRenderTexture;

        private void Awake()
        {
            CreateRenderTexture();
            SetAlpha(0.0f);
        }

        public void AnimateChildCounter(int childCount, Action onComplete)
        {
            // A restart stops the previous run and clears what it drew. Alpha is not reset, so the
            // fade-in starts from the current alpha.
            if (animationCoroutine != null)
                StopCoroutine(animationCoroutine);

            ClearRenderTexture();
            // A negative count becomes 0. That draws nothing, but the run still fades, calls
            // onComplete and destroys the object.
            animationCoroutine = StartCoroutine(AnimateChildCounterRoutine(Mathf.Max(0, childCount), onComplete));
        }

        private IEnumerator AnimateChildCounterRoutine(int childCount, Action onComplete)
        {
            yield return FadeTo(1.0f, fadeInTime);

            float currentGrowthInterval = CalculateGrowthInterval(childCount);
            // The golden angle, π(3 − √5) ≈ 2.39996 radians. Stepping each image by it keeps
            // successive images from lining up.
            float goldenAngle = Mathf.PI * (3.0f - Mathf.Sqrt(5.0f));
            // A random starting rotation, so each run's spiral is oriented differently.
            float circleSeed = UnityEngine.Random.value * Mathf.PI * 2.0f;
            float nextGrowthSoundTime = Time.time;

            for (int currentCount = 1; currentCount <= childCount; currentCount++)
            {
                DrawChildImage(currentCount - 1, childCount, circleSeed, goldenAngle);

                if (currentCountText != null)
                    currentCountText.text = $"+{currentCount} children";

                // The first child always plays the sound. At 0.05 s per child, only about every
                // other child plays it after that.
                if (growthAudioClip != null && Time.time >= nextGrowthSoundTime)
                {
                    World.soundManager?.PlayOneShot(growthAudioClip, 1.0f);
                    nextGrowthSoundTime = Time.time + GrowthSoundInterval;
                }

                // There is no wait after the last child, so the one-second hold starts right away.
                if (currentCount < childCount)
                    yield return new WaitForSeconds(currentGrowthInterval);
            }

            yield return new WaitForSeconds(1.0f);
            yield return FadeTo(0.0f, fadeOutTime);

            onComplete?.Invoke();
            // onComplete runs just before the object destroys itself.
            Destroy(gameObject);
            animationCoroutine = null;
        }

        private float CalculateGrowthInterval(int childCount)
        {
            // Example: with 101 children and growthInterval 0.1 there are 100 gaps, so the budget
            // is 5 / 100 = 0.05 s and 0.05 is used. With 11 children the budget is 0.5 s and 0.1
            // is kept.
            int intervalCount = Mathf.Max(1, childCount - 1);
            float maxIntervalForBudget = MaxGrowthAnimationDuration / intervalCount;
            return Mathf.Min(Mathf.Max(0.0f, growthInterval), maxIntervalForBudget);
        }

        private void CreateRenderTexture()
        {
            ReleaseRenderTexture();

            int textureWidth = Mathf.Max(1, resolution);
            int textureHeight = Mathf.Max(1, resolution);

            // ARGB32 with no depth buffer and no mips, since only 2D images are stamped into it.
            childRenderTexture = new RenderTexture(
                new RenderTextureDescriptor(textureWidth, textureHeight, RenderTextureFormat.ARGB32, 0)
                {
                    sRGB = true,
                    useMipMap = false,
                    autoGenerateMips = false
                })
            {
                name = "ChildGrowthAnimation",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            childRenderTexture.Create();

            if (childImage != null)
            {
                childImage.texture = childRenderTexture;
                childImage.uvRect = new Rect(0.0f, 0.0f, 1.0f, 1.0f);
                // Sizes the RawImage to the texture's pixel size, one UI unit per pixel.
                childImage.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, textureWidth);
                childImage.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, textureHeight);
            }

            ClearRenderTexture();
        }

        private void ReleaseRenderTexture()
        {
            if (childRenderTexture == null)
                return;

            // The image is detached first so it never points at a released texture.
            if (childImage != null && childImage.texture == childRenderTexture)
                childImage.texture = null;

            childRenderTexture.Release();
            Destroy(childRenderTexture);
            childRenderTexture = null;
        }

        private void ClearRenderTexture()
        {
            if (childRenderTexture == null)
                return;

            // Clears color only, to transparent, then restores the previous active target.
            RenderTexture previousRenderTexture = RenderTexture.active;
            RenderTexture.active = childRenderTexture;
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = previousRenderTexture;
        }

        private void DrawChildImage(int index, int childCount, float circleSeed, float goldenAngle)
        {
            if (childTexture == null || childRenderTexture == null)
                return;

            // Example: 5 children with plotRadius 100 give a circle radius of about 223.6. A
            // 256×256 texture gives an image radius of 128, and a resolution of 1024 gives a
            // center of 512. Since 512 / 351.6 > 1, the scale stays 1. With 50 children the scale
            // drops to about 0.61.
            float circleRadius = CalculateCircleRadius(childCount);
            float imageRadius = Mathf.Max(childTexture.width, childTexture.height) * 0.5f;
            float textureCenter = childRenderTexture.width * 0.5f;
            float maxUniformScaleToFit = circleRadius + imageRadius > 0.0f
                ? Mathf.Min(1.0f, textureCenter / (circleRadius + imageRadius))
                : 1.0f;

            float angle = circleSeed + index * goldenAngle;
            // The radius runs from 0 for the first image to 1 for the last, and the square root
            // spreads images evenly over the disk's area. For example, index 1 of 5 gives √0.25 =
            // 0.5.
            float normalizedRadius = childCount <= 1
                ? 0.0f
                : Mathf.Sqrt((float)index / (childCount - 1));
            Vector2 center = Vector2.one * textureCenter
                + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * circleRadius * normalizedRadius * maxUniformScaleToFit;
            Vector2 imageSize = new Vector2(childTexture.width, childTexture.height) * maxUniformScaleToFit;
            Rect destination = new Rect(center - imageSize * 0.5f, imageSize);

            RenderTexture previousRenderTexture = RenderTexture.active;
            RenderTexture.active = childRenderTexture;

            GL.PushMatrix();
            // A pixel-space projection, so the destination rect is given in texture pixels.
            GL.LoadPixelMatrix(0.0f, childRenderTexture.width, 0.0f, childRenderTexture.height);
            // The source rect starts at v = 1 with height −1, so the texture is sampled flipped
            // vertically.
            Graphics.DrawTexture(
                destination,
                childTexture,
                new Rect(0.0f, 1.0f, 1.0f, -1.0f),
                0,
                0,
                0,
                0,
                Color.white);
            GL.PopMatrix();

            RenderTexture.active = previousRenderTexture;
        }

        private float CalculateCircleRadius(int childCount)
        {
            // A single child sits at the center.
            if (childCount <= 1)
                return 0.0f;

            return Mathf.Max(0.0f, plotRadius) * Mathf.Sqrt(childCount);
        }

        private void OnDestroy()
        {
            ReleaseRenderTexture();
        }

        private IEnumerator FadeTo(float targetAlpha, float duration)
        {
            // Without a canvas group, the fade completes at once.
            if (canvasGroup == null)
                yield break;

            float initialAlpha = canvasGroup.alpha;
            duration = Mathf.Max(0.0f, duration);

            if (duration <= 0.0f)
            {
                SetAlpha(targetAlpha);
                yield break;
            }

            float elapsed = 0.0f;
            while (elapsed < duration)
            {
                // The last step may overshoot. Lerp clamps it, and the final SetAlpha lands
                // exactly on the target.
                elapsed += Time.deltaTime;
                SetAlpha(Mathf.Lerp(initialAlpha, targetAlpha, elapsed / duration));
                yield return null;
            }

            SetAlpha(targetAlpha);
        }

        private void SetAlpha(float alpha)
        {
            if (canvasGroup != null)
                canvasGroup.alpha = Mathf.Clamp01(alpha);
        }
    }
}
