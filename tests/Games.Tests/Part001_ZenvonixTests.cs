/*
 * Drives the whole mod set through the GameHost test harness: each test starts a host with a
 * server and a client, types chat commands or harness actions into it, and checks the text the
 * host prints, the GUIs it opens, and server or client state read directly or through reflection.
 * Start, StartWith and Site prepare hosts, config files and a local web server; Run narrows a
 * command's output to chat lines; Market and Schematic build world fixtures that several tests
 * share. Tests that reuse a data folder start a second host on it to check what survives a
 * restart. Some tests write static state (alchemy config, the Discord client, an environment
 * variable) and restore it themselves.
 */
using ArcanumLib.Gui.Controls;
using System.Linq;
using CyterexServerMods.Core;
using CyterexServerMods.Modules.Chat.PoliticalChat;
using GameHost;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using Xunit;
using zenvonix.Core;

namespace Games.Tests
{
    public class Part001_ZenvonixTests
    {
        /// <summary>A host with every part loaded: ZenvoNix runs the module loader on both sides.</summary>
        static Host Start(string role = "admin")
        {
            // Pump lets the first queued work of both sides run, so modules are loaded before the
            // test types its first line.
            var h = Hosts.Start(role);
            h.Pump();
            return h;
        }

        /// <summary>A host whose data folder holds the given mod config file, and the other files given (path in the data folder, text).</summary>
        static Host StartWith(string configFile, string json, params (string path, string text)[] files)
        {
            // A fresh folder per call, named by a new GUID, so no test sees another test's configs
            // or saved world.
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gamehost-" + System.Guid.NewGuid().ToString("N"));
            // Prepend puts the config file first, under ModConfig, so the host finds it in the
            // same place as the extra files, whose paths are relative to the data folder too.
            foreach (var (path, text) in files.Prepend((System.IO.Path.Combine("ModConfig", configFile), json)))
            {
                // Each file's own parent folder is created, so nested paths such as
                // Mods/x/assets/... need no setup by the caller.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.Combine(dir, path)));
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, path), text);
            }
            // The host is started directly here, not through Hosts.Start, so no role is given and
            // no Pump is run.
            return Host.Start(dataPath: dir);
        }

        /// <summary>The chat lines the player is sent for one typed line.</summary>
        static string Run(Host h, string line) => string.Join("\n", h.Execute(line).Split('\n').Where(l => l.StartsWith("[chat] ")).Select(l => l.Substring(7)));

        [Fact]
        public void PlayerSizeSetsAndReadsTheWatchedSize()
        {
            // Reading, then setting, then rejecting: 5.1 lies above the 0.1 to 5 range, and an
            // unknown name is refused before any size check.
            var h = Start();
            Assert.Equal("Player1's size is 1", Run(h, "/playersize Player1"));
            Assert.Equal("Player1's size set to 2.5 (no player model mod to show it)", Run(h, "/playersize Player1 2.5"));
            // The new size is put on the entity itself, so the host's entity dump shows it as
            // entitySize.
            Assert.Contains("entitySize: 2.5", h.Execute("entity " + h.Player.Entity.EntityId));
            Assert.Equal("Size must be between 0.1 and 5", Run(h, "/playersize Player1 5.1"));
            Assert.Equal("Player Nobody is not online", Run(h, "/playersize Nobody 2"));
        }

        [Fact]
        public void CombatJoinsForGoodAndAdminRemoves()
        {
            // A named data folder is kept so that the second host can open the same world save.
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gamehost-" + System.Guid.NewGuid().ToString("N"));
            var h = Host.Start(dataPath: data);
            // A bare /combat only asks for confirmation; "/combat yes" is what makes the player
            // join.
            Assert.StartsWith("Joining political combat", Run(h, "/combat"));
            Assert.Equal("You joined political combat.", Run(h, "/combat yes"));
            // Both the participant and the political flags are set by one join.
            Assert.True(PoliticalApi.IsPoliticalParticipant("player1uid") && PoliticalApi.IsPlayerPolitical("player1uid"));
            h = Host.Start(dataPath: data);   // kept with the world's save
            // After the restart the join is permanent, so a bare /combat now reports that leaving
            // is impossible instead of asking again.
            Assert.Equal("You joined for good and cannot leave political combat.", Run(h, "/combat"));
            Assert.Equal("You already take part in political combat.", Run(h, "/combat yes"));
            // The admin form can remove even a permanent member; the second "off" finds nobody to
            // remove.
            Assert.Equal("Player1 removed from political combat", Run(h, "/combat admin Player1 off"));
            Assert.Equal("Player1 does not take part in political combat", Run(h, "/combat admin Player1 off"));
            // An unknown verb gets the usage text; the listed words differ from the "off" accepted
            // above.
            Assert.Equal("Usage: /combat admin <player> enable|disable|permanent", Run(h, "/combat admin Player1 maybe"));
        }

        [Fact]
        public void CombatChatTabComesRightAfterGeneralChat()
        {
            var h = Start();
            // A group chat is made first so the test can see where the political tab lands among
            // several tabs.
            h.Execute("/gcreate Crew");
            h.Execute("/combat yes");
            // The combat tab is inserted directly after General, ahead of the group created
            // earlier.
            Assert.Contains("tabs GuiElementHorizontalTabs \"General | Politics | Crew\"", h.Execute("dialog"));
        }

        [Fact]
        public void HitsBetweenPlayersLandOnlyWhenBothTakePartInCombat()
        {
            var h = Start();
            // The second player's entity id is read from the harness's join line with a regex,
            // since the test needs it to aim hits.
            string other = System.Text.RegularExpressions.Regex.Match(h.Execute("join Player2"), @"\[host\] Player2 joined as entity (\d+)").Groups[1].Value;
            long own = h.Player.Entity.EntityId;
            h.Execute("/combat yes");
            // "as Player2" runs the command as the other player; replies to them carry the "[to
            // Player2]" prefix.
            Assert.Contains("[to Player2] You joined political combat.", h.Execute("as Player2 /combat yes"));
            h.Execute("hit " + other);
            // With both in combat the hit lands and takes half a point of health.
            Assert.Contains("health 19.5/20", h.Execute("entity " + other));
            h.Execute("/combat admin Player2 off");
            // Once Player2 is removed, a hit on them is refused with a red message to the
            // attacker.
            Assert.Equal("<font color=\"#E74C3C\">This player does not take part in combat.</font>", Run(h, "hit " + other));
            // The refusal also works the other way: the non-member cannot hit a member.
            Assert.Contains("[to Player2] <font color=\"#E74C3C\">You do not take part in combat (/combat).</font>", h.Execute("as Player2 hit " + own));
            // Neither refused hit changed health: Player2 stays at 19.5 from the first hit,
            // Player1 is untouched.
            Assert.Contains("health 19.5/20", h.Execute("entity " + other));
            Assert.Contains("health 20/20", h.Execute("entity " + own));
        }

        [Fact]
        public void StormVoteYesSkipsTheStormEarly()
        {
            var h = Start();
            // The temporal stability system owns the storm schedule; the test reads its StormData
            // before and after the vote.
            var stability = h.Sapi.ModLoader.GetModSystem<SystemTemporalStability>();
            // Voting with nothing running is answered, not ignored.
            Assert.Equal("There is no storm vote running", Run(h, "/yes"));
            // The number is the delay before the storm; starting the vote also opens the vote HUD
            // on the client.
            string started = h.Execute("/stormvote start 15");
            Assert.Contains("Storm vote started; the storm comes in", started);
            Assert.True(started.Contains("[dialog opened] TemporalStormVoteHud"), started);
            double scheduled = stability.StormData.nextStormTotalDays;
            // Only one vote runs at a time, so a second start is refused.
            Assert.Equal("A storm vote is already running", Run(h, "/stormvote start 5"));

            string voted = h.Execute("/yes");
            // With one online player a single yes decides the vote at once.
            Assert.True(voted.Contains("The storm is skipped (1 yes, 0 no)"), voted);
            // Skipping moves the next storm more than a day past the time it had before the vote.
            Assert.True(stability.StormData.nextStormTotalDays > scheduled + 1);
            // The Discord service is read from the mod's service registry and cast to the bot
            // class so its Sent list can be checked.
            var discord = (CyterexServerMods.Modules.Discord.Bot.DiscordBotService)ModServices.Get<CyterexServerMods.Modules.Discord.Bot.IDiscordService>();
            Assert.Contains("The temporal storm was skipped (1 yes, 0 no)", discord.Sent);
        }

        [Fact]
        public void StormComingIntoTheWarningWindowOpensTheVoteAndNoKeepsIt()
        {
            // Storms every 0.1 days: the first storm ends after 0.1 days (2880 ticks), the next is then within the warning window.
            var h = StartWith("cyterex-patches.json", "{\"TemporalStormBalance\": {\"FrequencyDays\": 0.1, \"FrequencyVariance\": 0}}");
            var stability = h.Sapi.ModLoader.GetModSystem<SystemTemporalStability>();
            // 2950 ticks go past the 2880 that end the first storm, so the next one, 0.1 days
            // away, is already inside the warning window and the vote opens by itself.
            string ticked = h.Execute("tick 2950");
            Assert.True(ticked.Contains("[dialog opened] TemporalStormVoteHud"), ticked);
            double scheduled = stability.StormData.nextStormTotalDays;
            // A no vote lets the storm come; the schedule stays exactly as it was.
            Assert.Contains("The storm comes (1 no, 0 yes)", Run(h, "/no"));
            Assert.Equal(scheduled, stability.StormData.nextStormTotalDays);
            // A delay of zero is rejected, so a vote can never schedule a storm for right now.
            Assert.Equal("The delay must be above 0 minutes", Run(h, "/stormvote start 0"));
        }

        [Fact]
        public void StormScheduledByTheVoteStaysOverARestartWhoseVoteOpensAgain()
        {
            string data = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gamehost-" + System.Guid.NewGuid().ToString("N"));
            var h = Host.Start(dataPath: data);
            // A vote started with a 5-minute delay writes a storm time into the world's save.
            h.Execute("/stormvote start 5");
            double scheduled = h.Sapi.ModLoader.GetModSystem<SystemTemporalStability>().StormData.nextStormTotalDays;
            h = Host.Start(dataPath: data);   // the schedule is kept with the world's save
            // On the restarted host the vote HUD reopens within 100 ticks, because the storm is
            // still close.
            Assert.Contains("[dialog opened] TemporalStormVoteHud", h.Execute("tick 100"));
            // The restart keeps the storm time the vote set; it is not rescheduled.
            Assert.Equal(scheduled, h.Sapi.ModLoader.GetModSystem<SystemTemporalStability>().StormData.nextStormTotalDays);
        }

        [Fact]
        public void ModulesLoadOnBothSidesWithoutErrorAndQuitRemovesTheirPatches()
        {
            // Hosts.Start without Pump, because the log of module loading is read from its very
            // start.
            var h = Hosts.Start();
            string log = h.OutputSince(0);
            // The whole log is passed as the message so a failure shows which module broke.
            Assert.True(!log.Contains("Failed to load module") && !log.Contains("[ZenvoNix] CRITICAL") && !log.Contains("Failed to register"), log);
            Assert.Contains("[ModuleLoader] Loaded module: TemporalStormVote", log);
            Assert.Contains("[ZenvoNix] Registered BlockBountyBoard + BlockEntityBountyBoard", log);
            var method = AccessTools.Method(typeof(EntityBehaviorHealth), "OnEntityReceiveDamage");
            // The damage prefix is checked by its method name among all Harmony prefixes on
            // EntityBehaviorHealth.OnEntityReceiveDamage.
            Assert.Contains(Harmony.GetPatchInfo(method).Prefixes, p => p.PatchMethod.Name == "OnEntityReceiveDamagePrefix");
            h.Stop();   // the host's quit
            // GetPatchInfo gives null once no patch is left on the method, so an empty collection
            // stands in for that case and the check still runs.
            Assert.DoesNotContain(Harmony.GetPatchInfo(method)?.Prefixes ?? new System.Collections.ObjectModel.ReadOnlyCollection<Patch>(new Patch[0]), p => p.PatchMethod.Name == "OnEntityReceiveDamagePrefix");
        }

        [Fact]
        public void StackScanFindsAndClearsADeepAttributeTree()
        {
            var h = Start();
            // A clean start must report that no suspicious stacks were found.
            Assert.Contains("Подозрительных стаков не найдено.", Run(h, "/alstackscan"));
            h.Execute("hold game:hammer-iron");
            var stack = h.Player.InventoryManager.ActiveHotbarSlot.Itemstack;
            ITreeAttribute tree = stack.Attributes;
            // Thirty nested trees, each under the key "n", give the hammer's attributes a depth of
            // 30 with one string leaf at the bottom.
            for (int d = 0; d < 30; d++) tree = tree.GetOrAddTreeAttribute("n");
            tree.SetString("leaf", "x");

            // The "fix" argument clears the flagged stack's attributes as well as reporting them.
            string report = Run(h, "/alstackscan Player1 fix");
            Assert.Contains("game:hammer-iron", report);
            Assert.Contains("depth=", report);
            // Clearing empties the top-level attribute tree of the same stack object the test
            // holds.
            Assert.Equal(0, stack.Attributes.Count);
            // A name that is not online is answered with the offline message.
            Assert.Contains("не в сети", Run(h, "/alstackscan Nobody"));
        }

        [Fact]
        public void WarningShowsTheWarnCardsOnTheWarnedPlayersClient()
        {
            // The warnings the maker's server library holds come from its config; it issues each once the warn HUD listens and its player is online.
            var h = StartWith("cyterexservermods.json", "{\"Warnings\": ["
                + "{\"TargetPlayerUid\": \"player1uid\", \"Action\": \"mute\", \"DurationMinutes\": 90, \"EffectiveHeat\": 4, \"Reason\": \"spam\"}]}");
            // Thirty ticks give the warn HUD time to register and the warning time to be sent.
            string log = h.Execute("tick 30");
            Assert.Contains("[dialog opened] WarnImageOverlay", log);
            // Exactly one warn HUD line, so the warning is shown once and not once per retry.
            Assert.Single(log.Split('\n'), l => l == "[dialog opened] WarnHudOverlay");
            var card = (zenvonix.Modules.Warn.WarnHudOverlay)h.Capi.Gui.OpenedGuis.Single(g => g is zenvonix.Modules.Warn.WarnHudOverlay);
            // The packet sits in TransientOverlay's private _data field, read by reflection since
            // the overlay exposes no getter.
            var packet = (zenvonix.Modules.Warn.WarnHudPacket)typeof(ArcanumLib.Gui.Hud.TransientOverlay<zenvonix.Modules.Warn.WarnHudPacket>).GetField("_data", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(card);
            // 90 minutes come out as "1 h 30 min": one whole hour and the 30 minutes left over.
            Assert.Equal("Muted for 1 h 30 min", packet.Action);
            Assert.Equal("#FF9F43", packet.AccentColorHex);
            // The card is transient and is gone after 240 more ticks.
            h.Execute("tick 240");
            Assert.DoesNotContain(h.Capi.Gui.OpenedGuis, g => g is zenvonix.Modules.Warn.WarnHudOverlay);
            // A warning of a player who is offline (the file's wait for theirs, so the library's notifier issues it) reaches nobody.
            var notifier = (CyterexServerMods.Modules.Warn.WarnClientNotifications)ModServices.Get<CyterexServerMods.Modules.Warn.IWarnClientNotifications>();
            // Issue is run on the server thread; the target has never joined, so nothing reaches
            // any client.
            h.OnServer(() => notifier.Issue(new CyterexServerMods.Modules.Warn.WarningIssuedData { TargetPlayerUid = "player2uid", Action = "mute", DurationMinutes = 5 }));
            Assert.DoesNotContain("WarnHudOverlay", h.Execute("tick 30"));
        }

        [Fact]
        public void SoilTickWithoutGrassIsSkippedInsteadOfFailing()
        {
            var h = Start();
            // A soil block made in code, so its tick can be called with any argument, including
            // ones the game would not pass.
            var soil = new BlockSoil { Code = new AssetLocation("game:soil-medium-none") };
            var grass = h.Server.GetBlock(new AssetLocation("game:planks-oak-we"));
            var pos = new Vintagestory.API.MathTools.BlockPos(5, 100, 5);
            int from = h.Output.Count;
            // Both a null tick and a GrassTick without Grass must be skipped and logged rather
            // than throw.
            soil.OnServerGameTick(h.Server, pos, null);
            soil.OnServerGameTick(h.Server, pos, new GrassTick());
            // OutputSince(from) limits the check to lines printed by these two calls.
            Assert.Contains("[SoilTickSafety] Skipped BlockSoil.OnServerGameTick at", h.OutputSince(from));
            // With Grass set the tick goes through and places that block at the position.
            soil.OnServerGameTick(h.Server, pos, new GrassTick { Grass = grass });
            Assert.Equal(grass.BlockId, h.Server.GetBlock(pos).BlockId);
        }

        [Fact]
        public void ServerSetNameKeepsTheNameInTheNametagTree()
        {
            var h = Start();
            var entity = h.Player.Entity;
            // SetName on the server must also put the name into the watched nametag tree.
            entity.SetName("Renamed");
            // Exactly one prefix on EntityPlayer.SetName, so the patch is not applied twice.
            Assert.Single(Harmony.GetPatchInfo(typeof(EntityPlayer).GetMethod("SetName")).Prefixes);
            Assert.Equal("Renamed", entity.WatchedAttributes.GetTreeAttribute("nametag").GetString("name"));
        }

        [Fact]
        public void EyePositionOfADeadPlayerStaysFiniteAndIsRebuiltWhenNot()
        {
            var h = Start();
            var entity = h.Player.Entity;
            // The entity is marked dead so the eye position code takes its dead branch.
            entity.Alive = false;
            entity.updateLocalEyePos();
            // secondsDead is private and is read by reflection after one update; it must be 0.1.
            Assert.Equal(0.1f, (float)typeof(EntityPlayer).GetField("secondsDead", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(entity));
            // A NaN eye position stands for a broken state; the next eye height update must
            // rebuild it.
            entity.LocalEyePos.Set(double.NaN, double.NaN, 0);
            entity.updateEyeHeight(0.05f);
            // The rebuilt position is straight above the feet at height 1.7.
            Assert.Equal(new Vintagestory.API.MathTools.Vec3d(0, 1.7, 0), entity.LocalEyePos);
        }

        [Fact]
        public void EidolonDropsOfAMissingStageAreEmptyInsteadOfACrash()
        {
            var h = Start();
            var eidolon = new EntityEidolon();
            // Initialized with no properties, so the entity has no drop table for the stage set
            // next.
            eidolon.Initialize(null, h.Sapi, 0);
            eidolon.WatchedAttributes.SetInt("stage", 2);
            int from = h.Output.Count;
            // Asking for drops of a stage with no table gives an empty list instead of an
            // exception, and the caught exception is logged.
            Assert.Empty(eidolon.GetDrops(h.Server, new Vintagestory.API.MathTools.BlockPos(0, 0, 0), null));
            Assert.Contains("Caught exception in EntityEidolon.GetDrops", h.OutputSince(from));
        }

        /// <summary>The claim "Market" of the player's chunk and the next, made in the claims window (its map's middle is the player's chunk),
        /// and the trade arena's anchor placed in it.</summary>
        static Host Market(Host h)
        {
            // The key opens the claims window; the two clicks pick the player's chunk and the one
            // beside it, then the claim is named and created.
            foreach (var line in new[] { "key lorrotra", "tick 3", "click 308 322", "click 324 322", "tick 1", "type newname Market", "click create", "tick 3" }) h.Execute(line);
            // The claim list proves two chunks went into one claim named Market.
            Assert.Contains("0: Market (2 chunks)", h.Execute("/land list"));
            h.Execute("key escape");
            // The anchor is placed at 512000 110 512000, inside the claim; placing it starts the
            // region's auction.
            h.Execute("place tradearena:trade_arena 512000 110 512000");
            return h;
        }

        [Fact]
        public void TradeArenaAnchorOpensAnAuctionAndTheBrokerWindowTakesABid()
        {
            var h = Market(Start());
            // GetRegionInfo is keyed by the claim's name.
            var market = zenvonix.Modules.TradeArena.TradeArenaService.GetRegionInfo("Market");
            Assert.True(market.AuctionActive);
            Assert.Equal(10, market.StartPriceRustyGears);

            // Using the anchor block opens the broker window on the client.
            Assert.Contains("[dialog opened] GuiDialogTradeArena", h.Execute("use 512000 110 512000") + h.Execute("tick 2"));
            h.Execute("hold game:gear-rusty 15");
            h.Execute("type bid 9");
            // A bid of 9 is below the start price of 10 and is refused with the minimum in the
            // message.
            Assert.Contains("The bid must be at least 10 rusty gears.", h.Execute("click Bid") + h.Execute("tick 2"));
            h.Execute("type bid 12");
            // 12 is accepted; the window reports success through its "tradearena-ok" message.
            Assert.Contains("[error tradearena-ok] Done.", h.Execute("click Bid") + h.Execute("tick 2"));
            Assert.Equal(12, zenvonix.Modules.TradeArena.TradeArenaService.GetRegionInfo("Market").TopBidRustyGears);
            // The 12 gears are taken from the 15 held, leaving 3 in hotbar slot 0.
            Assert.Contains("0: game:gear-rusty x3", h.Execute("inv"));

            h.Execute("break 512000 110 512000");
            // Breaking the anchor removes the region, so the lookup gives null.
            Assert.Null(zenvonix.Modules.TradeArena.TradeArenaService.GetRegionInfo("Market"));
            h.Stop();
        }

        [Fact]
        public void TradeArenaAuctionEndsAfterItsGameDaysAndTheRentWarnsBeforeItRunsOut()
        {
            var h = Market(Start());
            // The desk quest's braziers run trade arena actions when used; here the one at x 8
            // places a bid.
            h.Execute("/avq quest start zenvonix:tradearena");
            h.Execute("place brinevan:brazier-unlit 8 100 5");
            h.Execute("hold game:gear-rusty 12");
            // The player holds 12 gears, so the brazier's bid takes 12.
            Assert.Contains("Bid accepted.", h.Execute("use 8 100 5") + h.Execute("tick 1"));
            // The auction runs a game month (9 days): the game's time command moves the calendar on, the 5 s scan sees it.
            Assert.DoesNotContain("You won", h.Execute("/time add 200") + h.Execute("tick 100"));
            // 16 more hours make 216, and the next scan of the region ends the auction in the
            // bidder's favour.
            Assert.Contains("You won the auction for Market", h.Execute("/time add 16") + h.Execute("tick 100"));
            // The win rents it for a year (108 days); the warnings begin two game months (18 days) before the end.
            Assert.DoesNotContain("Your rent of Market ends", h.Execute("/time add 2100") + h.Execute("tick 100"));
            // 60 more hours reach hour 2376, exactly 18 days before the end.
            Assert.Contains("Your rent of Market ends in 18 days.", h.Execute("/time add 60") + h.Execute("tick 100"));
            // 432 more hours reach hour 2808, where the rent runs out.
            h.Execute("/time add 432");
            h.Execute("tick 100");
            // The end of the rent is told at the tenant's next login.
            Assert.Contains("Your rent of Market has expired.", Host.Start(dataPath: h.Sapi.DataBasePath).OutputSince(0));
        }

        [Fact]
        public void TradeArenaWindowExtendsTheWonRentByAYearAtTheStartPrice()
        {
            var h = Market(Start());
            // Bid 12 through the window, then 216 hours pass so the auction's 9 days are over.
            foreach (var line in new[] { "use 512000 110 512000", "tick 2", "hold game:gear-rusty 12", "type bid 12", "click Bid", "tick 2", "/time add 216" }) h.Execute(line);
            Assert.Contains("You won the auction for Market", h.Execute("tick 100"));
            // 10 gears are held for the extension; the click at 337 65 selects the won region in
            // the window.
            foreach (var line in new[] { "hold game:gear-rusty 10", "use 512000 110 512000", "tick 2", "click 337 65" }) h.Execute(line);
            // Extending costs the start price of 10 and adds one year.
            Assert.Contains("[error tradearena-ok] Done.", h.Execute("click Extend") + h.Execute("tick 2"));
            // Two paid years of 108 days each give 216 days left.
            Assert.Contains("Market: rented, 216 days left, 2 years paid", h.Execute("dialog"));
            // All gears are spent: 12 on the bid and 10 on the extension.
            Assert.DoesNotContain("gear-rusty", h.Execute("inv"));
        }

        [Fact]
        public void TradeArenaWinnerSetsTheRentTermAndExtendsItByTheDeskQuestsActionStrings()
        {
            var h = Market(Start());
            h.Execute("/avq quest start zenvonix:tradearena");
            // Five braziers, one per action the quest ties to its x position: 6, 8, 9, 10 and 11.
            foreach (int x in new[] { 6, 8, 9, 10, 11 }) h.Execute($"place brinevan:brazier-unlit {x} 100 5");
            // 32 gears cover a 12 bid, one extra year of the term at 10 and one extension at 10.
            h.Execute("hold game:gear-rusty 32");
            h.Execute("use 8 100 5");
            Assert.Contains("You won the auction for Market", h.Execute("/time add 216") + h.Execute("tick 100"));
            // A term is 1 to 5 years; each year past the won one costs the start price (10).
            Assert.Contains("The rent term could not be set.", h.Execute("use 10 100 5") + h.Execute("tick 1"));
            // A two-year term costs one extra year at 10 gears.
            Assert.Contains("You rent Market for 2 year(s).", h.Execute("use 9 100 5") + h.Execute("tick 1"));
            // The extension adds a third year for another 10.
            Assert.Contains("Rent extended.", h.Execute("use 11 100 5") + h.Execute("tick 1"));
            // Three years of 108 days give 324 days left.
            Assert.Contains("Market: rented by Player1, 324 days left, 3 years paid", h.Execute("use 6 100 5") + h.Execute("tick 1"));
            Assert.DoesNotContain("gear-rusty", h.Execute("inv"));
        }

        [Fact]
        public void TradeArenaPaysAnOutbidOfflineBiddersGearsOnHisNextLogin()
        {
            var h = Market(Start());
            h.Execute("join Player2");
            // Player2 gets the gears and the quest so they can bid through the brazier.
            h.Execute("/giveitem game:gear-rusty 12 Player2");
            h.Execute("/avq quest start zenvonix:tradearena Player2");
            h.Execute("place brinevan:brazier-unlit 8 100 5");
            // Player2's bid takes all 12 of their gears.
            Assert.Contains("[to Player2] <font color=\"#f2c94c\">[Trade Arena] Bid accepted.", h.Execute("as Player2 use 8 100 5"));
            Assert.DoesNotContain("gear-rusty", h.Execute("as Player2 inv"));
            // Restarting on the same folder leaves Player2 offline while Player1 outbids them.
            h = Host.Start(dataPath: h.Sapi.DataBasePath);
            h.Execute("use 512000 110 512000");
            h.Execute("tick 2");
            h.Execute("hold game:gear-rusty 15");
            // 13 beats Player2's 12, so Player2's gears are owed back.
            h.Execute("type bid 13");
            Assert.Contains("[error tradearena-ok] Done.", h.Execute("click Bid") + h.Execute("tick 2"));
            h.Execute("join Player2");
            // At their next join Player2's 12 gears are back in hotbar slot 0.
            Assert.Contains("[to Player2] hotbar-player2uid 0: game:gear-rusty x12", h.Execute("as Player2 inv"));
        }

        [Fact]
        public void FgcMigrationRewritesOldHivesExceptInASkippedColumnWestOfZero()
        {
            var h = Start();
            // The automatic move is turned off first so the two hives can be placed and one column
            // quarantined before any move runs.
            Assert.Contains("Автоперенос ульев выключен", Run(h, "/fgcmigrate off"));
            // One hive is west of zero, at x -5.
            h.Execute("place fromgoldencombsfix:hivetop-empty -5 100 5");
            h.Execute("place fromgoldencombsfix:hivetop-empty 40 100 5");
            // Block x -5 lies in chunk column -1, the column that is quarantined.
            Assert.Equal("Колонна -1,0 в карантине.", Run(h, "/fgcmigrate skip -5 5"));

            // With moving on, 10 ticks are enough for one pass over loaded chunks.
            Run(h, "/fgcmigrate on");
            h.Execute("tick 10");
            // The hive in the quarantined column keeps its old code.
            Assert.Equal("fromgoldencombsfix:hivetop-empty", h.Server.GetBlock(new Vintagestory.API.MathTools.BlockPos(-5, 100, 5)).Code.ToString());
            // The hive at x 40 is rewritten to the new mod's block code.
            Assert.Equal("fromgoldencombs:hivetop-fire-fired", h.Server.GetBlock(new Vintagestory.API.MathTools.BlockPos(40, 100, 5)).Code.ToString());
            // The status counts exactly one moved block.
            Assert.Contains("Перенесено: блоков 1", Run(h, "/fgcmigrate status"));
        }

        [Fact]
        public void AlchemyOverridesApplyOnceTheAlchemyConfigHasLoaded()
        {
            var h = Start();
            // A fresh default config is put in the static slot so ApplyOverrides has something to
            // change.
            Alchemy.AlchemyConfig.Loaded = new Alchemy.AlchemyConfig();
            zenvonix.Modules.Alchemy.AlchemyConfigPatch.ApplyOverrides(h.Sapi);
            // The override raises the medium potion multiplier to 2.
            Assert.Equal(2f, Alchemy.AlchemyConfig.Loaded.MediumPotionMultiplier);
            // The static is reset so later tests in the same process see no loaded config.
            Alchemy.AlchemyConfig.Loaded = null;
        }

        [Fact]
        public void DungeonGateToggleOpensAndClosesOnBothSides()
        {
            var h = Start();
            var pos = new Vintagestory.API.MathTools.BlockPos(5, 100, 5);
            // Placing the gate also creates its block entity, which the test casts to read Opened.
            h.Execute("place zenvonix:dungeongate-iron-north 5 100 5");
            var gate = (zenvonix.Modules.DungeonGate.BlockEntityDungeonGate)h.Server.GetBlockEntity(pos);

            h.Execute("use 5 100 5");
            // Two ticks let the open state reach the client's copy of the block entity.
            h.Execute("tick 2");
            var clientGate = (zenvonix.Modules.DungeonGate.BlockEntityDungeonGate)h.Client.GetBlockEntity(pos);
            // The same use toggles the server and the client copy together.
            Assert.True(gate.Opened && clientGate.Opened);

            h.Execute("use 5 100 5");
            h.Execute("tick 2");
            // A second use closes both again.
            Assert.False(gate.Opened || clientGate.Opened);
        }

        [Fact]
        public void ServerTypeChangeOfAWatchedPathIsRecreatedOnTheClient()
        {
            var h = Start();
            var client = h.ClientPlayer.Entity;
            // The counter is written on the client thread by the listener and read by the test
            // after the ticks.
            int heard = 0;
            h.OnClient(() => client.WatchedAttributes.RegisterModifiedListener("rank", () => heard++));
            // The path first holds a string, so the client builds a string attribute for it.
            h.OnServer(() => { h.Player.Entity.WatchedAttributes.GetOrAddTreeAttribute("rank").SetString("tier", "gold"); h.Player.Entity.WatchedAttributes.MarkPathDirty("rank/tier"); });
            h.Execute("tick 1");
            // The output mark is taken after the first sync, so only the type change's log lines
            // are checked.
            int from = h.Output.Count;
            // The same path now holds an int; the client must replace its string attribute rather
            // than fail.
            h.OnServer(() => { h.Player.Entity.WatchedAttributes.GetTreeAttribute("rank").SetInt("tier", 3); h.Player.Entity.WatchedAttributes.MarkPathDirty("rank/tier"); });
            h.Execute("tick 1");
            Assert.Equal(3, h.OnClient(() => client.WatchedAttributes.GetTreeAttribute("rank").GetInt("tier")));
            // The listener fires once for each of the two updates.
            Assert.Equal(2, heard);
            Assert.Contains("'rank/tier': attribute type mismatch", h.OutputSince(from));
            // An update of a type id no attribute has (no server sends one) is dropped.
            h.OnClient(() => client.WatchedAttributes.PartialUpdate("rank/mp", new byte[] { 99 }));
            // The bad update leaves no "mp" attribute in the tree.
            Assert.Null(h.OnClient(() => client.WatchedAttributes.GetTreeAttribute("rank")["mp"]));
            Assert.Contains("'rank/mp': unknown attribute type id 99", h.OutputSince(from));
        }

        [Fact]
        public void MicroblockMaterialIndexesOutsideTheListDoNotMerge()
        {
            var h = Start();
            // Two materials, so the valid indices are 0 and 1.
            var materials = new RefList<BlockEntityMicroBlock.VoxelMaterial> { new BlockEntityMicroBlock.VoxelMaterial(), new BlockEntityMicroBlock.VoxelMaterial() };
            // Equal indices count as mergeable even with an empty list.
            Assert.True(BlockEntityMicroBlock.isMergableMaterial(1, 1, new RefList<BlockEntityMicroBlock.VoxelMaterial>()));
            // Index 5 lies outside the two-entry list, so there is no merge.
            Assert.False(BlockEntityMicroBlock.isMergableMaterial(0, 5, materials));
            // Two indices inside the list are compared as normal; two default materials merge.
            Assert.True(BlockEntityMicroBlock.isMergableMaterial(0, 1, materials));
            // One block id and an empty id mapping: the rotation gives null instead of throwing.
            var be = new BlockEntityMicroBlock { BlockIds = new[] { 7 } };
            Assert.Null(h.OnServer(() => be.GenRotatedMaterialIds(h.Server, new System.Collections.Generic.Dictionary<int, AssetLocation>())));
        }

        [Fact]
        public void PhysicsGuardsHoldPartialKeyFramesAndNotANumberPositions()
        {
            var h = Start();
            int from = h.Output.Count;
            h.OnClient(() =>
            {
                var pose = new ElementPose();
                // prev sets X and Y but not Z and names its element, so the partial offset warning
                // can name the element.
                var prev = new AnimationKeyFrameElement { OffsetX = 16, OffsetY = 0, ForElement = new ShapeElement { Name = "tail" } };
                var next = new AnimationKeyFrameElement { OffsetX = 32, OffsetY = 16, OffsetZ = 0 };
                // At t 0.5 the offsets are averaged and divided by 16: X (16+32)/2 = 24 gives 1.5,
                // Y (0+16)/2 = 8 gives 0.5, and Z falls back to 0.
                new Animation { Code = "wag" }.lerpKeyFrameElement(prev, next, 0, 0.5f, ref pose);
                Assert.Equal((1.5f, 0.5f, 0f), (pose.translateX, pose.translateY, pose.translateZ));

                var physics = new EntityBehaviorControlledPhysics(h.ClientPlayer.Entity);
                var pos = new Vintagestory.API.Common.Entities.EntityPos { X = double.NaN, Y = 100, Z = 5 };
                // A position with X NaN goes through the physics tests; it must come out finite.
                physics.ApplyTests(pos, new Vintagestory.API.Common.Entities.EntityControls(), 0.05f, false);
                // The NaN coordinate is reset to 0 rather than carried on.
                Assert.Equal(0, pos.X);
            });
            Assert.Contains("Animation 'wag' element 'tail' has a partially-written offset channel", h.OutputSince(from));
        }

        [Fact]
        public void CpuProfileReportsTheTickListenersAndPacketsOfItsWindowThenUnpatches()
        {
            var h = Start();
            // A 5-second window starts; a second start while it runs is refused.
            Assert.StartsWith("Профилирование 5 с запущено.", Run(h, "/cyterexcpu 5"));
            Assert.Equal("Профилирование уже идёт.", Run(h, "/cyterexcpu 5"));
            int from = h.Output.Count;
            // A command is sent inside the window so there is packet traffic to count.
            h.Execute("/yes");
            // 110 ticks run past the window's end, so the report is printed.
            h.Execute("tick 110");
            string log = h.OutputSince(from);
            Assert.Contains("[CpuProfile]", log);
            // The regex asks for at least one listener row with a time, a name and a call count.
            Assert.Matches(@"Tick listeners \(ms, calls\):\n\s+\d+\s+\S.* x\d+", log);
            // After the report the prefix on GameTickListener.OnTriggered is gone;
            // null-conditional access covers a method with no patches left at all.
            Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(Vintagestory.Common.GameTickListener), "OnTriggered"))?.Prefixes.FirstOrDefault());
        }

        [Fact]
        public void OpeningABagOnAnEntitySendsItsContentsToThePlayersClient()
        {
            var h = Start();
            h.Execute("hold game:hammer-iron");
            // The wrapper inventory's class name and id give the key "mountedbaginv-0-1" under
            // which the client stores it.
            var workspace = new AttachedContainerWorkspace { WrapperInv = new InventoryGeneric(4, "mountedbaginv", "0-1", h.Sapi) };
            h.OnServer(() =>
            {
                workspace.WrapperInv[1].Itemstack = new ItemStack(h.Server.GetItem(new AssetLocation("game:gear-rusty")), 3);
                // OnInteract on the server opens the bag for the player, which must send its
                // contents along.
                workspace.OnInteract(h.Player.InventoryManager.ActiveHotbarSlot, 0, h.Player.Entity, h.Player.Entity, null);
            });
            h.Execute("tick 1");
            var clientBag = h.ClientPlayer.InventoryManager.Inventories["mountedbaginv-0-1"];
            // Slot 1 on the client holds the 3 rusty gears put there on the server.
            Assert.Equal(3, clientBag[1].StackSize);
            Assert.Equal("game:gear-rusty", clientBag[1].Itemstack.Collectible.Code.ToString());
        }

        [Fact]
        public void ClockDialogClickSilencesAnHourOnTheServer()
        {
            var h = Start();
            var pos = new Vintagestory.API.MathTools.BlockPos(5, 100, 5);
            h.Execute("place zenvonix:clock-north 5 100 5");
            Assert.Contains("[dialog opened] GuiDialogClock", h.Execute("use 5 100 5") + h.Execute("tick 2"));
            var dialog = h.Capi.Gui.OpenedGuis.OfType<zenvonix.Modules.Clock.GuiDialogClock>().Single();

            // Straight up from the face's centre lies hour 0.
            var b = dialog.SingleComposer.Bounds;
            b.CalcWorldBounds();
            // cx is the middle of the composer; cy is the middle of the area left after the top
            // and bottom offsets, which is the centre of the face.
            double cx = b.absX + b.InnerWidth / 2, cy = b.absY + 31 + (b.InnerHeight - 31 - 46) / 2;
            // A click 80 pixels above the centre lands on hour 0.
            h.Execute("click " + (int)cx + " " + ((int)cy - 80));
            h.Execute("tick 2");
            var tree = new TreeAttribute();
            // The block entity's saved tree is read on the server thread to see the hour mask.
            h.OnServer(() => h.Server.GetBlockEntity(pos).ToTreeAttributes(tree));
            // 0xFFFFFE has 24 bits with only bit 0 cleared, so hour 0 is silenced and the other 23
            // still chime.
            Assert.Equal(0xFFFFFE, tree.GetInt("enabledChimeHours"));
        }

        [Fact]
        public void AshenTeleporterTakesAGearAndCarriesThePlayerToSpawn()
        {
            var h = Start();
            // The player stands beside the teleporter, at 6.5 100 5.5, so charging can be seen not
            // to move them.
            h.Execute("/tp 6.5 100 5.5");
            h.Execute("place zenvonix:ashenteleporter-north 5 100 5");
            Assert.Contains("[dialog opened] AshenTeleporterGui", h.Execute("use 5 100 5") + h.Execute("tick 2"));
            // Without a temporal gear the request is refused.
            Assert.Contains("[chat] You need a temporal gear to use the teleporter.", h.Execute("click Teleport") + h.Execute("tick 2"));

            h.Execute("hold game:gear-temporal 2");
            h.Execute("use 5 100 5");
            h.Execute("tick 2");
            h.Execute("click Teleport");
            h.Execute("tick 10");
            // One of the two gears is taken and charging begins.
            Assert.Contains("0: game:gear-temporal x1", h.Execute("inv"));
            // Charging halves walk speed to 0.5.
            Assert.Equal(0.5f, h.Player.Entity.Stats.GetBlended("walkspeed"), 3);
            // A second request while charging, from the window opened again, takes no second gear.
            h.Execute("use 5 100 5");
            h.Execute("tick 2");
            h.Execute("click Teleport");
            h.Execute("tick 2");
            // Still one gear: a request made while charging does not start a second charge.
            Assert.Contains("0: game:gear-temporal x1", h.Execute("inv"));
            string charging = h.Execute("entity " + h.Player.Entity.EntityId);
            Assert.Contains("at 6.5 100 5.5", charging);
            // The entity runs the charge animation while it waits.
            Assert.Contains("\"start\":\"zenvonix-teleportcharge\"", charging);
            h.Execute("tick 80");
            string arrived = h.Execute("entity " + h.Player.Entity.EntityId);
            // After 80 more ticks the player is at spawn, 512000.5 110 512000.5.
            Assert.Contains("at 512000.5 110 512000.5", arrived);
            Assert.Contains("\"start\":\"zenvonix-teleportarrive\"", arrived);
            // Arrival brings walk speed back to 1.
            Assert.Equal(1f, h.Player.Entity.Stats.GetBlended("walkspeed"));
        }

        /// <summary>Writes a WorldEdit schematic file of the host's data folder: a box of one block type.</summary>
        static void Schematic(Host h, string name, int sizeX, int sizeY, int sizeZ, string code)
        {
            var indices = new System.Collections.Generic.List<uint>();
            // Each block's index packs x, z and y into 10-bit fields: x=3, z=2, y=1 gives 3 + 2048
            // + 1048576 = 1050627, so each side can be at most 1024.
            for (uint x = 0; x < sizeX; x++) for (uint z = 0; z < sizeZ; z++) for (uint y = 0; y < sizeY; y++) indices.Add(x | z << 10 | y << 20);
            // Every index points at block id 0, the one code given, so the whole box is that
            // block.
            var schem = new { SizeX = sizeX, SizeY = sizeY, SizeZ = sizeZ, BlockCodes = new System.Collections.Generic.Dictionary<int, string> { [0] = code }, Indices = indices, BlockIds = indices.Select(i => 0) };
            // The file goes into the WorldEdit data folder, where "/we import" reads it by name.
            System.IO.File.WriteAllText(System.IO.Path.Combine(h.Sapi.GetOrCreateDataPath("WorldEdit"), name + ".json"), Newtonsoft.Json.JsonConvert.SerializeObject(schem));
        }

        [Fact]
        public void TerrainStitchBlendsAPastedPlateauAndUndoesIt()
        {
            var h = Start();
            // Without a paste to work on, stitching and undo both refuse.
            Assert.Equal("No pasted schematic to stitch", Run(h, "/tms paste"));
            Assert.Equal("Nothing to undo", Run(h, "/tms undo"));
            // WorldEdit pastes flat ground, then an 8x8 plateau of rock, six blocks high, standing on it.
            Schematic(h, "ground", 80, 1, 80, "game:rock-granite");
            // 8 by 6 by 8 is 384 blocks.
            Schematic(h, "plateau", 8, 6, 8, "game:rock-granite");
            // Each block change is a packet to the client, so the ground's message arrives a few ticks later.
            Assert.Contains("[chat] 6400 blocks pasted", h.Execute("/we import ground 70 100 70") + h.Execute("tick 8"));
            // The plateau stands on the ground from 106 to 113 in x and z, y 101 to 106.
            Assert.Equal("384 blocks pasted", Run(h, "/we import plateau 106 101 106"));

            // Preview only shows the blend; it changes no blocks.
            Assert.Equal("Preview shown (width 8, inner 2)", Run(h, "/tms preview 8 2"));
            Assert.Equal("Stitching with width 8, inner 2...", Run(h, "/tms paste 8 2"));
            // Undo is refused while the stitch still runs over ticks.
            Assert.Equal("A stitch is still running", Run(h, "/tms undo"));
            Assert.Contains("[chat] Stitched ", h.Execute("tick 100"));
            var ba = h.Server.BlockAccessor;
            // Rain map height gives the top solid block of a column, read on the server thread.
            int Top(int x, int z) => h.OnServer(() => ba.GetRainMapHeightAt(x, z));
            // x 104 lies two blocks outside the plateau's west edge, inside the blend width.
            int raised = Top(104, 109);
            // The blend raises that column above the ground but not above the plateau top.
            Assert.InRange(raised, 101, 106);
            // A column far from the plateau keeps the ground height of 100.
            Assert.Equal(100, Top(75, 75));

            // The block changes reach the client ahead of the message, so a few ticks pass first.
            string Tms(string action) => h.Execute("/tms " + action) + h.Execute("tick 8");
            Assert.Contains("[chat] Stitch undone", Tms("undo"));
            // Undo brings the blended column back to 100 but leaves the plateau itself at 106.
            Assert.Equal(100, Top(104, 109));
            Assert.Equal(106, Top(109, 109));
            // Only one step is kept, so a second undo finds nothing.
            Assert.Contains("[chat] Nothing to undo", Tms("undo"));
            Assert.Contains("[chat] Stitch redone", Tms("redo"));
            // Redo gives back exactly the height the stitch made.
            Assert.Equal(raised, Top(104, 109));
            Assert.Contains("[chat] Nothing to redo", Tms("redo"));
        }

        [Fact]
        public void TerrainStitchRefusesAnActionNotAmongItsWords()
        {
            // A word not among the five actions is refused with the list.
            Assert.Equal("action must be one of: paste, preview, auto, undo, redo", Run(Start(), "/tms bogus"));
        }

        [Fact]
        public void TerrainStitcherToolStepsItsWidthAndTurnsAutoStitchOn()
        {
            var h = Start();
            h.Execute("hold zenvonix:terrainstitcher");
            // The tool lists its modes; mode 2 steps the width up.
            Assert.Contains("2:Width +", h.Execute("toolmode"));
            string Use(int mode) => h.Execute("toolmode " + mode) + h.Execute("use 0 100 0") + h.Execute("tick 1");
            // Width up gives width 20 with inner 6.
            Assert.Contains("[chat] Width 20, inner 6", Use(zenvonix.Modules.TerrainStitch.ItemTerrainStitcher.ModeWidthUp));
            // Inner down lowers inner from 6 to 4 and leaves width at 20.
            Assert.Contains("[chat] Width 20, inner 4", Use(zenvonix.Modules.TerrainStitch.ItemTerrainStitcher.ModeInnerDown));
            Assert.Contains("[chat] Auto-stitch on: each paste is stitched with width 20", Use(zenvonix.Modules.TerrainStitch.ItemTerrainStitcher.ModeAuto));
            // Auto mode is stored per player uid in the engine.
            Assert.True(zenvonix.Modules.TerrainStitch.TerrainStitchModule.Engine.IsAuto(h.Player.PlayerUID));
        }

        [Fact]
        public void PlayerListShowsCityTagsAndFakePlayersWhileTabIsHeld()
        {
            // The city tag comes from the config, keyed by the player's uid.
            var h = StartWith("cyterexservermods.json", "{\"CityTags\": {\"player1uid\": {\"CityName\": \"Ashford\", \"TagColor\": \"#ff8800\"}}}");
            Assert.Equal("Fake player Bob added", Run(h, "/fp Bob"));
            // The bulk count must lie in 1 to 100, so 101 is refused.
            Assert.Equal("The count must be from 1 to 100", Run(h, "/fpbulk 101"));
            h.Execute("tick 2");
            var hud = (zenvonix.Modules.PlayerListTab.PlayerListTabHud)h.Capi.Gui.OpenedGuis.Single(g => g is zenvonix.Modules.PlayerListTab.PlayerListTabHud);
            // The HUD's last packet is read by reflection from its private _lastPacket field.
            var packet = (zenvonix.Modules.PlayerListTab.PlayerListTabPacket)typeof(zenvonix.Modules.PlayerListTab.PlayerListTabHud).GetField("_lastPacket", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(hud);
            // Fake players appear after the real ones.
            Assert.Equal(new[] { "Player1", "Bob" }, packet.Entries.Select(e => e.Name));
            Assert.Equal("Ashford", packet.Entries[0].CityTag);
            Assert.Equal("admin", packet.Entries[0].Role);
            // The role is also put on the entity's watched attributes for the client to read.
            Assert.Equal("admin", h.Player.Entity.WatchedAttributes.GetTreeAttribute("zenvonix").GetString("rolecode"));

            // The HUD stays hidden until Tab is held.
            Assert.DoesNotContain("[dialog] PlayerListTabHud", h.Execute("dialog"));
            h.Execute("keys tab");
            h.Execute("tick 10");
            Assert.Contains("[dialog] PlayerListTabHud", h.Execute("dialog"));
            // "keys" with no key releases Tab.
            h.Execute("keys");
            Assert.Equal("3 fake players added", Run(h, "/fpbulk 3"));
            // Bob plus the three added in bulk make 4 removed.
            Assert.Equal("4 fake players removed", Run(h, "/fpclear"));
        }

        [Fact]
        public void HologramDialogSavesTheTextOnTheServerForAdminsOnly()
        {
            var h = Start();
            var pos = new Vintagestory.API.MathTools.BlockPos(5, 100, 5);
            h.Execute("place zenvonix:hologram 5 100 5");
            Assert.Contains("[dialog opened] GuiDialogHologram", h.Execute("use 5 100 5") + h.Execute("tick 2"));
            h.Execute("type text Welcome to Ironvale");
            h.Execute("type color #FF0000");
            // A radius of 0 is saved as the default, 64.
            h.Execute("type renderradius 0");
            h.Execute("click save");
            h.Execute("tick 2");
            // Opened again, the dialog shows what the server kept: a range of 0 is taken as the default 64.
            h.Execute("key escape");
            string shown = h.Execute("use 5 100 5") + h.Execute("tick 2") + h.Execute("dialog");
            Assert.Contains("text ArcanumTextInput \"Welcome to Ironvale\"", shown);
            Assert.Contains("renderradius ArcanumTextInput \"64\"", shown);
            var be = (zenvonix.Modules.Hologram.BlockEntityHologram)h.Server.GetBlockEntity(pos);
            Assert.Equal("Welcome to Ironvale", be.GetHologramText());
            // #FF0000 is kept as RGBA 1, 0, 0, 1.
            Assert.Equal(new double[] { 1, 0, 0, 1 }, be.GetHologramColor());
            Assert.Equal(64f, be.RenderRadius);
            // The client's copy of the block entity gets the same text.
            Assert.Equal("Welcome to Ironvale", ((zenvonix.Modules.Hologram.BlockEntityHologram)h.Client.GetBlockEntity(pos)).Text);

            // A second host with a plain player role for the admin check.
            var guest = Start("suplayer");
            guest.Execute("place zenvonix:hologram 5 100 5");
            // Packet 5001 is sent straight from the client, without the dialog, to check that the
            // server itself enforces the admin rule.
            guest.OnClient(() => ((Vintagestory.API.Client.ICoreClientAPI)guest.Capi).Network.SendBlockEntityPacket(pos, 5001, Vintagestory.API.Util.SerializerUtil.Serialize(new zenvonix.Modules.Hologram.HologramConfigData { Text = "hacked" })));
            Assert.Contains("Only server admins can edit holograms.", guest.Execute("use 5 100 5") + guest.Execute("tick 2"));
            // The server's text is not the one the plain player sent.
            Assert.NotEqual("hacked", ((zenvonix.Modules.Hologram.BlockEntityHologram)guest.Server.GetBlockEntity(pos)).Text);
        }

        [Fact]
        public void CityLeaderboardsRankCitiesFromTheCitiesTable()
        {
            // Brill is not political; Corvel lists no players.
            var h = StartWith("cyterexdb.json", "{\"Cities\": {\"Ashford\": {\"IsPolitical\": true, \"PoliticalPoints\": 40, \"Players\": [\"a\"]}, "
                + "\"Brill\": {\"IsPolitical\": false, \"PoliticalPoints\": 90, \"Players\": [\"b\", \"c\"]}, \"Corvel\": {\"IsPolitical\": true, \"PoliticalPoints\": 70}}}");
            h.Execute("place zenvonix:holopolitical 5 100 5");
            h.Execute("place zenvonix:holopopulation 7 100 5");
            h.Execute("tick 2");
            string Text(int x) => ((zenvonix.Modules.Hologram.BlockEntityHologram)h.Server.GetBlockEntity(new Vintagestory.API.MathTools.BlockPos(x, 100, 5))).Text;
            // Only political cities, by points: Corvel 70, then Ashford 40; Brill's 90 is left
            // out.
            Assert.Equal("Political power\n1. Corvel — 70\n2. Ashford — 40", Text(5));
            // By resident count: Brill 2, Ashford 1; Corvel has no Players list and is not listed.
            Assert.Equal("Largest cities\n1. Brill — 2 residents\n2. Ashford — 1 residents", Text(7));
        }

        // ------------------------------------------------------------------ the modules that join VsQuest

        [Fact]
        public void BountyBoardOpensTheServersContractsThenThePostAndFundDialogs()
        {
            var h = Start();
            // The board is placed only after 25 ticks of running.
            h.Execute("tick 25");
            h.Execute("place zenvonix:bountyboard 5 100 5");
            Assert.Contains("[block] zenvonix:bountyboard \"Bounty board\"", h.Execute("look 5 100 5"));
            h.Execute("use 5 100 5");
            Assert.Contains("[dialog opened] BountyBoardGui", h.Execute("tick 2"));
            // The windows show their texts from 004's lang file, no raw keys.
            string shown = h.Execute("dialog");
            Assert.Contains("GuiElementStaticText \"Search\"", shown);
            // No raw lang key with the "brinevan:" prefix may appear in the window.
            Assert.DoesNotContain("brinevan:", shown);
            var board = h.Capi.Gui.OpenedGuis.OfType<zenvonix.Modules.Bounty.BountyBoardGui>().Single();
            // The board's shown cards are read from its private _currentCards field.
            var cards = (System.Collections.Generic.List<VsQuest.Gui.Theme.QuestCardData>)typeof(zenvonix.Modules.Bounty.BountyBoardGui)
                .GetField("_currentCards", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(board);
            var contracts = h.Sapi.ModLoader.GetModSystem<VsQuest.Systems.ProceduralBounty.BountySystem>().Lifecycle.State.Contracts;
            Assert.NotEmpty(cards);
            // Each card matches a contract the server's bounty system holds.
            Assert.All(cards, c => Assert.Contains(contracts, k => k.Id == c.Id));

            // The board's post button opens the post dialog, which posts a bounty with five rusty gears put in as its reward;
            // on the board's Fund tab, the donate button opens the fund dialog.
            Assert.Contains("[dialog opened] BountyPostGui", h.Execute("click postBtn") + h.Execute("tick 2"));
            Assert.DoesNotContain("brinevan:", h.Execute("dialog"));
            h.Execute("hold game:gear-rusty 5");
            h.Execute("type titleInput Tokens wanted");
            h.Execute("inv");
            // "put 0" moves the held gears into the post window's reward slot.
            h.Execute("put 0");
            // Publishing takes the five gears as the bounty's reward.
            Assert.Contains("[chat] Bounty posted.", h.Execute("click publishBtn") + h.Execute("tick 2"));
            h.Execute("use 5 100 5");
            h.Execute("tick 2");
            // The fund tab must be chosen before its donate button exists.
            h.Execute("click tab-fund");
            Assert.Contains("[dialog opened] BountyFundGui", h.Execute("click donateBtn") + h.Execute("tick 2"));
            Assert.DoesNotContain("brinevan:", h.Execute("dialog"));
        }

        [Fact]
        public void PvPBountyTargetsNeedAProfileInTheDatabase()
        {
            // The profiles come from the database library's config; a content mod's player tasks let the post window offer kill_player.
            var h = StartWith("cyterexdb.json", "{\"Profiles\": [{\"PlayerUid\": \"player1uid\"}, {\"PlayerUid\": \"rivaluid\"}]}",
                ("Mods/pvpbounty/assets/vsquest/config/bounty/player-tasks.json", "{\"AllowedKinds\": [\"kill_player\"]}"));
            // Rival has a profile in the database; Hunter does not.
            h.Execute("join Rival");
            h.Execute("join Hunter");
            h.Execute("tick 25");
            h.Execute("place zenvonix:bountyboard 5 100 5");
            foreach (var line in new[] { "use 5 100 5", "tick 2", "click postBtn", "tick 2", "click kindDropdown kill_player" }) h.Execute(line);
            // Each post picks a target, puts slot 0 into escrow and publishes.
            string Post(string target) => string.Join("\n", new[] { "click targetDropdown " + target, "click escrowSlot0 0", "click publishBtn", "tick 2" }.Select(h.Execute));
            // A target without a profile is refused.
            Assert.Contains("No such player.", Post("Hunter"));
            // Quest tokens are held for the second try's escrow.
            h.Execute("hold brinevan:questtoken 5");
            Assert.Contains("[chat] Bounty posted.", Post("Rival"));
            // The kill_player contract stores the target's uid, not their name.
            Assert.Equal("rivaluid", h.Sapi.ModLoader.GetModSystem<VsQuest.Systems.ProceduralBounty.BountySystem>().Lifecycle.State.Contracts.Single(c => c.Kind == "kill_player").TargetPlayerUid);
        }

        [Fact]
        public void APostLimitOfZeroLetsThePostWindowPublish()
        {
            // A content mod's player tasks set the active post limit to 0, which is no limit.
            var h = StartWith("cyterexdb.json", "{}", ("Mods/nolimit/assets/vsquest/config/bounty/player-tasks.json", "{\"MaxActivePostsPerPlayer\": 0}"));
            h.Execute("tick 25");
            h.Execute("place zenvonix:bountyboard 5 100 5");
            foreach (var line in new[] { "use 5 100 5", "tick 2", "click postBtn", "tick 2", "hold game:gear-rusty 5", "type titleInput Tokens wanted", "inv", "put 0" }) h.Execute(line);
            // With a limit of 0 the first post goes through.
            Assert.Contains("[chat] Bounty posted.", h.Execute("click publishBtn") + h.Execute("tick 2"));
        }

        [Fact]
        public void StormBalanceSetsTheNextStormsDayAndStrengthFromTheConfig()
        {
            // The first storm ends after 0.1 days (2880 ticks); the next is then scheduled by the config.
            var h = StartWith("cyterex-patches.json", "{\"TemporalStormBalance\": {\"FrequencyDays\": 20, \"FrequencyVariance\": 0, \"Difficulty\": \"heavy\"}}");
            var stability = h.Sapi.ModLoader.GetModSystem<SystemTemporalStability>();
            // 2950 ticks run past the 2880 that end the first storm, so the next is scheduled from
            // the config.
            h.Execute("tick 2950");
            double now = h.Sapi.World.Calendar.TotalDays;
            // With no variance the next storm falls 20 days later; the lower bound of 19.9 leaves
            // room for time passed since the schedule was set.
            Assert.InRange(stability.StormData.nextStormTotalDays, now + 19.9, now + 20);
            // "heavy" in the config gives the Heavy strength.
            Assert.Equal(EnumTempStormStrength.Heavy, stability.StormData.nextStormStrength);
        }

        [Fact]
        public void DiscordCommandOpensTheInviteLinkOnTheClient()
        {
            var h = StartWith("cyterex-patches.json", "{\"DiscordInviteUrl\": \"https://discord.gg/ironvale\"}");
            // The command sends the configured link to the client, which opens it.
            Assert.Contains("Opening link https://discord.gg/ironvale", h.Execute("/discord") + h.Execute("tick 2"));
        }

        [Fact]
        public void DiscordImagesCommandSwitchesImagesAndChatDrawsThem()
        {
            var h = Start();
            // The chat line's components, as the chat window shows them.
            Vintagestory.API.Client.RichTextComponentBase[] Said(string text)
            {
                h.Execute("say " + text);
                // The last chat line's rich text components are read on the client thread from the
                // chat dialog's "chathistory" element.
                return h.OnClient(() => h.Capi.Gui.OpenedGuis.OfType<Vintagestory.Client.NoObf.HudDialogChat>().Single().Composers["chat"].GetRichtext("chathistory").Components);
            }
            // The config file is read back from disk to prove the switch was saved.
            string ConfigFile() => System.IO.File.ReadAllText(System.IO.Path.Combine(h.Capi.GetOrCreateDataPath("ModConfig"), "cyterex-patches.json"));
            h.Execute(".discordimages off");
            Assert.Contains("\"EnableDiscordImages\": false", ConfigFile());
            // With images off an image tag is shown as a text placeholder.
            Assert.Equal("[Вложение]", ((Vintagestory.API.Client.RichTextComponent)Said("<img src=\"https://cdn.example/a/cat.png\"/>").Last()).DisplayText);
            h.Execute(".dimg toggle");
            Assert.Contains("\"EnableDiscordImages\": true", ConfigFile());
            // A video link becomes a link component, not an image.
            Assert.IsType<Vintagestory.API.Client.LinkTextComponent>(Said("<img src=\"https://cdn.example/clip.MP4#t=3\"/>").Last());

            // The chat line's image is fetched from its address and drawn: a placeholder first, then the red picture.
            using var bmp = new SkiaSharp.SKBitmap(64, 64);
            bmp.Erase(SkiaSharp.SKColors.Red);
            // The site serves the PNG bytes of a red 64 by 64 picture at /a/cat.png.
            using var site = Site(new System.Collections.Generic.Dictionary<string, object> { ["/a/cat.png"] = SkiaSharp.SKImage.FromBitmap(bmp).Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray() }, out string baseUrl);
            // With images on, the tag becomes an image component whose address is on the local
            // site.
            var image = Assert.IsType<zenvonix.Modules.DiscordImages.RichTextComponentImage>(Said("<img src=\"" + baseUrl + "/a/cat.png?size=2\"/>").Last());
            byte[] Drawn() => h.OnClient(() =>
            {
                using var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, 600, 400);
                using var ctx = new Cairo.Context(surface);
                // Bounds are computed first so BoundsPerLine is filled before drawing.
                image.CalcBounds(null, 0, 0, 0, out _);
                image.ComposeElements(ctx, surface);
                surface.Flush();
                var b = image.BoundsPerLine[0];
                // The byte offset of the pixel at the middle of the image's bounds: row times
                // stride plus column times 4 bytes.
                int at = (int)(b.Y + b.Height / 2) * surface.Stride + (int)(b.X + b.Width / 2) * 4;
                return surface.Data.Skip(at).Take(4).ToArray();
            });
            // The first draw shows the placeholder, since the fetch has not finished.
            Assert.NotEqual(new byte[] { 0, 0, 255, 255 }, Drawn());
            // Up to 100 tries of 30 ms each wait for the download; Cairo's ARGB32 is stored as B,
            // G, R, A bytes on little-endian machines, so opaque red reads 0, 0, 255, 255.
            for (int i = 0; i < 100 && !Drawn().SequenceEqual(new byte[] { 0, 0, 255, 255 }); i++) { System.Threading.Thread.Sleep(30); h.Execute("tick 1"); }
            Assert.Equal(new byte[] { 0, 0, 255, 255 }, Drawn());
            // With no argument the command opens its settings window.
            h.Execute(".discordimages");
            Assert.Contains("[dialog opened] GuiDialogDiscordImages", h.Execute("tick 1"));
        }

        [Fact]
        public void ImportKarmaAddsTheOldKarmaOnceByUidThenByName()
        {
            // Player1 has 250 old karma by uid; Bob's row has no uid and "x" for karma.
            var h = StartWith("old_karma.json", "[{\"type\":\"header\"},{\"type\":\"table\",\"data\":[{\"player_uid\":\"player1uid\",\"player_name\":\"Player1\",\"karma\":\"250\"},{\"player_uid\":\"\",\"player_name\":\"Bob\",\"karma\":\"x\"}]}]");
            var karma = ModServices.Get<CyterexServerMods.Modules.Karma.KarmaManager>();
            // The player's current karma before the import.
            karma.SetPlayerKarmaPoints("player1uid", 100);
            // The quest zenvonix:karmaimport runs the action as it is accepted.
            Assert.Contains("[chat] Karma imported: 100 now + 250 old = 350", h.Execute("/avq quest start zenvonix:karmaimport") + h.Execute("tick 1"));
            h.Execute("/avq quest complete zenvonix:karmaimport");
            // Started again on the same data folder, the player's entity comes back with the flag: the import is refused.
            h = Host.Start(dataPath: h.Sapi.DataBasePath);
            karma = ModServices.Get<CyterexServerMods.Modules.Karma.KarmaManager>();
            // The flag blocks a second import.
            Assert.Contains("[chat] You have already imported your old karma.", h.Execute("/avq quest start zenvonix:karmaimport") + h.Execute("tick 1"));
            Assert.Equal(350, karma.GetPlayerKarmaPoints("player1uid"));
            // The karma is also on the entity's watched attributes.
            Assert.Equal(350, h.Player.Entity.WatchedAttributes.GetInt("karmaPoints"));
            Assert.True(h.Player.Entity.WatchedAttributes.GetBool("cyterex:karma-imported"));
        }

        [Fact]
        public void NameTagShowsTheStaffRoleAboveAnAdminsName()
        {
            var h = Start();
            string other = System.Text.RegularExpressions.Regex.Match(h.Execute("join Player2"), @"joined as entity (\d+)").Groups[1].Value;
            // 70 ticks let the player list's pass run, which writes each role to the entity.
            h.Execute("tick 70");   // the player list's pass puts each player's role on the entity
            Assert.Contains("zenvonix: {\"rolecode\":\"suplayer\"}", h.Execute("entity " + other));
            // A fresh registry, so the lookup reflects the renderer the mod registered.
            var registry = new EntityNameTagRendererRegistry();
            var renderer = h.OnClient(() => registry.GetNameTagRenderer(h.ClientPlayer.Entity ?? h.Player.Entity));
            Assert.NotSame(EntityNameTagRendererRegistry.DefaultNameTagRenderer, renderer);
            // The host draws no name tags: the tags are drawn here, for the admin and for the plain player.
            Entity Tagged(Entity entity, string name)
            {
                // Tagged adds a nametag behavior and name, since the host draws no tags.
                entity.AddBehavior(new EntityBehaviorNameTag(entity));
                entity.WatchedAttributes.GetOrAddTreeAttribute("nametag").SetString("name", name);
                return entity;
            }
            var tex = h.OnClient(() => renderer(h.Capi, Tagged(h.Player.Entity, "Player1")));
            // The admin's tag is tall enough to hold the role line above the name.
            Assert.True(tex.Width > 8 && tex.Height > 40, tex.Width + "x" + tex.Height);
            // The plain player's tag from this renderer has zero width.
            Assert.Equal(0, h.OnClient(() => renderer(h.Capi, Tagged(h.Server.GetEntityById(long.Parse(other)), "Player2"))).Width);
            var wolf = h.OnServer(() => h.Sapi.World.ClassRegistry.CreateEntity(new EntityProperties { Code = new AssetLocation("game:wolf") }));
            // Non-player entities keep the default renderer.
            Assert.Same(EntityNameTagRendererRegistry.DefaultNameTagRenderer, h.OnClient(() => registry.GetNameTagRenderer(wolf)));
        }

        [Fact]
        public void RichPresenceShowsTheTitleAndTheEncounterInTheDiscordApp()
        {
            // The Discord app (stubs/DiscordApp) listens where the DiscordRPC package looks first, $XDG_RUNTIME_DIR/discord-ipc-0.
            string before = System.Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            // A fresh runtime folder, so the stub app's socket is the only one the client can
            // find.
            System.Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "discord-" + System.Guid.NewGuid().ToString("N")));
            try
            {
                using var app = DiscordApp.IpcApp.Start();
                // The RPC client is static, kept over the games of one process: a host a user starts is a process with none yet.
                var field = typeof(zenvonix.Modules.DiscordRichPresence.DiscordRichPresenceClient).GetField("client", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                ((DiscordRPC.DiscordRpcClient)field.GetValue(null))?.Dispose();
                field.SetValue(null, null);
                var h = StartWith("cyterex-patches.json", "{\"DiscordRichPresence\": {\"ApplicationId\": \"123456789012345678\"}}");
                void Shown(string line)
                {
                    // Up to 300 rounds of 5 ticks and 20 ms wait for the line to reach the stub
                    // app.
                    for (int i = 0; i < 300 && !app.Lines().Contains(line); i++) { h.Execute("tick 5"); System.Threading.Thread.Sleep(20); }
                    Assert.Contains(line, app.Lines());
                }
                Shown("handshake: application 123456789012345678");
                h.Execute("/avq title unlock veteran");
                h.Execute("/avq title equip veteran");
                // The details show the equipped title; the state is the default while no encounter
                // runs.
                Shown("presence: details \"Veteran | 0 achievements | 0.0 h played\", state \"Exploring the world\"");
                foreach (var line in new[] { "/tp 512000.5 1 512000.5", "tick 2", "/avq encounter start wolfrun normal" }) h.Execute(line);
                // Once an encounter runs, the state shows its wave and difficulty.
                Shown("presence: details \"Veteran | 0 achievements | 0.0 h played\", state \"wolfrun: Wave 1/2 • Difficulty: normal\"");
            }
            finally { System.Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", before); }
        }

        /// <summary>A small site on 127.0.0.1 answering the site API's paths with the JSON (or the bytes) given per path.</summary>
        static System.Net.HttpListener Site(System.Collections.Generic.Dictionary<string, object> pages, out string baseUrl)
        {
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // for the HttpListener.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            baseUrl = "http://127.0.0.1:" + port;
            var listener = new System.Net.HttpListener();
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
            System.Threading.Tasks.Task.Run(() =>
            {
                // The loop serves one request at a time until the listener stops.
                while (listener.IsListening)
                {
                    System.Net.HttpListenerContext ctx;
                    // GetContext throws once the listener is stopped or disposed, which ends the
                    // loop.
                    try { ctx = listener.GetContext(); } catch { return; }
                    // A path with no page gets a JSON failure body.
                    object body = pages.TryGetValue(ctx.Request.Url.AbsolutePath, out object b) ? b : "{\"ok\":false}";
                    // Byte arrays are sent as they are; strings are encoded as UTF-8.
                    byte[] bytes = body as byte[] ?? System.Text.Encoding.UTF8.GetBytes((string)body);
                    // Every answer is labelled JSON, image bytes included.
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            });
            // The caller disposes the listener, which also ends the background loop.
            return listener;
        }

        [Fact]
        public void SiteReaderShowsAnArticleFromTheSiteAndSiteContentSwitchesItOff()
        {
            var pages = new System.Collections.Generic.Dictionary<string, object>
            {
                ["/articles/api/view"] = "{\"ok\":true,\"title\":\"Spring update\",\"contentHtml\":\"<h2>News</h2><p>Boats are <b>faster</b> &amp; safer.</p><p>See <a href=\\\"/wiki?c=rules&amp;p=pvp\\\">PvP rules</a>.</p><table><tr><th>Ship</th><th>Speed</th></tr><tr><td>Cog</td><td>12</td></tr></table>\"}",
                ["/articles/api/list"] = "{\"ok\":true,\"articles\":[{\"id\":7,\"title\":\"Spring update\"}]}",
            };
            using var site = Site(pages, out string baseUrl);
            // The site's base address comes from the config.
            var h = StartWith("cyterex-patches.json", "{\"SiteBaseUrl\": \"" + baseUrl + "\"}");
            // The profile's Chronicles tab lists the site's articles once loaded (drawn when the tab is clicked again);
            // a click on the article's row opens it in the reader.
            h.Execute("/profile");
            h.Execute("tick 2");
            // The click opens the Chronicles tab, which starts loading the list.
            h.Execute("click 105 346");
            // The badge count turns above 0 once the list has loaded.
            for (int i = 0; i < 100 && zenvonix.Modules.SiteContent.SiteTabDrawing.GetBadgeCount(null) == 0; i++) { System.Threading.Thread.Sleep(30); h.Execute("tick 1"); }
            // Clicking the tab again draws the loaded list.
            h.Execute("click 105 346");
            h.Execute("tick 2");
            // The click at 300 165 lands on the article's row.
            Assert.Contains("[dialog opened] GuiDialogSiteReader", h.Execute("click 300 165") + h.Execute("tick 1"));
            string shown = h.Execute("dialog");
            // The article body arrives through a background fetch, so the dialog is polled until
            // its text shows.
            for (int i = 0; i < 100 && !shown.Contains("richtext GuiElementRichtext \"News"); i++) { System.Threading.Thread.Sleep(30); h.Execute("tick 1"); shown = h.Execute("dialog"); }
            // Tags are dropped and the entity decoded; paragraphs and the heading become
            // blank-line breaks.
            Assert.Contains("richtext GuiElementRichtext \"News\\n\\nBoats are faster & safer.\\n\\nSee PvP rules.\\n\\n\"", shown);
            // The link leads to the wiki page (the host shows no link targets), the table keeps its rows.
            var reader = zenvonix.Modules.SiteContent.GuiDialogSiteReader.Current;
            // The site link is rewritten to the wiki scheme, keeping the page parameter.
            Assert.Contains("<a href=\"cyterexwiki://x/pvp\">PvP rules</a>", (string)typeof(zenvonix.Modules.SiteContent.GuiDialogSiteReader).GetField("contentVtml", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(reader));
            var parts = h.OnClient(() => reader.SingleComposer.GetRichtext("richtext").Components);
            // Row 1 of the table holds the first data row, Cog and 12.
            Assert.Equal(new[] { "Cog", "12" }, parts.OfType<zenvonix.Modules.SiteContent.SiteTableComponent>().Single().Rows[1]);
            // Opening the article clears the unread badge.
            Assert.Equal(0, zenvonix.Modules.SiteContent.SiteTabDrawing.GetBadgeCount(null));

            Assert.Equal("SiteContent tab disabled for all players", Run(h, "/sitecontent off"));
            h.Execute("tick 2");
            // Turning it off reaches the client's state and closes the open reader.
            Assert.False(zenvonix.Modules.SiteContent.SiteContentState.Enabled);
            Assert.Null(zenvonix.Modules.SiteContent.GuiDialogSiteReader.Current);
            // Off a second time is reported, not repeated.
            Assert.Equal("SiteContent tab already disabled", Run(h, "/sitecontent off"));
            Assert.Equal("SiteContent tab enabled for all players", Run(h, "/sitecontent on"));
            h.Execute("tick 2");
            Assert.True(zenvonix.Modules.SiteContent.SiteContentState.Enabled);
        }

        [Fact]
        public void TradeArenaDeskQuestRunsTheTradeArenaActionStrings()
        {
            var h = Start();
            h.Execute("/avq quest start zenvonix:tradearena");
            foreach (int x in new[] { 5, 6, 7 }) h.Execute($"place brinevan:brazier-unlit {x} 100 5");
            // The brazier at x 5 runs the ui snapshot action.
            Assert.Contains("tradearena ui | snapshot", h.Execute("use 5 100 5") + h.Execute("tick 1"));
            // With no claim made, the region list is empty.
            Assert.Contains("There are no regions.", h.Execute("use 6 100 5") + h.Execute("tick 1"));
            // The brazier at x 7 opens the trade arena window.
            Assert.Contains("[dialog opened] GuiDialogTradeArena", h.Execute("use 7 100 5") + h.Execute("tick 2"));
            // The pack's action strings pass validation.
            Assert.Contains("Pack validation: 0 error(s)", h.Execute("/avq validatepack"));
        }

        [Fact]
        public void BossLeaderboardRanksTheOssuaryHuntersByKillsAndTheDiscordBotPinsTheBoards()
        {
            var h = Start();
            // The kill counts come from VsQuest's import of a file in ModData/imports.
            string imports = System.IO.Path.Combine(h.Sapi.GetOrCreateDataPath("ModData"), "imports");
            System.IO.Directory.CreateDirectory(imports);
            // The ossuary board adds the two ossuary bosses; the trial boss and the Duat boss
            // belong to other boards.
            System.IO.File.WriteAllText(System.IO.Path.Combine(imports, "bosskills_import.json"), "[" + string.Join(",",
                new[] { ("melnevio:bosshunt:ossuarywarden", 2), ("melnevio:bosshunt:bonecolossus", 1), ("melnevio:trial:void-weaver", 5), ("melnevio:duat:anubis", 4) }
                .Select(k => "{\"player_uid\": \"player1uid\", \"boss_key\": \"" + k.Item1 + "\", \"kill_count\": " + k.Item2 + "}")) + "]");
            h.Execute("/avq importbosskills");
            h.Execute("place zenvonix:holoboss-ossuary 5 100 5");
            h.Execute("tick 2");
            var be = (zenvonix.Modules.Hologram.BlockEntityHologram)h.Server.GetBlockEntity(new Vintagestory.API.MathTools.BlockPos(5, 100, 5));
            // 2 + 1 = 3 ossuary kills for Player1.
            Assert.Equal("Ossuary hunters\n1. Player1 — 3 kills", be.Text);

            // The Discord bot's pinned leaderboards: the boss hunters before the duelists.
            var keys = CyterexServerMods.Modules.Discord.Bot.DiscordInfoSources.Keys.ToList();
            // The bot posts the boss boards before the duel board.
            Assert.True(keys.IndexOf("bosskills:ossuary") < keys.IndexOf("duels"));
            var boards = CyterexServerMods.Modules.Discord.Bot.DiscordInfoSources.FetchAllAsync().Result;
            // Anubis kills are the Duat board's 4.
            Assert.Equal(new[] { "Player1 — 4" }, boards.Single(b => b.Title == "⚔️ Duat hunters").Rows);
            Assert.Equal(new[] { "Player1 — 3" }, boards.Single(b => b.Title == "⚔️ Ossuary hunters").Rows);
        }

        [Fact]
        public void WelcomeBannerOnJoinCarriesTheEquippedTitleAndMarksThePlayerAsReturning()
        {
            var h = Start();
            // The banner comes a second after the join, with the title the player wears by then.
            h.Execute("/avq title unlock veteran");
            h.Execute("/avq title equip veteran");
            // 20 ticks cover the second before the banner.
            Assert.Contains("[dialog opened] WelcomeHudOverlay", h.Execute("tick 20"));
            var overlay = h.Capi.Gui.OpenedGuis.OfType<zenvonix.Modules.WelcomeHud.WelcomeHudOverlay>().Single();
            var data = (zenvonix.Modules.WelcomeHud.WelcomeHudPacket)typeof(ArcanumLib.Gui.Hud.TransientOverlay<zenvonix.Modules.WelcomeHud.WelcomeHudPacket>)
                .GetField("_data", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(overlay);
            // The packet carries the title equipped before the banner came.
            Assert.Equal("Veteran", data.PlayerTitle);
            // The welcomed flag marks the player as returning for the next join.
            Assert.Contains("zenvonix:welcomed: true", h.Execute("entity " + h.Player.Entity.EntityId));
        }

        [Fact]
        public void ProfileCarriesTheKarmaOfThePlayerAndTheKarmaTab()
        {
            var h = Start();
            // Karma is set before the profile is asked for, so the packet carries it.
            ModServices.Get<CyterexServerMods.Modules.Karma.KarmaManager>().SetPlayerKarmaPoints("player1uid", 4200);
            h.Execute("/profile");
            h.Execute("tick 2");
            // The client's network handler keeps the last profile packet it got.
            var packet = h.OnClient(() => h.Capi.ModLoader.GetModSystem<VsQuest.Gui.PlayerProfile.PlayerProfileNetworkHandler>().LastPacket);
            Assert.Equal("4200", packet.CustomData["karmaPoints"]);
            // 4200 points fall in the White level.
            Assert.Equal(((int)CyterexServerMods.Modules.Karma.Data.KarmaLevel.White).ToString(), packet.CustomData["karmaLevel"]);
            Assert.Equal("#ffd48a", packet.CustomData["karmaColor"]);
            Assert.StartsWith("#fff0a8,#ffd48a,", packet.CustomData["karmaColors"]);
            Assert.Contains(h.OnClient(() => h.Capi.ModLoader.GetModSystem<VsQuest.Gui.PlayerProfile.ProfileTabRegistry>().Providers), p => p.TabId == "karma");
            // The overview's karma card takes the place of the PvP card, the last of its six, and a click on it opens the Karma tab.
            h.Execute("click 669 219");
            h.Execute("tick 2");
            var gui = h.OnClient(() => h.Capi.Gui.OpenedGuis.OfType<VsQuest.Gui.PlayerProfile.PlayerProfileGui>().Single());
            // curTab is private; it must match the id the GUI gives for the karma tab.
            Assert.Equal(h.OnClient(() => gui.ResolveTabId("karma")), typeof(VsQuest.Gui.PlayerProfile.PlayerProfileGui).GetField("curTab", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(gui));
        }

        [Fact]
        public void ModelDialogClosedWithEscapeRestoresThePlayersLookButNotWhenConfirmed()
        {
            var h = Start();
            // Model opens the picker, records the dialog text, then closes it with Escape.
            string Model() { h.Execute(".playermodel"); string shown = h.Execute("dialog"); h.Execute("key escape"); return shown; }
            // Confirming makes human the saved model.
            foreach (var line in new[] { ".playermodel", "type model human", "click confirm" }) h.Execute(line);
            Assert.Contains("model GuiElementTextInput \"human\"", Model());
            h.Execute(".playermodel");
            h.Execute("type model elf");
            // Escape after typing elf closes the picker without saving.
            Assert.Contains("[dialog closed] GuiDialogPlayerModelPicker", h.Execute("key escape"));
            // The picker opened again still shows human.
            Assert.Contains("\"human\"", Model());

            foreach (var line in new[] { ".playermodel", "type model dwarf", "click confirm" }) h.Execute(line);
            // A confirmed change is kept.
            Assert.Contains("\"dwarf\"", Model());
        }
    }
}
