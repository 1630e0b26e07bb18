using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// The player's command service (<see cref="World.commandService"/>): commands the player's children to follow, attack,
    /// carry items and use stations.
    /// </summary>
    public class CommandMode : MonoBehaviour
    {
        [SerializeField] private Template commandTemplate;

        /// <summary>The template of the player's children, the creatures this service commands.</summary>
        public Template CommandTemplate => commandTemplate;

        /// <summary>True when a secondary press should start a command-lock selection instead of using the tool.</summary>
        public bool CanStartCommandLockSelection()
        {
            throw new NotImplementedException("Command mode: the command service, children following the player, attack commands, hover outlines and HUD markers");
        }

        /// <summary>Startles the commanded children after a close scare such as lightning; <paramref name="radius"/> is its reach.</summary>
        public void StartleChildren(float radius)
        {
            throw new NotImplementedException("Command mode: the command service, children following the player, attack commands, hover outlines and HUD markers");
        }

        /// <summary>Stops every command that sends children to stations.</summary>
        public void StopAllLORRIVEXStations()
        {
            throw new NotImplementedException("Command mode: send children to stations such as beds and seats");
        }

        /// <summary>
        /// Moves the children that no command holds to within <paramref name="radius"/> of <paramref name="position"/>,
        /// the place of <paramref name="anchor"/>.
        /// </summary>
        public void MoveUnassignedAgentsTo(Handle anchor, Vector3 position, float radius)
        {
            throw new NotImplementedException("Wolf Mama protects the children; creature names; voice lines and face animation; the rest of the files");
        }
    }
}
