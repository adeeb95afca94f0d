/*
 * Drives a scripted game host through chat-style commands and checks its replies and the server
 * and client state for world features of the quest mod. The covered features are playtime tools, a
 * one-time quest migration, den blocks, guide points, heat gear, account data transfer, area
 * pickaxes, the rift projector, facing blocks, quest-giver icons, the pocket rift and the gear
 * pouch. Each test starts its own host. A test that needs saved state passes the same data folder
 * to a new Host.Start, which acts as a restart or a later join. Static helpers count items or
 * blocks, put gear on, join a second player named Alt, or read private client state by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BrineVanWeb;
using VsQuest;
using GameHost;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.Server;
using Xunit;

namespace Games.Tests
{
    /// <summary>004_VsQuest world features: playtime commands, migrations, block-break spawns, guide, altars...</summary>
    public class Part004_VsQuestWorldTests
    {
        /// <summary>
        /// Playtime set to 5 hours is read back as the total, while the weekly list still shows 0.0
        /// h, so setplaytime changes the total but not the week's figure.
        /// </summary>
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
            // setfirstjoin takes the date as day.month.year: the dashed form is refused, and the
            // dotted form is stored and echoed back.
            Assert.Contains("Invalid date format", h.Execute("/avq setfirstjoin Player1 2024-06-15"));
            Assert.Contains("not found online", h.Execute("/avq setfirstjoin nobody 15.06.2024"));
            Assert.Contains("set to 15.06.2024", h.Execute("/avq setfirstjoin Player1 15.06.2024"));
        }

        /// <summary>
        /// Sums the stack sizes of every quest-token slot the player can reach. The first Distinct
        /// drops an inventory registered under more than one key, and the second drops a slot
        /// listed twice, so no stack is counted twice.
        /// </summary>
        static int Tokens(Host h) => h.Player.InventoryManager.Inventories.Values.Distinct().SelectMany(i => i).Distinct()
            .Where(s => s?.Itemstack?.Collectible?.Code?.ToString() == "brinevan:questtoken").Sum(s => s.StackSize);

        [Fact]
        public void MigrationRunsOncePerPlayerAfterTheQuestIsDone()
        {
            var h = Hosts.Start();
            Assert.Equal(0, Tokens(h));
            h.Execute("/avq quest start brinevan:wolfhunt");
            h.Execute("/avq quest complete brinevan:wolfhunt");
            // rewarded holds whatever the quest completion itself paid, so the later checks
            // measure only what the migration adds.
            int rewarded = Tokens(h);
            // The next join: the host started again on the same data folder.
            h = Host.Start(dataPath: h.Sapi.DataBasePath);
            // The first restart adds exactly 5 tokens and sets the per-player badge flag on the
            // player entity.
            Assert.Equal(rewarded + 5, Tokens(h));
            Assert.True(h.Player.Entity.WatchedAttributes.GetBool("brinevan:quest-migration:wolfhunt-badge"));
            h = Host.Start(dataPath: h.Sapi.DataBasePath);
            // A second restart leaves the count at rewarded + 5, so the flag keeps the migration
            // from paying out again.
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
            // Dropped items are EntityItem entities. None being loaded shows the den break
            // produced no drops, while the wolf count rising by one shows the spawn.
            Assert.DoesNotContain(h.Sapi.World.LoadedEntities.Values, e => e is Vintagestory.API.Common.EntityItem);
        }
            [Fact]
        public void GuidepointsListsTheConfiguredPointsAndTpMovesThePlayerAfterTheCharge()
        {
            var h = Hosts.Start();
            Assert.Contains("hub: Hub", h.Execute("/guidepoints list"));
            // The reload re-reads the configured points and reports their count, 3 here.
            Assert.Contains("Guide points reloaded: 3", h.Execute("/guidepoints reload"));
            Assert.Contains("No such guide point.", h.Execute("/guidepoints tp nowhere"));
            h.Execute("/guidepoints tp hub");
            // Right after the command the player is still more than a block away from the hub
            // point (200.5, 101, 200.5), because the teleport waits for a charge. After 80 ticks
            // he stands within a block of it.
            Assert.True(h.Player.Entity.Pos.XYZ.DistanceTo(new Vec3d(200.5, 101, 200.5)) > 1);
            h.Execute("tick 80");
            Assert.True(h.Player.Entity.Pos.XYZ.DistanceTo(new Vec3d(200.5, 101, 200.5)) < 1);
        }

        [Fact]
        public void GuidepointsGuiOpensTheGuideMapOnTheClient()
        {
            var h = Hosts.Start();
            h.Execute("/guidepoints gui");
            // The command runs on the server, and the dialog shows up in the host output only
            // after ticks let the client receive the open request.
            Assert.Contains("[dialog opened] GuidePointsGui", h.Execute("tick 2"));
        }

        [Fact]
        public void GuidepointsCheckHonoursQuestGatesForPlainPlayersAndTheDistance()
        {
            var h = Hosts.Start();
            h.Execute("join Walker");
            // Walker is a newly joined second player, so the reply is addressed to him: the hub is
            // open to him, and the den is gated behind a quest.
            string check = h.Execute("as Walker /guidepoints check");
            Assert.Contains("[to Walker] Hub: available", check);
            Assert.Contains("Den: needs a quest", check);
            h.Execute("/tp 210 100 210");
            // From (210, 100, 210) the player is about 13.4 blocks from the hub horizontally (9.5
            // on each axis), and check reports the hub as too close.
            Assert.Contains("Hub: too close", h.Execute("/guidepoints check"));
        }

        // The air at the temperature; the player puts the hood on (the character inventory is the last one inv lists, its slot 0 the head).
        static void WearSunhood(Host h, float temperature)
        {
            // Invariant formatting keeps 32.5 written with a dot whatever the test machine's
            // culture, so the climate command parses it.
            h.Execute(FormattableString.Invariant($"climate {temperature}"));
            h.Execute("hold brinevan:sunhood");
            // The EndsWith check proves that inv left the character inventory selected, so the
            // following put targets it.
            Assert.EndsWith("[inv] character-player1uid (12 slots)", h.Execute("inv"));
            Assert.Contains("character-player1uid 0: brinevan:sunhood x1; hand: empty", h.Execute("put 0"));
        }

        /// <summary>
        /// At 40 degrees the hood halves the blended hunger rate to 0.5, and after the climate
        /// drops to 20 it returns to 1. The stat is read only after 110 ticks each time, so the
        /// gear's effect has time to follow the new climate.
        /// </summary>
        [Fact]
        public void HeatGearLowersHungerRateInHotAirOnly()
        {
            var h = Hosts.Start();
            WearSunhood(h, 40);
            h.Execute("tick 110");
            Assert.Equal(0.5f, h.Player.Entity.Stats.GetBlended("hungerrate"), 3);
            h.Execute("climate 20");
            h.Execute("tick 110");
            Assert.Equal(1f, h.Player.Entity.Stats.GetBlended("hungerrate"), 3);
        }

        [Fact]
        public void HeatGearSlowsPerishingOfThePlayersFood()
        {
            var h = Hosts.Start();
            WearSunhood(h, 32.5f);
            h.Execute("tick 110");
            h.Execute("hold game:bread-spelt 4");
            // Freshly held bread reports 0 h of its 48 h fresh period spent.
            Assert.Contains("0: game:bread-spelt x4 {perish 0h of 48h fresh}", h.Execute("inv"));
            // 10 s are 1/6 of a game hour, of which the bread perishes three quarters.
            h.Execute("tick 200");
            // The expected 0.125 h is 1/6 × 3/4: a sixth of a game hour passed, and the worn hood
            // lets the bread perish at three quarters of the normal rate.
            Assert.Contains("0: game:bread-spelt x4 {perish 0.125h of 48h fresh}", h.Execute("inv"));
        }

        /// <summary>
        /// Joins a player named Alt and fetches him by the uid altuid. The cast gives the tests the
        /// server-side ServerPlayer, whose ServerData and Disconnect they use.
        /// </summary>
        static ServerPlayer JoinSecond(Host h) { h.Execute("join Alt"); return (ServerPlayer)h.Server.PlayerByUid("altuid"); }

        [Fact]
        public void DatatransferMergesProgressIntoTheTargetAndMovesTheWebsiteStats()
        {
            // The local web backend is disposed when the test ends.
            using var backend = WebBackend.Start();
            string data = Path.Combine(Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            // The database config must sit in ModConfig before the host starts. Its baseUrl points
            // the mod's sync service at the local backend.
            File.WriteAllText(Path.Combine(data, "ModConfig", "brinevan-db.json"), "{ \"baseUrl\": \"" + backend.BaseUrl + "\" }");
            var h = Host.Start(dataPath: data);
            var alt = JoinSecond(h);
            // Player1 gets 5 points and fall=2, and Alt gets 3 points and fall=1;drown=1. The
            // merge later adds the death causes per cause: fall 2+1=3 and drown 0+1=1.
            h.OnServer(() =>
            {
                h.Player.Entity.WatchedAttributes.SetInt("vsquest:points", 5);
                alt.Entity.WatchedAttributes.SetInt("vsquest:points", 3);
                h.Player.ServerData.CustomPlayerData["brinevan:deathcauses"] = "fall=2";
                alt.ServerData.CustomPlayerData["brinevan:deathcauses"] = "fall=1;drown=1";
            });
            var sync = h.Sapi.ModLoader.GetModSystem<QuestSystem>().GetDbSyncService();
            sync.QueuePlaytimeSync(h.Player.PlayerUID, "Player1", 7000);
            // Queues 7000 ms of playtime under Player1's uid and waits for Flush to succeed, so
            // the backend holds Player1's record before the transfer has to move it to altuid.
            Assert.True(sync.Flush().Result);

            Assert.Contains("Run: /avq datatransfer Player1 Alt confirm", h.Execute("/avq datatransfer Player1 Alt"));
            // Without confirm the command only answers with the confirm hint and leaves the
            // source's 5 points untouched.
            Assert.Equal(5, h.Player.Entity.WatchedAttributes.GetInt("vsquest:points"));
            Assert.Contains("Transferred Player1 -> Alt", h.Execute("/avq datatransfer Player1 Alt confirm"));
            // The points are merged, then the achievement system recounts them from the unlocked achievements (none here).
            Assert.Equal(0, alt.Entity.WatchedAttributes.GetInt("vsquest:points"));
            // The source's points attribute is removed outright rather than set to zero.
            Assert.False(h.Player.Entity.WatchedAttributes.HasAttribute("vsquest:points"));
            Assert.Equal("fall=3;drown=1", alt.ServerData.CustomPlayerData["brinevan:deathcauses"]);
            string reply = "";
            // The website move finishes asynchronously. The loop polls up to 100 times, sleeping
            // 20 ms and running one tick each time (about 2 s in all), and gathers all output
            // until a Website DB line shows up.
            for (int i = 0; i < 100 && !reply.Contains("Website DB:"); i++) { Thread.Sleep(20); reply += h.Execute("tick 1"); }
            Assert.Contains("Website DB: transferred.", reply);
            Assert.Equal(7000, backend.GetPlayer("altuid").PlaytimeMs);
        }

        [Fact]
        public void DatatransferRefusesUnknownOrSameAccountsAndWaitsForAnOfflineTarget()
        {
            var h = Hosts.Start();
            Assert.Contains("No transfers are waiting.", h.Execute("/avq datatransfer status"));
            Assert.Contains("has never joined", h.Execute("/avq datatransfer nobody Player1 confirm"));
            // Player1's own uid given as the target counts as the same account, so targets are
            // also resolved by uid.
            Assert.Contains("same account", h.Execute("/avq datatransfer Player1 " + h.Player.PlayerUID + " confirm"));
            var alt = JoinSecond(h);
            h.OnServer(() => h.Server.Disconnect(alt, "bye"));
            h.OnServer(() => h.Player.Entity.WatchedAttributes.SetString("brinevan:chatnotify:boss", "off"));
            // Alt is offline when the transfer is confirmed, so it is queued instead of applied.
            // Player1's boss chat-notify setting is set to off first, so its arrival can be
            // checked later.
            h.Execute("/avq datatransfer Player1 Alt confirm");
            Assert.Contains("Player1 -> Alt: waiting for Alt to join", h.Execute("/avq datatransfer status"));
            alt = JoinSecond(h);
            // Alt's rejoin applies the waiting transfer: the off setting arrives on his entity and
            // the queue empties.
            Assert.Equal("off", alt.Entity.WatchedAttributes.GetString("brinevan:chatnotify:boss"));
            Assert.Contains("No transfers are waiting.", h.Execute("/avq datatransfer status"));
        }

        [Fact]
        public void ATransferWaitingForItsTargetOutlastsARestart()
        {
            string data = Path.Combine(Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N"));
            var h = Host.Start(dataPath: data);
            h.Execute("join Carol");
            // Carol joined only under the first start, so here she is known to the server but
            // offline, which is what makes the transfer wait.
            h = Host.Start(dataPath: data);
            h.Execute("join Bob");
            h.Execute("/avq title unlock veteran Bob");
            Assert.Contains("attributes taken, waiting for Carol to join", h.Execute("/avq datatransfer Bob Carol confirm"));

            h = Host.Start(dataPath: data);
            // The third start on the same folder still lists the transfer, so waiting transfers
            // are saved with the world.
            Assert.Contains("Bob -> Carol: waiting for Carol to join", h.Execute("/avq datatransfer status"));
            h.Execute("join Carol");
            Assert.Contains("No transfers are waiting.", h.Execute("/avq datatransfer status"));
            // Once Carol joins, the veteran title unlocked for Bob shows up in the entity 2
            // output.
            Assert.Contains("veteran", h.Execute("entity 2"));
        }

        [Fact]
        public void DatatransferMovesTheActiveQuestsAndTheTargetKeepsHisOwn()
        {
            var h = Hosts.Start();
            h.Execute("join Alt");
            h.Execute("/avq quest start brinevan:trophyhunt");
            h.Execute("/avq quest start brinevan:wolfhunt");
            h.Execute("/avq quest start brinevan:wolfhunt Alt");
            // Player1 runs trophyhunt and wolfhunt, while Alt already runs wolfhunt. Only
            // trophyhunt counts as moved, yet Player1 ends with none, so the duplicate is dropped
            // rather than left with the source. Alt's list keeps his own quest first.
            Assert.Contains("activequests: 1 quests moved", h.Execute("/avq datatransfer Player1 Alt confirm"));
            Assert.Contains("Active: none", h.Execute("/avq quest check Player1"));
            Assert.Contains("Active: brinevan:wolfhunt [0/2], brinevan:trophyhunt [0/2]\n", h.Execute("/avq quest check Alt"));
        }

        [Fact]
        public void AfterATransferTheJournalShowsTheQuestsAtOnce()
        {
            var h = Hosts.Start();
            h.Execute("join Alt");
            h.Execute("/avq quest start brinevan:errand Alt");
            h.Execute("/avq datatransfer Alt Player1 confirm");
            h.Execute("key brinevan:questjournal");
            h.Execute("click 50 115");
            // The journal opened straight after the transfer, and clicked at (50, 115), already
            // shows the errand's walkdistance objective with no extra ticks. Escape closes it, so
            // the next key press opens it fresh.
            Assert.Contains("richtext GuiElementRichtext \"walkdistance: 0/10", h.Execute("dialog"));
            h.Execute("key escape");
            h.Execute("/avq datatransfer Player1 Alt confirm");
            h.Execute("key brinevan:questjournal");
            h.Execute("click 50 115");
            // After the quests go back to Alt, the same click shows no objective text.
            Assert.DoesNotContain("richtext GuiElementRichtext", h.Execute("dialog"));
        }

        /// <summary>
        /// Counts duatstone blocks on the 5×5 floor at y 100, x and z from 8 to 12. Only the code
        /// path is compared, not the domain. StoneFloor fills all 25 positions and then hands the
        /// player the tall pickaxe.
        /// </summary>
        static int Stones(Host h) => h.OnServer(() => Enumerable.Range(0, 5).SelectMany(x => Enumerable.Range(0, 5).Select(z => new BlockPos(8 + x, 100, 8 + z)))
            .Count(p => h.Server.GetBlock(p).Code?.Path == "duatstone"));

        static void StoneFloor(Host h)
        {
            for (int x = 8; x < 13; x++) for (int z = 8; z < 13; z++) h.Execute($"place brinevan:duatstone {x} 100 {z}");
            h.Execute("hold brinevan:tallpickaxe");
        }

        [Fact]
        public void TallPickaxeBreaksASecondBlockAndWearsTwice()
        {
            var h = Hosts.Start();
            StoneFloor(h);
            h.Execute("break 10 100 10");
            // 25 → 23: the hit block and one more are gone.
            Assert.Equal(23, Stones(h));
            var stack = h.Player.InventoryManager.ActiveHotbarSlot.Itemstack;
            // Both broken blocks wear the tool, leaving 98 durability.
            Assert.Equal(98, stack.Collectible.GetRemainingDurability(stack));
        }

        [Fact]
        public void TallPickaxeBreaksOneBlockWhileSneaking()
        {
            var h = Hosts.Start();
            StoneFloor(h);
            h.Execute("keys shift");
            h.Execute("break 10 100 10");
            // With shift held only the hit block breaks: 25 → 24.
            Assert.Equal(24, Stones(h));
        }

        [Fact]
        public void OssuaryPickaxeInAreaModeBreaksTheThreeByThreeAroundTheHit()
        {
            var h = Hosts.Start();
            StoneFloor(h);
            h.Execute("hold brinevan:ossuarypickaxe");
            h.Execute("toolmode 1");
            h.Execute("break 10 100 10");
            // 25 − 9 = 16: the 3×3 centred on (10, 10) spans x and z 9 to 11, fully inside the
            // floor.
            Assert.Equal(16, Stones(h));
        }

        [Fact]
        public void OssuaryPickaxeDullsInsteadOfBreakingAndStopsTheSweep()
        {
            var h = Hosts.Start();
            StoneFloor(h);
            h.Execute("hold brinevan:ossuarypickaxe");
            h.Execute("toolmode 1");
            // The durability is written straight into the stack attributes so the sweep runs out
            // part way through.
            h.OnServer(() => h.Player.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes.SetInt("durability", 4));
            h.Execute("break 10 100 10");
            Assert.Equal(22, Stones(h));
            var stack = h.Player.InventoryManager.ActiveHotbarSlot.Itemstack;
            // Only 3 blocks go (25 → 22) and 1 durability is left (4 − 3 = 1), so the sweep stops
            // before the last point instead of destroying the tool.
            Assert.Equal(1, stack.Collectible.GetRemainingDurability(stack));
            h.Execute("break 8 100 8");
            Assert.Equal(21, Stones(h));
            // At 1 durability a plain break still removes one block (22 → 21), and the stack stays
            // in the hand.
            Assert.NotNull(h.Player.InventoryManager.ActiveHotbarSlot.Itemstack);
        }

        [Fact]
        public void RiftProjectorIsSwitchedByAnAdminAndTakesTheRiftConfigFromTheClient()
        {
            var h = Hosts.Start();
            h.Execute("place brinevan:riftprojector 4 100 4");
            Assert.Contains("Rift projection: off", h.Execute("look 4 100 4"));
            // A new projector reports the default size of 1.5 and colour #6fd0ff.
            Assert.Contains("Rift size 1.5, colour #6fd0ff", h.Execute("look 4 100 4"));
            h.Execute("use 4 100 4");
            Assert.Contains("Rift projection: on", h.Execute("look 4 100 4"));
            var config = new TemporalRiftProjectorConfigData { riftSize = 3, riftColor = "#ff0000", riftOffsetY = 4 };
            // Sends the serialized config from the client to the block entity at (4, 100, 4). The
            // following tick lets the server take the packet before look reads the result.
            h.OnClient(() => ((ICoreClientAPI)h.Capi).Network.SendBlockEntityPacket(new BlockPos(4, 100, 4), BlockEntityTemporalRiftProjector.PacketSaveConfig, SerializerUtil.Serialize(config)));
            h.Execute("tick 1");
            Assert.Contains("Rift size 3, colour #ff0000, 4 blocks up", h.Execute("look 4 100 4"));
        }

        [Fact]
        public void RiftProjectorIgnoresPlainPlayers()
        {
            // Under the suplayer start neither the use nor the config packet changes the
            // projector: it stays off with size 1.5.
            var h = Hosts.Start("suplayer");
            h.Execute("place brinevan:riftprojector 4 100 4");
            h.Execute("use 4 100 4");
            Assert.Contains("Rift projection: off", h.Execute("look 4 100 4"));
            h.OnClient(() => ((ICoreClientAPI)h.Capi).Network.SendBlockEntityPacket(new BlockPos(4, 100, 4), BlockEntityTemporalRiftProjector.PacketSaveConfig, SerializerUtil.Serialize(new TemporalRiftProjectorConfigData { riftSize = 3 })));
            Assert.Contains("Rift size 1.5", h.Execute("look 4 100 4"));
        }

        /// <summary>
        /// Teleports the player to (6.5, 100, z), places the north variant at (6, 100, 6), and
        /// reads the block code actually placed from the look output. The block is then broken, so
        /// the next call finds the position empty.
        /// </summary>
        static string PlaceTotemFrom(Host h, double z)
        {
            h.Execute(FormattableString.Invariant($"/tp 6.5 100 {z}"));
            h.Execute("place brinevan:totem-north 6 100 6");
            string code = System.Text.RegularExpressions.Regex.Match(h.Execute("look 6 100 6"), @"\[block\] brinevan:(\S+)").Groups[1].Value;
            h.Execute("break 6 100 6");
            return code;
        }

        [Fact]
        public void FacePlayerBlockTurnsItsFrontToThePlacingPlayer()
        {
            var h = Hosts.Start();
            // The block centre is at z 6.5. From z 12 the player is on the +Z (south) side and
            // from z 1 on the north side, and each time the placed variant faces him.
            Assert.Equal("totem-south", PlaceTotemFrom(h, 12));
            Assert.Equal("totem-north", PlaceTotemFrom(h, 1));
        }

        /// <summary>The icon the client shows over the entity: (type, count), or null for none.</summary>
        static (QuestGiverIconType, int)? IconOver(Host h, long entityId) => h.OnClient<(QuestGiverIconType, int)?>(() =>
        {
            // clientStates is private, so it is read by reflection and used through the
            // non-generic IDictionary. The type of its entries is reached the same way.
            var states = (System.Collections.IDictionary)typeof(NpcQuestIconSystem).GetField("clientStates", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(h.Capi.ModLoader.GetModSystem<NpcQuestIconSystem>());
            object state = states.Contains(entityId) ? states[entityId] : null;
            // A missing entry gives null. Otherwise the entry's IconType and Count fields are
            // packed into the nullable tuple.
            return state == null ? null : ((QuestGiverIconType, int)?)((QuestGiverIconType)state.GetType().GetField("IconType").GetValue(state), (int)state.GetType().GetField("Count").GetValue(state));
        });

        [Fact]
        public void QuestGiverIconShowsAnOfferedQuestThenTheRunningOne()
        {
            string data = Path.Combine(Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            // Icons are a client setting, so it is written into the config before the host starts.
            File.WriteAllText(Path.Combine(data, "ModConfig", "brinevan-config.json"), "{ \"Client\": { \"NpcQuestIcons\": { \"Enabled\": true } } }");
            var h = Host.Start(dataPath: data);
            h.Execute("/tp 5 100 9");
            // The player stands 4 blocks from the giver, and the 45 ticks let the client receive
            // the giver's icon state.
            long giver = h.Spawn("brinevan:questgiver", new Vec3d(5, 100, 5)).EntityId;
            h.Execute("tick 45");
            Assert.Equal((QuestGiverIconType.QuestAvailable, 1), IconOver(h, giver));
            h.Execute("interact " + giver);
            Assert.Contains("Quest accepted", h.Execute("click accept-brinevan:wolfhunt"));
            Thread.Sleep(1100); // the server answers a player at most once a second of real time
            h.Execute("tick 45");
            // After accepting, the icon turns from one available quest into one active quest.
            Assert.Equal((QuestGiverIconType.QuestActive, 1), IconOver(h, giver));
        }

        [Fact]
        public void QuestGiverIconsStayOffWithoutTheClientSetting()
        {
            var h = Hosts.Start();
            h.Execute("/tp 5 100 9");
            long giver = h.Spawn("brinevan:questgiver", new Vec3d(5, 100, 5)).EntityId;
            h.Execute("tick 45");
            // Without the setting the client keeps no state entry for the giver at all.
            Assert.Null(IconOver(h, giver));
        }

        [Fact]
        public void PocketRiftOpensItsInventoryOnTheClientTakesAClickedStackAndMovesWithADataTransfer()
        {
            var h = Hosts.Start();
            // What the pocket rift item calls once charged in a bag slot (no host line holds right click on a bag slot: Part004_ScreenJobsTests).
            h.OnServer(() => PocketRiftSystem.Server.Open(h.Player, 6));
            Assert.Contains("[dialog opened] PocketRiftDialog", h.Execute("tick 1"));
            h.Execute("hold brinevan:questtoken 3");
            h.Execute("click slots 0");
            // A rift opened with size 6 shows slots 0 to 5, and the three held tokens land in slot
            // 0.
            Assert.Contains("slots GuiElementItemSlotGrid \"slots 0: brinevan:questtoken x3 | 1 | 2 | 3 | 4 | 5\"", h.Execute("dialog"));
            Assert.True(h.Player.InventoryManager.ActiveHotbarSlot.Empty);
            JoinSecond(h);
            Assert.Contains("pocketrift: 1 stacks moved", h.Execute("/avq datatransfer Player1 Alt confirm"));
        }

        [Fact]
        public void ADataTransferLeavesTheRiftStacksTheTargetHasNoRoomForInTheSourceRift()
        {
            var h = Hosts.Start();
            h.OnServer(() => PocketRiftSystem.Server.Open(h.Player, 1));
            h.Execute("tick 1");
            h.Execute("hold brinevan:questtoken 3");
            h.Execute("click slots 0");
            var alt = JoinSecond(h);
            h.OnServer(() =>
            {
                // Both rifts have a single slot, and Alt's is filled with one token, so the target
                // has no free room.
                PocketRiftSystem.Server.Open(alt, 1);
                var slot = alt.InventoryManager.Inventories["cyterexpocketrift-altuid"][0];
                slot.Itemstack = new ItemStack(h.Server.GetItem(new AssetLocation("brinevan:questtoken")), 1);
                // MarkDirty flags the direct change to the slot.
                slot.MarkDirty();
            });
            Assert.Contains("pocketrift: 0 stacks moved", h.Execute("/avq datatransfer Player1 Alt confirm"));
            h.OnServer(() => PocketRiftSystem.Server.Open(h.Player, 1));
            h.Execute("tick 1");
            // The unmoved stack is still in Player1's rift: reopening it shows the three tokens in
            // slot 0.
            Assert.Contains("slots GuiElementItemSlotGrid \"slots 0: brinevan:questtoken x3\"", h.Execute("dialog"));
        }

        [Fact]
        public void GearPouchGivesOnePieceAndEmptiesWithShift()
        {
            var h = Hosts.Start();
            h.Execute("hold brinevan:gearpouch");
            h.Execute("inv hotbar");
            h.Execute("put 1");
            h.Execute("hold brinevan:questtoken 3");
            // Putting the tokens onto the pouch in hotbar slot 1 stores them as pouchcount=3 and
            // empties the hand.
            Assert.Contains("[inv] hotbar-player1uid 1: brinevan:gearpouch x1 {brinevan:pouchcount=3}; hand: empty", h.Execute("put 1"));
            h.Execute("take 1");
            h.Execute("use 20 100 20");
            string one = h.Execute("inv hotbar");
            Assert.Contains("0: brinevan:gearpouch x1 {brinevan:pouchcount=2}", one);
            // A plain use gives one token: the count drops 3 → 2, and hotbar slot 1 holds 1 token.
            Assert.Contains("1: brinevan:questtoken x1", one);
            h.Execute("keys shift");
            h.Execute("use 20 100 20");
            string all = h.Execute("inv hotbar");
            // Carriage returns are removed, so the expected newline matches either line ending.
            // The newline right after x1 shows the emptied pouch carries no attribute block.
            Assert.Contains("0: brinevan:gearpouch x1\n", all.Replace("\r", ""));
            Assert.Contains("1: brinevan:questtoken x3", all);
        }
    }
}
