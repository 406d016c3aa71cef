using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// The tests share one X clipboard, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Eleven_Labs.Tests
{
    /// <summary>
    /// One user of the program: a fresh HOME, the config file where the program looks for it, and
    /// runs of the built exe under Mono as a user starts it.
    /// </summary>
    public sealed class ProgramRun
    {
        public static readonly string ExeFolder = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Exe = Path.Combine(ExeFolder, "Eleven_Labs.exe");

        public readonly string Home = Path.Combine(Path.GetTempPath(), "eleven-labs-" + Guid.NewGuid().ToString("N"));
        public string ProgramFolder => Path.Combine(Home, "RalnoNix", "Eleven Labs");
        public string ConfigFile => Path.Combine(Home, ".config", "RalnoNix", "ElevenLabs.config");
        public string Log => ReadOrEmpty(Path.Combine(ProgramFolder, "log.txt"));
        public string[] Clips => Directory.GetFiles(ProgramFolder, "*.mp3", SearchOption.AllDirectories);
        /// <summary>The audio stand-in's endpoint: "level mute", e.g. "0.42 True".</summary>
        public string EndpointFile => Path.Combine(Home, "audio-endpoint.txt");
        /// <summary>Where the program sends its requests: by default a port of this machine where nothing listens.</summary>
        public string ApiUrl = "http://127.0.0.1:1";

        public ProgramRun()
        {
            Directory.CreateDirectory(Home);
        }

        /// <summary>The shipped config file, with the given settings replaced: name, value, name, value, ...</summary>
        public void WriteConfig(params string[] nameValues)
        {
            XDocument config = XDocument.Load(Path.Combine(ExeFolder, "ElevenLabs.config"));
            for (int i = 0; i < nameValues.Length; i += 2)
                config.Descendants("setting").Single(s => (string)s.Attribute("name") == nameValues[i])
                      .Element("value").Value = nameValues[i + 1];
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            config.Save(ConfigFile);
        }

        public static void SetClipboard(string text)
        {
            using (Process xclip = Process.Start(new ProcessStartInfo("xclip", "-selection clipboard") { UseShellExecute = false, RedirectStandardInput = true }))
            {
                xclip.StandardInput.Write(text);
                xclip.StandardInput.Close();
                xclip.WaitForExit();
            }
        }

        /// <summary>Runs the exe to its end and returns what it printed.</summary>
        public string Start(params string[] args)
        {
            using (Process run = Process.Start(StartInfo(Exe, args)))
            {
                string output = run.StandardOutput.ReadToEnd();
                Assert.True(run.WaitForExit(60000), "the program did not end");
                return output;
            }
        }

        /// <summary>
        /// Two instances of the exe in one process (see Instances): the second starts with its
        /// arguments once the first plays and `between` has run. Returns what both printed.
        /// </summary>
        public string StartTwo(string[] first, Action between, string[] second)
        {
            ProcessStartInfo start = StartInfo(Path.Combine(ExeFolder, "Eleven_Labs.Tests.exe"));
            start.RedirectStandardInput = true;
            StringBuilder output = new StringBuilder();
            using (Process host = Process.Start(start))
            {
                host.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
                host.BeginOutputReadLine();
                host.StandardInput.WriteLine(string.Join(" ", first));
                Stopwatch waited = Stopwatch.StartNew();
                while (!Printed(output, "audio endpoint:") && waited.Elapsed.TotalSeconds < 30)
                    Thread.Sleep(10);
                between();
                host.StandardInput.WriteLine(string.Join(" ", second));
                host.StandardInput.Close();
                Assert.True(host.WaitForExit(60000), "the program did not end");
                host.WaitForExit(); // lets the last lines of output arrive
            }
            return output.ToString();
        }

        private static bool Printed(StringBuilder output, string text)
        {
            lock (output)
                return output.ToString().Contains(text);
        }

        private ProcessStartInfo StartInfo(string exe, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["HOME"] = Home;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["AUDIO_ENDPOINT"] = EndpointFile;
            start.EnvironmentVariables["API_URL"] = ApiUrl;
            start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            return start;
        }

        /// <summary>
        /// A clip spoken by espeak-ng and encoded by lame, stored in the voice folder under the MD5
        /// of its text with an index line, as a download leaves it.
        /// </summary>
        public string CacheClip(string voice, string text)
        {
            string folder = Path.Combine(ProgramFolder, voice);
            Directory.CreateDirectory(folder);
            string clip = ClipFile(voice, text);
            using (Process make = Process.Start(new ProcessStartInfo("bash", $"-c 'espeak-ng --stdout \"$0\" | lame --quiet --resample 44.1 - \"$1\"' \"{text}\" \"{clip}\"") { UseShellExecute = false }))
                make.WaitForExit();
            File.AppendAllText(Path.Combine(folder, "index.txt"), $"\n1:{Md5Hex(text)}:{text}\n");
            return clip;
        }

        /// <summary>Where the clip of this text lands in the voice's folder: named by the MD5 of the text.</summary>
        public string ClipFile(string voice, string text) => Path.Combine(ProgramFolder, voice, Md5Hex(text) + ".mp3");

        /// <summary>What the audio stand-in printed of each clip: file, seconds played, seconds long.</summary>
        public static (string File, double Played, double Length)[] Played(string output)
        {
            return Regex.Matches(output, @"wave out: played (.+) for ([\d.]+) s of ([\d.]+) s").Cast<Match>()
                .Select(m => (Path.GetFullPath(m.Groups[1].Value.Replace('\\', '/')), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)))
                .ToArray();
        }

        public static string Md5Hex(string text)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("X2")));
        }

        private static string ReadOrEmpty(string path) => File.Exists(path) ? File.ReadAllText(path) : "";
    }
}
