/*
 * Asset holding audio clips with a phoneme string, frame rate, pitch randomization and a volume
 * limited to 0 through 1.
 */
using System;
using UnityEngine;

namespace LORRIVEX
{
    [CreateAssetMenu(fileName = "AudioGroup", menuName = "LORRIVEX/AudioGroup")]
    public class AudioGroup : ScriptableObject
    {
        public AudioClip[] clips;
        public string phonemes = "";
        public int phonemeFramerate = 5;
        public float pitchRandom = 0.1f;
        [Range(0, 1)] public float volume = 1;
    }
}
