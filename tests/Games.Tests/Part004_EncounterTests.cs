/*
 * Exercises world events, encounter admin commands, abilities, night spawns, boss behaviour
 * patches and the chaos arena through the same host harness, asserting mostly on command replies.
 * StartWithCoreConfig writes a config file into a fresh temporary data folder before the host
 * starts, and that file is how the arena tests switch the feature on. Tests that restart reuse
 * DataBasePath, so saved state carries over. Server state is read through OnServer and GUI state
 * through OnClient.
 */
using System;
using System.IO;
using System.Linq;
using GameHost;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Server;
using VsQuest;
using Xunit;

namespace Games.Tests
{
    /// <summary>
    /// 004_VsQuest world events, chaos arena, night spawns and the boss patches (assets: world
    /// events emberfall and ashfall, the chaos arena anchor block and its "pit" arena config).
    /// </summary>
    public class Part004_EncounterTests
    {
        /// <summary>A host whose core config (ModConfig/brinevan-config.json) is the given JSON.</summary>
        static Host StartWithCoreConfig(string json)
        {
            // The GUID-named folder under the temp path gives each host its own data, so tests
            // never share saved worlds or configs.
            string dir = Path.Combine(Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "ModConfig"));
            // The file is written before Host.Start, so it is already in place when the host
            // starts on that folder.
            File.WriteAllText(Path.Combine(dir, "ModConfig", "brinevan-config.json"), json);
            return Host.Start(dir);
        }

        // ------------------------------------------------------------------ world events

        [Fact]
        public void TriggeredEventRunsEndsWithItsConsequenceAndQueuesItsCascade()
        {
            var h = Hosts.Start();
            Assert.Contains("No active event.", h.Execute("/worldevent status"));
            // The trigger command is the player path, and emberfall accepts it while ashfall is
            // refused further down.
            Assert.Contains("Triggered event: emberfall", h.Execute("/worldevent trigger emberfall"));
            Assert.Contains("Active Event:</strong></font> emberfall", h.Execute("/worldevent status"));
            // While emberfall runs, the wolfhunt quest is listed as its onStart quest.
            Assert.Contains("[onStart] Quest: brinevan:wolfhunt (event: emberfall)", h.Execute("/worldevent quests"));

            // Stopping emberfall applies its consequence, the emberfall_scorched flag, and queues
            // the ashfall cascade 2 hours ahead. The timeline then marks emberfall as occurred.
            Assert.Contains("Force-stopped event: emberfall", h.Execute("/worldevent stop"));
            Assert.Contains("set_flag: emberfall_scorched", h.Execute("/worldevent consequences"));
            Assert.Contains("ashfall — in 2.0h", h.Execute("/worldevent threats"));
            Assert.Contains("emberfall_scorched = true", h.Execute("/worldevent flags"));
            Assert.Contains("[OCCURRED]</font> emberfall", h.Execute("/worldevent timeline"));
            // Once emberfall has occurred, triggering it again is refused.
            Assert.Contains("Cannot trigger 'emberfall' right now", h.Execute("/worldevent trigger emberfall"));
        }

        [Fact]
        public void ForceScheduleAndResetAnswerFromTheDefinitions()
        {
            var h = Hosts.Start();
            Assert.Contains("ashfall — every 7 days", h.Execute("/worldevent schedule"));
            // An unknown name is answered with the list of events that do exist.
            Assert.Contains("Unknown event: nope. Available: ashfall, emberfall", h.Execute("/worldevent force nope"));
            // Ashfall refuses the player trigger, but the force command below starts it anyway.
            Assert.Contains("Event 'ashfall' is not triggerable by players.", h.Execute("/worldevent trigger ashfall"));
            Assert.Contains("Force-started event: ashfall", h.Execute("/worldevent force ashfall"));
            // Force starts emberfall right after ashfall, so forcing does not wait on another
            // event.
            Assert.Contains("Force-started event: emberfall", h.Execute("/worldevent force emberfall"));
            Assert.Contains("[OCCURRED]</font> ashfall", h.Execute("/worldevent timeline"));
            // Reset empties the timeline and leaves no active event to stop.
            Assert.Contains("World event state has been reset.", h.Execute("/worldevent reset"));
            Assert.Contains("No world events have occurred yet.", h.Execute("/worldevent timeline"));
            Assert.Contains("No active event to stop.", h.Execute("/worldevent stop"));
        }

