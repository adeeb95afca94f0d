/*
 * Drives a game host through encounter scenarios end to end. Each test starts a host, sends chat
 * and client commands, advances server ticks, and then checks loaded entities, runner and
 * orchestrator state, player attributes and printed output. Several tests start a new host on the
 * same data folder to check what outlasts a restart. The static helpers keep no state of their own
 * and each takes the current Host, so a test that restarts must pass the new host to them from
 * then on.
 */
using System.Linq;
using GameHost;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.Server;
using VsQuest;
using VsQuest.Systems.EncounterEngine;
using Xunit;

namespace Games.Tests
{
    /// <summary>
    /// 004_VsQuest encounters run end to end (assets: the encounter `wolfrun` with two waves, rewards, leash and
    /// respawn; `wolftrial`'s ambient boss with phases, enrage, adds, loot, spectators and challenges; the altar,
    /// ambient anchor and region control blocks).
    /// </summary>
    public class Part004_EncounterJobsTests
    {
        /// <summary>
        /// The point StartAtHome teleports to; the leash and respawn checks measure distance from
        /// it, so it must match the coordinates in the /tp line below.
        /// </summary>
        static readonly Vec3d Home = new Vec3d(512000.5, 1, 512000.5);

        static Host StartAtHome()
        {
            var h = Hosts.Start();
            h.Execute("/tp 512000.5 1 512000.5");
            // Two ticks move the world clock past its first moment before any test issues
            // commands.
            h.Tick(2);   // the world clock past its first moment, as in a running game
            return h;
        }

        /// <summary>
        /// Reads loaded entities on the server thread and keeps every living entity with the wolf
        /// code, whichever system spawned it, so wave mobs and boss adds are counted alike.
        /// </summary>
        static Entity[] AliveWolves(Host h) => h.OnServer(() => h.Sapi.World.LoadedEntities.Values.Where(e => e.Alive && e.Code?.ToString() == "brinevan:wolf").ToArray());

        static void Kill(Host h, Entity e) => Hosts.Kill(h, e.EntityId);

        /// <summary>
        /// Returns the text the command prints, so callers check the amount by substring instead of
        /// parsing a number.
        /// </summary>
        static string Gold(Host h) => h.Execute("/avq cur get Player1 gold");

        /// <summary>
        /// Only the hotbar and backpack are summed, so tokens held in any other inventory are not
        /// counted.
        /// </summary>
        static int Tokens(Host h) => h.OnServer(() => h.Player.InventoryManager.GetOwnInventory("hotbar").Concat(h.Player.InventoryManager.GetOwnInventory("backpack"))
            .Where(s => s.Itemstack?.Collectible?.Code?.ToString() == "brinevan:questtoken").Sum(s => s.StackSize));

        /// <summary>
        /// Looks up the runner for an encounter id; the altar test expects null when a start was
        /// refused.
        /// </summary>
        static EncounterRunner Runner(Host h, string id = "wolfrun") => h.Sapi.ModLoader.GetModSystem<EncounterRunnerSystem>().GetRunner(id);

        /// <summary>Kills the wolves of the running wave and waits for the next step.</summary>
        static void ClearWave(Host h)
        {
            foreach (var wolf in AliveWolves(h)) Kill(h, wolf);
            // Thirty ticks give the runner time to notice the cleared wave and either spawn the
            // next one or end the run; the wolf list is read in full before any kill.
            h.Tick(30);
        }

