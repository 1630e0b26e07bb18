/*
 * Starts and tracks group attacks. CommandAttack keeps the valid agents of the given template,
 * wraps them in a CommandAgentGroup whose callback stops this attack, and asks smart combat to
 * start; only when both succeed is the command active and listed. Update stops any command whose
 * target handle is no longer valid. StopAttack unwinds in order: it stops combat, clears icons,
 * disposes the group, records the attackers still valid, then raises onStopped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// An attack ends when its target is gone, when one of its attackers is deleted (the others are freed), or when
    /// it is stopped.
    /// </summary>
    public class LORRIVEXAttackBehavior : MonoBehaviour
    {
        public class AttackCommand
        {
            public Handle targetHandle;

            /// <summary>
            /// Set only when the attack stops, to the attackers still valid at that moment,
            /// whatever their template.
            /// </summary>
            public Handle[] FreedAgentHandles { get; internal set; }

            public event Action onStopped;

            /// <summary>
            /// The attackers after template filtering, fixed when the command is created.
            /// </summary>
            internal Handle[] attackers;
            internal CommandAgentGroup group;
            internal bool isActive;

            internal void RaiseStopped()
            {
                onStopped?.Invoke();
            }
        }

        private readonly List<AttackCommand> _commands = new List<AttackCommand>();

        public AttackCommand CommandAttack(Handle[] agents, Handle target, int workerTemplateIndex, Vector3 lastKnownTargetPosHint)
        {
            // Every failure path returns an inactive command rather than null, so callers can
            // always test IsCommandActive.
            var command = new AttackCommand { targetHandle = target, attackers = FilterByTemplate(agents, workerTemplateIndex) };
            if (command.attackers.Length == 0)
            {
                return command;
            }

            // The callback lets the group stop this attack itself; StopAttack's isActive check
            // makes any further stop return at once.
            command.group = CommandAgentGroup.Create(
                CommandOwnershipKind.Attack,
                command.attackers,
                target,
                null,
                () => StopAttack(command),
                countsTowardWorkerAvailability: true);
            if (command.group.AgentCount == 0
                || World.lorrivexSmartCombatBehavior == null
                || !World.lorrivexSmartCombatBehavior.StartAttacking(command.attackers, target))
            {
                // Disposed while isActive is still false, so if disposal invokes the callback,
                // StopAttack returns immediately.
                command.group.Dispose();
                return command;
            }

            command.isActive = true;
            command.group.SetScreenIcon(ScreenIcon.ATTACKING);
            _commands.Add(command);
            return command;
        }

        public bool IsCommandActive(AttackCommand command)
        {
            return command != null && command.isActive;
        }

        public void StopAllAttacks()
        {
            // Iterates a copy because StopAttack removes entries from _commands during the loop.
            foreach (AttackCommand command in _commands.ToArray())
            {
                StopAttack(command);
            }
        }

        private void Update()
        {
            foreach (AttackCommand command in _commands.ToArray())
            {
                if (World.lorrivex == null || !World.lorrivex.IsHandleValid(command.targetHandle))
                {
                    StopAttack(command);
                }
            }
        }

        private void StopAttack(AttackCommand command)
        {
            if (!command.isActive)
            {
                return;
            }

            // Cleared first so a re-entrant stop from group.Dispose or an onStopped handler
            // returns immediately.
            command.isActive = false;
            _commands.Remove(command);
            World.lorrivexSmartCombatBehavior?.StopAttacking(command.attackers);
            World.lorrivexUtilities?.SetInstancesScreenIconIndex(command.attackers, ScreenIcon.NONE);
            command.group.Dispose();
            command.FreedAgentHandles = FilterByTemplate(command.attackers, -1);
            command.RaiseStopped();
        }

        private static Handle[] FilterByTemplate(Handle[] agents, int templateIndex)
        {
            LORRIVEXManager lorrivex = World.lorrivex;
            if (agents == null || lorrivex == null)
            {
                return Array.Empty<Handle>();
            }

            var result = new List<Handle>(agents.Length);
            foreach (Handle agent in agents)
            {
                if (lorrivex.IsHandleValid(agent)
                    && (templateIndex < 0 || lorrivex.GetTemplateIndexFromPhysical(lorrivex.ResolveHandle(agent)) == templateIndex))
                {
                    result.Add(agent);
                }
            }

            return result.ToArray();
        }
    }
}
