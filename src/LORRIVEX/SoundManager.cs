using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>Plays the game's sounds (<see cref="World.soundManager"/>): audio groups in 2D or in the world, and one-shot clips.</summary>
    public class SoundManager : MonoBehaviour
    {
        /// <summary>Plays a clip of <paramref name="group"/> in 2D; a null group plays nothing.</summary>
        public void PlayAudioGroup(AudioGroup group)
        {
            throw new NotImplementedException("World, the creature instance manager, and the start of a singleplayer game: the player's body, walking, looking and jumping");
        }

        /// <summary>
        /// Plays a clip of <paramref name="group"/> at <paramref name="position"/>, fading out between
        /// <paramref name="minDistance"/> and <paramref name="maxDistance"/>; a null group plays nothing.
        /// </summary>
        public void PlayAudioGroup(Vector3 position, AudioGroup group, float maxDistance = 500f, float minDistance = 1f)
        {
            throw new NotImplementedException("Tools: chop trees with the axe, dig and raise terrain with the shovel, rip grass by hand");
        }

        /// <summary>Plays <paramref name="clip"/> once in 2D at <paramref name="volume"/>; a null clip plays nothing.</summary>
        public void PlayOneShot(AudioClip clip, float volume)
        {
            throw new NotImplementedException("Sleep in the bed, the overnight pass, the children's HUD, and the weather");
        }
    }
}
