/*
 * Stand-in for the engine's audio: an AudioClip is a named clip, and an AudioSource plays nothing
 * but prints one line naming each clip it is asked to play, so a host can hear the cues.
 */
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private AudioClip(string name) { this.name = name; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip(name);
    }

    public class AudioSource : Behaviour
    {
        public float spatialBlend { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            Console.WriteLine("[Audio] " + clip.name);
        }
    }
}
