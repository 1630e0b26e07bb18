/*
 * Drives a CanvasGroup's alpha through four states and holds each caller's callback in a queue
 * until the matching transition finishes. FadeToBlack and FadeFromBlack add their callback and
 * then start, join or skip a FadeTo coroutine, and the completion handlers set the state and flush
 * the queue. A fade from black requested during a fade to black is deferred: CompleteFadeToBlack
 * starts it once the to-black callbacks have run, unless one of them has already changed the
 * state. The Wait helpers run timed delays and store their handle in the same coroutine field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Manual CanvasGroup fader that queues clear-to-black and black-to-clear callbacks.
// Fade samples use scaled delta time; fades to black may run at a given speed.

namespace LORRIVEX
{
    public class FadeUI : MonoBehaviour
    {
        [SerializeField] private CanvasGroup fadeCanvasGroup;
        [SerializeField] private float fadeToBlackDuration = 0.5f;
        [SerializeField, Min(0f)] private float waitDuration = 1f;
        [SerializeField, Min(0f)] private float waitBeforeFadeFromBlackDuration = 1f;
        /// <summary>
        /// Callbacks stay in these lists until the matching fade completes, and InvokeCallbacks
        /// empties them when it runs.
        /// </summary>
        private readonly List<Action> fadeToBlackCompletions = new List<Action>();
        private readonly List<Action> fadeFromBlackCompletions = new List<Action>();

        private enum FadeState
        {
            Clear,
            FadingToBlack,
            Black,
            FadingFromBlack
        }

        private FadeState state;
        private Coroutine fadeCoroutine;

        private void Awake()
        {
            if (fadeCanvasGroup == null)
            {
                fadeCanvasGroup = GetComponent<CanvasGroup>();
            }

            // The overlay starts transparent because state defaults to Clear; only a
            // SetBlackImmediately call made before Awake leaves it black.
            SetAlpha(state == FadeState.Black ? 1f : 0f);
        }

        public void SetBlackImmediately()
        {
            if (fadeCanvasGroup == null)
            {
                fadeCanvasGroup = GetComponent<CanvasGroup>();
            }

            // Cancels any running fade and discards both queues without invoking the callbacks in
            // them.
            StopFadeCoroutine();
            fadeToBlackCompletions.Clear();
            fadeFromBlackCompletions.Clear();
            SetAlpha(1f);
            state = FadeState.Black;
        }

        public void FadeToBlack(Action onComplete, float speed = 1f)
        {
            if (onComplete != null) fadeToBlackCompletions.Add(onComplete);
            // A repeated request during the fade only adds its callback, which the running fade
            // will invoke when it finishes.
            if (state == FadeState.FadingToBlack) return;

            StopFadeCoroutine();
            // When the overlay is already black, the queued callbacks run at once during this
            // call.
            if (state == FadeState.Black)
            {
                CompleteFadeToBlack();
                return;
            }

            state = FadeState.FadingToBlack;
            fadeCoroutine = StartCoroutine(FadeTo(1f, CompleteFadeToBlack, speed));
        }

        public void FadeFromBlack(Action onComplete)
        {
            if (onComplete != null) fadeFromBlackCompletions.Add(onComplete);
            if (state == FadeState.FadingFromBlack) return;
            // During a fade to black the callback just waits in the queue, and CompleteFadeToBlack
            // then starts the reverse fade.
            if (state == FadeState.FadingToBlack) return;
            if (state == FadeState.Clear)
            {
                CompleteFadeFromBlack();
                return;
            }

            state = FadeState.FadingFromBlack;
            fadeCoroutine = StartCoroutine(FadeTo(0f, CompleteFadeFromBlack));
        }

        public void Wait(Action onComplete)
        {
            // Leaves state and alpha unchanged and invokes the callback after waitDuration
            // seconds.
            fadeCoroutine = StartCoroutine(WaitThen(waitDuration, onComplete));
        }

        public void WaitBeforeFadeFromBlack(Action onComplete)
        {
            fadeCoroutine = StartCoroutine(WaitThen(waitBeforeFadeFromBlackDuration, onComplete));
        }

        private IEnumerator FadeTo(float targetAlpha, Action onComplete, float speed = 1f)
        {
            float initialAlpha = GetAlpha();
            // With fadeToBlackDuration 0.5 and speed 2 the fade takes 0.25 s; a speed of zero or
            // less is raised to 0.0001, which gives 5000 s. Fades from black always pass speed 1.
            float duration = Mathf.Max(0f, fadeToBlackDuration) / Mathf.Max(0.0001f, speed);
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // Lerp clamps its factor, so a final frame that overshoots the duration does not
                // overshoot the alpha; a zero duration skips the loop entirely.
                SetAlpha(Mathf.Lerp(initialAlpha, targetAlpha, elapsed / duration));
                yield return null;
            }

            SetAlpha(targetAlpha);
            // The handle is cleared before the callback runs, so a fade that the callback starts
            // keeps its own handle.
            fadeCoroutine = null;
            onComplete?.Invoke();
        }

        private IEnumerator WaitThen(float duration, Action onComplete)
        {
            float remaining = Mathf.Max(0f, duration);
            if (remaining > 0f) yield return new WaitForSeconds(remaining);
            fadeCoroutine = null;
            onComplete?.Invoke();
        }

        private void CompleteFadeToBlack()
        {
            state = FadeState.Black;
            InvokeCallbacks(fadeToBlackCompletions);
            // The state check stops a second fade from starting: if a callback already called
            // FadeFromBlack, the state is FadingFromBlack and this branch is skipped.
            if (state == FadeState.Black && fadeFromBlackCompletions.Count > 0)
            {
                state = FadeState.FadingFromBlack;
                fadeCoroutine = StartCoroutine(FadeTo(0f, CompleteFadeFromBlack));
            }
        }

        private void CompleteFadeFromBlack()
        {
            state = FadeState.Clear;
            InvokeCallbacks(fadeFromBlackCompletions);
        }

        private static void InvokeCallbacks(List<Action> callbacks)
        {
            if (callbacks.Count == 0) return;
            // The list is copied and cleared first, so callbacks that queue new callbacks add them
            // to the emptied list for the next transition. Each exception is logged, so one
            // failing callback does not stop the others.
            var snapshot = callbacks.ToArray();
            callbacks.Clear();
            for (int i = 0; i < snapshot.Length; i++)
            {
                try { snapshot[i]?.Invoke(); }
                catch (Exception exception) { Debug.LogException(exception); }
            }
        }

        private void StopFadeCoroutine()
        {
            if (fadeCoroutine == null) return;
            StopCoroutine(fadeCoroutine);
            fadeCoroutine = null;
        }

        private float GetAlpha()
        {
            if (fadeCanvasGroup == null) return 0f;
            return fadeCanvasGroup.alpha;
        }

        private void SetAlpha(float alpha)
        {
            if (fadeCanvasGroup == null) return;
            fadeCanvasGroup.alpha = Mathf.Clamp01(alpha);
        }
    }
}