        [Fact]
        public void AnEncounterRunsItsWavesAndEndsWithRewardsLeaderboardAndCooldown()
        {
            var h = StartAtHome();
            // A run cut by quit is discarded at the next start, its wolf with it.
            h.Execute("/avq encounter start wolfrun");
            h.Tick(2);
            h.Stop();
            // Reopening the same data path loads the saved world, which is how the later checks
            // see what persisted.
            h = Host.Start(h.Sapi.DataBasePath);
            h.Tick(1);
            // The interrupted run's wolf is gone after one tick of the new host.
            Assert.Empty(AliveWolves(h));
            // Without a difficulty the run takes the definition's first, normal.
            h.Execute("/avq encounter start wolfrun");
            h.Tick(2);
            var first = Assert.Single(AliveWolves(h));
            // The wave mob carries the difficulty's damage multiplier as a watched attribute, 1.5
            // for normal.
            Assert.Equal(1.5f, first.WatchedAttributes.GetFloat("brinevan:encounter:damageMult"));

            // Recording the output length lets OutputSince return only lines printed after this
            // point.
            int start = h.Output.Count;
            ClearWave(h);
            Assert.Single(AliveWolves(h));
            // The wave index is zero-based, so 1 means the second and last wave is running.
            Assert.Equal(1, Runner(h).State.currentWaveIndex);
            ClearWave(h);

            Assert.Contains("cleared", h.OutputSince(start));
            Assert.Equal(EncounterStatus.Cooldown, Runner(h).Status);
            // Full clear rewards: two quest tokens and ten gold, plus a best result stored under
            // the key "wolfrun:normal", that is id and difficulty.
            Assert.Equal(2, Tokens(h));
            Assert.Contains("10", Gold(h));
            var best = h.OnServer(() => h.Sapi.ModLoader.GetModSystem<VsQuest.Systems.Reputation.PlayerProgressionSystem>().GetBestResult(h.Player.PlayerUID, "wolfrun:normal"));
            Assert.NotNull(best);
            Assert.Contains("Status: Cooldown", h.Execute("/avq encounter status wolfrun"));
            // The cooldown stands over a restart.
            h.Stop();
            h = Host.Start(h.Sapi.DataBasePath);
            // No ticks run before the status query, so the cooldown must come from saved data.
            Assert.Contains("Status: Cooldown", h.Execute("/avq encounter status wolfrun"));
        }

        [Fact]
        public void ARunRestoredAfterARestartKeepsTheTimeSinceItsStart()
        {
            var h = StartAtHome();
            h.Execute("/avq encounter start wolfrun normal");
            h.Tick(2);
            ClearWave(h);
            ClearWave(h);
            Assert.Equal(EncounterStatus.Cooldown, Runner(h).Status);
            // Both runs of two waves take more than a second of server time before reaching
            // cooldown.
            double ran = h.OnServer(() => h.Sapi.World.ElapsedMilliseconds - Runner(h).EncounterStartMs);
            Assert.True(ran > 1000);
            // Started again, the server's elapsed milliseconds begin anew from zero.
            h.Stop();
            h = Host.Start(h.Sapi.DataBasePath);
            double since = h.OnServer(() => h.Sapi.World.ElapsedMilliseconds - Runner(h).EncounterStartMs);
            // Because the new host's clock starts again at zero, the restored start time must be
            // shifted so the difference picks up from the earlier value; the 3000 ms margin covers
            // the new host's startup ticks.
            Assert.InRange(since, ran, ran + 3000);
        }

        [Fact]
        public void LeavingTheZoneFailsTheRunWithHalfTheCurrencyForTheClearedWave()
        {
            var h = StartAtHome();
            h.Execute("/avq encounter start wolfrun normal");
            h.Tick(2);
            ClearWave(h);
            int start = h.Output.Count;
            // One hundred blocks east of Home puts the player outside the encounter zone.
            h.Execute("/tp 512100.5 1 512000.5");
            h.Tick(60);

            Assert.Contains("fell in", h.OutputSince(start));
            Assert.Equal(EncounterStatus.Cooldown, Runner(h).Status);
            Assert.Empty(AliveWolves(h));
            // One of two waves was cleared, so the failed run pays half the ten gold, and tokens
            // are withheld.
            Assert.Contains("5", Gold(h));
            Assert.Equal(0, Tokens(h));
        }

