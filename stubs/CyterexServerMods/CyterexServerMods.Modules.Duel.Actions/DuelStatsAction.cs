// Stand-in of the maker's quest action CyterexServerMods.Modules.Duel.Actions.DuelStatsAction: tells the player their duel record.
using CyterexServerMods.Core;
using CyterexServerMods.Modules.Duel.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using VsQuest;

namespace CyterexServerMods.Modules.Duel.Actions
{
    public class DuelStatsAction : IQuestAction
    {
        public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string[] args)
        {
            var stats = ModServices.Get<DuelStatisticsService>();
            if (stats == null || player == null) return;
            var row = stats.GetTopDuelists(int.MaxValue).Find(d => d.PlayerUid == player.PlayerUID);
            string text = row == null
                ? "You have not fought a duel yet."
                : $"Duels: {row.Wins} won, {row.Losses} lost ({row.WinRate:0}% win rate, {row.UniqueWins} opponents beaten)";
            player.SendMessage(GlobalConstants.GeneralChatGroup, text, EnumChatType.Notification);
        }
    }
}
