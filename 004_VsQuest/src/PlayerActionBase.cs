using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Base of the quest actions that act on the player only. Checks the argument count and keeps the
    /// quest id of the message for the subclass (empty when the action was not run for a quest).
    /// </summary>
    public abstract class PlayerActionBase : IQuestAction
    {
        protected abstract int MinArgs { get; }
        protected abstract string ActionName { get; }

        protected string QuestId { get; private set; }
        protected QuestMessage Message { get; private set; }

        public virtual void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string[] args)
        {
            args ??= new string[0];
            if (player == null) return;
            if (args.Length < MinArgs)
            {
                QuestLog.Warning("quests/quest-events", "[{0}] needs at least {1} argument(s), got {2}.", ActionName, MinArgs, args.Length);
                return;
            }
            Message = message;
            QuestId = message?.questId ?? "";
            Execute(sapi, player, args);
        }

        protected abstract void Execute(ICoreServerAPI sapi, IServerPlayer player, string[] args);
    }

    /// <summary>
    /// Base of the quest actions that need the message (for its quest giver entity) as well as the player.
    /// </summary>
    public abstract class EntityActionBase : IQuestAction
    {
        protected abstract int MinArgs { get; }
        protected abstract string ActionName { get; }

        public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer byPlayer, string[] args)
        {
            args ??= new string[0];
            if (byPlayer == null || message == null) return;
            if (args.Length < MinArgs)
            {
                QuestLog.Warning("quests/quest-events", "[{0}] needs at least {1} argument(s), got {2}.", ActionName, MinArgs, args.Length);
                return;
            }
            ExecuteAction(sapi, message, byPlayer, args);
        }

        protected abstract void ExecuteAction(ICoreServerAPI sapi, QuestMessage message, IServerPlayer byPlayer, string[] args);
    }
}
