/*
 * Plays clips already cached in the voice folder and checks the result through the lines the audio
 * layer prints and its endpoint file. It covers how long a clip played, the index count and the
 * volume handling.
 */
using System.IO;
using Xunit;

namespace Eleven_Labs.Tests
{
    public class PlaybackTests
    {
        [Fact]
        public void ACachedClipPlaysWithoutARequestAndItsCountGoesUp()
        {
            ProgramRun run = new ProgramRun();
            run.WriteConfig("VOICE_ID", "voice");
            string clip = run.CacheClip("voice", "Hello from the cache");
            ProgramRun.SetClipboard("Hello from the cache");

            var played = ProgramRun.Played(run.Start());

            Assert.Equal(clip, Assert.Single(played).File);
            // The wave out stops only once the elapsed time reaches the clip's length, so Played
            // is at least Length. Requiring Length above 0.5 s rules out an empty clip.
            Assert.True(played[0].Played >= played[0].Length && played[0].Length > 0.5, "the clip did not play for its length");
            Assert.Equal("", run.Log);
            // CacheClip wrote the count as 1, and playing the clip from the cache raises it to 2.
            Assert.Contains("2:" + ProgramRun.Md5Hex("Hello from the cache") + ":Hello from the cache", File.ReadAllText(Path.Combine(run.ProgramFolder, "voice", "index.txt")));
        }

        /// <summary>
        /// The endpoint starts at 42% muted. With ResetOriginalVolume True, the level goes back to
        /// 0.42 but mute stays False. With it False, the level becomes ResetVolume's 30%. With
        /// DontChangeVolume True, the endpoint is never touched.
        /// </summary>
        [Theory]
        [InlineData("True", "False", "0.42 False")]
        [InlineData("False", "False", "0.3 False")]
        [InlineData("True", "True", "0.42 True")]
        public void TheVolumeIsSetWhilePlayingAndRestoredAfter(string resetOriginalVolume, string dontChangeVolume, string after)
        {
            ProgramRun run = new ProgramRun();
            run.WriteConfig("VOICE_ID", "voice", "Volume", "75", "ResetVolume", "30",
                "ResetOriginalVolume", resetOriginalVolume, "DontChangeVolume", dontChangeVolume);
            run.CacheClip("voice", "Louder please");
            ProgramRun.SetClipboard("Louder please");
            File.WriteAllText(run.EndpointFile, "0.42 True");

            string output = run.Start();

            Assert.Single(ProgramRun.Played(output));
            // The wave out line is printed when playback ends, so the text before it ends with the
            // last volume change made for playing: 75% and unmuted.
            string beforePlaying = output.Substring(0, output.IndexOf("wave out:"));
            if (dontChangeVolume == "True")
                Assert.DoesNotContain("audio endpoint:", output);
            else
                Assert.EndsWith("-> 75%, mute True -> False", beforePlaying.Trim());
            Assert.Equal(after, File.ReadAllText(run.EndpointFile));
        }
    }
}
