using System.Linq;
using System.Threading;
using GameHost;
using Xunit;

namespace Games.Tests
{
    public class Part001_PetsTests
    {
        static Host Start()
        {
            var h = Hosts.Start("admin");
            h.Pump();
            return h;
        }

        static string Run(Host h, string line) => string.Join("\n", h.Execute(line).Split('\n').Where(l => l.StartsWith("[chat] ")).Select(l => l.Substring(7)));

        [Fact]
        public void IconsPackAddsItsCodepointsToEmojiMe()
        {
            var h = Start();
            // Before the delayed registration the star is plain text; the pack adds it after 2 s.
            Assert.DoesNotContain("emojis/2605.svg", h.Execute("say a \u2605"));
            h.Tick(45);
            Assert.Contains("[Client Notification] [CyterexIcons] Added 3 custom Unicode codepoints to emojime", h.Output);
            Assert.Contains("Player1: a <icon path=\"emojime:emojis/2605.svg\"></icon>", h.Execute("say a \u2605"));
        }
    }
}
