using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Completable once the player has walked a set horizontal distance while the quest is active.
    /// Args: questId, meters, optional walk target index (default 0) when a quest has several.
    /// The distance walked is kept in the player's watched attributes (HaveKey); the server counts
    /// it from the player's position once a second (Track).
    /// </summary>
    public class WalkDistanceObjective : ActionObjectiveBase
    {
        /// <summary>Moves longer than this between two checks are teleports and do not count.</summary>
        public const double MaxStepBlocks = 30;

        private static readonly Dictionary<string, Vec3d> lastPositions = new Dictionary<string, Vec3d>();

        public static string HaveKey(string questId, int index) => $"vsquest:walkdistance:{questId}:{index}:have";

        /// <summary>Forgets the player's last position, so counting starts again from where the player stands.</summary>
        public static void ClearPlayerCache(string playerUid)
        {
            if (playerUid == null) return;
            lock (lastPositions) lastPositions.Remove(playerUid);
        }

        private static bool TryParse(string[] args, out string questId, out float meters, out int index)
        {
            questId = null;
            meters = 0;
            index = 0;
            if (args == null || args.Length < 2) return false;
            questId = args[0];
            if (!float.TryParse(args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out meters) || meters < 0) meters = 0;
            if (args.Length >= 3 && (!int.TryParse(args[2], out index) || index < 0)) index = 0;
            return !string.IsNullOrWhiteSpace(questId);
        }

        public override bool IsCompletable(IPlayer byPlayer, params string[] args)
        {
            if (!TryParse(args, out var questId, out float meters, out int index)) return false;
            var attrs = byPlayer?.Entity?.WatchedAttributes;
            return attrs != null && attrs.GetFloat(HaveKey(questId, index), 0f) >= meters;
        }

        public override List<int> GetProgress(IPlayer byPlayer, params string[] args)
        {
            if (!TryParse(args, out var questId, out float meters, out int index)) return new List<int> { 0, 0 };
            float have = byPlayer?.Entity?.WatchedAttributes?.GetFloat(HaveKey(questId, index), 0f) ?? 0f;
            return new List<int> { (int)Math.Min(have, meters), (int)meters };
        }

        /// <summary>Adds each online player's horizontal move since the last check to their active walk objectives.</summary>
        public static void Track(ICoreServerAPI sapi, QuestSystem questSystem)
        {
            if (sapi?.World == null || questSystem == null) return;
            foreach (var online in sapi.World.AllOnlinePlayers)
            {
                if (online is not IServerPlayer player || player.Entity == null) continue;
                var pos = player.Entity.Pos.XYZ;
                Vec3d last;
                lock (lastPositions)
                {
                    lastPositions.TryGetValue(player.PlayerUID, out last);
                    lastPositions[player.PlayerUID] = pos;
                }
                if (last == null) continue;
                double dx = pos.X - last.X, dz = pos.Z - last.Z;
                double step = Math.Sqrt(dx * dx + dz * dz);
                if (step <= 0 || step > MaxStepBlocks) continue;
                if (AddDistance(player, questSystem, (float)step)) QuestActiveQuestUpdateUtil.SendUpdate(player, sapi);
            }
        }

        /// <summary>Returns true when an objective reached its distance with this step.</summary>
        private static bool AddDistance(IServerPlayer player, QuestSystem questSystem, float step)
        {
            bool reached = false;
            var attrs = player.Entity.WatchedAttributes;
            foreach (var aq in questSystem.GetPlayerQuests(player.PlayerUID))
            {
                if (aq?.questId == null || !questSystem.QuestRegistry.TryGetValue(aq.questId, out var quest)) continue;
                foreach (var objective in quest.GetActionObjectives(aq.currentStageIndex) ?? new List<ActionWithArgs>())
                {
                    if (!string.Equals(objective?.id, "walkdistance", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!TryParse(objective.args, out var questId, out float meters, out int index)) continue;
                    if (!string.Equals(questId, aq.questId, StringComparison.OrdinalIgnoreCase)) continue;
                    string key = HaveKey(questId, index);
                    float have = attrs.GetFloat(key, 0f);
                    if (have >= meters) continue;
                    have = Math.Min(meters, have + step);
                    attrs.SetFloat(key, have);
                    attrs.MarkPathDirty(key);
                    if (have >= meters) reached = true;
                }
            }
            return reached;
        }
    }
}