        [Fact]
        public void WaveMobsAreLeashedToTheAnchorAndFallenPlayersRespawnThere()
        {
            var h = StartAtHome();
            h.Execute("/avq encounter start wolfrun normal");
            h.Tick(2);
            var wolf = Assert.Single(AliveWolves(h));
            h.OnServer(() => wolf.TeleportTo(new Vec3d(512030.5, 1, 512000.5)));   // no host line moves a creature
            h.Tick(30);
            // Thirty ticks after being moved 30 blocks away, the wolf must be back within 10 of
            // the anchor.
            Assert.True(h.OnServer(() => wolf.Pos.XYZ.DistanceTo(Home)) < 10);

            // A rival outside the run strikes the player down (both take part in combat: 001's /combat).
            h.Execute("join Rival admin");
            h.Execute("/combat yes");
            h.Execute("as Rival /combat yes");
            // The rival hits at most 60 times, and the loop stops as soon as the player is dead.
            for (int i = 0; i < 60 && h.OnServer(() => h.Player.Entity.Alive); i++) h.Execute("as Rival hit " + h.Player.Entity.EntityId);
            h.Tick(2);
            // Deaths are counted per participant by player UID.
            Assert.Equal(1, Runner(h).State.participantDeaths[h.Player.PlayerUID]);

            // With its only player dead the run fails.
            h.Tick(20);
            // Twenty more ticks with no living participant end the run in cooldown and remove its
            // wolves.
            Assert.Equal(EncounterStatus.Cooldown, Runner(h).Status);
            Assert.Empty(AliveWolves(h));

            // The death screen's Respawn puts him next to the anchor; his own spawn (none) is back.
            h.Execute("respawn");
            // Respawn lands within 6 blocks of the anchor.
            Assert.True(h.OnServer(() => h.Player.Entity.Alive && h.Player.Entity.Pos.XYZ.DistanceTo(Home) <= 6));
            // A null spawn position shows that the anchor override was removed after use.
            Assert.Null(h.OnServer(() => ((Vintagestory.API.Server.IServerPlayer)h.Player).GetSpawnPosition(false)));
        }

        [Fact]
        public void AltarStartLocksItsPlayersOutUntilTheLockoutEndsOverARestart()
        {
            var h = StartAtHome();
            // The altar sits four blocks east of Home.
            h.Execute("place brinevan:encountercontrol 512004 1 512000");
            // The altar's window and its start button.
            void PressStart() { h.Execute("use 512004 1 512000"); h.Execute("click startBtn"); h.Tick(2); }

            PressStart();
            Assert.True(Runner(h, "wolftrial").IsActive);
            var lockouts = h.Sapi.ModLoader.GetModSystem<EncounterLockoutStore>();
            // Precision 1 rounds both values to one decimal place, so the remaining lockout must
            // be about 24 hours at the moment of start.
            Assert.Equal(24, h.OnServer(() => lockouts.GetRemainingHours(h.Player.PlayerUID, "wolftrial", h.Sapi.World.Calendar.TotalHours)), 1);

            h.Execute("/avq encounter stop wolftrial");
            // Stopping and resetting the cooldown leaves the lockout as the only thing that can
            // refuse the next press.
            h.Execute("/avq encounter resetcooldown wolftrial");
            // Thirty ticks let the stop and reset take effect before the next press.
            h.Tick(30);
            int start = h.Output.Count;
            PressStart();
            Assert.Contains("You are locked out of this encounter for now.", h.OutputSince(start));
            // A refused start creates no runner at all.
            Assert.Null(Runner(h, "wolftrial"));

            // The altar placed before a restart checks as before.
            h.Stop();
            h = Host.Start(h.Sapi.DataBasePath);
            h.Tick(2);
            start = h.Output.Count;
            PressStart();
            Assert.Contains("You are locked out of this encounter for now.", h.OutputSince(start));

            // Twenty-five hours on the calendar passes the 24-hour lockout, so the next press
            // starts a run again.
            h.Execute("/time add 25");
            PressStart();
            Assert.True(Runner(h, "wolftrial").IsActive);
        }

        [Fact]
        public void AmbientBossGoesThroughItsPhasesEnragesCallsAddsAndDropsItsLoot()
        {
            var h = StartAtHome();
            // The ambient anchor sits five blocks east; 40 ticks give it time to spawn its boss.
            h.Place("brinevan:ambientcontrol", new BlockPos(512005, 1, 512000));
            h.Tick(40);
            var orchestrator = h.Sapi.ModLoader.GetModSystem<EncounterRunnerSystem>().GetAmbientOrchestrator("wolftrial");
            // Single requires exactly one tracked boss alive.
            var boss = h.OnServer(() => orchestrator.GetAliveTrackedBosses().Single().entity);
            Assert.Equal(0, orchestrator.PhaseStateMachine.CurrentPhaseIndex);
            Assert.False(orchestrator.EnrageSystem.IsEnraged);

            // After 100 more ticks the boss is in its second phase with two adds, enraged, and the
            // nearby player is counted as a spectator.
            h.Tick(100);
            Assert.True(boss.Alive);
            Assert.Equal(1, orchestrator.PhaseStateMachine.CurrentPhaseIndex);
            Assert.Equal(2, orchestrator.AddManager.LivingAddCount);
            Assert.True(orchestrator.EnrageSystem.IsEnraged);
            Assert.True(orchestrator.IsPlayerSpectator(h.Player.PlayerUID));

            int start = h.Output.Count;
            Kill(h, boss);
            h.Tick(60);
            Assert.Contains("[dialog opened] BossDefeatedOverlayGui", h.OutputSince(start));
            // Killing the boss also leaves no adds alive.
            Assert.Empty(AliveWolves(h));
            var loot = h.OnServer(() => h.Sapi.World.LoadedEntities.Values.OfType<EntityItem>().Single());
            // Exactly one item entity drops: three ashstone.
            Assert.Equal(("brinevan:ashstone", 3), (loot.Itemstack.Collectible.Code.ToString(), loot.Itemstack.StackSize));
            // The anchor reports the boss dead with a pending respawn.
            Assert.Contains("State: DEAD (respawn in", h.Execute("/avq ambient status wolftrial"));
        }

