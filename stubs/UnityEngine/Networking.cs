// Stand-in for the Unity engine's UnityWebRequest audio loading (not rebuilt): reads a local file
// at once, WAV through NAudio.Core and Ogg Vorbis through NVorbis.
using System;
using System.IO;
using NAudio.Wave;
using NVorbis;

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) { return new UnityWebRequest(uri, audioType); }
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string uri;
        private readonly AudioType audioType;
        internal AudioClip clip;
        public bool isDone { get; private set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        internal UnityWebRequest(string uri, AudioType audioType)
        {
            this.uri = uri;
            this.audioType = audioType;
        }

        /// <summary>
        /// This finishes synchronously and returns nothing, unlike Unity, where SendWebRequest
        /// returns an async operation and isDone turns true on a later frame.
        /// </summary>
        public void SendWebRequest()
        {
            string path = new Uri(uri).LocalPath;
            try
            {
                if (!File.Exists(path)) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
                else if (audioType == AudioType.WAV)
                    using (var reader = new WaveFileReader(path)) clip = AudioClip.Create("", (int)reader.SampleCount, reader.WaveFormat.Channels, reader.WaveFormat.SampleRate, false);
                else if (audioType == AudioType.OGGVORBIS)
                    using (var reader = new VorbisReader(path)) clip = AudioClip.Create("", (int)reader.TotalSamples, reader.Channels, reader.SampleRate, false);
                else { result = Result.DataProcessingError; error = "Unsupported audio type"; }
                if (clip != null && (clip.samples <= 0 || clip.frequency <= 0)) clip = null;
                if (clip != null) result = Result.Success;
                else if (error == null) { result = Result.DataProcessingError; error = "Empty audio data"; }
            }
            catch (Exception exception)
            {
                clip = null;
                result = Result.DataProcessingError;
                error = exception.Message;
            }
            isDone = true;
        }

        public void Dispose() { }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) { return www.clip; }
    }
}
