/*
 * Decides whether a player may start an encounter. It returns null to allow the start, or a key
 * string naming the first rule that failed. Validate runs its checks in a fixed order: player
 * count, lockout, entry cost, prerequisite quest, weather, then time window. It stops at the first
 * failure, so a player who is both locked out and short on items sees only the lockout key. A
 * check passes when its config section is empty or its backing mod system cannot be found.
 * ConsumeEntryCost is separate and removes items only when called. CountPlayersInZone produces the
 * playersInZone number that Validate expects.
 */
using System;
using System.Linq;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest
{
    /// <summary>
    /// Validates encounter start conditions: player count, lockout, entry cost, prerequisite quest, weather, time window.
    /// </summary>
    public static class EncounterStartValidator
    {
        /// <summary>
        /// Validates encounter start. Returns null on success, or a localized failure message.
        /// </summary>
        public static string Validate(
            EncounterStartConfig cfg,
            IServerPlayer player,
            BlockPos pos,
            ICoreServerAPI sapi,
            int playersInZone,
            string encounterId)
        {
            // A null config carries no rules, so the start is allowed.
            if (cfg == null) return null;

            // Check player count
            string playerCountError = CheckPlayerCount(cfg, playersInZone);
            if (playerCountError != null) return playerCountError;

            // Check lockout
            string lockoutError = CheckLockout(cfg, player, encounterId, sapi);
            if (lockoutError != null) return lockoutError;

            // Check entry cost
            string costError = CheckEntryCost(cfg, player);
            if (costError != null) return costError;

            // Check prerequisite quest
            string questError = CheckPrerequisiteQuest(cfg, player, sapi);
            if (questError != null) return questError;

            // Check weather
            string weatherError = CheckWeather(cfg, sapi);
            if (weatherError != null) return weatherError;

            // Check time window
            string timeError = CheckTimeWindow(cfg, sapi);
            if (timeError != null) return timeError;

            return null; // All checks passed
        }

        #region Check Methods

        /// <summary>
        /// Solo enforcement is tested first. A zero minPlayers or maxPlayers disables that bound.
        /// Example: maxPlayers 4 with 5 players nearby returns the max-players key, and soloEnforce
        /// with 2 players returns the solo key.
        /// </summary>
        private static string CheckPlayerCount(EncounterStartConfig cfg, int playersInZone)
        {
            if (cfg.soloEnforce && playersInZone > 1)
                return "brinevan:encounter-start-fail-solo";

            if (cfg.minPlayers > 0 && playersInZone < cfg.minPlayers)
                return "brinevan:encounter-start-fail-min-players";

            if (cfg.maxPlayers > 0 && playersInZone > cfg.maxPlayers)
                return "brinevan:encounter-start-fail-max-players";

            return null;
        }

        private static string CheckLockout(EncounterStartConfig cfg, IServerPlayer player, string encounterId, ICoreServerAPI sapi)
        {
            // Lockout applies only with a positive lockoutHours. The comparison uses the world
            // calendar's total in-game hours, not real time.
            if (cfg.lockoutHours <= 0) return null;

            var lockoutStore = sapi.ModLoader.GetModSystem<EncounterLockoutStore>(true);
            if (lockoutStore == null) return null;

            if (lockoutStore.IsLocked(player.PlayerUID, encounterId, sapi.World.Calendar.TotalHours))
                return "brinevan:encounter-start-fail-locked";

            return null;
        }

        private static string CheckEntryCost(EncounterStartConfig cfg, IServerPlayer player)
        {
            if (cfg.entryCost == null || string.IsNullOrWhiteSpace(cfg.entryCost.item))
                return null;

            // Counts matching items across the hotbar and then the backpack, and returns as soon
            // as the running total reaches count. A missing inventory manager fails the check.
            int required = cfg.entryCost.count;
            var inv = player.InventoryManager;
            if (inv == null) return "brinevan:encounter-start-fail-cost";

            int count = 0;
            foreach (ItemSlot slot in inv.GetOwnInventory("hotbar").Concat(inv.GetOwnInventory("backpack")))
            {
                // A slot matches when either the item code path or the full domain:path string
                // equals the configured item, so both forms work. Empty slots and stacks without
                // an Item, such as blocks, never match.
                if (slot?.Itemstack?.Item?.Code?.Path != cfg.entryCost.item &&
                    slot?.Itemstack?.Item?.Code?.ToString() != cfg.entryCost.item)
                    continue;

                count += slot.Itemstack.StackSize;
                if (count >= required)
                    return null; // Enough items
            }

            return "brinevan:encounter-start-fail-cost";
        }

        private static string CheckPrerequisiteQuest(EncounterStartConfig cfg, IServerPlayer player, ICoreServerAPI sapi)
        {
            if (string.IsNullOrWhiteSpace(cfg.prerequisiteQuest))
                return null;

            var questSystem = sapi.ModLoader.GetModSystem<QuestSystem>(true);
            if (questSystem == null) return null;

            // Completed ids are compared with the prerequisite ignoring case. A null or empty list
            // fails at once.
            string[] completed = questSystem.GetNormalizedCompletedQuestIds(player);
            if (completed == null || completed.Length == 0)
                return "brinevan:encounter-start-fail-quest";

            foreach (string questId in completed)
            {
                if (string.Equals(questId, cfg.prerequisiteQuest, StringComparison.OrdinalIgnoreCase))
                    return null;
            }

            return "brinevan:encounter-start-fail-quest";
        }

        private static string CheckWeather(EncounterStartConfig cfg, ICoreServerAPI sapi)
        {
            if (string.IsNullOrWhiteSpace(cfg.weatherLock))
                return null;

            try
            {
                // Climate is sampled at the world's default spawn position, not at pos, so every
                // encounter location sees the same weather. Rainfall above 0.5 counts as rain, and
                // rain below 0 °C counts as snow.
                var climate = sapi.World.BlockAccessor.GetClimateAt(
                    new BlockPos((int)sapi.World.DefaultSpawnPosition.X,
                                 (int)sapi.World.DefaultSpawnPosition.Y,
                                 (int)sapi.World.DefaultSpawnPosition.Z));
                if (climate == null) return null;

                float rainfall = climate.Rainfall;
                float temperature = climate.Temperature;

                bool isRaining = rainfall > 0.5f;
                bool isSnowing = isRaining && temperature < 0f;

                string currentWeather = isSnowing ? "snow" : (isRaining ? "rain" : "clear");

                // This is a substring test on the label. A weatherLock of "RAIN" lowercases to
                // "rain" and passes only when the label is "rain". A word that isn't part of
                // "snow", "rain" or "clear" never passes.
                if (!currentWeather.Contains(cfg.weatherLock.ToLowerInvariant()))
                    return "brinevan:encounter-start-fail-weather";
            }
            catch (Exception ex)
            {
                // The exception is logged and execution falls through to success, so a failing
                // climate lookup never blocks a start.
                QuestLog.Error("encounter/challenges", "[EncounterStartValidator] Weather check failed: {0}", ex);
            }

            return null;
        }

        private static string CheckTimeWindow(EncounterStartConfig cfg, ICoreServerAPI sapi)
        {
            if (cfg.timeWindow == null)
                return null;

            double hour = sapi.World.Calendar.HourOfDay;
            int start = cfg.timeWindow.startHour;
            int end = cfg.timeWindow.endHour;

            bool inWindow;
            // The end hour is exclusive. When start > end the window wraps past midnight. Example:
            // start 22 and end 4 accept 23.5 and 2.0 but reject 12.0. When start == end no hour
            // qualifies, so the check always fails.
            if (start <= end)
                inWindow = (hour >= start && hour < end);
            else
                inWindow = (hour >= start || hour < end);

            if (!inWindow)
                return "brinevan:encounter-start-fail-time";

            return null;
        }

        #endregion

        #region Execute Checks

        /// <summary>
        /// Consume entry cost from player inventory (call after validation passes).
        /// </summary>
        public static void ConsumeEntryCost(EncounterStartConfig cfg, IServerPlayer player)
        {
            if (cfg.entryCost == null || string.IsNullOrWhiteSpace(cfg.entryCost.item))
                return;

            // Takes up to count items from the hotbar and then the backpack, using the same
            // matching rule as CheckEntryCost. Example: count 5 with stacks of 3 and 4 takes 3,
            // then 2. If the player holds too few, every matching item is still removed, so call
            // this only after Validate has passed.
            int toConsume = cfg.entryCost.count;
            var inv = player.InventoryManager;
            if (inv == null) return;

            var slots = inv.GetOwnInventory("hotbar")
                .Concat(inv.GetOwnInventory("backpack"))
                .ToList();

            foreach (var slot in slots)
            {
                if (toConsume <= 0) break;
                if (slot?.Itemstack == null) continue;

                if (slot.Itemstack.Item?.Code?.Path != cfg.entryCost.item &&
                    slot.Itemstack.Item?.Code?.ToString() != cfg.entryCost.item)
                    continue;

                int take = Math.Min(toConsume, slot.Itemstack.StackSize);
                slot.TakeOut(take);
                // The slot is marked dirty after TakeOut so the changed contents are synced.
                slot.MarkDirty();
                toConsume -= take;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Requests online players around the block centre, passing range for both extents. It then
        /// counts only those whose squared distance from the centre is within range squared, which
        /// gives a true sphere. A null API or position yields 0.
        /// </summary>
        public static int CountPlayersInZone(ICoreServerAPI sapi, BlockPos pos, float range)
        {
            if (sapi == null || pos == null) return 0;

            int count = 0;
            Vec3d center = new Vec3d(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5);

            var players = BossBehaviorUtils.GetOnlinePlayersAround(sapi, center, range, range);
            foreach (var p in players)
            {
                if (p?.Entity == null) continue;

                double dx = p.Entity.Pos.X - (pos.X + 0.5);
                double dy = p.Entity.Pos.Y - (pos.Y + 0.5);
                double dz = p.Entity.Pos.Z - (pos.Z + 0.5);
                double dist2 = dx * dx + dy * dy + dz * dz;

                if (dist2 <= (range * range))
                    count++;
            }

            return count;
        }

        #endregion
    }
}
