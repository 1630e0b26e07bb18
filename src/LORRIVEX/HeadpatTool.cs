/*
 * Toggles a headpat mode at the start of each Primary press. The first press registers the tool as
 * the player controller's modal tool, adds a HEADPAT cursor reason and raises
 * onHeadpatModeChanged(true). The next press, or disabling the component, goes through Stop, which
 * undoes those three steps.
 */
using System;

namespace LORRIVEX
{
    // As the modal tool it gets the next Primary wherever the hand is; the cursor is freed for naming the creature in
    // the hand.
    public class HeadpatTool : Tool
    {
        /// <summary>
        /// Lets Stop run only once per activation, so the shared showCursor set loses the HEADPAT
        /// reason exactly once.
        /// </summary>
        private bool _isHeadpatModeActive;

        public event Action<bool> onHeadpatModeChanged;

        public override ToolEnum toolEnum => ToolEnum.HEADPAT;

        public override void UseToolPrimary(bool started)
        {
            // Only the press start acts and the release is ignored, so one click toggles the mode
            // once.
            if (!started)
            {
                return;
            }

            if (_isHeadpatModeActive)
            {
                Stop();
                return;
            }

            _isHeadpatModeActive = true;
            World.playerController?.SetModalTool(this);
            PlayerController.showCursor.Add(PlayerController.ReasonToShowCursor.HEADPAT);
            onHeadpatModeChanged?.Invoke(true);
        }

        public override void Stop()
        {
            if (!_isHeadpatModeActive)
            {
                return;
            }

            _isHeadpatModeActive = false;
            World.playerController?.ClearModalTool(this);
            PlayerController.showCursor.Remove(PlayerController.ReasonToShowCursor.HEADPAT);
            onHeadpatModeChanged?.Invoke(false);
        }

        private void OnEnable()
        {
            PlayerController.hand?.SetToolCrosshair(CrosshairStyle.HEADPAT);
        }

        private void OnDisable()
        {
            Stop();
        }
    }
}
