// Stands in for the audio device: the default render endpoint and its volume, off Windows. The
// level and mute state live in a small text file (AUDIO_ENDPOINT, else audio-endpoint.txt in the
// temp folder) so that they last from one run to the next, and each change prints one line.
using System;
using System.Globalization;
using System.IO;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render }

    public enum Role { Console }

    public class MMDeviceEnumerator
    {
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            return new MMDevice();
        }
    }

    public class MMDevice
    {
        public AudioEndpointVolume AudioEndpointVolume { get; } = new AudioEndpointVolume();
    }

    public class AudioEndpointVolume
    {
        private static string StateFile =>
            Environment.GetEnvironmentVariable("AUDIO_ENDPOINT") ?? Path.Combine(Path.GetTempPath(), "audio-endpoint.txt");

        public float MasterVolumeLevelScalar
        {
            get { return Load().Level; }
            set { Save(value, null); }
        }

        public bool Mute
        {
            get { return Load().Mute; }
            set { Save(null, value); }
        }

        // The file holds "level mute", e.g. "0.42 True"; no file is 50%, not muted.
        private static (float Level, bool Mute) Load()
        {
            if (!File.Exists(StateFile))
                return (0.5f, false);
            string[] parts = File.ReadAllText(StateFile).Split(' ');
            return (float.Parse(parts[0], CultureInfo.InvariantCulture), bool.Parse(parts[1]));
        }

        // Changes the level or the mute state; the other stays as it is.
        private static void Save(float? newLevel, bool? newMute)
        {
            (float oldLevel, bool oldMute) = Load();
            float level = newLevel ?? oldLevel;
            bool mute = newMute ?? oldMute;
            File.WriteAllText(StateFile, level.ToString(CultureInfo.InvariantCulture) + " " + mute);
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "audio endpoint: level {0:0}% -> {1:0}%, mute {2} -> {3}", oldLevel * 100, level * 100, oldMute, mute));
        }
    }
}
