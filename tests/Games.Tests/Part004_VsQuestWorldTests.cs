using System;
using System.IO;
using System.Linq;
using System.Threading;
using BrineVanWeb;
using VsQuest;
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

        static ServerPlayer JoinSecond(Host h) => h.OnServer(() => h.Server.JoinPlayer("uid-alt", "Alt", "suplayer"));

        [Fact]
        public void DatatransferMergesProgressIntoTheTargetAndMovesTheWebsiteStats()
        {
            using var backend = WebBackend.Start();
            string data = Path.Combine(Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            File.WriteAllText(Path.Combine(data, "ModConfig", "brinevan-db.json"), "{ \"baseUrl\": \"" + backend.BaseUrl + "\" }");
            var h = Host.Start(dataPath: data);
            var alt = JoinSecond(h);
            h.OnServer(() =>
            {
                h.Player.Entity.WatchedAttributes.SetInt("vsquest:points", 5);
                alt.Entity.WatchedAttributes.SetInt("vsquest:points", 3);
                h.Player.ServerData.CustomPlayerData["brinevan:deathcauses"] = "fall=2";
                alt.ServerData.CustomPlayerData["brinevan:deathcauses"] = "fall=1;drown=1";
            });
            var sync = h.Sapi.ModLoader.GetModSystem<QuestSystem>().GetDbSyncService();
            sync.QueuePlaytimeSync(h.Player.PlayerUID, "Player1", 7000);
            Assert.True(sync.Flush().Result);

            Assert.Contains("Run: /avq datatransfer Player1 Alt confirm", h.Execute("/avq datatransfer Player1 Alt"));
            Assert.Equal(5, h.Player.Entity.WatchedAttributes.GetInt("vsquest:points"));
            Assert.Contains("Transferred Player1 -> Alt", h.Execute("/avq datatransfer Player1 Alt confirm"));
            Assert.Equal(8, alt.Entity.WatchedAttributes.GetInt("vsquest:points"));
            Assert.False(h.Player.Entity.WatchedAttributes.HasAttribute("vsquest:points"));
            Assert.Equal("fall=3;drown=1", alt.ServerData.CustomPlayerData["brinevan:deathcauses"]);
            string reply = "";
            for (int i = 0; i < 100 && !reply.Contains("Website DB:"); i++) { Thread.Sleep(20); reply += h.Execute("tick 1"); }
            Assert.Contains("Website DB: transferred.", reply);
            Assert.Equal(7000, backend.GetPlayer("uid-alt").PlaytimeMs);
        }

        [Fact]
        public void DatatransferRefusesUnknownOrSameAccountsAndWaitsForAnOfflineTarget()
        {
            var h = Hosts.Start();
            Assert.Contains("No transfers are waiting.", h.Execute("/avq datatransfer status"));
            Assert.Contains("has never joined", h.Execute("/avq datatransfer nobody Player1 confirm"));
            Assert.Contains("same account", h.Execute("/avq datatransfer Player1 " + h.Player.PlayerUID + " confirm"));
            var alt = JoinSecond(h);
            h.OnServer(() => h.Server.Disconnect(alt, "bye"));
            h.OnServer(() => h.Player.Entity.WatchedAttributes.SetString("brinevan:chatnotify:boss", "off"));
            h.Execute("/avq datatransfer Player1 Alt confirm");
            Assert.Contains("Player1 -> Alt: waiting for Alt to join", h.Execute("/avq datatransfer status"));
            alt = JoinSecond(h);
            Assert.Equal("off", alt.Entity.WatchedAttributes.GetString("brinevan:chatnotify:boss"));
            Assert.Contains("No transfers are waiting.", h.Execute("/avq datatransfer status"));
        }
    }
}
