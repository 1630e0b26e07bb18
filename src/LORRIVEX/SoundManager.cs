using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>Plays the game's sounds (<see cref="World.soundManager"/>): audio groups in 2D or in the world, and one-shot clips.</summary>
    public class SoundManager : MonoBehaviour
    {
        private AudioSource _source2D;

        /// <summary>Plays a clip of <paramref name="group"/> in 2D; a null group plays nothing.</summary>
        public void PlayAudioGroup(AudioGroup group)
        {
            if (group == null || group.clips == null || group.clips.Length == 0)
            {
                return;
            }

            if (_source2D == null)
            {
                _source2D = gameObject.AddComponent<AudioSource>();
                _source2D.playOnAwake = false;
            }

            _source2D.clip = group.clips[UnityEngine.Random.Range(0, group.clips.Length)];
            _source2D.volume = group.volume;
            _source2D.pitch = 1f + UnityEngine.Random.Range(-group.pitchRandom, group.pitchRandom);
            _source2D.Play();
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