        [Fact]
        public void AnAmbientBossWithAnHpEnrageEnragesOnceItsHealthFallsBelowTheThresholdFraction()
        {
            var h = StartAtHome();
            h.Place("brinevan:ambientcontrol", new BlockPos(512005, 1, 512000));
            h.Tick(40);
            var orchestrator = h.Sapi.ModLoader.GetModSystem<EncounterRunnerSystem>().GetAmbientOrchestrator("wolftrial");
            var boss = h.OnServer(() => orchestrator.GetAliveTrackedBosses().Single().entity);
            // The encounter's enrage as a config with an HP threshold (0-1) and no time limit gives it.
            h.OnServer(() => { orchestrator.Definition.bossEnrage.timeLimitSeconds = 0; orchestrator.Definition.bossEnrage.hpThreshold = 0.3f; });
            h.Tick(100);
            // One hundred ticks without damage do not enrage, so a zero time limit does not count
            // as a timer.
            Assert.False(orchestrator.EnrageSystem.IsEnraged);

            for (int i = 0; i < 45; i++) h.Execute("hit " + boss.EntityId);   // 30 health to 7.5, a quarter
            // Each hit deals 0.5, so 45 hits take 22.5 of 30, leaving 7.5, which is 0.25 and below
            // the 0.3 threshold.
            Assert.Contains("health 7.5/30", h.Execute("entity " + boss.EntityId));
            h.Tick(20);
            // Twenty ticks let the enrage check see the new health.
            Assert.True(orchestrator.EnrageSystem.IsEnraged);
        }

        [Fact]
        public void AmbientBossAddsCarryTheirEntrysDamageMultiplier()
        {
            var h = StartAtHome();
            h.Place("brinevan:ambientcontrol", new BlockPos(512005, 1, 512000));
            h.Tick(40);
            var orchestrator = h.Sapi.ModLoader.GetModSystem<EncounterRunnerSystem>().GetAmbientOrchestrator("wolftrial");
            // The second phase's add entry, as a definition with "damageMult": 1.5 has it.
            h.OnServer(() => orchestrator.Definition.bossAdds.phaseAdds[0].adds[0].damageMult = 1.5f);

            h.Tick(100);
            var adds = AliveWolves(h);
            Assert.Equal(2, adds.Length);
            // A default of 1 makes an add without the attribute fail the check instead of reading
            // 0.
            Assert.All(adds, add => Assert.Equal(1.5f, add.WatchedAttributes.GetFloat("brinevan:encounter:damageMult", 1f)));
        }

        /// <summary>Accepts the alpha's boss quest, hits the boss, waits the given ticks, kills it; returns its best result.</summary>
        static VsQuest.Systems.Reputation.BestResult FightAlpha(Host h, int ticksBeforeKill, out string shown)
        {
            h.Place("brinevan:ambientcontrol", new BlockPos(512005, 1, 512000));
            h.Tick(40);
            var orchestrator = h.Sapi.ModLoader.GetModSystem<EncounterRunnerSystem>().GetAmbientOrchestrator("wolftrial");
            var boss = h.OnServer(() => orchestrator.GetAliveTrackedBosses().Single().entity);
            int start = h.Output.Count;
            // The quest starts before the first hit, so the hit counts toward the quest's fight.
            h.Execute("/avq quest start brinevan:trialalpha");
            h.Execute("hit " + boss.EntityId);
            h.Tick(ticksBeforeKill);
            Kill(h, boss);
            h.Tick(40);
            shown = h.OutputSince(start);
            // Best results for this fight are stored under "wolftrial-alpha:1".
            return h.OnServer(() => h.Sapi.ModLoader.GetModSystem<VsQuest.Systems.Reputation.PlayerProgressionSystem>().GetBestResult(h.Player.PlayerUID, "wolftrial-alpha:1"));
        }