        [Fact]
        public void WorldEventStateIsSavedAndLoadedWithTheWorld()
        {
            var h = Hosts.Start();
            h.Execute("/worldevent force emberfall");
            // quit, then a host started again on the same data folder.
            h.Stop();
            h = Host.Start(h.Sapi.DataBasePath);
            // The event forced before the restart is still active after it.
            Assert.Contains("Active Event:</strong></font> emberfall", h.Execute("/worldevent status"));
            h.Execute("/worldevent stop");
            // Stopping the reloaded event queues the same 2-hour ashfall cascade as stopping it in
            // the first session.
            Assert.Contains("ashfall — in 2.0h", h.Execute("/worldevent threats"));
        }

        // ------------------------------------------------------------------ encounter admin, abilities

        [Fact]
        public void AltarOpensItsGuisAndStartsTheChosenEncounter()
        {
            var h = Hosts.Start();
            h.Execute("place brinevan:encountercontrol 512004 110 512004");
            Assert.Contains("[dialog opened] EncounterAltarGui", h.Execute("use 512004 110 512004"));
            // Clicking start closes the altar window, and the 10 ticks let the wolftrial run
            // become Active.
            Assert.Contains("[dialog closed] EncounterAltarGui", h.Execute("click startBtn"));
            h.Execute("tick 10");
            Assert.Contains("Status: Active", h.Execute("/avq encounter status wolftrial"));
            h.Execute("keys shift");
            // Using the altar with shift held opens its config dialog instead.
            Assert.Contains("[dialog opened] EncounterAltarConfigGui", h.Execute("use 512004 110 512004"));
        }

        [Fact]
        public void TriggerBlockSpawnsItsPackOnceWhenAPlayerComesNear()
        {
            var h = Hosts.Start();
            h.Execute("/tp 512000.5 1 512000.5");
            // The trigger block stands 20 blocks from the player, too far to set it off.
            h.Execute("place brinevan:wolftrigger 512020 1 512000");
            h.Tick(40);
            Assert.Equal(0, Wolves(h));
            // Moving to 2.5 blocks from the block spawns its pack of two wolves.
            h.Execute("/tp 512017.5 1 512000.5");
            h.Tick(40);
            Assert.Equal(2, Wolves(h));
            // Walking away and coming back leaves the count at 2, so the pack spawns only once.
            h.Execute("/tp 512000.5 1 512000.5");
            h.Tick(40);
            h.Execute("/tp 512017.5 1 512000.5");
            h.Tick(40);
            Assert.Equal(2, Wolves(h));
        }

        [Fact]
        public void EncounterStormOverridesTheWeatherUntilTheEncounterEnds()
        {
            var h = Hosts.Start();
            var weather = h.Sapi.ModLoader.GetModSystem<Vintagestory.GameContent.WeatherSystemServer>();
            int size = h.Sapi.WorldManager.RegionSize;
            // Weather simulations are held per region, so the block coordinate divided by
            // RegionSize gives the index of the region around Home.
            string Pattern() => h.OnServer(() => weather.getOrCreateWeatherSimForRegion(512000 / size, 512000 / size).NewWePattern?.config?.Code);
            // The pattern in place before the start is saved, so the stop can be checked to
            // restore it, whatever it was.
            string before = Pattern();
            h.Execute("/avq encounter start wolftrial normal");
            // The storm is checked with no tick after the start command, so the override is
            // applied as the encounter starts.
            Assert.Equal("heavythunderstorm", Pattern());
            h.Execute("/avq encounter stop wolftrial");
            Assert.Equal(before, Pattern());
        }

        [Fact]
        public void EncounterAdminListsStatusAndCooldowns()
        {
            var h = Hosts.Start();
            // The list shows each encounter's status and how many difficulties it has.
            Assert.Contains("wolftrial [Idle] — 1 difficulty(ies)", h.Execute("/avq encounter list"));
            Assert.Contains("Encounter 'wolftrial': Idle (no runner).", h.Execute("/avq encounter status wolftrial"));
            Assert.Contains("Encounter 'wolftrial' is not on cooldown.", h.Execute("/avq encounter resetcooldown wolftrial"));
            // Without an encounter id the command falls back to the altar the player is looking
            // at.
            Assert.Contains("Look at an encounter altar block.", h.Execute("/avq encounter resetcooldown"));
            Assert.Contains("Reloaded", h.Execute("/avq reloadquests"));
        }

