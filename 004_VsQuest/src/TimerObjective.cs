using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Completable once a set time has passed since the timer was started (resettimer action, or
    /// the first check after the quest was accepted).
    /// Args: timerId, questId, seconds.
    /// </summary>
    public class TimerObjective : ActionObjectiveBase
    {
        public static string StartKey(string questId, string timerId) => $"vsquest:timer:{questId}:{timerId}:start";

        /// <summary>Starts (or starts again) the timer from the world's calendar, which goes on over a restart.</summary>
        public static void StartTimer(IPlayer player, string timerId, string questId, ICoreAPI api)
        {
            var attrs = player?.Entity?.WatchedAttributes;
            if (attrs == null || api?.World == null) return;
            string key = StartKey(questId, timerId);
            attrs.SetDouble(key, api.World.Calendar.TotalHours);
            attrs.MarkPathDirty(key);
        }

        private static bool TryParse(string[] args, out string timerId, out string questId, out int seconds)
        {
            timerId = questId = null;
            seconds = 0;
            if (args == null || args.Length < 3) return false;
            timerId = args[0];
            questId = args[1];
            if (!int.TryParse(args[2], out seconds) || seconds < 0) seconds = 0;
            return !string.IsNullOrWhiteSpace(timerId) && !string.IsNullOrWhiteSpace(questId);
        }

        /// <summary>Seconds passed since the start, at the calendar's speed of time; a timer never started starts now.</summary>
        private static long ElapsedSeconds(IPlayer player, string timerId, string questId)
        {
            var attrs = player?.Entity?.WatchedAttributes;
            var world = player?.Entity?.World;
            if (attrs == null || world == null) return 0;
            string key = StartKey(questId, timerId);
            if (!attrs.HasAttribute(key))
            {
                if (world.Side != EnumAppSide.Server) return 0;
                StartTimer(player, timerId, questId, world.Api);
                return 0;
            }
            return Math.Max(0, (long)Math.Round((world.Calendar.TotalHours - attrs.GetDouble(key)) * 3_600_000 / world.Calendar.SpeedOfTime) / 1000);
        }

        public override bool IsCompletable(IPlayer byPlayer, params string[] args)
        {
            if (!TryParse(args, out var timerId, out var questId, out int seconds)) return false;
            return ElapsedSeconds(byPlayer, timerId, questId) >= seconds;
        }

        public override List<int> GetProgress(IPlayer byPlayer, params string[] args)
        {
            if (!TryParse(args, out var timerId, out var questId, out int seconds)) return new List<int> { 0, 0 };
            return new List<int> { (int)Math.Min(ElapsedSeconds(byPlayer, timerId, questId), seconds), seconds };
        }
    }
}
