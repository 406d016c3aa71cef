using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Newtonsoft.Json;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace Eleven_Labs
{
    /// <summary>
    /// Speaks or sound-generates the clipboard text. Audio is cached per voice folder under the MD5
    /// of the text, and a named mutex, event and shared map coordinate concurrent runs.
    /// </summary>
    class Program
    {
        private static string _voiceID = "";
        /// <summary>
        /// Cache key: the MD5 of the text after abbreviation expansion. _rawClipHash is the MD5 of
        /// the unexpanded clipboard text.
        /// </summary>
        private static string _hash;
        private static string _text = "";
        private static string audioFile = "";

        private static string _apiKEY = "";
        /// <summary>
        /// Volumes are percentages, 0–100. They are scaled to the 0.0–1.0 endpoint range in
        /// PlayAudioFile.
        /// </summary>
        private static int _startVolume = 75;
        private static int _endVolume = 50;
        private static bool _resetVolume = true;
        private static bool _dontChangeVolume = false;
        /// <summary>
        /// Kept as a string and compared case-insensitively against "true".
        /// </summary>
        private static string _useCache = "true";
        private static string _programFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"RalnoNix\Eleven Labs");
        private static string _logFile = Path.Combine(_programFolder, "log.txt");

        // Interrupt-on-change machinery. Only one generate-and-play may run at a time; a second run
        // instead signals the running one to stop (and, if the clipboard has changed, waits for it to
        // finish and then takes over playback).
        private static readonly string StopEventName = "RalnoNixStopSpeaking";
        private static readonly string SpeakerMutexName = "RalnoNixSpeaker";
        private static bool _alreadyOwnSlot = false;
        private static string _interruptOnChange = "false";
        private static Mutex _speakerMutex;
        private static EventWaitHandle _stopEvent;
        private static configuration _config;

        // MD5 of the raw clipboard text for the run that currently owns the speaker slot (TTS or
        // sound effect). Under InterruptOnChange, a second run checks the clipboard against this to
        // decide whether it would be speaking the same clip again.
        private static string _rawClipHash = "";
        private static readonly string NowPlayingMapName = "RalnoNixNowPlaying";
        private static string _charCountFile = Path.Combine(_programFolder, "charCount.txt");
        private static string _pathToConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"RalnoNix\ElevenLabs.config");
        private static string _pathToUser = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Tobii Dynavox\Communicator\5\Users");
        private static string _pathToPronunciations = "";
        private static string _stability = "50";
        private static string _similarity = "75";
        private static string _speed = "1.0";
        private static string _model = "eleven_multilingual_v2";
        private static string _styleExaggeration = "0";
        private static string _speakerBoost = "true";
        private static string _expandAbbreviations = "false";
        private static string _indexFile = "";
        private static string _lastRequestBody = "";
        private static string _apiUrl = Environment.GetEnvironmentVariable("API_URL") ?? @"https://api.elevenlabs.io";

        /// <summary>
        /// Clipboard.GetText needs an STA thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
          {
            // Ensure the log directory exists before any file I/O — later pipeline steps
            // call File.AppendAllText against _logFile and fail when
            // the folder hasn't been created yet.
            try { Directory.CreateDirectory(_programFolder); } catch { }

            // "stop" only signals whichever run is playing and never takes the slot. If nothing is
            // running, OpenExisting throws and the exception is ignored.
            if (args.Length == 1 && args[0] == "stop")
            {
                try
                {
                    using (EventWaitHandle stopEvent = EventWaitHandle.OpenExisting(StopEventName))
                        stopEvent.Set();
                }
                catch (WaitHandleCannotBeOpenedException) { }
                return;
            }
            // Positional arguments: voice ID, API key, speed, stability, similarity, useCache. A
            // single argument is only honoured as "noCache" or "sound", and those two also load
            // the config file.
            if (args.Length != 0)
            {
                if (args.Length == 1)
                {
                    if (args[0] == "noCache")
                    {
                        _useCache = "false";
                        if (File.Exists(_pathToConfig))
                            LoadConfigFile();
                    }
                    if (args[0] == "sound")
                    {
                        // Set before LoadConfigFile so the VOICE_ID setting cannot replace
                        // "sound".
                        _voiceID = args[0];
                        if (File.Exists(_pathToConfig))
                            LoadConfigFile();
                    }
                }
                else
                {
                    _voiceID = args[0];
                }

                if (args.Length > 1)
                {
                    _apiKEY = args[1];
                }
                if (args.Length > 2)
                {
                    _speed = args[2];
                }
                if (args.Length > 3)
                {
                    _stability = args[3].Trim();
                }
                if (args.Length > 4)
                {
                    _similarity = args[4].Trim();
                }
                if (args.Length > 5)
                {
                    _useCache = args[5].Trim();
                }
            }
            else
            {
                if (File.Exists(_pathToConfig))
                    LoadConfigFile();
                else
                    File.AppendAllText(_logFile, $"{Environment.NewLine}{DateTime.Now.ToString()}: Couldn't load config file");

                // Only the no-argument path can decide to stop instead of speak. The argument path
                // always pre-empts the running clip in AcquireSpeakerSlot.
                if (!ToggleSpeakOrStop(string.Equals(_interruptOnChange?.Trim(), "true", StringComparison.OrdinalIgnoreCase)))
                    return;
                _alreadyOwnSlot = true;
            }

            // Under InterruptOnChange, ToggleSpeakOrStop has already read the clipboard. Reusing
            // that text makes the hash that was compared match the text that gets spoken.
            if(string.IsNullOrEmpty(_text))
                _text = Clipboard.GetText();
            if (string.IsNullOrWhiteSpace(_text))
            {
                File.AppendAllText(_logFile, $"{Environment.NewLine}{DateTime.Now.ToString()}: Clipboard was empty — nothing to speak.");
                // We claimed the speaker slot and a waiter may already be waiting on it; release it so
                // they can proceed rather than block until this whole process exits.
                if (_alreadyOwnSlot) ReleaseSpeakerSlot();
                return;
            }

            // Publish the raw clipboard hash (what waiters compare against the clipboard) before the
            // abbreviation expansion and newline stripping change _text.
            _rawClipHash = Md5Hex(_text);
            if(_alreadyOwnSlot) WriteNowPlaying(_rawClipHash);

            if (_expandAbbreviations == "true")
            {
                ExpandAbbreviations();
            }

            // Hashed before whitespace is replaced but after expansion, so editing the
            // pronunciations file changes which cache file a clip maps to.
            _hash = Md5Hex(_text);
            _text = _text.Replace("\n", " ").Replace("\r", "").Replace("\t", " ");

            // For sound effects the folder is "sound", which keeps effects apart from every
            // voice's cache.
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(_programFolder, _voiceID));
            audioFile = Path.Combine(_programFolder, _voiceID, $@"{_hash}.mp3");
            _indexFile = Path.Combine(_programFolder, _voiceID, @"index.txt");

            // The config path (no arguments) already claimed the slot (to gate the cache play-back too);
            // claim it here only for the argument path.
            if(!_alreadyOwnSlot){ AcquireSpeakerSlot(); WriteNowPlaying(_rawClipHash); }
            try
            {
                // "noCache" skips this branch, and the new download then overwrites any cached
                // file of the same name.
                if (_useCache.ToLower() == "true" && File.Exists(audioFile))
                {
                    PlayAudioFile();
                    // Only cache hits bump the play count. A fresh download adds its index line
                    // with count 1.
                    AddOnIndex();
                }
                else
                {
                    MainAsync().Wait();
                }
            }
            finally
            {
                // Runs even when playback or the request throws, so a waiting run is never blocked
                // by a failed one.
                ReleaseSpeakerSlot();
            }
        }
        // Sets up the named stop event and the interrupt-on-change channel and decides whether this
        // run should speak (true) and own the speaker slot, or whether it should stop the running one
        // (false). Under InterruptOnChange a second run that waits for the old one to finish and sees
        // the clipboard has changed still returns true — it then takes the slot and plays.
        private static bool ToggleSpeakOrStop(bool interruptOnChange)
        {
            _stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset, StopEventName);
            _speakerMutex = new Mutex(false, SpeakerMutexName);
            bool acquired;
            // Zero timeout: this only tests whether another run holds the slot. An abandoned mutex
            // still passes ownership to this thread.
            try { acquired = _speakerMutex.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }

            if (acquired)
            {
                _stopEvent.Reset(); // clear any stale request left by a run that exited without cleaning up
                return true;        // no other run is speaking — this run speaks
            }

            if (interruptOnChange)
            {
                _text = Clipboard.GetText() ?? "";
                string speakingHash = ReadNowPlaying();
                // Needs both a non-blank clipboard and a published hash. If either is missing, the
                // run falls through to stop-only.
                bool changed = !string.IsNullOrWhiteSpace(_text)
                            && !string.IsNullOrEmpty(speakingHash)
                            && !string.Equals(speakingHash, Md5Hex(_text), StringComparison.OrdinalIgnoreCase);
                if (changed)
                {
                    _stopEvent.Set();                       // stop the running clip
                    // No timeout. This blocks until the playing run reaches ReleaseSpeakerSlot,
                    // which its 10 ms poll makes prompt after the Set above.
                    try { _speakerMutex.WaitOne(); }        // wait for it to release the slot
                    catch (AbandonedMutexException) { }
                    _stopEvent.Reset();                     // our own event doesn't affect the slot we now own
                    return true;                            // speak the new clip
                }
            }

            // The manual-reset event stays signalled after this handle is disposed, as long as the
            // playing run holds it open.
            _stopEvent.Set();   // tell the running clip to stop, then let this run exit
            _stopEvent.Dispose();
            _speakerMutex.Dispose();
            _stopEvent = null;
            _speakerMutex = null;
            return false;
        }

        private static string Md5Hex(string s)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s ?? ""))).Replace("-", string.Empty);
        }

        // In-speaker document: the raw-clipboard MD5 of whatever is currently speaking (TTS or sound
        // effect), or empty. A new run reads this to decide whether the clip it waited
        // on is the same text or a different one.
        private static MemoryMappedFile _nowPlayingMmf;
        private const int NowPlayingCapacity = 512;

        private static void WriteNowPlaying(string rawHash)
        {
            try
            {
                // The named map lives only while some handle is open. This run keeps its handle in
                // _nowPlayingMmf until ClearNowPlaying.
                _nowPlayingMmf = MemoryMappedFile.CreateOrOpen(NowPlayingMapName, NowPlayingCapacity);
                byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(rawHash ?? "");
                using (MemoryMappedViewAccessor accessor = _nowPlayingMmf.CreateViewAccessor())
                {
                    // Layout: a 4-byte length at offset 0, then UTF-8 bytes from offset 4. An MD5
                    // hex string uses 4 + 32 = 36 of the 512 bytes.
                    accessor.Write(0, utf8.Length);
                    if (utf8.Length > 0) accessor.WriteArray(4, utf8, 0, utf8.Length);
                }
            }
            catch { /* best effort: without the document a waiter just won't detect "same clip" */ }
        }

        private static string ReadNowPlaying()
        {
            try
            {
                using (MemoryMappedFile mmf = MemoryMappedFile.OpenExisting(NowPlayingMapName))
                using (MemoryMappedViewAccessor accessor = mmf.CreateViewAccessor())
                {
                    int len = accessor.ReadInt32(0);
                    // Anything above 508 bytes could not fit after the length prefix, so it is
                    // treated as unreadable.
                    if (len <= 0 || len > NowPlayingCapacity - 4) return "";
                    byte[] utf8 = new byte[len];
                    accessor.ReadArray(4, utf8, 0, len);
                    return System.Text.Encoding.UTF8.GetString(utf8);
                }
            }
            catch { return ""; } // document doesn't exist (nothing speaking) or is unreadable
        }

        private static void ClearNowPlaying()
        {
            try { _nowPlayingMmf?.Dispose(); } catch { }
            _nowPlayingMmf = null;
        }

        // Take (or take over) the speaker slot for this run: signal any running clip to stop so only
        // one is ever audible, then wait for the slot. The caller writes this run's in-speaker document,
        // which is what a waiter's clip detection compares against.
        private static void AcquireSpeakerSlot()
        {
            _stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset, StopEventName);
            _speakerMutex = new Mutex(false, SpeakerMutexName);

            // Signals unconditionally, so the argument path always cuts off whatever is playing.
            _stopEvent.Set();   // stop any running clip, regardless of InterruptOnChange
            try { _speakerMutex.WaitOne(); }
            catch (AbandonedMutexException) { }
            // Manual reset: without this, this run's own poll loop would see the signal and stop
            // immediately.
            _stopEvent.Reset(); // clear our own request so we don't stop ourselves mid-clip
        }
        private static void ReleaseSpeakerSlot()
        {
            ClearNowPlaying();
            // ReleaseMutex throws when this thread doesn't own the mutex. That exception is
            // swallowed so the handles are still disposed.
            try { _speakerMutex?.ReleaseMutex(); } catch { }
            _speakerMutex?.Dispose();
            _stopEvent?.Dispose();
        }

        static void AddOnIndex()
        {
            try
            {
                List<String> lines = File.ReadAllLines(_indexFile).ToList();
                List<String> newLines = new List<string>();
                foreach (String s in lines)
                {
                    // Index lines are "count:hash:text". Splitting into at most 3 parts keeps
                    // colons inside the text, e.g. "3:AB12…:note: hi" becomes "4:AB12…:note: hi".
                    string[] parts = s.Split(new[] { ':' }, 3);
                    if (parts.Length > 1)
                    {
                        if (parts[1] == _hash)
                        {
                            parts[0] = (Convert.ToInt32(parts[0]) + 1).ToString();
                            newLines.Add($@"{parts[0]}:{parts[1]}:{parts[2]}");
                        }
                        else
                        {
                            newLines.Add(s);
                        }
                    }
                    else
                    {
                        // Blank lines, including those left by the newline padding in MainAsync,
                        // are copied through unchanged.
                        newLines.Add(s);
                    }
                }
                // Rewrites the whole index. Any exception leaves the previous file untouched.
                File.WriteAllLines(_indexFile, newLines); //save the new index
            }
            catch { }

        }

        static void ExpandAbbreviations()
        {
            string[] paths = Directory.Exists(_pathToUser) ? Directory.GetDirectories(_pathToUser) : new string[0];
            // Uses the first user folder in directory order; without one there is nothing to expand.
            if (paths.Length == 0) return;
            _pathToPronunciations = Path.Combine(_pathToUser, paths[0], @"Settings\Pronunciations.txt");
            if (File.Exists(_pathToPronunciations))
            {
                // Each line is "key=value" with both sides trimmed, e.g. "asap = as soon as
                // possible". Lines without "=" are skipped, and the first of a repeated key wins.
                Dictionary<string, string> dict = File.ReadAllLines(_pathToPronunciations).Where(x => x.Contains("=")).GroupBy(x => x.Split('=')[0].Trim()).ToDictionary(g => g.Key, g => g.First().Split('=')[1].Trim());
                foreach (KeyValuePair<string, string> kp in dict)
                {
                    // Whole-word, case-insensitive matching with the key escaped. Replacements run
                    // in sequence, so a later key can match text produced by an earlier one.
                    string pattern = @"\b" + Regex.Escape(kp.Key) + @"\b";
                    Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);
                    _text = regex.Replace(_text, kp.Value);
                }
            }
        }

        // Reads one Eleven_Labs settings value by name. `settings` holds the Eleven_Labs.Properties.Settings entries,
        // already deserialized by LoadConfigFile. Falls back when the entry is missing, so the
        // tool still works against a config file that only defines a subset of the settings
        private static string GetSetting(Dictionary<string, string> settings, string name, string fallback)
        {
            return settings != null && settings.TryGetValue(name, out string value) && value != null ? value : fallback;
        }

        static void LoadConfigFile()
        {
            using (TextReader reader = new StreamReader(_pathToConfig))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(configuration));
                _config = (configuration)serializer.Deserialize(reader);

                // Build a dictionary from the <setting> entries so every read below is resilient to a
                // config file that omits some keys.
                configurationUserSettingsSetting[] items = _config?.userSettings?.Eleven_LabsPropertiesSettings;
                // Names match case-insensitively, and the first of any duplicate entries wins.
                Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (items != null)
                    foreach (configurationUserSettingsSetting item in items)
                        if (item?.name != null && !settings.ContainsKey(item.name))
                            settings[item.name] = item.value;

                _speed = GetSetting(settings, "Speed", _speed);                     //1 Default
                _stability = GetSetting(settings, "Stability", _stability);         //as whole number, will turn to float ie 50 to 0.5, default 50
                _similarity = GetSetting(settings, "Similarity", _similarity);      //as whole number, will turn to float ie 50 to 0.5, default 75
                _styleExaggeration = GetSetting(settings, "Style", _styleExaggeration); //as whole number, will turn to float ie 50 to 0.5, default 0
                _speakerBoost = GetSetting(settings, "SpeakerBoost", _speakerBoost);    //true or false
                _model = GetSetting(settings, "Model", _model);                     //model id
                _apiKEY = GetSetting(settings, "API_KEY", _apiKEY);                 //your api key
                // A voice ID from the command line, or "sound", takes priority over the config.
                if (_voiceID == "")                                                 //could be sound which is used for sfx
                {
                    _voiceID = GetSetting(settings, "VOICE_ID", _voiceID);          //the voice ID you set via the website
                }
                _expandAbbreviations = GetSetting(settings, "ExpandAbbreviations", _expandAbbreviations);   //true or false
                _interruptOnChange = GetSetting(settings, "InterruptOnChange", _interruptOnChange);         //true or false
                // Parsed as a double, then truncated: "62.9" becomes 62. Unparseable text keeps
                // the current value.
                _startVolume = (int)ParseDouble(GetSetting(settings, "Volume", _startVolume.ToString()), _startVolume);
                _endVolume = (int)ParseDouble(GetSetting(settings, "ResetVolume", _endVolume.ToString()), _endVolume);
                // bool.TryParse yields false on bad input, so a malformed value turns the option
                // off rather than keeping its default.
                bool.TryParse(GetSetting(settings, "ResetOriginalVolume", _resetVolume.ToString()), out _resetVolume);
                bool.TryParse(GetSetting(settings, "DontChangeVolume", _dontChangeVolume.ToString()), out _dontChangeVolume);
            }
        }

        // These voice settings use a 0.0–1.0 scale. Stored as whole numbers (e.g. "50"), so if the
        // value is above 1, divide by 100; otherwise honour the value as-is.
        // Parse by invariant culture first, then by current culture, before falling back to the default.
        private static double ParseFraction(string value, double fallback)
        {
            if (double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double num) ||
                double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out num))
            {
                // "50" becomes 0.5 and "75" becomes 0.75, while "0.8" and "1" are used as they
                // are.
                return num > 1.0 ? num / 100.0 : num;
            }
            return fallback;
        }
        private static double ParseDouble(string value, double fallback)
        {
            if (double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double num) ||
                double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out num))
                return num;
            return fallback;
        }

        private static async Task MainAsync()
        {
            try
            {
                using (client = new HttpClient())
                {
                    request = new HttpRequestMessage(new HttpMethod("GET"), _apiUrl + @"/v1/user");
                    request.Headers.Add(@"xi-api-key", _apiKEY);
                    // Fetches the month's character usage for the count file. A failed status only
                    // skips that file.
                    var charResponse = await client.SendAsync(request);
                    if (charResponse.IsSuccessStatusCode)
                    {
                        dynamic user = JsonConvert.DeserializeObject(await charResponse.Content.ReadAsStringAsync());
                        File.WriteAllText(_charCountFile, $"You have used: " + user.subscription.character_count + @" characters this month");
                    }

                    // "sound" is a label, not a filename — it selects the sound-generation endpoint below.
                    // Check it before the TTS default, otherwise it falls through to text-to-speech and
                    // reads the script aloud instead of generating the effect.
                    if (_voiceID == "sound")
                    {
                        request = new HttpRequestMessage(HttpMethod.Post, _apiUrl + @"/v1/sound-generation");
                        request.Headers.Add(@"xi-api-key", _apiKEY);
                        _lastRequestBody = JsonConvert.SerializeObject(new
                        {
                            text = _text
                        });
                        request.Content = new StringContent(_lastRequestBody, Encoding.UTF8, "application/json");
                    }
                    else
                    {
                        request = new HttpRequestMessage(HttpMethod.Post, _apiUrl + @"/v1/text-to-speech/" + _voiceID);
                        request.Headers.Add(@"xi-api-key", _apiKEY);
                        double stability = ParseFraction(_stability, 0.5);
                        double similarity = ParseFraction(_similarity, 0.75);
                        double style = ParseFraction(_styleExaggeration, 0.0);
                        double speed = ParseDouble(_speed, 1.0);
                        bool speakerBoost = string.Equals(_speakerBoost?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
                        string model = _model?.Trim() ?? "";
                        // v3 is matched exactly, while v4 matches any model ID beginning with
                        // "eleven_v4".
                        bool isV3 = model.Equals("eleven_v3", StringComparison.OrdinalIgnoreCase);
                        bool isV4 = model.StartsWith("eleven_v4", StringComparison.OrdinalIgnoreCase);

                        var voiceSettings = new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "stability", stability },
                            { "similarity_boost", similarity }
                        };
                        // v4 models get no style / use_speaker_boost / speed.
                        if (!isV4)
                        {
                            voiceSettings["style"] = style;
                            voiceSettings["use_speaker_boost"] = speakerBoost;
                            // v3 gets style and speaker boost but no speed.
                            if (!isV3) voiceSettings["speed"] = speed;
                        }

                        var payload = new
                        {
                            text = _text,
                            model_id = _model,
                            voice_settings = voiceSettings
                        };
                        _lastRequestBody = JsonConvert.SerializeObject(payload);

                        request.Content = new StringContent(_lastRequestBody, Encoding.UTF8, "application/json");
                    }
                    var response = await client.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        var buffer = await response.Content.ReadAsByteArrayAsync();
                        // FileMode.Create truncates any existing file of this name.
                        using (FileStream fs = new FileStream(audioFile, FileMode.Create))
                        {
                            fs.Write(buffer, 0, buffer.Length);
                        }
                        // _text has no newlines by now, so each entry stays on one line. The
                        // surrounding newlines leave blank lines, which AddOnIndex passes over.
                        File.AppendAllText(_indexFile, Environment.NewLine + @"1" + ":" + _hash + ":" + _text + Environment.NewLine);//append this to line
                        PlayAudioFile();
                    }
                    else
                    {
                        String _error = Environment.NewLine + $"{DateTime.Now.ToString()}:   ";
                        _error += await response.Content.ReadAsStringAsync();
                        // The API key travels in a header, so it is not part of this logged body.
                        _error = _error + "  |  request body: " + _lastRequestBody;
                        File.AppendAllText(_logFile, _error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Anything the request/deserialisation/IO path throws (e.g. a malformed config value)
                // lands in the log instead of vanishing unhandled.
                String _error = Environment.NewLine + $"{DateTime.Now.ToString()}:   " + ex.Message;
                File.AppendAllText(_logFile, _error);
            }
        }

        public static void PlayAudioFile()
        {
            var enumerator = new MMDeviceEnumerator();
            MMDevice device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
            if (!_dontChangeVolume && device != null)
            {
                AudioEndpointVolume audioEndpointVolume = device.AudioEndpointVolume;
                if (_resetVolume)
                {
                    // With ResetOriginalVolume on, the current level is captured for restoring
                    // afterwards, e.g. 0.42 becomes 42. Otherwise the ResetVolume setting is used.
                    _endVolume = Convert.ToInt32(audioEndpointVolume.MasterVolumeLevelScalar * 100);
                }
                // 75 becomes 0.75 on the endpoint scalar.
                audioEndpointVolume.MasterVolumeLevelScalar = (float)(_startVolume / 100.0);
                if (audioEndpointVolume.Mute)
                {
                    audioEndpointVolume.Mute = false;
                }
            }
            try
            {
                using (var reader = new Mp3FileReader(audioFile))
                using (var output = new WaveOutEvent())
                {
                    output.Init(reader);
                    // The stream plays at full level, so loudness is set only by the endpoint
                    // volume above.
                    output.Volume = 1.0f;
                    output.Play();
                    // Polled in 10 ms slices so a stop request still cuts the clip promptly.
                    while (output.PlaybackState == PlaybackState.Playing)
                    {
                        if (_stopEvent != null)
                        {
                            // WaitOne(10) both paces the loop and checks for a stop. Stop() ends
                            // the loop because the state leaves Playing.
                            if (_stopEvent.WaitOne(10)) output.Stop(); // another run asked us to stop — cut the clip
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(10);
                        }
                    }
                }
            }
            finally
            {
                // Restores the volume even if the MP3 fails to open or play.
                if (device != null && !_dontChangeVolume)
                {
                    device.AudioEndpointVolume.MasterVolumeLevelScalar = (float)(_endVolume / 100.0);
                }
            }
        }

        private static HttpRequestMessage request;
        private static HttpClient client;
    }
}
