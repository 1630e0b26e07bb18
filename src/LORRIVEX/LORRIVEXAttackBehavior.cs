using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>The command behaviour that sends a group of creatures to attack a target creature.</summary>
    public class LORRIVEXAttackBehavior : MonoBehaviour
    {
        private const string IssueTitle = "Command mode: the command service, children following the player, attack commands, hover outlines and HUD markers";

        /// <summary>One attack order.</summary>
        public class AttackCommand
        {
            /// <summary>The creature under attack.</summary>
            public Handle targetHandle;

            /// <summary>The attackers that this command let go when it stopped.</summary>
            public Handle[] FreedAgentHandles { get; internal set; }

            /// <summary>Raised once when the attack ends.</summary>
            public event Action onStopped;
        }

        /// <summary>
        /// Sends <paramref name="agents"/> (of template <paramref name="workerTemplateIndex"/>) to attack
        /// <paramref name="target"/>, last seen near <paramref name="lastKnownTargetPosHint"/>.
        /// </summary>
        public AttackCommand CommandAttack(Handle[] agents, Handle target, int workerTemplateIndex, Vector3 lastKnownTargetPosHint)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>True while <paramref name="command"/> runs; false for null.</summary>
        public bool IsCommandActive(AttackCommand command)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void StopAllAttacks()
        {
            throw new NotImplementedException(IssueTitle);
        }
    }
}
