// Stand-in for the Unity engine's audio (not rebuilt): sources play on the stand-in's clock and
// nothing is heard.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14, WAV = 20 }

    public static class AudioListener
    {
        public static bool pause { get; set; }
    }

    public static class AudioSettings
    {
        public static double dspTime { get; internal set; }
    }

    public sealed class AudioClip : Object
    {
        public int frequency { get; private set; }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public float length { get { return (float)samples / frequency; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public int priority = 128;
        public bool playOnAwake = true, loop;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        private bool playing;
        private double startDsp;
        private int startSample;

        /// <summary>
        /// The playback position: the start sample plus what has played since the (scheduled) start.
        /// </summary>
        public int timeSamples
        {
            get
            {
                if (!playing || clip == null) return startSample;
                // The position advances one sample per sample of dspTime whatever pitch and
                // AudioListener.pause are, whereas Unity speeds up, slows or halts playback with
                // them.
                long position = startSample + (long)(Math.Max(0d, AudioSettings.dspTime - startDsp) * clip.frequency);
                return (int)(loop ? position % clip.samples : Math.Min(position, clip.samples));
            }
            set
            {
                startSample = value;
                if (playing && AudioSettings.dspTime > startDsp) startDsp = AudioSettings.dspTime;
            }
        }

        /// <summary>
        /// True from the (scheduled) start until the clip's remaining samples have played.
        /// </summary>
        public bool isPlaying
        {
            get { return playing && clip != null && AudioSettings.dspTime >= startDsp && (loop || AudioSettings.dspTime < startDsp + (double)(clip.samples - startSample) / clip.frequency); }
        }

        public void Play() { PlayScheduled(AudioSettings.dspTime); }

        public void PlayScheduled(double time)
        {
            playing = true;
            startDsp = time;
        }

        public void Stop()
        {
            playing = false;
            startSample = 0;
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}