        [Fact]
        public void BossQuestFightPassesItsChallengesAndRecordsThemWithTheKill()
        {
            var h = StartAtHome();
            var best = FightAlpha(h, 100, out string shown);   // past its enrage (4 s)
            Assert.Contains("[dialog opened] DeathRecapGui", shown);
            // Both challenges passed, and the kill is counted as deathless.
            Assert.Equal((2, 1), (best.bestChallengesCount, best.deathlessKills));
        }

        [Fact]
        public void KillingTheBossBeforeItEnragesMissesTheEnrageChallenge()
        {
            var h = StartAtHome();
            // Ten ticks end the fight before enrage, so only the deathless challenge passes.
            var best = FightAlpha(h, 10, out _);
            Assert.Equal((1, 1), (best.bestChallengesCount, best.deathlessKills));
            // The recap shows each challenge the server sent with it.
            string recap = h.Execute("dialog");
            Assert.Contains("\"deathless — passed\"", recap);
            Assert.Contains("\"enragebeat — failed\"", recap);
        }

        [Fact]
        public void AnAmbientBossIsResetOnlyAfterItsFightWentQuiet()
        {
            var h = StartAtHome();
            h.Place("brinevan:ambientcontrol", new BlockPos(512005, 1, 512000));
            h.Tick(40);
            var orchestrator = h.Sapi.ModLoader.GetModSystem<EncounterRunnerSystem>().GetAmbientOrchestrator("wolftrial");
            long Boss() => h.OnServer(() => orchestrator.GetAliveTrackedBosses().Single().entity.EntityId);
            long first = Boss();
            // The boss is kept over a restart on the same data folder: it comes back with its column, and its orchestrator knows it again.
            h = Host.Start(h.Sapi.DataBasePath);
            // One hundred twenty ticks let the column load so the saved boss returns.
            h.Tick(120);
            // The orchestrator is fetched again because the old reference belongs to the previous
            // host.
            orchestrator = h.Sapi.ModLoader.GetModSystem<EncounterRunnerSystem>().GetAmbientOrchestrator("wolftrial");
            Assert.Equal(first, Boss());
            h.Execute("/time add 2");
            h.Tick(60);
            // Two in-game hours pass, yet a boss that was never fought keeps its entity id.
            Assert.Equal(first, Boss());   // never fought: it stays

            // A player's hit in the boss quest puts it in combat (what the combat module records), then the fight goes quiet.
            h.Execute("/avq quest start brinevan:trialalpha");
            h.Execute("hit " + first);
            // A single hit takes 0.5 off 30, which confirms it landed.
            Assert.Contains("health 29.5/30", h.Execute("entity " + first));
            h.Execute("/time add 2");
            h.Tick(60);
            // A different entity id after the fight goes quiet shows the boss was replaced.
            Assert.NotEqual(first, Boss());
        }

