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
            var row = stats.GetTopDuelists(int.MaxValue).Find(t => t.Item1 == player.PlayerUID);
            string text = row.Item1 == null
                ? "You have not fought a duel yet."
                : $"Duels: {row.Item5} won, {row.Item6} lost ({row.Item4:0}% win rate, {row.Item3} opponents beaten)";
            player.SendMessage(GlobalConstants.GeneralChatGroup, text, EnumChatType.Notification);
        }
    }
}
