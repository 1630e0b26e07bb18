using UnityEngine;

namespace LORRIVEX
{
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

        // True when Primary works on what the tool aims at rather than passing to the hand.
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

        public virtual void Stop()
        {
        }
    }
}