        [Fact]
        public void RegionControlBlocksSpawnsAndWarmsThePlayersInsideUntilItsConfigChanges()
        {
            var h = StartAtHome();
            var pos = new BlockPos(512005, 1, 512000);
            h.Place("brinevan:regioncontrol", pos);
            h.Tick(20);
            var watched = h.Player.Entity.WatchedAttributes;
            Assert.True(h.OnServer(() => watched.GetBool("brinevan:encounter:temporalblocker")));
            // A player inside the region gets the temporal blocker flag and 5 warmth.
            Assert.Equal(5f, h.OnServer(() => watched.GetFloat("brinevan:encounter:warmth")));

            var events = (ServerEventManager)h.Sapi.EventNative;
            bool MaySpawn(double x) => h.OnServer(() => { var props = h.Sapi.World.GetEntityType(new AssetLocation("brinevan:wolf"));
                // Runs the server's spawn hook for a wolf at the given x on the server thread and
                // returns whether spawning may go ahead.
                return events.TriggerTrySpawnEntity(h.Sapi.World.BlockAccessor, ref props, new Vec3d(x, 1, 512000.5), 0); });
            Assert.False(MaySpawn(512008.5));
            // A point 3.5 blocks from the block is refused, and one 25.5 blocks away is allowed.
            Assert.True(MaySpawn(512030.5));

            // Holding shift makes use open the config dialog; the bare keys command releases it
            // again.
            h.Execute("keys shift");
            Assert.Contains("[dialog opened] RegionControlConfigGui", h.Execute("use 512005 1 512000"));
            h.Execute("keys");
            // Default spawns and the temporal hold switched off, no warmth, saved.
            h.Execute("click disableDefaultMobSpawns");
            h.Execute("click disableTemporalStabilityDrain");
            h.Execute("type regionWarmth 0");
            Assert.Contains("[dialog closed] RegionControlConfigGui", h.Execute("click saveBtn"));
            h.Tick(20);
            // After saving, spawns near the block are allowed again, and 20 ticks clear both
            // player attributes.
            Assert.True(MaySpawn(512008.5));
            Assert.False(h.OnServer(() => watched.GetBool("brinevan:encounter:temporalblocker")));
            Assert.Equal(0f, h.OnServer(() => watched.GetFloat("brinevan:encounter:warmth")));
        }

        [Fact]
        public void SavingTheRegionControlConfigClosesItsDialogForGood()
        {
            var h = StartAtHome();
            h.Place("brinevan:regioncontrol", new BlockPos(512005, 1, 512000));
            h.Tick(20);
            h.Execute("keys shift");
            Assert.Contains("[dialog opened] RegionControlConfigGui", h.Execute("use 512005 1 512000"));
            h.Execute("keys");
            // Three is a different value from the default 5, so the check below shows the save was
            // applied.
            h.Execute("type regionWarmth 3");
            int start = h.Output.Count;
            h.Execute("click saveBtn");
            h.Tick(20);
            Assert.Equal(3f, h.OnServer(() => h.Player.Entity.WatchedAttributes.GetFloat("brinevan:encounter:warmth")));
            Assert.Contains("[dialog closed] RegionControlConfigGui", h.OutputSince(start));
            Assert.DoesNotContain("[dialog opened] RegionControlConfigGui", h.OutputSince(start));
            // The dialog list no longer holds the config window, so saving did not leave it open
            // or reopen it.
            Assert.DoesNotContain("[dialog] RegionControlConfigGui", h.Execute("dialog"));
        }

        [Fact]
        public void TheAmbientAnchorShowsItsBossesToPlayersAndItsConfigToAdminsWhoPickTheActiveBoss()
        {
            var h = StartAtHome();
            h.Execute("place brinevan:ambientcontrol 512005 1 512000");
            h.Tick(40);
            // A plain use opens the info window, which lists each boss with its state.
            Assert.Contains("[dialog opened] AmbientEncounterInfoGui", h.Execute("use 512005 1 512000"));
            Assert.Contains("\"Alpha wolf — Active\"", h.Execute("dialog"));
            // Escape closes the info window before the shift use opens the admin control.
            h.Execute("key escape");
            h.Execute("keys shift");
            Assert.Contains("[dialog opened] AmbientEncounterControlGui", h.Execute("use 512005 1 512000"));
            h.Execute("keys");
            h.Execute("click activeBossDropdown wolftrial-wraith");
            h.Execute("click Save");
            // The choice is saved on the anchor and shown by its status command with the boss's
            // name and code.
            Assert.Contains("Active boss: Sand wraith [wolftrial-wraith]", h.Execute("/avq ambient status wolftrial"));
        }

        [Fact]
        public void EncounterDiagnosticsCountTheEntitiesAroundTheClient()
        {
            var h = Hosts.Start();
            // One wolf spawns 10 blocks from x 512000 and another 200 blocks away, outside the 60
            // m range.
            h.Spawn("brinevan:wolf", new Vec3d(512010, 110, 512000));
            h.Spawn("brinevan:wolf", new Vec3d(512200, 110, 512000));
            h.Tick(2);
            string shown = h.Execute(".encdiag");
            // Only one wolf is listed, so one of the two entities counted within 60 m is not a
            // wolf.
            Assert.Contains("Entities within 60m: 2 (alive 2, dead 0)", shown);
            Assert.Contains("brinevan:wolf x1", shown);
        }
    }
}
