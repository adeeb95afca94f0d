using Vintagestory.API.Server;
using VsQuest;

namespace zenvonix.Modules.TradeArena
{
    /// <summary>
    /// The quest action "tradearena", registered so that VsQuest knows the trade arena's action
    /// strings (its pack check and encounter hooks run only registered ids). A string run through
    /// ActionStringExecutor is taken by TradeArenaVsQuestInteropPatch first; an action listed by
    /// id runs the same handler here.
    /// </summary>
    public class TradeArenaQuestAction : IQuestAction
    {
        /// <summary>Runs the trade arena action that args name (help, ui, snapshot, bid, term, extend).</summary>
        public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string[] args)
            => TradeArenaVsQuestInteropPatch.HandleTradeArenaAction(sapi, player, args);

        /// <summary>Registers the action with VsQuest's registry when VsQuest is loaded.</summary>
        public static void Register(ICoreServerAPI sapi)
            => sapi.ModLoader.GetModSystem<QuestSystem>(true)?.RegistryService?.RegisterAction("tradearena", new TradeArenaQuestAction());
    }
}
