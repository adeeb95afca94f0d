using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ArcanumLib.Gui.Controls;
using ArcanumLib.Gui.Map;
using ArcanumLib.Network;
using GameHost;
using LorroTra;
using LorroTra.Client;
using LorroTra.Server;
using LorroTra.Shared;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Xunit;

namespace Games.Tests
{
    public class Part003_LorroTraTests
    {
        // The player joins at block 512000, chunk 16000 on both axes.
        const int C = 16000;
        static long K(int dx, int dz) => ChunkMath.Key(C + dx, C + dz);
        static ClaimsServer Srv(Host h) => h.Sapi.ModLoader.GetModSystem<LorroTraMod>().Server;
        static GuiDialogClaims Window(Host h) => h.Capi.Gui.OpenedGuis.OfType<GuiDialogClaims>().SingleOrDefault();
        static ClaimActionResult Act(Host h, IServerPlayer p, ClaimActionKind kind, string claimId = null, string text = null, string uid = null, int days = 0, params long[] chunks)
        {
            var a = new ClaimAction { Kind = kind, ClaimId = claimId, Text = text, Uid = uid, Days = days };
            a.Chunks.AddRange(chunks);
            return Srv(h).Execute(p, a, out _);
        }
        static string Id(Host h, string name) => Srv(h).View(h.Player, new ClaimViewRequest { CenterX = C, CenterZ = C, Radius = 8 }).Mine.First(m => m.Name == name).Id;
        static LandClaim Claim(Host h, string name) => h.Server.Claims.All.Single(c => c.Description == name);
        static void Click(Host h, string key) { ((ArcanumButton)Window(h).SingleComposer.GetElement(key)).Click(); h.Tick(3); }

        [Fact]
        public void ClaimsWindowOpensOnItsHotkeyAndCreatesAClaimFromTheSelectedChunks()
        {
            var h = Hosts.Start("suplayer");
            h.Execute("key lorrotra");
            h.Tick(3);
            var grid = Window(h).SingleComposer.GetChunkGrid("map");
            Assert.Equal((C, C), (grid.CenterX, grid.CenterZ));
            grid.ClickCell(C, C); grid.ClickCell(C + 1, C);
            h.Tick(1);
            Window(h).SingleComposer.GetArcanumTextInput("newname").SetValue("Home");
            Click(h, "create");
            Assert.Equal(2 * 32 * 32 * 256, Claim(h, "Home").SizeXYZ);
            Assert.Equal("Claimed Home (2 chunks)", Window(h).SingleComposer.GetDynamicText("status").Text);
            Assert.Contains(h.Client.Claims.All, c => c.Description == "Home");
        }
    }
}
