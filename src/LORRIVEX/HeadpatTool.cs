using System;

namespace LORRIVEX
{
    /// <summary>
    /// The player's headpat mode.
    /// </summary>
    public class HeadpatTool : Tool
    {
        /// <summary>Raised when headpat mode starts (true) or ends (false).</summary>
        public event Action<bool> onHeadpatModeChanged;

        public override ToolEnum toolEnum => ToolEnum.HEADPAT;
    }
}
