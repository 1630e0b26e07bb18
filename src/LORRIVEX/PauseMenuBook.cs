using System.Collections;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>The pause menu: a book that opens in front of the camera and destroys its GameObject when it has closed.</summary>
    public class PauseMenuBook : MonoBehaviour
    {
        [SerializeField] private SkinnedMeshRenderer bookSkinnedMeshRenderer;
        [SerializeField, Min(0f)] private float closeDuration = 0.5f;

        private Coroutine _closeRoutine;

        /// <summary>The open book, or null.</summary>
        public static PauseMenuBook ActiveInstance { get; private set; }

        /// <summary>The book's mesh, drawn over the scene by the pause-book render pass.</summary>
        public SkinnedMeshRenderer BookSkinnedMeshRenderer => bookSkinnedMeshRenderer;

        /// <summary>True while the book is closing.</summary>
        public bool IsClosing { get; private set; }

        /// <summary>Opens the book, or opens it again while it is closing, and frees the cursor for the menu.</summary>
        public void Open()
        {
            if (_closeRoutine != null)
            {
                StopCoroutine(_closeRoutine);
                _closeRoutine = null;
            }

            IsClosing = false;
            ActiveInstance = this;
            PlayerController.showCursor.Add(PlayerController.ReasonToShowCursor.PAUSE_MENU);
        }

        /// <summary>Closes the book; its GameObject is destroyed when the close has finished.</summary>
        public void Close()
        {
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
            if (ActiveInstance == this)
            {
                ActiveInstance = null;
            }

            PlayerController.showCursor.Remove(PlayerController.ReasonToShowCursor.PAUSE_MENU);
        }
    }
}
