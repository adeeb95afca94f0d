using System.Linq;
using GameHost;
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
    }
}
