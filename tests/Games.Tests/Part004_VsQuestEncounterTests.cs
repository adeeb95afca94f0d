/*
 * Checks the encounter lockout store, the encounter leaderboard and a player's ability charges by
 * calling the mod systems of a started host directly with chosen times and values. Two further
 * tests run the rune list and an encounter's start, status and stop through chat commands.
 */
using System.Linq;
using GameHost;
using VsQuest;
using Xunit;

namespace Games.Tests
{
    /// <summary>
    /// Encounters of 004_VsQuest from the host, and the rules of the stores and the ability state that no host line
    /// reaches on its own (README 004: "Reached only by the tests").
    /// </summary>
    public class Part004_VsQuestEncounterTests
    {
        [Fact]
        public void LockoutHoldsUntilItsUnlockTimeAndAZeroLockoutKeepsTheOldOne()
        {
            var store = Hosts.Start().Sapi.ModLoader.GetModSystem<EncounterLockoutStore>();
            // A 24-hour lockout set at time 100 unlocks at 124.
            store.SetLockout("p1", "brinevan:trial", 24, 100);
            // At 123.9 the unlock time is not yet reached.
            Assert.True(store.IsLocked("p1", "brinevan:trial", 123.9));
            // At 120 the remaining time is 124 - 120 = 4 hours, compared to three decimals.
            Assert.Equal(4, store.GetRemainingHours("p1", "brinevan:trial", 120), 3);
            // At exactly 124 the lockout has ended, so the unlock time itself counts as free.
            Assert.False(store.IsLocked("p1", "brinevan:trial", 124));
            // Past the unlock time the remaining hours stop at 0 instead of going negative.
            Assert.Equal(0, store.GetRemainingHours("p1", "brinevan:trial", 200));

            // A zero-hour lockout at 110 does not shorten the earlier one; the unlock stays at
            // 124.
            store.SetLockout("p1", "brinevan:trial", 0, 110);
            Assert.True(store.IsLocked("p1", "brinevan:trial", 120));
            // Lockouts are kept per player, so p2 is free.
            Assert.False(store.IsLocked("p2", "brinevan:trial", 120));
        }

        [Fact]
        public void LeaderboardKeepsBestWaveAndFastestTimeAndRanksUntimedRunsLast()
        {
            var board = Hosts.Start().Sapi.ModLoader.GetModSystem<EncounterLeaderboardStore>();
            board.RecordRun("a", "e", 3, 90000);
            board.RecordRun("a", "e", 5, 0);
            board.RecordRun("a", "e", 2, 60000);
            var best = board.GetBest("a", "e");
            // Best wave 5 comes from the second run; the fastest time 60000 skips the untimed 0;
            // all three runs are counted.
            Assert.Equal((5, 60000L, 3), (best.bestWave, best.bestTimeMs, best.totalRuns));

            board.RecordRun("b", "e", 5, 0);
            board.RecordRun("c", "e", 5, 70000);
            board.RecordRun("d", "e", 6, 99000);
            // Ranking is by wave, highest first, then among equal waves by time, fastest first,
            // with untimed runs last: d (6), a (5, 60000), c (5, 70000), b (5, untimed).
            Assert.Equal(new[] { "d", "a", "c", "b" }, board.GetTop("e", 10).Select(x => x.Item1).ToArray());
            // A player with no run for an encounter gets null rather than an empty record.
            Assert.Null(board.GetBest("a", "other"));
        }

        [Fact]
        public void AbilityChargesClampToTheirMaxAndADrainStartsTheRecharge()
        {
            var h = Hosts.Start();
            var (full, drained, rechargeStarted, floor) = h.OnServer(() =>
            {
                var state = new AbilityState(h.Player.Entity, "brinevan:dash");
                state.SetMaxCharges(3);
                // With the maximum at 3, setting 9 clamps to 3.
                state.SetCharges(9);
                int f = state.GetCharges();
                // Taking one charge leaves 2 and stamps the recharge start time.
                state.AddCharges(-1);
                int d = state.GetCharges();
                bool started = state.GetLastChargeRechargeMs() > 0;
                // Draining past zero stops at 0, not at a negative count.
                state.AddCharges(-10);
                return (f, d, started, state.GetCharges());
            });
            Assert.Equal((3, 2, true, 0), (full, drained, rechargeStarted, floor));
        }

        [Fact]
        public void RuneListShowsTheLoadedRunesCoresFirst()
        {
            var h = Hosts.Start();
            string output = h.Execute("/avq rune list");
            Assert.Contains("Runes (2: 1 core, 1 shard):", output);
            // Cores are listed before shards, whatever their order in the loaded assets.
            Assert.True(output.IndexOf("[C] ashen-core (fire, rare)") < output.IndexOf("[S] ember-shard (fire, common) → ashen-core"));
        }
    
        [Fact]
        public void AnEncounterStartsWithItsHudAndStops()
        {
            var h = Hosts.Start();
            // The thirty ticks let the HUD open on the client after the start.
            string started = h.Execute("/avq encounter start wolftrial normal") + h.Execute("tick 30");
            Assert.Contains("Encounter 'wolftrial' started with difficulty 'normal'.", started);
            Assert.Contains("[dialog opened] EncounterHud", started);
            Assert.Contains("Status: Active", h.Execute("/avq encounter status wolftrial"));
            Assert.Contains("Encounter 'wolftrial' stopped.", h.Execute("/avq encounter stop wolftrial"));
            // After the stop the status no longer reports it as active.
            Assert.DoesNotContain("Status: Active", h.Execute("/avq encounter status wolftrial"));
        }
}
}
