/*
 * Handles the "resettimer" quest action: it takes a timer id and a quest id from the args, quietly
 * stops if either is blank, and otherwise passes both with the player to
 * TimerObjective.StartTimer.
 */
using VsQuest;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Resets timer objectives for a player.
    /// Args: timerId, questId
    /// </summary>
    public class ResetTimerAction : PlayerActionBase
    {
        protected override int MinArgs => 2;
        protected override string ActionName => "resettimer";

        protected override void Execute(ICoreServerAPI sapi, IServerPlayer player, string[] args)
        {
            // Guard against null args explicitly
            if (player == null || args == null || args.Length < 2) return;

            string timerId = args[0];
            string questId = args[1];
            
            // Blank ids end the action silently with no log entry, unlike the warning
            // MultiplyPlayerStatAction writes for an empty path.
            if (string.IsNullOrWhiteSpace(timerId) || string.IsNullOrWhiteSpace(questId)) return;

            TimerObjective.StartTimer(player, timerId, questId, sapi);
        }
    }
}
