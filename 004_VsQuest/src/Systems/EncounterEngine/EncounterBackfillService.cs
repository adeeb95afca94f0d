using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Assets;
using VsQuest.Systems.Reputation;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Reusable one-time reward-backfill service for an encounter. Lets the
    /// player collect missing RUNE + BONES rewards based on their CONFIRMED
    /// per-boss kill counts, exactly once, gated per-encounter via a player
    /// WatchedAttribute flag.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Declared via an optional <see cref="EncounterDefinition.backfill"/>
    /// block.
    /// </para>
    /// <para>
    /// <strong>Source of truth.</strong> Calls
    /// <c>PlayerProgressionSystem.GetKillCount(uid, bossKey)</c> for each
    /// boss declared on the encounter's mode.
    /// </para>
    /// <para>
    /// <strong>RUNE.</strong> Distributes
    /// <c>boss.runeCurrency.amount * kills * config.runeCurrencyMult</c>
    /// per boss via
    /// <see cref="RuneSystem.AddRuneCurrency"/>.
    /// </para>
    /// <para>
    /// <strong>BONES.</strong> Rolls the encounter's loot table
    /// <c>kills</c> times and sums any matching
    /// <c>boneItemCode</c> drops. Re-uses <see cref="EncounterLootRoller"/>.
    /// </para>
    /// <para>
    /// <strong>Once-per-player guard.</strong> Reads/writes the per-player
    /// WatchedAttribute named by
    /// <see cref="EncounterBackfillConfig.playerBackfilledAttributeKey"/>.
    /// If the attribute is already <c>"1"</c> an error is returned.
    /// </para>
    /// <para>
    /// <strong>No-kill guard.</strong> If the player has zero confirmed
    /// kills across every authored boss the call returns an error
    /// rather than setting the gate flag.
    /// </para>
    /// </remarks>
    public static class EncounterBackfillService
    {
        /// <summary>
        /// Run the one-time backfill for <paramref name="player"/> on the
        /// encounter definition with id <paramref name="encounterId"/>.
        /// The result carries the granted totals, or an error message on failure.
        /// </summary>
        public static BackfillGrantResult TryGrant(ICoreServerAPI sapi, IServerPlayer player, string encounterId)
        {
            var result = new BackfillGrantResult();
            if (sapi == null || player?.Entity == null || string.IsNullOrWhiteSpace(encounterId))
            {
                result.Error = "Invalid arguments.";
                return result;
            }

            // Resolve the encounter definition.
            var runner = sapi.ModLoader.GetModSystem<EncounterRunnerSystem>(true);
            // A missing runner system or unknown id gives a null definition and ends in the same
            // config error.
            EncounterDefinition def = runner?.GetDefinition(encounterId);
            if (def?.backfill == null || !def.backfill.IsValidForGrant())
            {
                result.Error = $"Encounter '{encounterId}' has no valid backfill config.";
                return result;
            }

            // Once-per-player guard.
            if (GetBackfilled(player, def.backfill.playerBackfilledAttributeKey))
            {
                result.Error = $"Player '{player.PlayerName}' has already claimed the backfill for '{encounterId}'.";
                return result;
            }

            // A null boss list is an error, but an empty list falls through to the no-kill guard
            // below.
            if (def.mode?.bosses == null)
            {
                result.Error = $"Encounter '{encounterId}' has no boss entries.";
                return result;
            }

            // Resolve infrastructure systems up front. RuneSystem is required to
            // hand out currency. PlayerProgressionSystem holds the confirmed kill
            // counts.
            var playerProgression = sapi.ModLoader.GetModSystem<VsQuest.Systems.Reputation.PlayerProgressionSystem>(true);
            if (playerProgression == null)
            {
                result.Error = "PlayerProgressionSystem not found.";
                return result;
            }
            // May be null; rune rewards are then skipped while bones are still granted.
            var runeSystem = sapi.ModLoader.GetModSystem<RuneSystem>(true);

            var lootRoller = new EncounterLootRoller(sapi);
            var boneItemCode = def.backfill.boneItemCode;

            // Validate the bone item resolves before doing any work; otherwise
            // we'd silently distribute zero bones and burn the once-only grant
            // for nothing.
            if (!string.IsNullOrWhiteSpace(boneItemCode)
                && sapi.World.GetItem(new AssetLocation(boneItemCode)) == null
                && sapi.World.GetBlock(new AssetLocation(boneItemCode)) == null)
            {
                result.Error = $"Encounter '{encounterId}' backfill boneItemCode '{boneItemCode}' does not resolve to an item or block.";
                return result;
            }

            // Sums kills over all bosses; used only to decide whether the gate may be set.
            int totalKillsAcrossBosses = 0;

            // Iterate every boss entry on the mode the encounter declares.
            foreach (var bossEntry in def.mode.bosses)
            {
                if (bossEntry == null || string.IsNullOrWhiteSpace(bossEntry.bossKey)) continue;

                // SOURCE OF TRUTH. Confirmed kill count for this boss only.
                int kills = playerProgression.GetKillCount(player.PlayerUID, bossEntry.bossKey);
                if (kills <= 0) continue;
                totalKillsAcrossBosses += kills;

                // RUNE: distribute via RuneSystem.
                if (bossEntry.runeCurrency != null
                    && !string.IsNullOrWhiteSpace(bossEntry.runeCurrency.runeId))
                {
                    // Rounded after multiplying: amount 3, 5 kills, mult 0.5 gives 7.5, which
                    // rounds to 8 under banker's rounding of Math.Round.
                    int amount = (int)System.Math.Round(bossEntry.runeCurrency.amount * kills * def.backfill.runeCurrencyMult);
                    if (amount > 0 && runeSystem != null)
                    {
                        // Only amounts the rune system accepts are added to the reported total.
                        bool ok = runeSystem.AddRuneCurrency(player, bossEntry.runeCurrency.runeId, amount);
                        if (ok) result.TotalRune += amount;
                    }
                }

                // BONES: re-roll the loot table kills times and sum the
                // output where the table emits the configured bone item.
                if (def.lootTable != null && !string.IsNullOrWhiteSpace(boneItemCode))
                {
                    // The same encounter loot table is rolled for every boss, scaled by that
                    // boss's kill count.
                    int bonesFromThisBoss = RollBonesForKills(lootRoller, def.lootTable, def.backfill, kills);
                    if (bonesFromThisBoss > 0)
                    {
                        GiveItemToPlayer(sapi, player, boneItemCode, bonesFromThisBoss);
                        result.TotalBones += bonesFromThisBoss;
                    }
                }
            }

            // No-kill guard. We refuse to set the gate flag for a player who
            // has zero verified kills across every authored boss.
            if (totalKillsAcrossBosses <= 0)
            {
                result.Error = $"Player '{player.PlayerName}' has no recorded kills for encounter '{encounterId}'.";
                return result;
            }

            // Flip the once-per-player gate AFTER every reward has been
            // distributed so a thrown exception mid-distribution leaves the
            // gate open.
            SetPlayerAttribute(sapi, player, def.backfill.playerBackfilledAttributeKey, "1");

            // Localized notification.
            string lang = player.LanguageCode;

            // The notify key is formatted with the rune total first and the bone total second.
            string notify = LocalizationUtils.GetL(
                lang,
                def.backfill.notifyKey,
                result.TotalRune,
                result.TotalBones);

            sapi.SendMessage(player, GlobalConstants.GeneralChatGroup, notify, EnumChatType.Notification);

            result.Success = true;
            return result;
        }

        /// <summary>
        /// Result of a backfill grant.
        /// </summary>
        public class BackfillGrantResult
        {
            public bool Success;
            public string Error;
            public int TotalRune;
            public int TotalBones;
        }

        /// <summary>
        /// True if the per-player gate attribute is currently "1".
        /// </summary>
        public static bool GetBackfilled(IServerPlayer player, string key)
        {
            // A missing key or entity reads as not claimed.
            if (string.IsNullOrWhiteSpace(key) || player?.Entity == null) return false;
            // Only the exact string "1" counts as claimed; any other stored value reads as
            // unclaimed.
            return player.Entity.WatchedAttributes.GetString(key, "0") == "1";
        }

        private static int RollBonesForKills(EncounterLootRoller lootRoller, EncounterLootTable table, EncounterBackfillConfig config, int kills)
        {
            if (lootRoller == null || table == null || kills <= 0 || string.IsNullOrWhiteSpace(config.boneItemCode)) return 0;
            int total = 0;

            // One dedup set is shared across all rolls, so it carries state between kills and not
            // per kill.
            var dedup = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < kills; i++)
            {
                List<(string code, int qty, string tag)> rolls = lootRoller.RollLoot(table, 1, dedup);
                if (rolls == null) continue;
                foreach ((string code, int qty, string tag) in rolls)
                {
                    if (string.Equals(code, config.boneItemCode, System.StringComparison.OrdinalIgnoreCase))
                    {
                        total += qty;
                    }
                }
            }

            // The multiplier applies to the summed total: 7 bones with lootMult 1.5 gives 10.5,
            // which rounds to 10.
            return System.Math.Max(0, (int)System.Math.Round(total * config.lootMult));
        }

        private static void GiveItemToPlayer(ICoreServerAPI sapi, IServerPlayer player, string itemCode, int qty)
        {
            if (qty <= 0 || player?.Entity == null) return;
            try
            {
                CollectibleObject item = sapi.World.GetItem(new AssetLocation(itemCode));
                if (item == null)
                {
                    item = sapi.World.GetBlock(new AssetLocation(itemCode));
                    if (item == null)
                    {
                        QuestLog.Warning("encounter/combat",
                            "[EncounterBackfillService] Item or block not found: {0}", itemCode);
                        return;
                    }
                }
                // Logged before the stack is handed out, so a later exception still leaves a log
                // entry.
                RewardLog.Received(player, "Encounter backfill", $"{itemCode} x{qty}");

                // If the code matches a registered action item, the whole quantity goes in one
                // stack carrying that item's attributes, and the method returns without splitting.
                if (ItemSystem.StaticActionItemRegistry != null)
                {
                    foreach (var pair in ItemSystem.StaticActionItemRegistry)
                    {
                        if (string.Equals(pair.Value.itemCode, itemCode, System.StringComparison.OrdinalIgnoreCase))
                        {
                            var stack = new ItemStack(item, 1) { StackSize = qty };
                            ItemAttributeUtils.ApplyActionItemAttributes(stack, pair.Value);
                            if (!player.InventoryManager.TryGiveItemstack(stack, true))
                                sapi.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ, null);
                            return;
                        }
                    }
                }

                int stackSize = item.MaxStackSize;
                // Falls back to 64 when the item reports no positive max stack size.
                if (stackSize <= 0) stackSize = 64;
                int remaining = qty;
                while (remaining > 0)
                {
                    // Splits by stack size: 150 bones with a max of 64 become stacks of 64, 64 and
                    // 22.
                    int chunk = System.Math.Min(remaining, stackSize);
                    remaining -= chunk;
                    var stack = new ItemStack(item, 1) { StackSize = chunk };
                    if (!player.InventoryManager.TryGiveItemstack(stack, true))
                        sapi.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ, null);
                }
            }
            catch (System.Exception ex)
            {
                QuestLog.Warning("encounter/combat",
                    "[EncounterBackfillService] Failed to give item '{0}' to {1}: {2}",
                    itemCode, player.PlayerName, ex);
            }
        }

        private static void SetPlayerAttribute(ICoreServerAPI sapi, IServerPlayer player, string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key) || player?.Entity == null) return;

            // Native dialogue conditions read the attribute through the Variables
            // service's in-memory cache, not just WatchedAttributes on the entity.
            // Keep both representations in sync.
            SyncedTreeAttribute watched = player.Entity.WatchedAttributes;
            watched.SetString(key, value);
            watched.MarkPathDirty(key);

            try
            {
                // Variable sync is best effort; a failure here is logged and the watched attribute
                // stays set.
                var variablesSystem = sapi.ModLoader?.GetModSystem<VariablesModSystem>(true);
                if (variablesSystem?.VarData != null)
                {
                    variablesSystem.SetPlayerVariable(player.PlayerUID, key, value);
                    // Sends the whole variable data to the player so the client cache matches the
                    // new value.
                    sapi.Network?.GetChannel("variable")?.SendPacket(variablesSystem.VarData, player);
                }
            }
            catch (System.Exception ex)
            {
                QuestLog.Error("quests/quest-events",
                    "[EncounterBackfillService] Failed to sync dialogue variable '{0}' for {1}: {2}",
                    key, player.PlayerName, ex);
            }
        }
    }
}
