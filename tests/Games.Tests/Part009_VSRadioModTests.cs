/*
 * Drives the radio block through a headless game host. Each test places a radio three blocks from
 * the player and opens its dialog by using it, then acts through host commands such as click, type
 * and key. A local Station serves the tone MP3, a generated mono WAV and an HTML page, and counts
 * requests per path, so tests can tell when the client tuned in. Results come back from the
 * server's saved tree attributes, the dialog listing, private BERadio fields read by reflection,
 * and OpenAL queries on the radio's source. Streaming runs on a task, so WaitFor ticks the game
 * until a condition holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GameHost;
using OpenTK.Audio.OpenAL;
using RadioStation;
using VSRadioMod.BE;
using VSRadioMod.Decoders;
using VSRadioMod.Gui;
using VSRadioMod.Utils;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Xunit;

namespace Games.Tests
{
    public class Part009_VSRadioModTests
    {
        // The player joins at 512000 110 512000: the radio stands three blocks away.
        const string At = "512000 110 512003";
        /// <summary>
        /// Must name the same block as At. At feeds the place and use commands, while RadioPos is
        /// what the block entity lookups use, so changing one without the other points them at
        /// different blocks.
        /// </summary>
        static readonly BlockPos RadioPos = new BlockPos(512000, 110, 512003);

        /// <summary>
        /// Read once, when the class is first used. A missing stub file fails the static
        /// initializer, so every test in the class fails, not only the MP3 ones.
        /// </summary>
        static readonly byte[] Mp3 = File.ReadAllBytes(Path.Combine(Host.RepositoryRoot(), "stubs/RadioStation/music/tone.mp3"));

        /// <summary>Half a second of a mono 16-bit WAV at 8000 Hz, in its RIFF form.</summary>
        static byte[] MonoWav()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // There are 4000 samples of a sine with peak 8000, stepping 0.2 radians each; 4000
            // samples at 8000 Hz make the half second.
            var samples = Enumerable.Range(0, 4000).Select(i => (short)(8000 * Math.Sin(i / 5.0))).ToArray();
            // The RIFF size counts everything after this field. That is 4 bytes of WAVE, 24 of the
            // fmt chunk and 8 of the data header, which make 36, plus 4000 × 2 = 8000 data bytes,
            // so 8036.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples.Length * 2); w.Write(Encoding.ASCII.GetBytes("WAVE"));
            // The fmt fields are PCM format 1, one channel, 8000 Hz, a byte rate of 8000 × 2 =
            // 16000, block align 2 and 16 bits. DecodersGivePcmInTheStreamsFormat expects 1
            // channel and 8000 Hz to be read back from here.
            w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples.Length * 2);
            foreach (var s in samples) w.Write(s);
            return ms.ToArray();
        }

        /// <summary>A station streaming the tone (by /tone.mp3, and by its mount /tone), a mono WAV (/mono) and a page that is no audio (/page).</summary>
        static Station StartStation()
        {
            // Each call gets a new temporary folder, so two stations never share files.
            string folder = Directory.CreateTempSubdirectory("part009").FullName;
            File.WriteAllBytes(Path.Combine(folder, "tone.mp3"), Mp3);
            File.WriteAllBytes(Path.Combine(folder, "mono.wav"), MonoWav());
            File.WriteAllText(Path.Combine(folder, "page.html"), "<html></html>");
            // Callers hold the station in a using, which ends it when the test returns.
            return Station.Start(folder);
        }

        /// <summary>
        /// Passing a data folder lets the world survive into a later Host.Start on the same folder.
        /// Single throws unless exactly one radio dialog is open after the use.
        /// </summary>
        static (Host host, GuiDialogRadio dialog) OpenRadio(string data = null)
        {
            var host = Host.Start(data);
            host.Execute("place vsradiomod:radio " + At);
            host.Execute("use " + At);
            return (host, host.Capi.Gui.OpenedGuis.OfType<GuiDialogRadio>().Single());
        }

        /// <summary>
        /// Both worlds are cast to GameWorld so that one GetBlockEntity call serves either side.
        /// The result is null once the block entity is unloaded.
        /// </summary>
        static BERadio Radio(Host host, bool client = true) => (BERadio)(client ? (Vintagestory.Common.GameWorld)host.Client : host.Server).GetBlockEntity(RadioPos);
        /// <summary>
        /// Reads a private instance field by name. Renaming the field in BERadio makes GetField
        /// return null, so the test throws at run time, not at compile time.
        /// </summary>
        static T Get<T>(BERadio radio, string field) => (T)typeof(BERadio).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(radio);
        /// <summary>
        /// This is the source id as the client's radio holds it; the tests expect -100 there once
        /// the radio has stopped.
        /// </summary>
        static int Source(Host host) => Get<int>(Radio(host), "SoundSourceId");

        /// <summary>The text of the dialog element with this key, as the host's dialog listing prints it.</summary>
        static string Shown(Host host, string key) => System.Text.RegularExpressions.Regex.Match(host.Execute("dialog"), "\n  " + key + @" \S+ ""(.*?)"" ").Groups[1].Value;

        /// <summary>The client's settings window, opened on its hotkey: the lines typed in it, then closed again.</summary>
        static void ClientSettings(Host host, params string[] lines)
        {
            host.Execute("key VSRadioModConfigGui");
            foreach (var line in lines) host.Execute(line);
            host.Execute("key escape");
        }

        /// <summary>Clicks the button with this text in the row of the named value text, at its place on the screen.</summary>
        static void Click(Host host, GuiDialog dialog, string row, string button)
        {
            // A button is matched to its row by the fixedY of the row's dynamic text. Single fails
            // if a row has no button with that label, or has two.
            double y = dialog.SingleComposer.GetDynamicText(row).Bounds.fixedY;
            var b = dialog.SingleComposer.ElementList.OfType<GuiElementTextButton>().Single(b => b.Text == button && b.Bounds.fixedY == y).Bounds;
            // Clicks the button's centre in render coordinates, so the click goes through the
            // host's normal mouse handling.
            host.Execute($"click {(int)(b.renderX + b.InnerWidth / 2)} {(int)(b.renderY + b.InnerHeight / 2)}");
        }

        /// <summary>
        /// These overloads ignore the dialog and hand the host only the button text or element key.
        /// </summary>
        static void Click(Host host, GuiDialog dialog, string button) => host.Execute("click " + button);
        static void Toggle(Host host, GuiDialog dialog, string key) => host.Execute("click " + key);
        static void Tune(Host host, GuiDialogRadio dialog, string url) => host.Execute("type urlInput " + url);

        /// <summary>Runs the game until the condition holds, for at most the given seconds.</summary>
        static bool WaitFor(Host host, Func<bool> condition, int seconds = 10)
        {
            // Each round ticks the game, checks the condition, then sleeps 50 ms so the streaming
            // task gets time. A last check after the deadline means a condition met during the
            // final sleep still passes.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                host.Tick();
                if (condition()) return true;
                Thread.Sleep(50);
            }
            return condition();
        }

        /// <summary>
        /// These query OpenAL directly, for buffers queued, buffers already played and gain, so the
        /// tests see what the mixer holds rather than what the radio meant to set.
        /// </summary>
        static int Queued(int source) { AL.GetSource(source, ALGetSourcei.BuffersQueued, out int n); return n; }
        static int Processed(int source) { AL.GetSource(source, ALGetSourcei.BuffersProcessed, out int n); return n; }
        static float Gain(int source) { AL.GetSource(source, ALSourcef.Gain, out float g); return g; }

        // What the radio does

        [Fact]
        public void UsingTheRadioOpensItsDialogWithItsSettings()
        {
            var (host, dialog) = OpenRadio();
            Assert.Contains("[dialog opened] GuiDialogRadio", host.Output);
            // A fresh radio shows volume 10, rolloff 100, reference distance 3 and max distance
            // 64.
            Assert.Equal(new[] { "10", "100", "3", "64" }, new[] { "volumeText", "rolloffFactorText", "referenceDistanceText", "maxDistanceText" }.Select(k => Shown(host, k)));
            Assert.Equal("Server: stopped", Shown(host, "serverStatusText"));
        }

        [Fact]
        public void EachDialogSettingReachesTheServerAndIsSentBackToTheClient()
        {
            var (host, dialog) = OpenRadio();
            using var station = StartStation();
            // Traced from the defaults: +++ adds 10 (10 -> 20), --- takes 10 (100 -> 90), + adds 1
            // (3 -> 4) and -- takes 5 (64 -> 59). These are the values asserted below.
            Click(host, dialog, "volumeText", "+++");
            Click(host, dialog, "rolloffFactorText", "---");
            Click(host, dialog, "referenceDistanceText", "+");
            Click(host, dialog, "maxDistanceText", "--");
            Toggle(host, dialog, "forceStereoSwitch");
            Toggle(host, dialog, "autoReconnectSwitch");
            Tune(host, dialog, station.BaseUrl + "/tone.mp3");
            Click(host, dialog, "Play");

            var tree = new TreeAttribute();
            // Reads the server's copy as it would be saved, which shows each click reached the
            // server and not only the dialog.
            Radio(host, client: false).ToTreeAttributes(tree);
            Assert.Equal((20, 90, 4, 59), (tree.GetInt("Volume"), tree.GetInt("RolloffFactor"), tree.GetInt("ReferenceDistance"), tree.GetInt("MaxDistance")));
            Assert.True(tree.GetBool("ForceStereo") && tree.GetBool("AutoReconnect") && tree.GetBool("IsPlaying"));
            Assert.Equal(station.BaseUrl + "/tone.mp3", tree.GetString("StationUrl"));

            Assert.Equal(new[] { "20", "90", "4", "59" }, new[] { "volumeText", "rolloffFactorText", "referenceDistanceText", "maxDistanceText" }.Select(k => Shown(host, k)));
            Assert.Equal("Server: playing", Shown(host, "serverStatusText"));
            Assert.Equal(station.BaseUrl + "/tone.mp3", Get<string>(Radio(host), "StationUrl"));
            AL.GetSource(Source(host), ALSourcef.RolloffFactor, out float rolloff);
            // The rolloff of 90 reaches OpenAL divided by 100, as 0.9.
            Assert.Equal(0.9f, rolloff, 3);

            Click(host, dialog, "Pause");
            Assert.Equal("Server: stopped", Shown(host, "serverStatusText"));
            // Pausing gives the sound source up, and the client's field goes back to -100.
            Assert.Equal(-100, Source(host));
        }

        [Fact]
        public void PlayStreamsTheStationIntoASoundSourceToItsEnd()
        {
            var (host, dialog) = OpenRadio();
            using var station = StartStation();
            Tune(host, dialog, station.BaseUrl + "/tone.mp3");
            Click(host, dialog, "Play");

            // Read once, since nothing here forces a new source during the stream.
            int source = Source(host);
            Assert.True(WaitFor(host, () => Queued(source) > 0));
            Assert.True(WaitFor(host, () => Get<Task>(Radio(host), "StreamerTask").IsCompleted));
            Assert.False(Get<Task>(Radio(host), "StreamerTask").IsFaulted);
            // Once the streamer has finished, every buffer that was queued must also have been
            // played.
            Assert.Equal(Queued(source), Processed(source));
            // A single request shows the stream was read to its end without reconnecting.
            Assert.Equal(1, station.Count("/tone.mp3"));
            Assert.Equal("Client: ok", Shown(host, "clientStatusText"));
            Click(host, dialog, "Pause");
        }

        [Fact]
        public void TheRadioPlaysAtItsVolumeTimesTheClientVolumeAndIsSilentBeyondItsMaxDistance()
        {
            var (host, dialog) = OpenRadio();
            using var station = StartStation();
            Tune(host, dialog, station.BaseUrl + "/tone.mp3");
            Click(host, dialog, "Play");
            int source = Source(host);

            host.Tick(5);
            // Gain is the radio volume / 100 times the client volume / 100, so 10 / 100 × 100 /
            // 100 = 0.10.
            Assert.Equal(0.10f, Gain(source), 3);
            ClientSettings(host, "click ---", "click ---", "click ---", "click ---", "click ---");   // the client's volume 100 -> 50
            host.Tick(5);
            Assert.Equal(0.05f, Gain(source), 3);
            Click(host, dialog, "volumeText", "+++");
            Click(host, dialog, "volumeText", "+++");
            Click(host, dialog, "volumeText", "+++");
            // Three +++ steps lift the radio from 10 to 40, and 40 / 100 × 50 / 100 = 0.20. No
            // tick is needed between the click and the check.
            Assert.Equal(0.20f, Gain(source), 3);

            host.Execute("/tp 512000 110 512073");                // 70 blocks away, beyond the max distance of 64
            host.Tick(5);
            // The gain is exactly zero: past the max distance it is set to 0, not left to the
            // rolloff curve.
            Assert.Equal(0f, Gain(source));
            Click(host, dialog, "Pause");
        }

        [Fact]
        public void APlayingRadioLeftOutOfViewStopsItsStreamAndIsThereAgainWhenThePlayerComesBack()
        {
            var (host, dialog) = OpenRadio();
            using var station = StartStation();
            Tune(host, dialog, station.BaseUrl + "/tone.mp3");
            Toggle(host, dialog, "autoReconnectSwitch");          // it streams until stopped
            Click(host, dialog, "Play");
            var radio = Radio(host);
            Assert.True(WaitFor(host, () => Queued(Source(host)) > 0));

            host.Execute("/tp 512500 110 512000");                // the radio's column leaves the view: the client unloads it
            host.Tick(5);
            // The old BERadio instance outlives the unload. Its finished task and source id of
            // -100 show it stopped the stream on the way out.
            Assert.True(Get<Task>(radio, "StreamerTask").IsCompleted);
            Assert.Equal(-100, Get<int>(radio, "SoundSourceId"));
            Assert.Contains("[dialog closed] GuiDialogRadio", host.Output);
            Assert.Null(Radio(host));
            // Counts the requests so far, so that only a request made after coming back counts.
            int requests = station.Count("/tone.mp3");

            host.Execute("/tp 512000 110 512000");
            host.Tick(5);
            // Coming back builds a new block entity, which finds the saved playing state and
            // requests the stream again without the dialog.
            Assert.NotSame(radio, Radio(host));
            Assert.True(WaitFor(host, () => station.Count("/tone.mp3") > requests));   // sent again as playing: it tunes in again
            // Reopens the dialog and pauses, so the auto-reconnecting stream stops requesting
            // after the test.
            host.Execute("use " + At);
            host.Execute("click Pause");
        }

        [Fact]
        public void TheConfigHotkeyOpensTheClientSettingsAndSavesEachChange()
        {
            // No radio is needed here, because the hotkey alone opens the client settings.
            var host = Hosts.Start();
            host.Execute("key VSRadioModConfigGui");
            var dialog = host.Capi.Gui.OpenedGuis.OfType<GuiDialogRadioModConfig>().Single();
            Click(host, dialog, "volumeText", "---");
            Toggle(host, dialog, "showExceptionsSwitch");

            Assert.Equal("90", Shown(host, "volumeText"));
            // The change is on disk as soon as it is made, with the window still open.
            var saved = host.Capi.LoadModConfig<global::VSRadioMod.ConfigPOCO>("VSRadioMod.json");
            Assert.Equal((90, true), (saved.Volume, saved.ShowExceptions));

            host.Execute("key VSRadioModConfigGui");
            // A second press must not open another settings window, so exactly one open line is
            // logged.
            Assert.Single(host.Output, l => l == "[dialog opened] GuiDialogRadioModConfig");
        }

        [Fact]
        public void ARadioSavedAsPlayingKeepsItsSettingsAndPlaysOnTheNextStart()
        {
            // The test uses a data folder of its own, so the second start reads back only what the
            // first one saved.
            string data = Path.Combine(Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N"));
            var (host, dialog) = OpenRadio(data);
            using var station = StartStation();
            Click(host, dialog, "volumeText", "+");
            Tune(host, dialog, station.BaseUrl + "/tone.mp3");
            Click(host, dialog, "Play");
            Assert.True(WaitFor(host, () => Queued(Source(host)) > 0));

            // This second host starts on the same folder. The first start's request plus the new
            // one make 2.
            host = Host.Start(data);
            Assert.True(WaitFor(host, () => station.Count("/tone.mp3") == 2));   // read back playing: the client tunes in again
            host.Execute("use " + At);
            // Volume 10 + 1 = 11, the URL and the playing state all come back from the save.
            Assert.Equal(("11", station.BaseUrl + "/tone.mp3", "Server: playing"), (Shown(host, "volumeText"), Shown(host, "urlInput"), Shown(host, "serverStatusText")));
            host.Execute("click Pause");
            Assert.Equal("Server: stopped", Shown(host, "serverStatusText"));
        }

        // Rules and error paths

        [Fact]
        public void TheServerClampsEachValueAndKeepsTheReferenceDistanceWithinTheMaxDistance()
        {
            var (host, dialog) = OpenRadio();
            // The dialog sends the shown value plus the step, unchecked: the server clamps it.
            void Press(string row, string button, int times) { for (int i = 0; i < times; i++) Click(host, dialog, row, button); }
            Press("volumeText", "+++", 10);                       // 10 -> 100, then 110 sent
            Press("rolloffFactorText", "---", 11);                // 100 -> 0, then -10 sent
            Press("referenceDistanceText", "+++", 7);             // 3 -> 63, then 73 sent: at most the max distance
            // The dialog shows the server's clamped values, so each clamp travelled back to the
            // client.
            Assert.Equal(new[] { "100", "0", "64" }, new[] { "volumeText", "rolloffFactorText", "referenceDistanceText" }.Select(k => Shown(host, k)));

            Press("maxDistanceText", "+++", 7);                   // 64 -> 124, then 134 sent
            // The 134 that was sent is clamped to the upper bound of 128.
            Assert.Equal("128", Shown(host, "maxDistanceText"));
            Press("maxDistanceText", "---", 7);                   // 128 -> 58: the reference distance follows it down
            Assert.Equal(("58", "58"), (Shown(host, "maxDistanceText"), Shown(host, "referenceDistanceText")));
            // The server's own field agrees, so the lowered reference distance is stored and not
            // only shown.
            Assert.Equal(58, Get<int>(Radio(host, client: false), "ReferenceDistance"));
        }

        [Fact]
        public void PlayIsRefusedWithoutAStationUrl()
        {
            var (host, dialog) = OpenRadio();
            // A single space counts as no URL.
            Tune(host, dialog, " ");
            Click(host, dialog, "Play");
            Assert.False(Get<bool>(Radio(host, client: false), "IsPlaying"));
            Assert.Equal("Server: stopped", Shown(host, "serverStatusText"));
        }

        [Fact]
        public void AStationWithoutExtensionIsDecodedByItsContentType()
        {
            using var station = StartStation();
            // Neither path has a file extension, so the decoder must be chosen from the response.
            // Each path gets its own host and radio.
            foreach (var path in new[] { "/tone", "/mono" })
            {
                var (host, dialog) = OpenRadio();
                Tune(host, dialog, station.BaseUrl + path);
                Click(host, dialog, "Play");
                Assert.True(WaitFor(host, () => Get<Task>(Radio(host), "StreamerTask").IsCompleted), path);
                Assert.False(Get<Task>(Radio(host), "StreamerTask").IsFaulted, path);
                // Queued buffers show the data was decoded, not just downloaded.
                Assert.True(Queued(Source(host)) > 0, path);
                Click(host, dialog, "Pause");
            }
        }

        [Fact]
        public void AStationNoDecoderFitsIsTriedThreeTimesThenReported()
        {
            var (host, dialog) = OpenRadio();
            using var station = StartStation();
            // Exceptions reach chat only with this client setting on, and the message check below
            // relies on it.
            ClientSettings(host, "click showExceptionsSwitch");
            foreach (var path in new[] { "/page", "/nosuch" })   // no audio; a mount the station lacks (404)
            {
                Tune(host, dialog, station.BaseUrl + path);
                Click(host, dialog, "Play");

                Assert.True(WaitFor(host, () => host.Output.Contains($"[chat] Radio exception: [Decoder] No suitable decoder found for: {station.BaseUrl}{path}")), path);
                // Exactly three requests per path show that the tries stop at three.
                Assert.Equal(3, station.Count(path));
                Assert.True(WaitFor(host, () => Shown(host, "clientStatusText") == "Client: error"));
                Click(host, dialog, "Pause");
            }
        }

        [Fact]
        public void AutoReconnectStartsTheStationAgainAfterItEnds()
        {
            var (host, dialog) = OpenRadio();
            using var station = StartStation();
            Tune(host, dialog, station.BaseUrl + "/tone.mp3");
            Toggle(host, dialog, "autoReconnectSwitch");
            Click(host, dialog, "Play");
            // A second request to the same path after the tone ends shows the radio started the
            // station again.
            Assert.True(WaitFor(host, () => station.Count("/tone.mp3") >= 2));
            Click(host, dialog, "Pause");
        }

        [Fact]
        public void SwitchingToStereoWhileStreamingQueuesOnANewSourceWithoutErrors()
        {
            var (host, dialog) = OpenRadio();
            using var station = StartStation();
            Tune(host, dialog, station.BaseUrl + "/tone.mp3");
            Click(host, dialog, "Play");
            int mono = Source(host);
            Assert.True(WaitFor(host, () => Queued(mono) > 0));

            // OpenAL keeps one error flag that GetError returns and clears. This call drops any
            // earlier error, so the check below sees only errors from the switch.
            AL.GetError();
            Toggle(host, dialog, "forceStereoSwitch");
            // A new source id with buffers on it shows the stream moved to a new source instead of
            // queueing stereo data on the mono one.
            Assert.True(WaitFor(host, () => Source(host) != mono && Queued(Source(host)) > 0));
            Assert.True(WaitFor(host, () => Get<Task>(Radio(host), "StreamerTask").IsCompleted));
            Assert.Equal(ALError.NoError, AL.GetError());
            Click(host, dialog, "Pause");
        }

        [Fact]
        public void DecodersGivePcmInTheStreamsFormat()
        {
            using var station = StartStation();
            using var mp3 = new Mp3Decoder();
            // The format check accepts an upper-case extension followed by a query string. The
            // decoders are used here without a game host.
            Assert.True(mp3.CheckFormat(station.BaseUrl + "/tone.MP3?x=1") && mp3.Init(station.BaseUrl + "/tone.mp3"));
            Assert.Equal(2, mp3.WaveFormat.Channels);
            long bytes = 0;
            while (!mp3.StreamEnded) bytes += mp3.ReadFrame().Length;
            // The test counts 4 bytes per frame, two channels of two bytes each, so bytes / 4 /
            // rate is the length in seconds; it must be about one second.
            Assert.InRange(bytes / 4.0 / mp3.WaveFormat.SampleRate, 0.9, 1.2);

            using var wav = new WavDecoder();
            // Init succeeds on the extension-less /mono path.
            Assert.True(wav.Init(station.BaseUrl + "/mono"));
            Assert.Equal((1, 8000), (wav.WaveFormat.Channels, wav.WaveFormat.SampleRate));
            // The first frame read from the WAV is expected to be 2304 bytes long.
            Assert.Equal(2304, wav.ReadFrame().Length);

            using var wrong = new WavDecoder();
            // Given MP3 data, the WAV decoder's Init returns false rather than throwing.
            Assert.False(wrong.Init(station.BaseUrl + "/tone.mp3"));
        }
    }
}