        [Fact]
        public void BackfillPaysRuneCurrencyForConfirmedKillsOnce()
        {
            var h = Hosts.Start();
            Assert.Contains("Backfill granted for 0 online player(s)", h.Execute("/avq encounter backfill wolftrial"));
            // An unknown encounter has no backfill config, so nothing is granted.
            Assert.Contains("has no valid backfill config", h.Execute("/avq encounter backfill nope Player1"));

            // Two kills of the alpha on the player's record, from the boss kill import (README: Imports).
            string dir = Path.Combine(h.Sapi.GetOrCreateDataPath("ModData"), "imports");
            Directory.CreateDirectory(dir);
            // Imports two recorded kills of wolftrial-alpha for Player1.
            File.WriteAllText(Path.Combine(dir, "kills.json"), "[ { \"player_name\": \"Player1\", \"boss_key\": \"wolftrial-alpha\", \"kill_count\": 2 } ]");
            h.Execute("/avq importbosskills kills.json");
            string granted = h.Execute("/avq encounter backfill wolftrial Player1");
            // The two imported kills pay 6 rune currency and no bones.
            Assert.Contains("Backfill: 6 rune currency and 0 bones.", granted);
            // A second backfill for the same player is refused as already claimed.
            Assert.Contains("already claimed", h.Execute("/avq encounter backfill wolftrial Player1"));
        }

        [Fact]
        public void AmbientRotationSkipsToTheNextBoss()
        {
            var h = Hosts.Start();
            Assert.Contains("Active boss: Alpha wolf [wolftrial-alpha]", h.Execute("/avq ambient status wolftrial"));
            // Skipping moves the rotation from the alpha to the wraith, and the status then shows
            // the wraith's entity code.
            Assert.Contains("Ambient 'wolftrial' rotated to 'wolftrial-wraith'", h.Execute("/avq ambient skip wolftrial"));
            Assert.Contains("Entity: brinevan:sandwraith", h.Execute("/avq ambient status wolftrial"));
            h.Execute("place brinevan:ambientcontrol 512005 110 512000");   // an anchor beside the player, found again by its chunk
            // Reloading with a radius of 32 scans chunks around the player and re-registers the
            // one anchor placed just before.
            Assert.Contains("anchors reloaded. Scanned chunks: 27, re-registered: 1.", h.Execute("/avq ambient reload wolftrial 32"));
            Assert.Contains("No ambient orchestrator for 'nope'.", h.Execute("/avq ambient status nope"));
        }

        [Fact]
        public void TestAbilityFiresOnceThenWaitsForItsCooldown()
        {
            var h = Hosts.Start();
            // The first use runs the ability on the OnUse trigger and adds one stack.
            Assert.Contains("Executed 'emberstack' with trigger OnUse.", h.Execute("/testability emberstack"));
            var state = h.OnServer(() => h.Sapi.ModLoader.GetModSystem<AbilitySystem>().TryGetState(h.Player.Entity, "emberstack"));
            Assert.Equal(1, state.GetStacks());
            // A second use within the cooldown does not run and reports the 30 s wait.
            string again = h.Execute("/testability emberstack");
            Assert.Contains("Ready again in 30 s.", again);
            Assert.Contains("'emberstack' did not execute", again);
            Assert.Contains("Unknown trigger 'Nope'.", h.Execute("/testability emberstack Nope"));
            Assert.Contains("Ability 'dash' not found.", h.Execute("/testability dash"));
        }

        // ------------------------------------------------------------------ night spawns

        static int Wolves(Host h) => h.OnServer(() => h.Sapi.World.GetEntitiesAround(h.Player.Entity.Pos.XYZ, 40, 40, e => e.Alive && e.Code?.ToString() == "brinevan:wolf").Length);

        [Fact]
        public void NightSpawnsSurgeUpToTheDoubledCapOnlyAtNight()
        {
            var h = Hosts.Start();
            h.Execute("/tp 512000.5 1 512000.5");
            h.Execute("tick 60");
            Assert.DoesNotContain("brinevan:wolf", h.Execute(".encdiag"));   // the host starts at 8 in the morning

            // 8 to 20 o'clock, then the night's first seconds.
            Assert.Contains("The wolves are restless tonight.", h.Execute("tick 16000"));
            // During the night's first seconds, four wolves stand around the client.
            Assert.Contains("brinevan:wolf x4", h.Execute(".encdiag"));
            // 12000 more ticks carry the clock past the night, and the surge ends with its
            // message.
            Assert.Contains("The wolves settle down.", h.Execute("tick 12000"));
        }

