/*
 * Drives the quest mod's progression features through admin commands ("/avq ..."), simulated
 * clicks and ticks, and checks results both in the server's mod systems and in the client's
 * copies. Some changes arrive asynchronously, through network packets or a local web backend, so
 * several tests poll in bounded loops with ticks or short sleeps until the change shows up.
 * StartWithBackend writes a config pointing the mod's database client at a local WebBackend into a
 * fresh data path before the host starts, so the setting is present at startup. The encounter,
 * trial, event and promo tests each check the records or rewards left after commands finish.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using BrineVanWeb;
using GameHost;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using VsQuest;
using VsQuest.Achievements;
using VsQuest.Gui.PlayerProfile;
using VsQuest.Systems.Progression;
using VsQuest.Systems.Reputation;
using Xunit;

namespace Games.Tests
{
    /// <summary>004_VsQuest progression jobs: achievements from quest events and backfill, the showcase sync,
    /// the website's profile sync, the encounters' global records, the progressive difficulty counters, seasonal event NPCs
    /// and the promo codes' other reward types.</summary>
    public class Part004_ProgressionJobsTests
    {
        /// <summary>
        /// The achievement unlocked by completing brinevan:errand, shared by most tests here.
        /// </summary>
        const string Ach = "brinevan:firstwarden";

        /// <summary>
        /// Asks the server-side AchievementSystem, which holds the authoritative unlock state.
        /// </summary>
        static bool Unlocked(Host h, string id) => h.OnServer(() => h.Sapi.ModLoader.GetModSystem<AchievementSystem>().IsUnlocked(h.Player, id));

        static Host StartWithBackend(WebBackend backend)
        {
            // The GUID in "N" format (32 hex digits) gives each call its own folder. ModConfig is
            // created first because File.WriteAllText does not create missing directories.
            string data = Path.Combine(Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            File.WriteAllText(Path.Combine(data, "ModConfig", "brinevan-db.json"), "{ \"baseUrl\": \"" + backend.BaseUrl + "\" }");
            return Host.Start(dataPath: data);
        }

        [Fact]
        public void CompletingTheQuestUnlocksItsAchievementAndTheClientHearsOfIt()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start brinevan:errand");
            // Starting the quest alone does not unlock the achievement.
            Assert.False(Unlocked(h, Ach));
            h.Execute("/avq quest complete brinevan:errand");
            Assert.True(Unlocked(h, Ach));
            // Two ticks let the unlock packet reach the client, whose ClientUnlocked must both
            // contain the id and map it to true.
            h.Execute("tick 2");
            Assert.True(h.OnClient(() => h.Capi.ModLoader.GetModSystem<AchievementSystem>().ClientUnlocked.TryGetValue(Ach, out bool u) && u));
        }

        [Fact]
        public void BackfillUnlocksTheAchievementsOfQuestsCompletedBefore()
        {
            var h = Hosts.Start();
            h.Execute("/avq quest start brinevan:errand");
            h.Execute("/avq quest complete brinevan:errand");
            // The reset removes the unlock while the quest stays completed, which is the case
            // backfill handles.
            h.Execute("/avq ach reset " + Ach);
            Assert.False(Unlocked(h, Ach));
            string said = h.Execute("/avq backfill Player1");
            Assert.Contains("Unlocked: 1", said);
            Assert.Contains(Ach, said);
            Assert.True(Unlocked(h, Ach));
            // A second backfill reports 0, so achievements already unlocked are not counted again.
            Assert.Contains("Unlocked: 0", h.Execute("/avq backfill Player1"));
        }

        [Fact]
        public void TheShowcaseKeepsOnlyUnlockedAchievementsAndTheClientGetsTheAcceptedList()
        {
            var h = Hosts.Start();
            // The star of the first card on the profile's achievements tab (the unlocked one) adds it to the showcase.
            foreach (var line in new[] { "/avq ach unlock " + Ach, "/avq ach open", "tick 2", "click 714 202", "tick 2" }) h.Execute(line);
            var client = h.Capi.ModLoader.GetModSystem<AchievementSystem>();
            // The client's showcase list holds exactly the one unlocked achievement.
            Assert.Equal(new[] { Ach }, h.OnClient(() => client.ClientShowcase.ToArray()));
            // A locked achievement's star adds nothing.
            foreach (var line in new[] { "click 714 268", "tick 2" }) h.Execute(line);
            // After the second card is clicked, the list is still unchanged.
            Assert.Equal(new[] { Ach }, h.OnClient(() => client.ClientShowcase.ToArray()));
        }

        [Fact]
        public void UnlocksReachTheWebsiteAndAnOfflineProfileIsFilledFromIt()
        {
            using var backend = WebBackend.Start();
            var h = StartWithBackend(backend);
            h.Execute("/avq ach unlock " + Ach);
            // The queued unlock is posted with the next flush, every debounceSeconds (30).
            h.Execute("tick 620");
            // Polls up to 100 times at 20 ms, about two seconds, for the post to land. The "!=
            // true" covers a player the backend does not know yet.
            for (int i = 0; i < 100 && backend.GetPlayer(h.Player.PlayerUID)?.Achievements.ContainsKey(Ach) != true; i++) System.Threading.Thread.Sleep(20);
            Assert.True(backend.GetPlayer(h.Player.PlayerUID).Achievements[Ach].Unlocked);

            // A player this server never saw, whom the website knows from another server.
            using (var http = new HttpClient())
                Assert.True(http.PostAsync(backend.BaseUrl + "/api/sync", new StringContent(
                    "{ \"changes\": [ { \"type\": \"achievement\", \"playerUid\": \"webuid\", \"playerName\": \"Wanderer\", \"achievementId\": \"" + Ach + "\", \"progress\": 1, \"unlocked\": true } ] }",
                    Encoding.UTF8, "application/json")).Result.IsSuccessStatusCode);
            // Requests the profile of "webuid", a player known only from the change posted
            // straight to the backend's /api/sync.
            h.Execute("/profile webuid");
            var handler = h.Capi.ModLoader.GetModSystem<PlayerProfileNetworkHandler>();
            PlayerProfilePacket packet = null;
            // Each round sleeps, ticks so packets are processed, and reads the handler's last
            // packet until it names Wanderer. The "?." copes with no packet yet.
            for (int i = 0; i < 100 && packet?.PlayerName != "Wanderer"; i++) { System.Threading.Thread.Sleep(20); h.Execute("tick 1"); packet = h.OnClient(() => handler.LastPacket); }
            Assert.Equal("Wanderer", packet?.PlayerName);
            Assert.Equal(1, packet.UnlockedAchievements);
            // The website keeps the unlock time in seconds, as the profile reads it.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The window runs from 60 seconds before now to 1 second after, which allows for the
            // time the test takes.
            Assert.InRange(packet.AchievementUnlockedAt[Ach], now - 60, now + 1);
        }

        /// <summary>
        /// The first living wolf, which is taken to be one the encounter spawned.
        /// </summary>
        static Entity WaveWolf(Host h) => h.OnServer(() => h.Sapi.World.LoadedEntities.Values.FirstOrDefault(e => e.Alive && e.Code?.ToString() == "brinevan:wolf"));

        [Fact]
        public void AFinishedEncounterEntersTheGlobalRecords()
        {
            var h = Hosts.Start();
            h.Execute("/avq encounter start wolftrial normal");
            Entity wolf = null;
            // Ticks up to 40 times until the encounter's wave has spawned a wolf.
            for (int i = 0; i < 40 && (wolf = WaveWolf(h)) == null; i++) h.Execute("tick 1");
            Assert.NotNull(wolf);
            h.Execute("tick 20");
            Hosts.Kill(h, wolf.EntityId);
            h.Execute("tick 30");
            var progression = h.Sapi.ModLoader.GetModSystem<PlayerProgressionSystem>();
            // Records are keyed by encounter and difficulty as "wolftrial:normal". The player's
            // run must be the only "time" record among the top 5.
            var record = Assert.Single(h.OnServer(() => progression.GetGlobalRecords("wolftrial:normal", "time", 5)));
            Assert.Equal(h.Player.PlayerUID, record.playerUid);
        }

        [Fact]
        public void EachPaidBossKillCountsAProgressiveAttemptAndTheFirstClearPaysOnce()
        {
            var h = Hosts.Start();
            // The trial quest is started and completed twice, which should count two attempts.
            for (int i = 0; i < 2; i++)
            {
                h.Execute("/avq quest start brinevan:trialalpha");
                h.Execute("/avq quest complete brinevan:trialalpha");
                h.Execute("/avq quest forgive brinevan:trialalpha");
            }
            var progressive = h.Sapi.ModLoader.GetModSystem<ProgressiveDifficultySystem>();
            Assert.Equal(2, h.OnServer(() => progressive.GetAttemptCount(h.Player.PlayerUID, "wolftrial-progressive")));
            // 20 shards a kill, 30 more for the first clear.
            Assert.Contains("Currency 'trialshards' for Player1: 70", h.Execute("/avq cur get Player1 trialshards"));
            // The kills' reputation (62, then 25) is the one /avq rep reads.
            Assert.Contains("Reputation 'wolftrial' for Player1: 87", h.Execute("/avq rep get Player1 wolftrial"));
            // The first clear is stored under "wolftrial-alpha", while attempts are counted under
            // "wolftrial-progressive"; two kills at 20 shards plus 30 for the clear make the 70
            // above.
            Assert.True(h.OnServer(() => h.Sapi.ModLoader.GetModSystem<PlayerProgressionSystem>().HasFirstClear(h.Player.PlayerUID, "wolftrial-alpha")));
        }

        static Entity Trader(Host h) => h.OnServer(() => h.Sapi.World.LoadedEntities.Values.FirstOrDefault(e => e.Alive && e.Code?.ToString() == "brinevan:festtrader"));

        [Fact]
        public void AnEventNpcWaitsInTheStashWhileItsEventIsOffAndComesBackWhenItIsOn()
        {
            var h = Hosts.Start();
            // Spawns the event trader three blocks off the player on X and Z.
            h.Spawn("brinevan:festtrader", h.Player.Entity.Pos.XYZ.Add(3, 0, 3));
            try
            {
                Assert.Contains("forced OFF, active=False", h.Execute("/avq event off harvestfest"));
                // After the event is forced off, 150 ticks are enough for the trader to leave the
                // world for the stash.
                h.Execute("tick 150");
                Assert.Null(Trader(h));
                Assert.Contains("brinevan:festtrader [harvestfest] at", h.Execute("/avq event npcs"));
                Assert.Contains("forced ON, active=True", h.Execute("/avq event on harvestfest"));
                // Forcing the event on brings the trader back straight away, with no tick in
                // between.
                Assert.NotNull(Trader(h));
                Assert.Contains("No event NPCs are stashed.", h.Execute("/avq event npcs"));
                Assert.Contains("Unknown event 'nope'.", h.Execute("/avq event on nope"));
            }
            finally { h.Execute("/avq event auto harvestfest"); }
        }

        [Fact]
        public void PromoRewardsOfTheActionItemAndReputationTypesGiveTheQualityItemAndTheStanding()
        {
            // Three rewards, one of an unknown type, which must not stop the other two from being
            // granted.
            var h = Part004_ScreensEconomyTests.WithPromoCodes("{ \"codes\": [ { \"code\": \"WARDEN\", \"rewards\": [ { \"type\": \"actionitem\", \"itemId\": \"brinevan:wardentoken\", \"forceQuality\": \"high\" }, "
                + "{ \"type\": \"reputation\", \"reputationId\": \"trader\", \"reputationAmount\": 5 }, { \"type\": \"nosuchtype\" } ] } ] }");
            h.Execute("/promo");
            h.Execute("tick 1");
            // The lower-case "warden" redeems the code listed as "WARDEN".
            h.Execute("type code warden");
            h.Execute("click redeem");
            h.Execute("tick 1");
            // Searches every player inventory, with Distinct so an inventory listed under more
            // than one key is searched once.
            var token = h.OnServer(() => h.Player.InventoryManager.Inventories.Values.Distinct().SelectMany(i => i)
                .FirstOrDefault(s => s?.Itemstack?.Collectible?.Code?.ToString() == "brinevan:questtoken")?.Itemstack);
            Assert.Equal("masterwork", token?.Attributes.GetString("brinevan:qualityId"));
            // The reputation reward adds its full 5 to the trader standing.
            Assert.Contains("Reputation 'trader' for Player1: 5", h.Execute("/avq rep get Player1 trader"));
        }
    }
}
