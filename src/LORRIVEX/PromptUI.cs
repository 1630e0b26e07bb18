using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>A yes/no question to the player (<see cref="World.promptUI"/>).</summary>
    public class PromptUI : MonoBehaviour
    {
        private const string IssueTitle = "Sleep in the bed, the overnight pass, the children's HUD, and the weather";

        /// <summary>True while a question is shown.</summary>
        public bool IsShowing { get; private set; }

        /// <summary>
        /// Shows <paramref name="message"/> and calls <paramref name="onAnswer"/> with the player's answer;
        /// <paramref name="warning"/> marks a question that cautions the player (the callers set it for "still early",
        /// "not everyone is asleep" and the end of the episode).
        /// </summary>
        public void Prompt(bool warning, string message, Action<bool> onAnswer)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Answers the shown question with <paramref name="consent"/>, as if the player had.</summary>
        public void Consent(bool consent)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Replaces the text of the shown question.</summary>
        public void SetCurrentMessage(string message)
        {
            throw new NotImplementedException(IssueTitle);
        }
    }
}