        // ------------------------------------------------------------------ boss patches

        static EntityAgent Wolf(Host h) => (EntityAgent)h.Spawn("brinevan:wolf", new Vec3d(512003, 1, 512003));

        [Fact]
        public void BossWhirlwindSlowsThePlayersInItsRadiusUntilItEnds()
        {
            var h = Hosts.Start();
            h.Execute("/tp 512000.5 1 512000.5");
            // The wraith is spawned 2 blocks from the player, inside the whirlwind radius.
            var boss = h.Spawn("brinevan:sandwraith", new Vec3d(512002.5, 1, 512000.5));
            // Reads the walkspeed modifier stored under the whirlwind key and returns 0 when the
            // key is absent.
            float Slow() => h.OnServer(() => h.Player.Entity.Stats["walkspeed"].ValuesByKey.TryGetValue("brinevan:bosswhirlwind:stat", out var s) ? s.Value : 0f);
            h.Tick(30);
            // A nonzero lastMs shows the whirlwind has fired, and the player's walkspeed carries a
            // slow of -0.3.
            Assert.True(boss.WatchedAttributes.GetLong("brinevan:bosswhirlwind:lastMs") > 0);
            Assert.Equal(-0.3f, Slow());
            h.Tick(40);
            // After 40 more ticks the whirlwind has ended and no slow remains.
            Assert.Equal(0f, Slow());
        }

        [Fact]
        public void BossSoulSiphonReleasesItsTargetWhenItsTimeIsUp()
        {
            var h = Hosts.Start();
            h.Execute("/tp 512000.5 1 512000.5");
            h.Spawn("brinevan:sandwraith", new Vec3d(512002.5, 1, 512000.5));
            bool Siphoned() => h.OnServer(() => h.Player.Entity.Stats["walkspeed"].ValuesByKey.ContainsKey("brinevan:bosssoulsiphon"));
            h.Tick(22);
            // After 22 ticks the siphon has put its walkspeed entry on the player, and 80 ticks
            // later it has removed it.
            Assert.True(Siphoned());
            h.Tick(80);
            Assert.False(Siphoned());
        }

        [Fact]
        public void FrameworkHudHotkeyTogglesTheProfileSettings()
        {
            var h = Hosts.Start();
            // Both checks search the output from the same start, so the closing press is found
            // after the opening one.
            int start = h.Output.Count;
            h.Execute("key brinevan-toggle-framework-hud");
            Assert.Contains("[dialog opened] PlayerProfileGui", h.OutputSince(start));
            h.Execute("key brinevan-toggle-framework-hud");
            Assert.Contains("[dialog closed] PlayerProfileGui", h.OutputSince(start));
        }

        [Fact]
        public void BossBarShowsTheTranslatedCreatureName()
        {
            var h = Hosts.Start();
            var wolf = Wolf(h);
            // Both the base boss behaviour and the Erel behaviour report the translated name
            // rather than the raw code.
            Assert.Equal("Alpha Wolf", h.OnServer(() => new Vintagestory.GameContent.EntityBehaviorBoss(wolf).BossName));
            Assert.Equal("Alpha Wolf", h.OnServer(() => new Vintagestory.GameContent.EntityBehaviorErelBoss(wolf).BossName));
            var getter = typeof(Vintagestory.GameContent.EntityBehaviorErelBoss).GetProperty("BossName").GetGetMethod();
            // Confirms that the Erel name comes from a Harmony postfix on the BossName getter,
            // declared by ErelBossBarNamePatch.
            Assert.Contains(HarmonyLib.Harmony.GetPatchInfo(getter).Postfixes, p => p.PatchMethod.DeclaringType.Name == "ErelBossBarNamePatch");
        }

