/*
 * Shows a modal yes/no prompt. Prompt stores the callback, shows the panel and adds a
 * cursor-visibility reason; a button press or Consent closes the prompt and then passes the answer
 * to the stored callback. Closing removes the cursor reason and clears the callback. Disabling the
 * component while a prompt is open closes it without calling the callback.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LORRIVEX
{
    public class PromptUI : MonoBehaviour
    {
        [SerializeField] private GameObject panel;
        [SerializeField] private TMP_Text messageText;
        [SerializeField] private GameObject warningIcon;
        [SerializeField] private Button yesButton;
        [SerializeField] private Button noButton;

        private Action<bool> _onAnswer;

        public bool IsShowing { get; private set; }

        private void Awake()
        {
            if (yesButton != null)
            {
                yesButton.onClick.AddListener(() => Consent(true));
            }

            if (noButton != null)
            {
                noButton.onClick.AddListener(() => Consent(false));
            }

            SetVisible(false);
        }

        private void OnDisable()
        {
            if (IsShowing)
            {
                Close();
            }
        }

        /// <summary>
        /// Calling this while a prompt is open replaces the earlier callback, which is then never
        /// called.
        /// </summary>
        public void Prompt(bool warning, string message, Action<bool> onAnswer)
        {
            _onAnswer = onAnswer;
            SetCurrentMessage(message);
            if (warningIcon != null)
            {
                warningIcon.SetActive(warning);
            }

            IsShowing = true;
            SetVisible(true);
            PlayerController.showCursor.Add(PlayerController.ReasonToShowCursor.PROMPT_UI);
        }

        public void Consent(bool consent)
        {
            // Ignores answers when nothing is shown, so a second click does nothing.
            if (!IsShowing)
            {
                return;
            }

            // Copied before Close clears it, so the callback may open a new prompt without that
            // prompt being closed afterward.
            Action<bool> onAnswer = _onAnswer;
            Close();
            onAnswer?.Invoke(consent);
        }

        public void SetCurrentMessage(string message)
        {
            if (messageText != null)
            {
                messageText.text = message;
            }
        }

        private void Close()
        {
            _onAnswer = null;
            IsShowing = false;
            SetVisible(false);
            PlayerController.showCursor.Remove(PlayerController.ReasonToShowCursor.PROMPT_UI);
        }

        private void SetVisible(bool visible)
        {
            if (panel != null)
            {
                panel.SetActive(visible);
            }
        }
    }
}
