using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LORRIVEX
{
    /// <summary>A yes/no question to the player (<see cref="World.promptUI"/>).</summary>
    public class PromptUI : MonoBehaviour
    {
        [SerializeField] private GameObject panel;
        [SerializeField] private TMP_Text messageText;
        [SerializeField] private GameObject warningIcon;
        [SerializeField] private Button yesButton;
        [SerializeField] private Button noButton;

        private Action<bool> _onAnswer;

        /// <summary>True while a question is shown.</summary>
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
        /// Shows <paramref name="message"/> and calls <paramref name="onAnswer"/> with the player's answer;
        /// <paramref name="warning"/> marks a question that cautions the player (the callers set it for "still early",
        /// "not everyone is asleep" and the end of the episode).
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

        /// <summary>Answers the shown question with <paramref name="consent"/>, as if the player had.</summary>
        public void Consent(bool consent)
        {
            if (!IsShowing)
            {
                return;
            }

            Action<bool> onAnswer = _onAnswer;
            Close();
            onAnswer?.Invoke(consent);
        }

        /// <summary>Replaces the text of the shown question.</summary>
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
