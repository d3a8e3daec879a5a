// Stand-in for the Unity engine's sound (UnityEngine, UnityEngine.Audio) and web requests
// (UnityEngine.Networking): audio sources keep what is set and play for their clip's length,
// and a request for an audio clip reads the file its file URI names, taking the clip's length
// from the MP3 frames in it. No sound is made.
using System;
using System.IO;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
        public int frequency { get; internal set; }
        public int samples { get; internal set; }

        /// <summary>
        /// The channels and stream arguments are ignored here, unlike Unity, which keeps the
        /// channel count on the clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name, samples = lengthSamples, frequency = frequency, length = (float)lengthSamples / frequency };
    }

    public sealed class AudioSource : Behaviour
    {
        private float _startedAt;
        private bool _playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float time { get; set; }

        /// <summary>A looping source plays until stopped; another until its clip has run at its pitch.</summary>
        public bool isPlaying => _playing && clip != null && (loop || Time.time - _startedAt < (clip.length - time) / Mathf.Max(0.01f, Math.Abs(pitch)));

        public void Play()
        {
            _playing = true;
            _startedAt = Time.time;
        }

        public void Stop()
        {
            _playing = false;
            time = 0f;
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which plays the clip once at the source's
        /// volume scaled by volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f)
        {
        }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioClip _clip;

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?._clip;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string _uri;

        internal UnityWebRequest(string uri, DownloadHandler handler)
        {
            _uri = uri;
            downloadHandler = handler;
        }

        public DownloadHandler downloadHandler { get; }
        public bool isDone { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        /// <summary>Reads a file URI at once; the request is done when this returns.</summary>
        public void SendWebRequest()
        {
            isDone = true;
            Uri uri = new Uri(_uri);
            // Only local files are read: Unity also fetches http and https URIs, but here any URI
            // that is not an existing file ends in ConnectionError.
            if (!uri.IsFile || !File.Exists(uri.LocalPath))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
                return;
            }
            AudioClip clip = Mp3.Read(File.ReadAllBytes(uri.LocalPath));
            if (clip == null)
            {
                result = Result.DataProcessingError;
                error = "Failed to decode audio data";
                return;
            }
            clip.name = Path.GetFileNameWithoutExtension(uri.LocalPath);
            ((DownloadHandlerAudioClip)downloadHandler)._clip = clip;
            result = Result.Success;
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audio type is ignored and every file goes to the MP3 reader, whereas Unity decodes
        /// by the given type, such as WAV or Ogg Vorbis.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, new DownloadHandlerAudioClip());
    }

    /// <summary>Walks an MP3's frame headers to learn its sample rate and length.</summary>
    internal static class Mp3
    {
        private static readonly int[] s_bitratesV1 = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
        private static readonly int[] s_bitratesV2 = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };
        private static readonly int[] s_rates = { 44100, 48000, 32000 };

        internal static AudioClip Read(byte[] data)
        {
            int offset = 0;
            if (data.Length > 10 && data[0] == 'I' && data[1] == 'D' && data[2] == '3')
            {
                offset = 10 + ((data[6] & 0x7f) << 21 | (data[7] & 0x7f) << 14 | (data[8] & 0x7f) << 7 | (data[9] & 0x7f));
            }
            long samples = 0;
            int frequency = 0;
            while (offset + 4 <= data.Length && data[offset] == 0xFF && (data[offset + 1] & 0xE0) == 0xE0)
            {
                int version = (data[offset + 1] >> 3) & 3;     // 3 = MPEG-1, 2 = MPEG-2, 0 = MPEG-2.5
                int layer = (data[offset + 1] >> 1) & 3;       // 1 = Layer III
                int bitrateIndex = data[offset + 2] >> 4;
                int rateIndex = (data[offset + 2] >> 2) & 3;
                int padding = (data[offset + 2] >> 1) & 1;
                if (version == 1 || layer != 1 || bitrateIndex == 0 || bitrateIndex == 15 || rateIndex == 3)
                {
                    break;
                }
                bool mpeg1 = version == 3;
                frequency = s_rates[rateIndex] / (mpeg1 ? 1 : version == 2 ? 2 : 4);
                int bitrate = (mpeg1 ? s_bitratesV1 : s_bitratesV2)[bitrateIndex] * 1000;
                offset += (mpeg1 ? 144 : 72) * bitrate / frequency + padding;
                samples += mpeg1 ? 1152 : 576;
            }
            if (samples == 0)
            {
                return null;
            }
            return new AudioClip { frequency = frequency, samples = (int)samples, length = (float)samples / frequency };
        }
    }
}
