using ArcanumLib.Progression;
using VsQuest.Systems.Progression;
using Xunit;

namespace Games.Tests
{
    public class Part004_VsQuestProgressionTests
    {
        [Fact]
        public void RepAndCurCommandsChangeAndReportThePlayersValues()
        {
            var h = Hosts.Start();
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
            Assert.Contains("10 -> 6 (-4)", h.Execute("/avq rep add Player1 guard -4"));
            Assert.Contains("Invalid amount: '0'", h.Execute("/avq rep add Player1 guard 0"));
            Assert.Contains("Player 'Nobody' not found", h.Execute("/avq rep add Nobody guard 3"));
        }

        [Fact]
        public void PityGuaranteesTheTierOnTheCappedOpenAndAHitResetsIt()
        {
            var h = Hosts.Start();
            var pity = h.Sapi.ModLoader.GetModSystem<PitySystem>();
            pity.RegisterPityDefinitions("test-case-", 3, 0);
            string uid = h.Player.PlayerUID;

            pity.RecordOpen(uid, "test-case-", 1);
            pity.RecordOpen(uid, "test-case-", 2);
            Assert.Equal(3, pity.GetGuaranteedQuality(uid, "test-case-"));

            pity.RecordOpen(uid, "test-case-", 3);
            Assert.Equal(0, pity.GetGuaranteedQuality(uid, "test-case-"));
            Assert.Equal(0, pity.GetCounters(uid, "test-case-").opensSinceQuality[3]);
        }
    }
}
