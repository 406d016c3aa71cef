/*
 * Runs the program against a local speech server, server.py started with python3, and checks what
 * the program saves, indexes, plays and logs. SpeechApi starts the server once as a class fixture
 * and every test here shares it, so the character count adds up across tests. That is why the
 * count test reads the count before it starts. Each test uses a fresh ProgramRun pointed at the
 * server's URL with the test key and a voice.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace Eleven_Labs.Tests
{
    /// <summary>The speech API stand-in, started once for the test class.</summary>
    public sealed class SpeechApi : IDisposable
    {
        public const string Key = "test-key";
        public readonly string Url;
        private readonly Process _server;

        public SpeechApi()
        {
            // The port argument is 0, and the first line the server prints is taken as its base
            // URL. Url must be set before any test builds a run.
            _server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(ProgramRun.ExeFolder, "server.py")}\" --port 0 --key {Key}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            Url = _server.StandardOutput.ReadLine();
        }

        public int CharactersSpoken()
        {
            using (WebClient client = new WebClient())
            {
                client.Headers["xi-api-key"] = Key;
                // The count is the first run of digits in the /v1/user reply, fetched with the
                // same key header the program uses.
                return int.Parse(Regex.Match(client.DownloadString(Url + "/v1/user"), @"\d+").Value);
            }
        }

        public void Dispose()
        {
            // The server keeps running until killed. Dispose then frees the process handle.
            _server.Kill();
            _server.Dispose();
        }
    }

    public class SpeechApiTests : IClassFixture<SpeechApi>
    {
        private readonly SpeechApi _api;

        public SpeechApiTests(SpeechApi api)
        {
            _api = api;
        }

        private ProgramRun NewRun(params string[] settings)
        {
            ProgramRun run = new ProgramRun { ApiUrl = _api.Url };
            // WriteConfig applies the pairs in order, so a setting passed in here, such as
            // API_KEY, replaces the default given before it.
            run.WriteConfig(new[] { "API_KEY", SpeechApi.Key, "VOICE_ID", "voice" }.Concat(settings).ToArray());
            return run;
        }

        private static string[] Index(ProgramRun run, string folder) => File.ReadAllLines(Path.Combine(run.ProgramFolder, folder, "index.txt"));

        [Fact]
        public void ANewTextIsSpokenSavedIndexedAndPlayed()
        {
            ProgramRun run = NewRun();
            ProgramRun.SetClipboard("Good morning\nto you");

            var played = ProgramRun.Played(run.Start());

            Assert.Equal(run.ClipFile("voice", "Good morning\nto you"), Assert.Single(played).File);
            // The index line shows the newline as a space, while the MD5 and the file name come
            // from the text as copied.
            Assert.Contains($"1:{ProgramRun.Md5Hex("Good morning\nto you")}:Good morning to you", Index(run, "voice"));
        }

        [Fact]
        public void TheCharacterCountNamesTheCharactersSpoken()
        {
            int before = _api.CharactersSpoken();
            ProgramRun run = NewRun();
            ProgramRun.SetClipboard("One two three");
            run.Start();
            ProgramRun.SetClipboard("Four");

            run.Start();

            // 13 is the length of "One two three" alone, so the file's count does not include the
            // 4 characters of "Four".
            Assert.Equal($"You have used: {before + 13} characters this month", File.ReadAllText(Path.Combine(run.ProgramFolder, "charCount.txt")));
        }

        [Fact]
        public void SettingsAsArgumentsNeedNoConfig()
        {
            ProgramRun run = new ProgramRun { ApiUrl = _api.Url };
            ProgramRun.SetClipboard("Arguments only");

            // Every setting comes from the arguments: a voice, the key and four more values. No
            // config file is written.
            var played = ProgramRun.Played(run.Start("voice2", SpeechApi.Key, "1.1", "60", "80", "true"));

            Assert.Equal(run.ClipFile("voice2", "Arguments only"), Assert.Single(played).File);
        }

        [Fact]
        public void NoCacheDownloadsAgain()
        {
            ProgramRun run = NewRun();
            string clip = run.CacheClip("voice", "Say it again");
            ProgramRun.SetClipboard("Say it again");

            // With noCache the text is fetched again although the clip exists. The same file
            // plays, and a second count-1 index line is added beside the one CacheClip wrote.
            var played = ProgramRun.Played(run.Start("noCache"));

            Assert.Equal(clip, Assert.Single(played).File);
            Assert.Equal(2, Index(run, "voice").Count(line => line == $"1:{ProgramRun.Md5Hex("Say it again")}:Say it again"));
        }

        [Fact]
        public void ASoundEffectLandsUnderSoundAndPlays()
        {
            ProgramRun run = NewRun();
            ProgramRun.SetClipboard("Thunder and rain");

            var played = ProgramRun.Played(run.Start("sound"));

            // The clip lands in a sound folder, named by the MD5 of the text as for a voice.
            Assert.Equal(run.ClipFile("sound", "Thunder and rain"), Assert.Single(played).File);
        }

        [Fact]
        public void AbbreviationsAreExpandedBeforeSpeaking()
        {
            ProgramRun run = NewRun("ExpandAbbreviations", "true");
            ProgramRun.SetClipboard("Come ASAP please");
            run.Start(); // no user folder yet: spoken as it is
            Assert.Contains($"1:{ProgramRun.Md5Hex("Come ASAP please")}:Come ASAP please", Index(run, "voice"));
            // The pronunciations file is read from this user Settings folder under the fresh HOME.
            string settings = Path.Combine(run.Home, ".config", "Tobii Dynavox", "Communicator", "5", "Users", "user", "Settings");
            Directory.CreateDirectory(settings);
            // Lowercase asap still matches ASAP, and the first asap entry wins over the later one.
            // The blank line and the note line must not stop the rest from being read.
            File.WriteAllText(Path.Combine(settings, "Pronunciations.txt"), "asap=as soon as possible\n\nnote\nasap = right now\n");

            run.Start();

            Assert.Contains($"1:{ProgramRun.Md5Hex("Come as soon as possible please")}:Come as soon as possible please", Index(run, "voice"));
            Assert.True(File.Exists(run.ClipFile("voice", "Come as soon as possible please")));
        }

        [Fact]
        public void AServiceErrorIsLoggedWithTheRequestBody()
        {
            ProgramRun run = NewRun("API_KEY", "wrong-key");
            ProgramRun.SetClipboard("Not for you");

            run.Start();

            Assert.Contains("Invalid API key", run.Log);
            // Both the server's error text and the JSON body that was sent end up in the log.
            Assert.Contains("request body: {\"text\":\"Not for you\"", run.Log);
            Assert.Empty(run.Clips);
        }

        /// <summary>
        /// Each model gets its own voice_settings. Only multilingual v2 sends speed, v3 drops it,
        /// and v4 flash keeps just stability and similarity. A stability of 50 becomes 0.5, while 1
        /// and 0.8 stay as given.
        /// </summary>
        [Theory]
        [InlineData("eleven_multilingual_v2", "1", "{\"stability\":1.0,\"similarity_boost\":0.75,\"style\":0.0,\"use_speaker_boost\":true,\"speed\":1.0}")]
        [InlineData("eleven_v3", "50", "{\"stability\":0.5,\"similarity_boost\":0.75,\"style\":0.0,\"use_speaker_boost\":true}")]
        [InlineData("eleven_v4_flash", "0.8", "{\"stability\":0.8,\"similarity_boost\":0.75}")]
        public void TheVoiceSettingsFollowTheModel(string model, string stability, string voiceSettings)
        {
            // The wrong key makes the request fail, so its body, with the model and voice
            // settings, is logged for the check.
            ProgramRun run = NewRun("API_KEY", "wrong-key", "Model", model, "Stability", stability);
            ProgramRun.SetClipboard("Settings check");

            run.Start();

            Assert.Contains($"\"model_id\":\"{model}\",\"voice_settings\":{voiceSettings}", run.Log);
        }
    }
}
