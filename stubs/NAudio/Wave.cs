// Stands in for the audio device: waveOut playback and the MP3 reader, off Windows. Playing takes
// the clip's real length (or until Stop) and prints one line when it ends.
using System;
using System.Diagnostics;
using System.Globalization;
using NLayer;

namespace NAudio.Wave
{
    public enum PlaybackState { Stopped, Playing }

    public class Mp3FileReader : IDisposable
    {
        internal readonly string FileName;
        internal readonly TimeSpan TotalTime;

        // NLayer throws on a file that isn't MP3, as the real reader does.
        public Mp3FileReader(string mp3FileName)
        {
            using (MpegFile mpeg = new MpegFile(mp3FileName))
                TotalTime = mpeg.Duration;
            FileName = mp3FileName;
        }

        public void Dispose() { }
    }

    public class WaveOutEvent : IDisposable
    {
        private readonly Stopwatch _played = new Stopwatch();
        private Mp3FileReader _reader;
        private PlaybackState _state = PlaybackState.Stopped;

        public float Volume { get; set; } = 1.0f;

        public PlaybackState PlaybackState
        {
            get
            {
                if (_state == PlaybackState.Playing && _played.Elapsed >= _reader.TotalTime)
                    Stop();
                return _state;
            }
        }

        public void Init(Mp3FileReader reader)
        {
            _reader = reader;
        }

        public void Play()
        {
            _state = PlaybackState.Playing;
            _played.Start();
        }

        public void Stop()
        {
            if (_state != PlaybackState.Playing)
                return;
            _state = PlaybackState.Stopped;
            _played.Stop();
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "wave out: played {0} for {1:0.00} s of {2:0.00} s", _reader.FileName,
                _played.Elapsed.TotalSeconds, _reader.TotalTime.TotalSeconds));
        }

        public void Dispose() { }
    }
}