        [Fact]
        public void BossHealthBarMakesRoomForItsNameOnlyInBossBars()
        {
            var h = Hosts.Start();
            // The two compos differ only in their names, so the name alone decides whether the
            // layout changes.
            var (text, bar, other) = h.OnClient(() =>
            {
                var boss = h.Capi.Gui.CreateCompo("bosshealthbar-1", ElementBounds.Fixed(0, 0, 400, 60));
                var textBounds = ElementBounds.Fixed(0, 0, 200, 20);
                boss.AddStaticText("Alpha Wolf", CairoFont.WhiteSmallText(), textBounds);
                var barBounds = ElementBounds.Fixed(0, 18, 200, 14);
                boss.AddStatbar(barBounds, new double[] { 1, 0, 0 });
                var plainBounds = ElementBounds.Fixed(0, 18, 200, 14);
                h.Capi.Gui.CreateCompo("inventory", plainBounds).AddStatbar(plainBounds, new double[] { 1, 0, 0 });
                return (textBounds, barBounds, plainBounds);
            });
            // In the boss bar the text bounds grow to 850 by 24 and the bar moves down from 18 to
            // 26, while the same statbar in the inventory compo keeps its y of 18.
            Assert.Equal((850.0, 24.0), (text.fixedWidth, text.fixedHeight));
            Assert.Equal(26, bar.fixedY);
            Assert.Equal(18, other.fixedY);
        }

        [Fact]
        public void MeleeAttackRangeComesFromThePositiveTaskSetting()
        {
            var h = Hosts.Start();
            var wolf = Wolf(h);
            // Traverse reads the private attackRange field straight after the task is constructed
            // from the given JSON.
            float Range(string json) => h.OnServer(() => HarmonyLib.Traverse.Create(new Vintagestory.GameContent.AiTaskMeleeAttack(wolf,
                new Vintagestory.API.Datastructures.JsonObject(Newtonsoft.Json.Linq.JToken.Parse(json)), null)).Field<float>("attackRange").Value);
            // A positive setting of 5.5 is used as it is, while -1 or a missing key both give 3.
            Assert.Equal(5.5f, Range("{ \"attackRange\": 5.5 }"));
            Assert.Equal(3f, Range("{ \"attackRange\": -1 }"));
            Assert.Equal(3f, Range("{ }"));
        }

        [Fact]
        public void BossSeesThroughTheBlocksItIgnores()
        {
            var h = Hosts.Start();
            var wolf = Wolf(h);
            var pos = new BlockPos(512003, 2, 512004);
            // The duatstone sits at height 2, beside the wolf.
            h.Place("brinevan:duatstone", pos);
            Vintagestory.API.MathTools.Cuboidf[] Boxes() => h.OnServer(() =>
                new Vintagestory.GameContent.AiTaskMeleeAttack(wolf, new Vintagestory.API.Datastructures.JsonObject(Newtonsoft.Json.Linq.JToken.Parse("{}")), null).GetBlockIntersectionBoxes(pos));
            // Without the behaviour the melee task sees the block's collision boxes.
            Assert.NotEmpty(Boxes());
            h.OnServer(() =>
            {
                var ignore = new EntityBehaviorBossIgnoreBlocks(wolf);
                ignore.Initialize(wolf.Properties, new Vintagestory.API.Datastructures.JsonObject(Newtonsoft.Json.Linq.JToken.Parse("{ \"ignoredBlockCodes\": [ \"brinevan:duatstone\" ] }")));
                wolf.AddBehavior(ignore);
            });
            // Once the behaviour lists duatstone, the task sees no boxes for it.
            Assert.Empty(Boxes());
        }

