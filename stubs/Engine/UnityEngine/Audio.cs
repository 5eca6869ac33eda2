// Stand-in of Unity's audio (AudioClip, AudioSource, Microphone). The microphone plays the WAV file
// named by Microphone.WavPath (set by the game stand-in) into a looping clip at its real pace; each
// AudioSource counts the non-silent samples written into its clips, so a run can see that voice arrived.
using System;
using System.IO;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] buffer;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        internal long nonSilentWritten;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, buffer = new float[lengthSamples * channels] };

        /// <summary>Reads from the sample offset on, wrapping round the clip's end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++) data[i] = buffer[(offsetSamples * channels + i) % buffer.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++)
            {
                buffer[((offsetSamples * channels + i) % buffer.Length + buffer.Length) % buffer.Length] = data[i];
                if (data[i] != 0f) nonSilentWritten++;
            }
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        AudioClip _clip;
        long earlierClipsHeard;
        public AudioClip clip
        {
            get => _clip;
            set { if (_clip != null) earlierClipsHeard += _clip.nonSilentWritten; _clip = value; }
        }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float maxDistance { get; set; } = 500f;
        public float minDistance { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public int timeSamples { get; set; }
        public void Play() { }
        public void Stop() { }
        /// <summary>Non-silent samples written into this source's clips so far.</summary>
        public long SamplesHeard => earlierClipsHeard + (_clip != null ? _clip.nonSilentWritten : 0);
    }

    public static class Microphone
    {
        /// <summary>The WAV file that the stand-in microphone plays; no device without it.</summary>
        public static string WavPath;

        sealed class Recording { public AudioClip clip; public float start; public int written; }
        static Recording recording;
        static float[] wav;
        static int wavRate;
        static string loadedWavPath;

        static string DeviceName => "Stand-in microphone (" + Path.GetFileName(WavPath) + ")";

        public static string[] devices => !string.IsNullOrEmpty(WavPath) && File.Exists(WavPath) ? new[] { DeviceName } : new string[0];

        /// <summary>Zero and zero, as for a device that takes any rate: the file is resampled to the rate asked.</summary>
        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq)
        {
            minFreq = maxFreq = 0;
        }

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (deviceName != DeviceName || devices.Length == 0) return null;
            LoadWav();
            recording = new Recording { clip = AudioClip.Create("Microphone", Math.Max(1, lengthSec * frequency), 1, frequency, false), start = EngineLoop.RealTime };
            return recording.clip;
        }

        public static bool IsRecording(string deviceName) => recording != null && deviceName == DeviceName;

        public static void End(string deviceName)
        {
            if (IsRecording(deviceName)) recording = null;
        }

        /// <summary>Fills the clip up to now from the file (looping it) and gives the write position.</summary>
        public static int GetPosition(string deviceName)
        {
            if (!IsRecording(deviceName)) return 0;
            Recording r = recording;
            int due = (int)((EngineLoop.RealTime - r.start) * r.clip.frequency);
            if (due > r.written)
            {
                var chunk = new float[due - r.written];
                for (int i = 0; i < chunk.Length; i++)
                {
                    long at = (long)(r.written + i) * wavRate / r.clip.frequency;
                    chunk[i] = wav[at % wav.Length];
                }
                r.clip.SetData(chunk, r.written % r.clip.samples);
                r.written = due;
            }
            return r.written % r.clip.samples;
        }

        /// <summary>Reads a PCM 16-bit WAV file (first channel).</summary>
        static void LoadWav()
        {
            if (loadedWavPath == WavPath) return;
            byte[] bytes = File.ReadAllBytes(WavPath);
            loadedWavPath = WavPath;
            int channels = BitConverter.ToInt16(bytes, 22);
            wavRate = BitConverter.ToInt32(bytes, 24);
            int pos = 12;
            while (pos + 8 <= bytes.Length && System.Text.Encoding.ASCII.GetString(bytes, pos, 4) != "data")
                pos += 8 + BitConverter.ToInt32(bytes, pos + 4);
            int length = Math.Min(BitConverter.ToInt32(bytes, pos + 4), bytes.Length - pos - 8);
            wav = new float[Math.Max(1, length / 2 / channels)];
            for (int i = 0; i < wav.Length && i < length / 2 / channels; i++)
                wav[i] = BitConverter.ToInt16(bytes, pos + 8 + i * 2 * channels) / 32768f;
        }
    }
}
