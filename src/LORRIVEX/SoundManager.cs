/*
 * Plays sounds from audio groups and single clips, picking a random clip and a random pitch within
 * the group's range. Group sounds without a position share one AudioSource added on first use, so
 * a new one cuts off the last. Positioned sounds get their own emitter object and one-shots their
 * own AudioSource, each destroyed once its clip has finished at its pitch.
 */
using UnityEngine;

namespace LORRIVEX
{
    public class SoundManager : MonoBehaviour
    {
        private AudioSource _source2D;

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

            // The integer Random.Range excludes its upper bound, so every index from 0 to Length-1
            // can be picked.
            _source2D.clip = group.clips[UnityEngine.Random.Range(0, group.clips.Length)];
            _source2D.volume = group.volume;
            // Example: a pitchRandom of 0.1 gives a pitch between 0.9 and 1.1.
            _source2D.pitch = 1f + UnityEngine.Random.Range(-group.pitchRandom, group.pitchRandom);
            _source2D.Play();
        }

        public void PlayAudioGroup(Vector3 position, AudioGroup group, float maxDistance = 500f, float minDistance = 1f)
        {
            if (group == null || group.clips == null || group.clips.Length == 0)
            {
                return;
            }

            GameObject emitter = new GameObject("AudioGroup " + group.name);
            emitter.transform.position = position;
            AudioSource source = emitter.AddComponent<AudioSource>();
            // Fully 3D, attenuating between minDistance and maxDistance.
            source.spatialBlend = 1f;
            source.minDistance = minDistance;
            source.maxDistance = maxDistance;
            float pitch = 1f + UnityEngine.Random.Range(-group.pitchRandom, group.pitchRandom);
            PlayOnce(source, group.clips[UnityEngine.Random.Range(0, group.clips.Length)], group.volume, pitch);
            Destroy(emitter, EndTime(source));
        }

        public void PlayOneShot(AudioClip clip, float volume)
        {
            if (clip == null)
            {
                return;
            }

            AudioSource source = gameObject.AddComponent<AudioSource>();
            PlayOnce(source, clip, volume, 1f);
            Destroy(source, EndTime(source));
        }

        private static void PlayOnce(AudioSource source, AudioClip clip, float volume, float pitch)
        {
            source.playOnAwake = false;
            source.clip = clip;
            source.volume = volume;
            source.pitch = pitch;
            source.Play();
        }

        private static float EndTime(AudioSource source)
        {
            // Clip length divided by playback speed; e.g. a 2 s clip at pitch 0.5 lasts 4 s. Abs
            // covers negative pitch, and the 0.01 floor keeps a zero pitch from dividing by zero.
            return source.clip.length / Mathf.Max(0.01f, Mathf.Abs(source.pitch));
        }
    }
}
