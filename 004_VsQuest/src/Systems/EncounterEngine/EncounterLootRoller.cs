using System;
using System.Collections.Generic;
using VsQuest.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Rolls encounter loot tables and distributes rewards to players.
    ///
    /// Supports:
    ///   "shared"     — items spawned as world entities
    ///   "perPlayer"  — items given directly to each online player
    /// </summary>
    public class EncounterLootRoller
    {
        private readonly ICoreServerAPI sapi;
        private readonly Random rng;

        public EncounterLootRoller(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
            // A single Random per roller; it must not be shared across threads.
            this.rng = new Random();
        }

        /// <summary>
        /// Rolls all entries in the loot table against the current tier and met conditions.
        /// Returns a list of (itemCode, qty, dropMode) tuples for items that won the roll.
        /// dropMode is "shared" or "perPlayer".
        /// </summary>
        public List<(string itemCode, int qty, string dropMode)> RollLoot(
            EncounterLootTable table, int tier, HashSet<string> metConditions)
        {
            var rolled = new List<(string itemCode, int qty, string dropMode)>();

            // A missing or invalid table yields an empty list, never null.
            if (table == null || !table.IsValid())
                return rolled;

            foreach (var entry in table.entries)
            {
                if (entry == null || !entry.IsValid())
                    continue;

                // Check tier requirement
                if (entry.minTier > tier)
                    continue;

                // Check condition
                if (!string.IsNullOrWhiteSpace(entry.condition))
                {
                    // An entry with a condition drops only when that exact condition string
                    // appears in metConditions.
                    if (metConditions == null || !metConditions.Contains(entry.condition))
                        continue;
                }

                // Roll chance
                if (entry.chance < 1f)
                {
                    float chanceRoll = (float)rng.NextDouble();
                    if (chanceRoll > entry.chance)
                        continue;
                }

                // Roll quantity
                int qty = entry.minQty == entry.maxQty
                    ? entry.minQty
                    : rng.Next(entry.minQty, entry.maxQty + 1);

                // An entry with no drop mode is treated as shared.
                rolled.Add((entry.itemCode, qty, entry.dropMode ?? "shared"));
            }

            return rolled;
        }

        /// <summary>
        /// Spawns all loot that is not "perPlayer" as item entities at the given world position.
        /// </summary>
        public void SpawnLoot(
            List<(string itemCode, int qty, string dropMode)> rolled,
            Vec3d pos, int dim)
        {
            if (sapi == null || rolled == null || rolled.Count == 0)
                return;

            if (pos == null)
                return;

            foreach (var (itemCode, qty, dropMode) in rolled)
            {
                if (string.Equals(dropMode, "perPlayer", StringComparison.OrdinalIgnoreCase))
                    continue; // handled separately via DistributePerPlayerLoot

                // Shared and unknown drop modes both land on the ground; only "perPlayer" is
                // routed elsewhere.
                SpawnItemStack(itemCode, qty, pos, dim);
            }
        }

        /// <summary>
        /// Distributes "perPlayer" loot directly to each online player.
        /// </summary>
        public void DistributePerPlayerLoot(
            List<(string itemCode, int qty, string dropMode)> rolled,
            System.Collections.Generic.List<string> playerUids)
        {
            if (sapi == null || rolled == null || playerUids == null || playerUids.Count == 0)
                return;

            foreach (var (itemCode, qty, dropMode) in rolled)
            {
                if (!string.Equals(dropMode, "perPlayer", StringComparison.OrdinalIgnoreCase))
                    continue; // only handle perPlayer drops here

                // Every listed player gets the full quantity; offline players are skipped and get
                // nothing.
                foreach (var uid in playerUids)
                {
                    var player = QuestOnlinePlayers.GetByUid(uid);
                    if (player?.Entity == null)
                        continue;

                    GiveItemToPlayer(player, itemCode, qty);
                }
            }
        }

        /// <summary>
        /// Full loot pipeline: roll, spawn shared loot, and distribute per-player loot.
        /// </summary>
        public void ProcessLoot(
            EncounterLootTable table, int tier,
            HashSet<string> metConditions, Vec3d pos, int dim,
            System.Collections.Generic.List<string> playerUids)
        {
            var rolled = RollLoot(table, tier, metConditions);
            // Shared drops are spawned before per-player items are handed out; both read the same
            // rolled list.
            SpawnLoot(rolled, pos, dim);
            DistributePerPlayerLoot(rolled, playerUids);
        }

        // ---- Private helpers ----

        private void SpawnItemStack(string itemCode, int qty, Vec3d pos, int dim)
        {
            try
            {
                var item = sapi.World.GetItem(new AssetLocation(itemCode));
                // The code is looked up as an item first, then as a block.
                CollectibleObject collectible = item ?? (CollectibleObject)sapi.World.GetBlock(new AssetLocation(itemCode));

                if (collectible == null)
                {
                    QuestLog.Warning("encounter/combat", "[EncounterLootRoller] Item/block not found: {0}", itemCode);
                    return;
                }

                // Collectibles that report no stack size split into stacks of 64.
                int maxStack = collectible.MaxStackSize > 0 ? collectible.MaxStackSize : 64;

                // Look up action item attributes (description, stackName, maxStackOverride)
                // so world-spawned action items retain their custom name and tooltip.
                ActionItem actionItem = null;
                // The registry is matched by item code, case-insensitively, so the first matching
                // action item sets the name and tooltip.
                if (ItemSystem.StaticActionItemRegistry != null)
                {
                    foreach (var kv in ItemSystem.StaticActionItemRegistry)
                    {
                        if (string.Equals(kv.Value.itemCode, itemCode, StringComparison.OrdinalIgnoreCase))
                        {
                            actionItem = kv.Value;
                            break;
                        }
                    }
                }

                int remaining = qty;
                while (remaining > 0)
                {
                    // Example: 150 items with a max stack of 64 become stacks of 64, 64 and 22.
                    int batch = Math.Min(remaining, maxStack);
                    remaining -= batch;

                    var stack = new ItemStack(collectible);
                    stack.StackSize = batch;

                    // Apply action item attributes from the item registry
                    if (actionItem != null)
                    {
                        ItemAttributeUtils.ApplyActionItemAttributes(stack, actionItem);
                    }

                    // Slightly randomize drop position so multiple items don't stack exactly
                    Vec3d dropPos = pos;
                    // When loot splits into several stacks, each gets up to one block of
                    // horizontal jitter so the piles spread out.
                    if (remaining > 0 || batch < qty)
                    {
                        // Add small random horizontal offset for additional piles
                        double offsetX = (rng.NextDouble() - 0.5) * 2.0;
                        double offsetZ = (rng.NextDouble() - 0.5) * 2.0;
                        dropPos = pos.AddCopy(offsetX, 0, offsetZ);
                    }

                    sapi.World.SpawnItemEntity(stack, dropPos, null);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[EncounterLootRoller] Failed to spawn item '{0}': {1}", itemCode, ex);
            }
        }

        private void GiveItemToPlayer(IServerPlayer player, string itemCode, int qty)
        {
            try
            {
                var item = sapi.World.GetItem(new AssetLocation(itemCode));
                CollectibleObject collectible = item ?? (CollectibleObject)sapi.World.GetBlock(new AssetLocation(itemCode));

                if (collectible == null)
                {
                    QuestLog.Warning("encounter/combat", "[EncounterLootRoller] Item not found for player: {0}", itemCode);
                    return;
                }

                var stack = new ItemStack(collectible);
                // The full quantity goes into one stack, unsplit by max stack size.
                stack.StackSize = qty;

                // Apply action item attributes from the item registry
                if (ItemSystem.StaticActionItemRegistry != null)
                {
                    foreach (var kv in ItemSystem.StaticActionItemRegistry)
                    {
                        if (string.Equals(kv.Value.itemCode, itemCode, StringComparison.OrdinalIgnoreCase))
                        {
                            ItemAttributeUtils.ApplyActionItemAttributes(stack, kv.Value);
                            break;
                        }
                    }
                }

                // Inventory receive loglines.
                RewardLog.Received(player, "Encounter loot", RewardLog.Stack(stack));

                // Try to give directly to player inventory; fall back to spawning at feet
                if (!player.InventoryManager.TryGiveItemstack(stack, true))
                {
                    sapi.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ, null);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[EncounterLootRoller] Failed to give item '{0}' to playerUid={1}: {2}",
                    itemCode, player.PlayerUID, ex);
            }
        }
    }
}
