/*
 * Asset pairing one voice clip with a phoneme string read at eight frames per second.
 */
using UnityEngine;

namespace LORRIVEX
{
    [CreateAssetMenu(fileName = "AudioVoiceLine", menuName = "Audio/Audio Voice Line")]
    public sealed class AudioVoiceLine : ScriptableObject
    {
        public const int PhonemeFramesPerSecond = 8;

        public AudioClip line;

        public string phonemes = "";
        public float pitchRandom;
        [Range(0, 1)] public float volume = 1;

        /// <summary>
        /// Frame is floor(time × 8): 0.3 s gives frame 2, so phonemes[2]; negative times or frames
        /// past the string's end give an empty string.
        /// </summary>
        public string GetPhonemeAtTime(float elapsedTime)
        {
            if (elapsedTime < 0f)
                return string.Empty;

            var frame = Mathf.FloorToInt(elapsedTime * PhonemeFramesPerSecond);
            return frame >= 0 && frame < phonemes.Length ? phonemes[frame].ToString() : string.Empty;
        }
    }
}
