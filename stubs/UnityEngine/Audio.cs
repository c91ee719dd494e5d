// Stands in for the Unity engine: audio clips that keep their samples, and sources that keep what they were asked to play.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip
    {
        float[] data;
        public string name { get; private set; }
        public int samples => data.Length;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] d, int offsetSamples)
        {
            Array.Copy(d, 0, data, offsetSamples, Math.Min(d.Length, data.Length - offsetSamples));
            return true;
        }

        public bool GetData(float[] d, int offsetSamples)
        {
            Array.Copy(data, offsetSamples, d, 0, Math.Min(d.Length, data.Length - offsetSamples));
            return true;
        }
    }

    public sealed class AudioSource : Component
    {
        /// <summary>Each sound started, "play NAME" or "loop NAME", for the Player to print and tests to read.</summary>
        public static readonly List<string> Started = new List<string>();

        public bool playOnAwake = true, loop;
        public float volume = 1f, pitch = 1f;
        public AudioClip clip;
        public bool isPlaying { get; private set; }

        public void PlayOneShot(AudioClip c, float volumeScale = 1f) => Started.Add("play " + c.name);

        public void Play()
        {
            isPlaying = clip != null;
            if (isPlaying) Started.Add((loop ? "loop " : "play ") + clip.name);
        }

        public void Stop() => isPlaying = false;
    }
}
