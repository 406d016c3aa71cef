using System.IO;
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
            Assert.Empty(Directory.GetFiles(run.ProgramFolder, "*.mp3", SearchOption.AllDirectories));
        }
    }
}
