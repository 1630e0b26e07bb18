/*
 * Plays an audio group through the world sound manager; does nothing if either is null or no main
 * camera exists.
 */
using UnityEngine;

namespace LORRIVEX
{
    internal static class CommandAudio
    {
        public static void Play(AudioGroup audioGroup)
        {
            if (World.soundManager == null || audioGroup == null)
                return;

            if (Camera.main != null)
                World.soundManager.PlayAudioGroup(audioGroup);
        }
    }
}
