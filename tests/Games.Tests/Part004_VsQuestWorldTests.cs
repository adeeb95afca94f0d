using System.Linq;
using GameHost;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Server;
using Xunit;

namespace Games.Tests
{
    /// <summary>004_VsQuest world features: playtime commands, migrations, block-break spawns, guide, altars...</summary>
    public class Part004_VsQuestWorldTests
    {
        static void Rejoin(Host h) => h.OnServer(() => ((ServerEventManager)h.Sapi.EventNative).TriggerPlayerJoin(h.Player));

        [Fact]
        public void SetPlaytimeIsReportedByPlaytime()
        {
            var h = Hosts.Start();
            Assert.Contains("set to 5.00 hours", h.Execute("/avq setplaytime Player1 5"));
            Assert.Contains("Playtime for Player1: 5.00 hours.", h.Execute("/avq playtime"));
            Assert.Contains("Player1: 0.0 h", h.Execute("/avq playtimeweek"));
        }

        [Fact]
        public void PlaytimeCommandsRejectUnknownPlayersAndBadInput()
        {
            var h = Hosts.Start();
            Assert.Contains("Player not found.", h.Execute("/avq playtime nobody"));
            Assert.Contains("Invalid date format", h.Execute("/avq setfirstjoin Player1 2024-06-15"));
            Assert.Contains("not found online", h.Execute("/avq setfirstjoin nobody 15.06.2024"));
            Assert.Contains("set to 15.06.2024", h.Execute("/avq setfirstjoin Player1 15.06.2024"));
        }

        static int Tokens(Host h) => h.Player.InventoryManager.Inventories.Values.Distinct().SelectMany(i => i).Distinct()
            .Where(s => s?.Itemstack?.Collectible?.Code?.ToString() == "brinevan:questtoken").Sum(s => s.StackSize);

        [Fact]
        public void MigrationRunsOncePerPlayerAfterTheQuestIsDone()
        {
            var h = Hosts.Start();
            Rejoin(h);
            Assert.Equal(0, Tokens(h));
            h.Execute("/avq quest start brinevan:wolfhunt");
            h.Execute("/avq quest complete brinevan:wolfhunt");
            int rewarded = Tokens(h);
            Rejoin(h);
            Assert.Equal(rewarded + 5, Tokens(h));
            Assert.True(h.Player.Entity.WatchedAttributes.GetBool("brinevan:quest-migration:wolfhunt-badge"));
            Rejoin(h);
            Assert.Equal(rewarded + 5, Tokens(h));
        }

        [Fact]
        public void BreakingADenBlockSpawnsItsEntityWithoutDrops()
        {
            var h = Hosts.Start();
            h.Execute("place brinevan:wolfden 3 100 3");
            int before = h.Sapi.World.LoadedEntities.Values.Count(e => e.Code?.ToString() == "brinevan:wolf");
            Assert.Contains("A wolf bursts out of the den!", h.Execute("break 3 100 3"));
            Assert.Equal(before + 1, h.Sapi.World.LoadedEntities.Values.Count(e => e.Code?.ToString() == "brinevan:wolf"));
            Assert.DoesNotContain(h.Sapi.World.LoadedEntities.Values, e => e is Vintagestory.API.Common.EntityItem);
        }
            [Fact]
        public void GuidepointsListsTheConfiguredPointsAndTpMovesThePlayerAfterTheCharge()
        {
            var h = Hosts.Start();
            Assert.Contains("hub: Hub", h.Execute("/guidepoints list"));
            Assert.Contains("Guide points reloaded: 2", h.Execute("/guidepoints reload"));
            Assert.Contains("No such guide point.", h.Execute("/guidepoints tp nowhere"));
            h.Execute("/guidepoints tp hub");
            Assert.True(h.Player.Entity.Pos.XYZ.DistanceTo(new Vec3d(200.5, 101, 200.5)) > 1);
            h.Execute("tick 80");
            Assert.True(h.Player.Entity.Pos.XYZ.DistanceTo(new Vec3d(200.5, 101, 200.5)) < 1);
        }

        [Fact]
        public void GuidepointsGuiOpensTheGuideMapOnTheClient()
        {
            var h = Hosts.Start();
            h.Execute("/guidepoints gui");
            Assert.Contains("[dialog opened] GuidePointsGui", h.Execute("tick 2"));
        }

        [Fact]
        public void GuidepointsCheckHonoursQuestGatesAndDistanceForPlainPlayers()
        {
            var h = Hosts.Start("suplayer");
            string check = h.Execute("/guidepoints check");
            Assert.Contains("Hub: available", check);
            Assert.Contains("Den: needs a quest", check);
            h.OnServer(() => h.Player.Entity.TeleportTo(new Vec3d(210, 100, 210)));
            Assert.Contains("Hub: too close", h.Execute("/guidepoints check"));
        }

        static void WearSunhood(Host h, float temperature) => h.OnServer(() =>
        {
            h.Server.Climate.Temperature = temperature;
            var item = h.Sapi.World.GetItem(new AssetLocation("brinevan:sunhood"));
            h.Player.InventoryManager.GetOwnInventory(GlobalConstants.characterInvClassName)[0].Itemstack = new ItemStack(item);
        });

        [Fact]
        public void HeatGearLowersHungerRateInHotAirOnly()
        {
            var h = Hosts.Start();
            WearSunhood(h, 40);
            h.Execute("tick 110");
            Assert.Equal(0.5f, h.Player.Entity.Stats.GetBlended("hungerrate"), 3);
            h.OnServer(() => h.Server.Climate.Temperature = 20);
            h.Execute("tick 110");
            Assert.Equal(1f, h.Player.Entity.Stats.GetBlended("hungerrate"), 3);
        }

        [Fact]
        public void HeatGearSlowsPerishingOfThePlayersFood()
        {
            var h = Hosts.Start();
            WearSunhood(h, 32.5f);
            h.Execute("tick 110");
            var inv = (InventoryBase)h.Player.InventoryManager.GetOwnInventory(GlobalConstants.hotBarInvClassName);
            Assert.Equal(0.75f, inv.GetTransitionSpeedMul(EnumTransitionType.Perish, null), 3);
            Assert.Equal(1f, inv.GetTransitionSpeedMul(EnumTransitionType.Dry, null), 3);
        }
    }
}
