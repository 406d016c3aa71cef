/*
 * Checks what happens when a second run of the program starts while the first is still playing.
 * ProgramRun.StartTwo hosts both runs in one process, and the wave out lines the audio layer
 * prints tell which clips played and for how long. Each test caches its clips first, so playback
 * comes from those files.
 */
using System.Linq;
using Xunit;

namespace Eleven_Labs.Tests
{
    public class InstancesTests
    {
        /// <summary>
        /// Long enough that its clip lasts several seconds, so a cut made once the second run
        /// starts shows up as less than half its length.
        /// </summary>
        private const string LongText = "This clip keeps on playing for several seconds, long enough for another run to cut it off well before its end.";

        [Fact]
        public void StopCutsThePlayingClipAndPlaysNothing()
        {
            ProgramRun run = new ProgramRun();
            run.WriteConfig("VOICE_ID", "voice");
            string clip = run.CacheClip("voice", LongText);
            ProgramRun.SetClipboard(LongText);

            // The first run speaks the clipboard. Once it has printed its volume line, the second
            // run starts with the stop argument.
            var played = ProgramRun.Played(run.StartTwo(new string[0], () => { }, new[] { "stop" }));

            Assert.Equal(clip, Assert.Single(played).File);
            // Played is cut well short of Length only if the stop reached the first run while it
            // was playing.
            Assert.True(played[0].Played < played[0].Length / 2, "the clip was not cut");
        }

        /// <summary>
        /// With InterruptOnChange false, a changed clipboard still gives only the first clip. With
        /// it true, the second run speaks only when the clipboard changed.
        /// </summary>
        [Theory]
        [InlineData("false", true, false)]
        [InlineData("true", true, true)]
        [InlineData("true", false, false)]
        public void ASecondRunStopsTheFirstAndSpeaksOnlyAChangedText(string interruptOnChange, bool changeClipboard, bool secondSpeaks)
        {
            ProgramRun run = new ProgramRun();
            run.WriteConfig("VOICE_ID", "voice", "InterruptOnChange", interruptOnChange);
            string first = run.CacheClip("voice", LongText);
            string second = run.CacheClip("voice", "Something else");
            ProgramRun.SetClipboard(LongText);

            // The clipboard changes, if at all, after the first run is playing and before the
            // second starts.
            var played = ProgramRun.Played(run.StartTwo(new string[0], () => { if (changeClipboard) ProgramRun.SetClipboard("Something else"); }, new string[0]));

            Assert.Equal(secondSpeaks ? new[] { first, second } : new[] { first }, played.Select(clip => clip.File));
            Assert.True(played[0].Played < played[0].Length / 2, "the first clip was not cut");
        }
    }
}
