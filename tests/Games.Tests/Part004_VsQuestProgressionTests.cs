/*
 * Drives the progression commands through /avq chat lines: reputation and currency values, titles
 * and their playtime rule, and a seasonal event's ranking and finish. One test points the database
 * config at a local web backend to see an equipped title leave the server.
 */
using System;
using System.IO;
using BrineVanWeb;
using GameHost;
using VsQuest;
using VsQuest.Systems.Progression;
using VsQuest.Systems.Titles;
using Xunit;

namespace Games.Tests
{
    public class Part004_VsQuestProgressionTests
    {
        [Fact]
        public void RepAndCurCommandsChangeAndReportThePlayersValues()
        {
            var h = Hosts.Start();
            // Replies show old value -> new value with the signed change.
            Assert.Contains("Reputation 'trader' for Player1: 0 -> 5 (+5)", h.Execute("/avq rep add Player1 trader 5"));
            Assert.Contains("Reputation 'trader' for Player1: 5", h.Execute("/avq rep get Player1 trader"));
            Assert.Contains("Currency 'gold' for Player1: 0 -> 7 (+7)", h.Execute("/avq cur add Player1 gold 7"));
            Assert.Contains("Currency 'gold' for Player1: 7", h.Execute("/avq cur get Player1 gold"));
        }

        [Fact]
        public void RepAddLowersWithANegativeAmountAndRefusesZeroOrAnUnknownPlayer()
        {
            var h = Hosts.Start();
            h.Execute("/avq rep add Player1 guard 10");
            // A negative amount lowers the value: 10 - 4 = 6.
            Assert.Contains("10 -> 6 (-4)", h.Execute("/avq rep add Player1 guard -4"));
            // Zero is refused rather than applied as a no-op.
            Assert.Contains("Invalid amount: '0'", h.Execute("/avq rep add Player1 guard 0"));
            Assert.Contains("Player 'Nobody' not found", h.Execute("/avq rep add Nobody guard 3"));
        }

        [Fact]
        public void TitleCommandsListUnlockEquipAndRefreshByPlaytime()
        {
            var h = Hosts.Start();
            Assert.Contains("veteran — Veteran [playtime] playtime:10", h.Execute("/avq title list"));
            // Before enough playtime the refresh equips nothing.
            Assert.Contains("Playtime titles re-evaluated for Player1. Equipped: (none)", h.Execute("/avq title refresh"));
            // Playtime 11 goes past the title's listed playtime:10.
            h.Execute("/avq setplaytime Player1 11");
            Assert.Contains("Equipped: veteran", h.Execute("/avq title refresh"));
            ITitleApi titles = h.Sapi.ModLoader.GetModSystem<TitleSystem>();
            // The title API reports the same equipped title as the command.
            Assert.Equal("Veteran", titles.GetEquippedTitleText(h.Player));
        }

        [Fact]
        public void TitleEquipUnlocksFirstAndRefusesAnUnknownTitle()
        {
            var h = Hosts.Start();
            // Equipping a locked title unlocks it first, which is why the unlock below finds it
            // done.
            Assert.Contains("Title 'veteran' (Veteran) equipped for Player1.", h.Execute("/avq title equip veteran"));
            Assert.Contains("already unlocked", h.Execute("/avq title unlock veteran"));
            Assert.Contains("Title 'nope' not found", h.Execute("/avq title equip nope"));
        }

        [Fact]
        public void AnEquippedTitleReachesTheWebsiteBackendWithTheNextFlush()
        {
            using var backend = WebBackend.Start();
            // A fresh temporary data folder per run keeps this host's files apart from other
            // tests.
            string data = Path.Combine(Path.GetTempPath(), "gamehost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "ModConfig"));
            // The config's baseUrl sends the host's posts to the local backend.
            File.WriteAllText(Path.Combine(data, "ModConfig", "brinevan-db.json"), "{ \"baseUrl\": \"" + backend.BaseUrl + "\" }");
            var h = Host.Start(dataPath: data);

            h.Execute("/avq title equip veteran");
            // The queue goes out every 30 s (debounceSeconds); the post runs beside the game.
            h.Execute("tick 610");
            // The post runs asynchronously, so the loop polls up to 100 times, 20 ms apart,
            // ticking the host each time, and stops as soon as the title arrives.
            for (int i = 0; i < 100 && backend.GetPlayer(h.Player.PlayerUID)?.EquippedTitleId == null; i++) { System.Threading.Thread.Sleep(20); h.Tick(); }
            Assert.Equal("veteran", backend.GetPlayer(h.Player.PlayerUID).EquippedTitleId);
        }

        [Fact]
        public void SeasonalEventRanksItsPointsAndFinishingHandsOutPrizesAndConverts()
        {
            var h = Hosts.Start();
            Assert.Contains("harvestfest: 01-01..12-31 active=True", h.Execute("/avq event list"));
            // With no points earned the ranking is empty.
            Assert.Contains("No points yet.", h.Execute("/avq event top harvestfest"));
            // festpoints is the currency the event ranks.
            h.Execute("/avq cur add Player1 festpoints 30");
            Assert.Contains("1. Player1 — 30", h.Execute("/avq event top harvestfest"));
            // Finishing the event hands out its prizes to the ranked player.
            Assert.Contains("'harvestfest' finished", h.Execute("/avq event finish harvestfest"));
            Assert.Contains("Reputation 'trader' for Player1: 10", h.Execute("/avq rep get Player1 trader"));
            Assert.Contains("Currency 'gold' for Player1: 15", h.Execute("/avq cur get Player1 gold"));
            // After finishing, the event's points are back to 0.
            Assert.Contains("Currency 'festpoints' for Player1: 0", h.Execute("/avq cur get Player1 festpoints"));
            Assert.Contains("Unknown event.", h.Execute("/avq event finish nope"));
            Assert.Contains("No event NPCs are stashed.", h.Execute("/avq event npcs"));
        }
    }
}
