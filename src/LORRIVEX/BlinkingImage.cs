/*
 * Makes the attached UI Image blink by toggling its alpha between 1 and 0 every blinkingInterval
 * seconds, counted with frame delta time; disabling restores full alpha and resets the timer.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LORRIVEX
{
    [RequireComponent(typeof(Image))]
    public sealed class BlinkingImage : MonoBehaviour
    {
        [SerializeField] private float blinkingInterval = 0.5f;

        private Image image;
        private float timer;
        private bool isVisible = true;

        private void Awake()
        {
            image = GetComponent<Image>();
            SetAlpha(1f);
        }

        private void Update()
        {
            timer += Time.deltaTime;
            // A zero or negative interval toggles the image on every frame.
            if (timer < Mathf.Max(0f, blinkingInterval))
            {
                return;
            }

            timer = 0f;
            isVisible = !isVisible;
            SetAlpha(isVisible ? 1f : 0f);
        }

        private void OnDisable()
        {
            timer = 0f;
            isVisible = true;
            SetAlpha(1f);
        }

        private void SetAlpha(float alpha)
        {
            if (image == null)
            {
                return;
            }

            Color color = image.color;
            color.a = alpha;
            image.color = color;
        }
    }
}
