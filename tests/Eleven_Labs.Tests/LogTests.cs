/*
 * Checks what the program writes to log.txt when it has nothing to speak or cannot reach the
 * speech API, and that no clip is saved then.
 */
using Xunit;

namespace Eleven_Labs.Tests
{
    public class LogTests
    {
        [Fact]
        public void AnEmptyClipboardIsLoggedAndMakesNoClip()
        {
            ProgramRun run = new ProgramRun();
            run.WriteConfig();
            ProgramRun.SetClipboard("");

            run.Start();

            Assert.Contains("Clipboard was empty", run.Log);
            Assert.Empty(run.Clips);
        }

        [Fact]
        public void AMissingConfigAndAFailedRequestAreLogged()
        {
            ProgramRun run = new ProgramRun();
            // There is no WriteConfig call here, so the fresh HOME has no config file.
            ProgramRun.SetClipboard("Nobody listens");

            run.Start();

            // The request goes to ApiUrl's port, where nothing listens: its exception is logged.
            Assert.Matches(@"Couldn't load config file\n.+:   .+", run.Log);
            Assert.Empty(run.Clips);
        }
    }
}
