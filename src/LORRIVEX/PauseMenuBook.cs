/*
 * Manages a pause-menu book that adds a cursor-visibility reason while open and destroys itself
 * after a delay once closed. Open cancels any pending close and makes this book the active
 * instance, while Close removes the reason at once and destroys the object after closeDuration
 * seconds.
 */
using System.Collections;
using UnityEngine;

namespace LORRIVEX
{
    public class PauseMenuBook : MonoBehaviour
    {
        [SerializeField] private SkinnedMeshRenderer bookSkinnedMeshRenderer;
        [SerializeField, Min(0f)] private float closeDuration = 0.5f;

        private Coroutine _closeRoutine;

        public static PauseMenuBook ActiveInstance { get; private set; }

        public SkinnedMeshRenderer BookSkinnedMeshRenderer => bookSkinnedMeshRenderer;

        public bool IsClosing { get; private set; }

        public void Open()
        {
            if (_closeRoutine != null)
            {
                // Reopening during the close delay keeps the object alive.
                StopCoroutine(_closeRoutine);
                _closeRoutine = null;
            }

            IsClosing = false;
            ActiveInstance = this;
            PlayerController.showCursor.Add(PlayerController.ReasonToShowCursor.PAUSE_MENU);
        }

        public void Close()
        {
            // Repeated Close calls do not restart the timer.
            if (IsClosing)
            {
                return;
            }

            IsClosing = true;
            PlayerController.showCursor.Remove(PlayerController.ReasonToShowCursor.PAUSE_MENU);
            _closeRoutine = StartCoroutine(CloseRoutine());
        }

        private IEnumerator CloseRoutine()
        {
            yield return new WaitForSeconds(closeDuration);
            _closeRoutine = null;
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Only the active book clears the static reference and removes the reason, so
            // destroying an older book leaves the current one alone.
            if (ActiveInstance == this)
            {
                ActiveInstance = null;
                PlayerController.showCursor.Remove(PlayerController.ReasonToShowCursor.PAUSE_MENU);
            }
        }
    }
}
