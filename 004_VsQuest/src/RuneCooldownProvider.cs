/*
 * Computes and publishes each online player's rune cooldown multiplier. UpdateAll gets the
 * multiplier from EncounterRunnerSystem and stores it in the player's watched attributes under
 * CooldownMultAttrKey. It also registers or removes a status buff showing the reduction as a
 * percentage. GetMultiplier reads that stored value and multiplies in a separate, possibly
 * time-limited status entry under brinevan:status. Until UpdateAll has written a value, the stored
 * part defaults to 1.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using VsQuest.Services;
using Cairo;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace VsQuest{
    public static class RuneCooldownProvider {
        public const string CooldownMultAttrKey = "brinevan:runeCooldownMult";
        public const string BuffAbilityCode = "duat-rune-cooldown";
        public const string BuffNameKey = "melnevio:duat-rune-cooldown-name";
        public const string BuffDescKey = "melnevio:duat-rune-cooldown-desc";
        public const string RuneCooldownReductionStatusKey = "rune-cooldown";

        /// <summary>
        /// Stored multiplier times the status multiplier, floored at 0.001, so the result is never
        /// zero or negative; e.g. stored 0.8 and status 0.5 give 0.4. A player without watched
        /// attributes gets 1.
        /// </summary>
        public static float GetMultiplier(IServerPlayer player) {
            if (player?.Entity?.WatchedAttributes == null) return 1f;
            float mult = player.Entity.WatchedAttributes.GetFloat(CooldownMultAttrKey, 1f);
            // Incorporate the status-effect rune-cooldown multiplier.
            mult *= GetStatusRuneCooldownMult(player);
            return Math.Max(0.001f, mult);
        }

        /// <summary>
        /// Read the rune-cooldown multiplier from the per-player status dict.
        /// Returns 1.0 when expired or absent.
        /// </summary>
        private static float GetStatusRuneCooldownMult(IServerPlayer player) {
            if (player?.Entity?.WatchedAttributes == null) return 1f;
            var statusBranch = player.Entity.WatchedAttributes.GetTreeAttribute("brinevan:status") as TreeAttribute;
            if (statusBranch == null) return 1f;
            var node = statusBranch.GetTreeAttribute(RuneCooldownReductionStatusKey) as TreeAttribute;
            if (node == null) return 1f;
            // An expiresMs of 0 or less means the entry never expires; otherwise it stops applying
            // once world time reaches that value.
            long expires = node.GetLongSafe("expiresMs", 0);
            if (expires > 0 && player.Entity.World.ElapsedMilliseconds >= expires) return 1f;
            return Math.Max(0.001f, node.GetFloat("value", 1f));
        }

        /// <summary>
        /// Update all players' rune cooldown multipliers.
        /// </summary>
        public static void UpdateAll(ICoreServerAPI sapi) {
            if (QuestOnlinePlayers.All == null) return;
            var system = sapi.ModLoader.GetModSystem<EncounterRunnerSystem>();
            foreach (var player in QuestOnlinePlayers.All) {
                if (player?.Entity == null) continue;
                // Falls back to 1, meaning no reduction, when the EncounterRunnerSystem is not
                // loaded.
                float mult = system?.GetRuneCooldownMultiplier(player) ?? 1f;
                var attrs = player.Entity.WatchedAttributes;
                float current = attrs.GetFloat(CooldownMultAttrKey, 1f);
                // Writes and marks the path dirty only when the value moved by more than 0.001, so
                // an unchanged multiplier triggers no attribute sync.
                if (Math.Abs(mult - current) > 0.001f) {
                    attrs.SetFloat(CooldownMultAttrKey, mult);
                    attrs.MarkPathDirty(CooldownMultAttrKey);
                }
                // Sync buff display — only show when cooldown is actually reduced
                if (mult < 0.999f) {
                    // For example, mult 0.75 shows 25; values of 0.999 and above count as no
                    // reduction, and the buff is removed instead.
                    int displayPercent = (int)Math.Round((1f - mult) * 100f);
                    StatusEffectHelper.RegisterPersistent(sapi, player.PlayerUID, BuffAbilityCode,
                        BuffNameKey, "S", "#D4A44A", true, displayPercent, BuffDescKey);
                } else {
                    StatusEffectHelper.Remove(sapi, player.PlayerUID, BuffAbilityCode);
                }
            }
        }
    }
}
