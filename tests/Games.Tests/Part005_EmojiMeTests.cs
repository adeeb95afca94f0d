/*
 * These tests start a game host on a fresh temporary data folder and drive the EmojiMe chat part
 * through it. Each host can be seeded with a client config, one server pack folder named "test",
 * and its images. Tests run chat commands and check the echoed chat line, the "dialog" dump and
 * the log. They also read pixels straight off the chat's rich-text surface, so images the client
 * fetches from the server can be checked once later ticks redraw them. Every test stops its host
 * in a finally block so a failed assertion does not leave it running.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GameHost;
using SkiaSharp;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;
using Xunit;

namespace Games.Tests
{
    public class Part005_EmojiMeTests
    {
        /// <summary>
        /// Asset path of the "party" emoji of a pack with prefix "tp". The server answers with the
        /// pack image under this path, and the client then serves it as an ordinary asset.
        /// </summary>
        const string PartyPath = "emojime:textures/emojis/pack/tp/party.svg";

        // A host whose data folder holds the given client config and one server pack folder "test".
        static Host Start(string config = null, string packJson = null, params (string file, byte[] data)[] images)
        {
            // A GUID in "N" format gives every host its own folder, so tests never see one
            // another's packs or config.
            string data = Path.Combine(Path.GetTempPath(), "emojime-test-" + Guid.NewGuid().ToString("N"));
            string pack = Path.Combine(data, "ModConfig", "emojime", "packs", "test");
            // The pack folder is created even without pack.json, which is how the no-pack.json
            // warning case is produced.
            Directory.CreateDirectory(pack);
            if (packJson != null) File.WriteAllText(Path.Combine(pack, "pack.json"), packJson);
            foreach (var (file, bytes) in images) File.WriteAllBytes(Path.Combine(pack, file), bytes);
            if (config != null) File.WriteAllText(Path.Combine(data, "ModConfig", "emojime.json"), config);
            return Host.Start(data);
        }

        static byte[] Png(int size, SKColor color)
        {
            // The bitmap is unpremultiplied, so the PNG stores the colour exactly as given;
            // premultiplying is left to the code under test.
            using var bmp = new SKBitmap(new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Unpremul));
            bmp.Erase(color);
            using var img = SKImage.FromBitmap(bmp);
            return img.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        }

        // A 1x1 GIF of two frames, 100 ms each: palette entry 0 (green), then entry 1 (white).
        static byte[] TwoFrameGif()
        {
            var gif = new System.Collections.Generic.List<byte>(System.Text.Encoding.ASCII.GetBytes("GIF89a"));
            gif.AddRange(new byte[] { 1, 0, 1, 0, 0x80, 0, 0, 0, 255, 0, 255, 255, 255 });
            gif.AddRange(new byte[] { 0x21, 0xFF, 0x0B }); gif.AddRange(System.Text.Encoding.ASCII.GetBytes("NETSCAPE2.0")); gif.AddRange(new byte[] { 3, 1, 0, 0, 0 });
            foreach (byte lzw in new byte[] { 0x44, 0x4C })
                gif.AddRange(new byte[] { 0x21, 0xF9, 4, 0, 10, 0, 0, 0, 0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, lzw, 1, 0 });
            gif.Add(0x3B);
            return gif.ToArray();
        }

        // The chat window's rich text, found the way the part finds it: through the composer's interactive elements.
        static GuiElementRichtext ChatText(Host host)
        {
            var chat = host.Capi.OpenedGuis.OfType<HudDialogChat>().Single();
            // The composer keeps its elements in a non-public dictionary, read here by reflection;
            // Single makes the test fail if there is not exactly one chat dialog or rich-text
            // element.
            var elements = (System.Collections.IDictionary)typeof(GuiComposer).GetField("interactiveElements", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(chat.Composers["chat"]);
            return elements.Values.OfType<GuiElementRichtext>().Single();
        }

        static IconComponent[] Icons(Host host) => ChatText(host).Components.OfType<IconComponent>().ToArray();

        // The BGRA pixel of the chat surface at the top left of the first icon's box.
        static uint IconPixel(Host host)
        {
            var text = ChatText(host); var box = Icons(host)[0].BoundsPerLine[0];
            // The surface is read as 4 bytes per pixel: a box at X=10, Y=3 on a 400-byte stride
            // gives offset 3*400 + 10*4 = 1240.
            return BitConverter.ToUInt32(text.Surface.Data, (int)box.Y * text.Surface.Stride + (int)box.X * 4);
        }

        static void TickUntil(Host host, Func<bool> done)
        {
            // At most 500 ticks with 10 ms sleeps, about five seconds, and the final assertion
            // fails the test if the condition never became true.
            for (int i = 0; i < 500 && !done(); i++) { host.Tick(); Thread.Sleep(10); }
            Assert.True(done());
        }

        [Fact]
        public void ChatLinesGetEmojiFromSmileysShortcodesAndUnicode()
        {
            var host = Start();
            try
            {
                string output = host.Execute("say hi :) :smile: \U0001F44D");
                Assert.Contains("[Client Chat] Player1: hi <icon path=\"emojime:emojis/1f642.svg\"></icon> <icon path=\"emojime:emojis/1f604.svg\"></icon> <icon path=\"emojime:emojis/1f44d.svg\"></icon>", output);
                // The dialog dump lists each icon component on its own line with a four-space
                // indent, so three matches mean all three emoji became icons.
                Assert.Equal(3, System.Text.RegularExpressions.Regex.Matches(host.Execute("dialog"), @"\n    icon emojime:emojis/").Count);
            }
            finally { host.Stop(); }
        }

        [Fact]
        public void ShortcodeAndSmileyDataComeFromTheAssets()
        {
            var host = Start();
            try
            {
                // The counts come from the registry built out of the asset data, so they change
                // whenever those assets change.
                Assert.Contains("[Client Notification] [EmojiMe] Registry ready: 7 shortcodes, 6 codepoints, 4 smileys", host.Output);
                // A two-codepoint sequence, a shortcode with '+', and the smiley of the same sequence.
                string output = host.Execute("say \u2764\uFE0F :+1: <3");
                Assert.Contains("Player1: <icon path=\"emojime:emojis/2764-fe0f.svg\"></icon> <icon path=\"emojime:emojis/1f44d.svg\"></icon> <icon path=\"emojime:emojis/2764-fe0f.svg\"></icon>", output);
            }
            finally { host.Stop(); }
        }

        [Fact]
        public void ParsingLeavesUnknownCodesWordsAndTagsAlone()
        {
            var host = Start();
            try
            {
                // Unknown shortcode, a smiley running into a word, a shortcode inside a tag, no emoji at all.
                Assert.Contains("[Client Chat] Player1: :nope: :Doc <a href=\":smile:\">x</a>", host.Execute("say :nope: :Doc <a href=\":smile:\">x</a>"));
                Assert.Contains("[Client Chat] Player1: plain text", host.Execute("say plain text"));
                Assert.DoesNotContain("    icon ", host.Execute("dialog"));
                // Shortcodes and smileys match whatever their case.
                Assert.Contains("Player1: <icon path=\"emojime:emojis/1f604.svg\"></icon> <icon path=\"emojime:emojis/1f603.svg\"></icon>", host.Execute("say :SMILE: :d"));
            }
            finally { host.Stop(); }
        }

        [Fact]
        public void ServerPacksReachTheClientAndImagesAreFetchedOnDemand()
        {
            var png = Png(32, new SKColor(0, 255, 0));
            // The pack names a display name, the "tp" prefix and one image, so both :party: and
            // :tp-party: should resolve to it.
            var host = Start(packJson: "{\"name\":\"Test\",\"prefix\":\"tp\",\"emojis\":{\"party\":\"party.png\"}}", images: ("party.png", png));
            try
            {
                Assert.Contains("[Server Notification] [EmojiMe] Loaded pack 'Test' (prefix 'tp') with 1 emoji", host.Output);
                Assert.Contains("[Client Notification] [EmojiMe] Registered shortcodes for 1 custom emoji pack(s) from server", host.Output);
                Assert.Contains("Player1: <icon path=\"emojime:emojis/pack/tp/party.svg\"></icon> <icon path=\"emojime:emojis/pack/tp/party.svg\"></icon>", host.Execute("say :party: :tp-party:"));
                // The chat asked the server for the image while composing; the gzipped reply is now served as the asset.
                Assert.Equal(png, host.Capi.Assets.TryGet(new AssetLocation(PartyPath)).Data);
                // Right after the line is composed, the box is still blank (0) because the fetched
                // image has not been drawn yet.
                Assert.Equal(0u, IconPixel(host));
                // One tick is enough for the chat to redraw with the fetched image, after which
                // the pixel is the pack's opaque green.
                host.Tick();
                Assert.Equal(0xFF00FF00u, IconPixel(host));
            }
            finally { host.Stop(); }
        }

        [Fact]
        public void PackLoadingSkipsBadFoldersMissingImagesAndKeepsBuiltinShortcodes()
        {
            // Three cases in one pack: a file that is absent, a valid image, and bytes that do not
            // decode.
            var host = Start(packJson: "{\"emojis\":{\"ghost\":\"ghost.png\",\"smile\":\"smile.png\",\"blob\":\"blob.png\"}}",
                images: new[] { ("smile.png", Png(8, SKColors.Red)), ("blob.png", System.Text.Encoding.ASCII.GetBytes("not an image")) });
            try
            {
                string log = string.Join("\n", host.Output);
                Assert.Contains("'ghost.png' for :ghost: is missing or not an image, skipped", log);
                Assert.Contains("'blob.png' for :blob: is missing or not an image, skipped", log);
                // No name or prefix: the folder's name stands for both; the built-in :smile: wins the clash.
                Assert.Contains("Loaded pack 'test' (prefix 'test') with 1 emoji", log);
                Assert.Contains("Shortcode :smile: conflicts with existing, use :test-smile: instead", log);
                // :ghost: stays plain text because its image was skipped, while :test-smile:
                // reaches the pack image and :smile: keeps the built-in emoji.
                Assert.Contains("Player1: :ghost: <icon path=\"emojime:emojis/pack/test/smile.svg\"></icon> <icon path=\"emojime:emojis/1f604.svg\"></icon>", host.Execute("say :ghost: :test-smile: :smile:"));
            }
            finally { host.Stop(); }
            // A second host with no pack.json at all, since Start always creates the "test"
            // folder.
            var noConfig = Start();
            try { Assert.Contains("[Server Warning] [EmojiMe] Pack folder 'test' has no pack.json, skipped", noConfig.Output); }
            finally { noConfig.Stop(); }
        }

        [Fact]
        public void AnUnknownPackImageIsRequestedOnceAndRefused()
        {
            var host = Start();
            try
            {
                // A raw icon tag in chat names a pack image the server has not got: the chat asks for it as it draws the icon.
                host.Execute("say <icon path=\"emojime:emojis/pack/zz/none.svg\"></icon>");
                host.Execute("say <icon path=\"emojime:emojis/pack/zz/none.svg\"></icon>");
                // Two ticks give the request time to reach the server and be answered before the
                // log is checked.
                host.Tick(2);
                Assert.Single(host.Output, l => l == "[Server Warning] [EmojiMe] Player1 asked for unknown emoji textures/emojis/pack/zz/none.svg");
                // Other emojime assets are looked up as usual.
                Assert.NotNull(host.Capi.Assets.TryGet(new AssetLocation("emojime:config/smileys.json")));
            }
            finally { host.Stop(); }
        }

        [Fact]
        public void RasterPackImagesAreDecodedResizedAndPremultiplied()
        {
            // A 4-pixel half-transparent colour (alpha 128) shows both the resize and the
            // premultiplication.
            var host = Start(packJson: "{\"prefix\":\"tp\",\"emojis\":{\"party\":\"party.png\"}}", images: ("party.png", Png(4, new SKColor(200, 100, 50, 128))));
            try
            {
                host.Execute("say :party:");
                host.Tick();
                // The 4 px image fills the icon's box on the chat, at half its colour: alpha premultiplied.
                Assert.True(Icons(host)[0].BoundsPerLine[0].Width > 4);
                // The expected value has alpha 0x80 in its top byte and each colour halved: 200 to
                // 100 (0x64), 100 to 50 (0x32), 50 to 25 (0x19).
                Assert.Equal(0x80193264u, IconPixel(host));
            }
            finally { host.Stop(); }
        }

        [Fact]
        public void AnimatedPackImagesPlayTheirFramesInTheChat()
        {
            var host = Start(packJson: "{\"prefix\":\"tp\",\"emojis\":{\"party\":\"party.gif\"}}", images: ("party.gif", TwoFrameGif()));
            try
            {
                host.Execute("say :party:");
                // Animation setup finishes on a later tick, so the test waits for the renderer log
                // line instead of a fixed number of ticks.
                TickUntil(host, () => host.Output.Contains("[Client Notification] [EmojiMe] Animation renderer registered"));
                Assert.Contains("[Client Notification] [EmojiMe] Extracted 2 frames for party", host.Output);
                var seen = new System.Collections.Generic.HashSet<uint>();
                // Eight ticks sample the icon often enough that both frames should appear; the set
                // keeps only distinct pixels, so repeats do not matter.
                for (int i = 0; i < 8; i++) { host.Tick(); seen.Add(IconPixel(host)); }
                // Sorting makes the check independent of which frame was showing first.
                Assert.Equal(new uint[] { 0xFF00FF00u, 0xFFFFFFFFu }, seen.OrderBy(p => p).ToArray());
            }
            finally { host.Stop(); }
        }

        [Fact]
        public void EmojiTakeThePackSizeOrTheConfiguredSize()
        {
            // EmojiSize 500 is over the cap. The pack's maxSize of 24 is below the 64-pixel party
            // image but above the 16-pixel dot.
            var host = Start("{\"EmojiSize\": 500}", "{\"prefix\":\"tp\",\"maxSize\":24,\"emojis\":{\"party\":\"party.png\",\"dot\":\"dot.png\"}}", ("party.png", Png(64, SKColors.Red)), ("dot.png", Png(16, SKColors.Red)));
            try
            {
                // The first line fetches the pack images; the chat, composed again for the next line, sizes them.
                host.Execute("say :smile: :party: :dot:");
                // The second line is needed because only the next compose sizes icons whose images
                // arrived during the first one.
                host.Execute("say :dot:");
                string shown = host.Execute("dialog");
                // The configured size is capped at 128; a pack image takes its own size, at most its pack's max size.
                Assert.Contains("icon emojime:emojis/1f604.svg 128x128", shown);
                Assert.Contains("icon emojime:emojis/pack/tp/party.svg 24x24", shown);
                Assert.Contains("icon emojime:emojis/pack/tp/dot.svg 16x16", shown);
            }
            finally { host.Stop(); }
            var plain = Start();
            try
            {
                plain.Execute("say :smile:");
                // Without a configured size, an emoji is as tall as the chat font's unscaled size.
                int line = (int)CairoFont.WhiteSmallText().UnscaledFontsize;
                Assert.Contains($"icon emojime:emojis/1f604.svg {line}x{line}", plain.Execute("dialog"));
            }
            finally { plain.Stop(); }
        }

        [Fact]
        public void TheClientConfigIsReadAndWrittenBack()
        {
            var host = Start("{\"AutoConvertSmileys\": false}");
            try
            {
                // With smiley conversion off, ":)" stays text while shortcodes still convert.
                Assert.Contains("Player1: :) <icon path=\"emojime:emojis/1f604.svg\"></icon>", host.Execute("say :) :smile:"));
                var saved = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(host.Capi.DataBasePath, "ModConfig", "emojime.json")));
                Assert.False((bool)saved["AutoConvertSmileys"]);
                // The saved file holds all four settings in this order, though only one was given,
                // so missing keys are filled with defaults on save.
                Assert.Equal(new[] { "AutoConvertSmileys", "EmojiSize", "PreloadAnimations", "AnimationMaxFps" }, saved.Properties().Select(p => p.Name));
            }
            finally { host.Stop(); }
        }
    }
}
