using System.Linq;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using GameHost;
using Xunit;

namespace Games.Tests
{
    /// <summary>The player's screens of 004_VsQuest: vector icons, profile, journal, radial menu, rune case, promo code, quiz.</summary>
    public class Part004_ScreensTests
    {
        /// <summary>Draws the icon on a 64 px surface; returns the pixels that are not transparent and the first opaque pixel.</summary>
        static (int painted, byte[] first) Draw(string code, RGBA color, bool presetSource = false)
        {
            using var surface = new ImageSurface(Format.Argb32, 64, 64);
            using (var ctx = new Context(surface))
            {
                if (presetSource) ctx.SetSourceRGBA(0, 0, 1, 1);
                Assert.True(CustomIconRegistry.TryDraw(code, ctx, 32, 32, 48, color));
            }
            surface.Flush();
            var data = surface.Data;
            var px = Enumerable.Range(0, data.Length / 4).Where(i => data[i * 4 + 3] != 0).ToList();
            var opaque = px.Where(i => data[i * 4 + 3] == 255).ToList();
            return (px.Count, opaque.Count == 0 ? null : data.Skip(opaque[0] * 4).Take(4).ToArray());
        }

        [Fact]
        public void IconKeyIconsDrawOnARealCairoSurfaceUnderEachOfTheirKeys()
        {
            Hosts.Start();
            var (painted, first) = Draw("vsquest:profile-crown", new RGBA(1, 0, 0, 1));
            Assert.True(painted > 50);
            Assert.Equal(new byte[] { 0, 0, 255, 255 }, first);   // BGRA: red
            Assert.True(Draw("encounter:sand-timer", new RGBA(1, 1, 1, 1)).painted > 50);   // third key of the hourglass
            Assert.False(CustomIconRegistry.TryDraw("vsquest:no-such-icon", null, 0, 0, 10, default));
        }

        [Fact]
        public void DefaultColourDrawsAnIconInTheContextsCurrentColour()
        {
            Hosts.Start();
            var (painted, first) = Draw("vsquest:profile-check", default, presetSource: true);
            Assert.True(painted > 20);
            Assert.Equal(new byte[] { 255, 0, 0, 255 }, first);   // BGRA: blue
        }
    }
}
