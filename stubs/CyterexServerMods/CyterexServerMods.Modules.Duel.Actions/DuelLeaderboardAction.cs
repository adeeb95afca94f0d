// Stand-in of the maker's quest action CyterexServerMods.Modules.Duel.Actions.DuelLeaderboardAction: tells the player the top duelists.
using System.Text;
using CyterexServerMods.Core;
using CyterexServerMods.Modules.Duel.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using VsQuest;

namespace CyterexServerMods.Modules.Duel.Actions
{
    public class DuelLeaderboardAction : IQuestAction
    {
        public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string[] args)
        {
            var stats = ModServices.Get<DuelStatisticsService>();
            if (stats == null || player == null) return;
            var sb = new StringBuilder("Top duelists:");
            int rank = 1;
            foreach (var d in stats.GetTopDuelists(10)) sb.Append($"\n{rank++}. {d.PlayerName} ({d.UniqueWins} opponents beaten, {d.Wins}/{d.Losses})");
            player.SendMessage(GlobalConstants.GeneralChatGroup, sb.ToString(), EnumChatType.Notification);
        }
    }
}
