using System;

namespace LORRIVEX
{
    /// <summary>
    /// The player's headpat mode. Primary starts it: the tool becomes the player's modal tool, so the next Primary comes
    /// back to it wherever the hand is, and the cursor is freed for naming the creature in the hand. Primary again, a
    /// stop or a tool switch ends it.
    /// </summary>
    public class HeadpatTool : Tool
    {
        private bool _isHeadpatModeActive;

        /// <summary>Raised when headpat mode starts (true) or ends (false).</summary>
        public event Action<bool> onHeadpatModeChanged;

        public override ToolEnum toolEnum => ToolEnum.HEADPAT;

        public override void UseToolPrimary(bool started)
        {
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

        /// <summary>Ends headpat mode.</summary>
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