        [Fact]
        public void BloodPriceCountsTheDamageTheBossDealsToPlayers()
        {
            var h = Hosts.Start();
            var wolf = Wolf(h);
            var price = h.OnServer(() => { var b = new EntityBehaviorBossBloodPrice(wolf); wolf.AddBehavior(b); return b; });
            void Hit(Entity source, float damage, EnumDamageType type = EnumDamageType.BluntAttack) => h.OnServer(() =>
                h.Player.Entity.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Entity, SourceEntity = source, Type = type }, damage));
            Hit(wolf, 4);
            Hit(wolf, 2, EnumDamageType.Heal);
            Hit(h.Player.Entity, 3);
            Hit(wolf, 1.5f);
            // 4 plus 1.5 gives 5.5, because the 2-point heal from the wolf and the 3 points dealt
            // by the player's own entity are not counted.
            Assert.Equal(5.5f, price.Meter);
        }

        // ------------------------------------------------------------------ chaos arena

        const string ArenaOn = "{ \"ChaosArena\": { \"Enabled\": true, \"CountdownSeconds\": 1, \"MutatorsEnabled\": false } }";

        [Fact]
        public void ArenaMatchIsWonByTheLastPlayerStandingAndRanked()
        {
            var h = StartWithCoreConfig(ArenaOn);
            var pos = new BlockPos(5, 1, 5);
            h.Place("brinevan:chaosarenaanchor", pos);
            // The regex takes the new entity's id from the join reply, so the rival can later be
            // killed by its id.
            string rival = System.Text.RegularExpressions.Regex.Match(h.Execute("join Rival admin"), @"joined as entity (\d+)").Groups[1].Value;

            string joined = h.Execute("use 5 1 5");
            Assert.Contains("You joined the arena. Mode: Rounds", joined);
            h.Execute("as Rival use 5 1 5");
            int start = h.Output.Count;
            h.Tick(60);
            // The anchor's arena is the pack's pit.json: one round, a quest token for the winner.
            Assert.Contains("MATCH STARTED!", h.OutputSince(start));
            Assert.Contains("| Round 1/1", h.OutputSince(start));
            Assert.Contains("[dialog opened] ChaosArenaHud", h.OutputSince(start));

            // Both take part in combat (001's /combat), then Player1 strikes the rival down.
            h.Execute("/combat yes");
            h.Execute("as Rival /combat yes");
            // Killing the rival leaves Player1 as the last player standing, who gets one quest
            // token and a win with one kill.
            Hosts.Kill(h, long.Parse(rival));
            Assert.Contains("brinevan:questtoken x1", h.Execute("inv"));
            string stats = h.Execute("/chaosarena stats");
            Assert.Contains("Matches: 1 | Wins: 1 | Losses: 0", stats);
            Assert.Contains("Kills: 1 | Deaths: 0", stats);
            // The board is kept with the world: a host started again on the same data has it.
            h.Stop();
            h = Host.Start(h.Sapi.DataBasePath);
            string board = h.Execute("/chaosarena leaderboard");
            // After the restart the winner is listed above the loser, so the board was saved and
            // ranked.
            Assert.True(board.IndexOf("Player1") < board.IndexOf("Rival"));
            Assert.Contains("Leaderboard reset.", h.Execute("/chaosarena resetleaderboard"));
            Assert.Contains("Leaderboard is empty.", h.Execute("/chaosarena leaderboard"));
        }

        [Fact]
        public void ArenaModeIsSetOnTheNearestArenaAndLeavingEndsMembership()
        {
            var h = StartWithCoreConfig(ArenaOn);
            // Before any anchor is placed, no arena is found.
            Assert.Contains("No arena found nearby.", h.Execute("/chaosarena setmode KingOfTheHill"));
            h.Place("brinevan:chaosarenaanchor", new BlockPos(5, 1, 5));
            Assert.Contains("Unknown mode. Available:", h.Execute("/chaosarena setmode chess"));
            // Mode names are matched without regard to case: the lowercase kingofthehill sets
            // KingOfTheHill.
            Assert.Contains("Arena mode set to: KingOfTheHill", h.Execute("/chaosarena setmode kingofthehill"));
            var system = h.Sapi.ModLoader.GetModSystem<ChaosArenaSystem>();
            Assert.Equal(ChaosArenaMatchMode.KingOfTheHill, system.GetArenaAt(new BlockPos(5, 1, 5)).Mode);
            Assert.Contains("You joined the arena.", h.Execute("use 5 1 5"));
            // A second use while already a member is refused.
            Assert.Contains("You are already in an arena.", h.Execute("use 5 1 5"));
            Assert.Contains("You left the arena.", h.Execute("/chaosarena leave"));
            // Leaving before any match leaves no stats behind.
            Assert.Contains("No arena stats yet.", h.Execute("/chaosarena stats"));
        }

        [Fact]
        public void ArenaMatchStartsOnceWhenAThirdPlayerJoinsDuringTheCountdown()
        {
            var h = StartWithCoreConfig(ArenaOn);
            h.Place("brinevan:chaosarenaanchor", new BlockPos(5, 1, 5));
            h.Execute("join Rival admin");
            h.Execute("join Third admin");
            h.Execute("use 5 1 5");
            h.Execute("as Rival use 5 1 5");
            h.Execute("as Third use 5 1 5");
            int start = h.Output.Count;
            h.Tick(60);
            // One countdown runs, so the match starts once.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(h.OutputSince(start), @"\[to Rival\].*MATCH STARTED!"));
        }

        [Fact]
        public void ArenaIsOffUnlessTheCoreConfigTurnsItOn()
        {
            var h = Hosts.Start();
            // Without the core config the command is not registered at all.
            Assert.Contains("No such command: chaosarena", h.Execute("/chaosarena stats"));
        }
    }
}
