using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// A tool the player holds. The player enables the selected tool and forwards its input; a tool that does not use an
    /// input leaves it alone.
    /// </summary>
    public abstract class Tool : MonoBehaviour
    {
        public enum ToolEnum
        {
            AXE,
            SHOVEL,
            HEADPAT,
            BLUEPRINT,
            MALLET
        }

        public abstract ToolEnum toolEnum { get; }

        /// <summary>True while Primary would work on something the tool aims at, rather than pass to the hand.</summary>
        public virtual bool HasTarget => false;

        public virtual void UseToolPrimary(bool started)
        {
        }

        public virtual void UseToolSecondary(bool started)
        {
        }

        public virtual void OnAltToolKey()
        {
        }

        /// <summary>Ends whatever the tool is doing, when it is the modal tool.</summary>
        public virtual void Stop()
        {
        }
    }
}
