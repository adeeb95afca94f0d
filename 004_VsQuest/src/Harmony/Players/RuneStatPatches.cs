/*
 * Changes damage and stats for the rune system through Harmony. Prefixes on
 * EntityAgent.ReceiveDamage reduce a player's incoming damage by rune protection and two timed
 * shields, all read from WatchedAttributes. They raise an attacking player's damage during a timed
 * wounded mark, and mark both victim and attacker as in combat. Patches on EntityBehaviorHealth
 * pass lethal hits to AbilitySystem.TryLethalIntercept. On death they notify the encounter systems
 * and empty the second-chance item's charges. A postfix on EntityStats.GetBlended puts a floor
 * under stacked walkspeed debuffs.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using ArcanumLib.Common;
using VsQuest;
using VsQuest.Systems;

namespace VsQuest.Harmony.Players
{
    public static class RuneStatPatches
    {
        private const string RuneProtectionKey = "vsquest:rune-bonus-protection";

        private static void TryMarkCombat(EntityPlayer player)
        {
            if (player?.World?.Api?.IsServer() != true) return;
            var system = QuestSystemCache.Get(player.World.Api);
            // Skipped when the quest system or its CooldownManager is not available.
            if (system?.CooldownManager != null) system.CooldownManager.MarkCombat(player.PlayerUID);
        }

        [HarmonyPatch(typeof(EntityAgent), nameof(EntityAgent.ReceiveDamage))]
        public class RuneIncomingDamagePatch
        {
            public static void Prefix(EntityAgent __instance, DamageSource damageSource, ref float damage)
            {
                if (!HarmonyPatchSwitches.RuneSystemPatchesEnabled) return;
                if (damage <= 0) return;
                if (damageSource?.Type == EnumDamageType.Heal) return;

                if (!(__instance is EntityPlayer player)) return;

                var protection = player.WatchedAttributes?.GetFloat(RuneProtectionKey, 0f) ?? 0f;
                if (protection > 0.0001f)
                {
                    // Reduction follows p / (p + 10), capped at 0.75. Protection 10 gives 0.5, so
                    // 8 damage becomes 4. Protection of 30 or more hits the 0.75 cap.
                    var reduction = GameMath.Clamp(protection / (protection + 10f), 0f, 0.75f);
                    damage *= (1f - reduction);
                }

                var nowMs = player.World.ElapsedMilliseconds;
                // The proc shield and the regular shield below are separate timed buffs. Each is
                // active only while the current time is before its stored "until" time.
                var procShieldUntil = player.WatchedAttributes?.GetLongSafe("vsquest:rune-proc-shield-until", 0L) ?? 0L;
                if (nowMs < procShieldUntil)
                {
                    var reduction = player.WatchedAttributes?.GetFloat("vsquest:rune-proc-shield-reduction", 0f) ?? 0f;
                    // Each shield's reduction is clamped to 0..0.9, and active shields multiply
                    // with protection. Protection 10 plus two 0.5 shields turn 8 damage into 8 ×
                    // 0.5 × 0.5 × 0.5 = 1.
                    damage *= (1f - GameMath.Clamp(reduction, 0f, 0.9f));
                }

                var shieldUntil = player.WatchedAttributes?.GetLongSafe("vsquest:rune-shield-until", 0L) ?? 0L;
                if (nowMs < shieldUntil)
                {
                    var reduction = player.WatchedAttributes?.GetFloat("vsquest:rune-shield-reduction", 0f) ?? 0f;
                    damage *= (1f - GameMath.Clamp(reduction, 0f, 0.9f));
                }

                // Keeps the damage passed on from going negative.
                if (damage < 0f) damage = 0f;

                // The victim is marked in combat after scaling, even if the hit was reduced to
                // nothing.
                RuneStatPatches.TryMarkCombat(player);
            }
        }

        [HarmonyPatch(typeof(EntityAgent), nameof(EntityAgent.ReceiveDamage))]
        public class RuneOutgoingCombatPatch
        {
            /// <summary>
            /// Takes damage by value and changes nothing. It only marks the attacking player as in
            /// combat, whatever the victim is.
            /// </summary>
            public static void Prefix(EntityAgent __instance, DamageSource damageSource, float damage)
            {
                if (!HarmonyPatchSwitches.RuneSystemPatchesEnabled) return;
                if (damage <= 0 || damageSource == null) return;
                if (damageSource.Type == EnumDamageType.Heal) return;

                var causeEntity = damageSource.GetCauseEntity();
                var attacker = causeEntity as EntityPlayer;
                if (attacker != null) RuneStatPatches.TryMarkCombat(attacker);
            }
        }

        [HarmonyPatch(typeof(EntityAgent), nameof(EntityAgent.ReceiveDamage))]
        public class RuneOutgoingDamageBonusPatch
        {
            public static void Prefix(EntityAgent __instance, DamageSource damageSource, ref float damage)
            {
                if (!HarmonyPatchSwitches.RuneSystemPatchesEnabled) return;
                if (damage <= 0 || damageSource == null) return;
                if (damageSource.Type == EnumDamageType.Heal) return;

                var causeEntity = damageSource.GetCauseEntity();
                var attacker = causeEntity as EntityPlayer;
                if (attacker == null) return;

                var nowMs = attacker.World.ElapsedMilliseconds;
                var wmUntil = attacker.WatchedAttributes?.GetLongSafe("vsquest:rune-woundedmark-until", 0L) ?? 0L;
                // During the mark, the attacker's damage is scaled by 1 + bonus against any
                // victim. A bonus of 0.25 turns 8 damage into 10.
                if (nowMs < wmUntil)
                {
                    var bonus = attacker.WatchedAttributes?.GetFloat("vsquest:rune-woundedmark-bonus", 0f) ?? 0f;
                    damage *= (1f + bonus);
                }
            }
        }
    }

    [HarmonyPatch(typeof(EntityBehaviorHealth), nameof(EntityBehaviorHealth.OnEntityReceiveDamage))]
    public class EntityBehaviorHealth_OnEntityReceiveDamage_SecondChance_Patch
    {
        /// <summary>
        /// Acts only on the server, for a player whose health would fall to 0 or below. For
        /// example, health 5 and damage 5 go on to the intercept, while damage 4 returns.
        /// TryLethalIntercept may rewrite damage through ref, and the log shows the damage after
        /// that.
        /// </summary>
        public static void Prefix(EntityBehaviorHealth __instance, DamageSource damageSource, ref float damage)
        {
            if (!HarmonyPatchSwitches.PlayerEnabled(HarmonyPatchSwitches.Player_EntityBehaviorHealth_OnEntityReceiveDamage_SecondChance))
                return;
            if (damageSource?.Type == EnumDamageType.Heal) return;
            if (!(__instance?.entity is EntityPlayer player)) return;
            if (player.World?.IsClient()==true) return;
            if (player.Player?.InventoryManager == null) return;

            if (damage <= 0) return;

            var currentHealth = __instance.Health;
            if (currentHealth - damage > 0) return;

            var sapi = player.Api as Vintagestory.API.Server.ICoreServerAPI;
            var abilitySystem = sapi?.ModLoader?.GetModSystem<VsQuest.AbilitySystem>(true);
            if (abilitySystem?.TryLethalIntercept(player, __instance, damageSource, ref damage) == true)
            {
                QuestLog.Important("quests/quest-events", "[vsquest] Second chance proc: currentHealth={0}, damage={1}", currentHealth, damage);
            }
        }
    }

    [HarmonyPatch(typeof(EntityBehaviorHealth), nameof(EntityBehaviorHealth.OnEntityDeath))]
    public class EntityBehaviorHealth_OnEntityDeath_SecondChanceReset_Patch
    {
        /// <summary>
        /// Runs as a prefix, before the death is handled. A failure in the encounter handling is
        /// caught and logged so the charge reset below still runs.
        /// </summary>
        public static void Prefix(EntityBehaviorHealth __instance, DamageSource damageSourceForDeath)
        {
            if (!HarmonyPatchSwitches.PlayerEnabled(HarmonyPatchSwitches.Player_EntityBehaviorHealth_OnEntityDeath_SecondChanceReset))
                return;
            if (!(__instance?.entity is EntityPlayer player)) return;
            if (player.Player?.InventoryManager == null) return;

            try
            {
                // This return leaves the whole method, so on clients the second-chance reset below
                // is skipped as well.
                if (player.Api?.IsServer()!=true ) return;
                var sapi = player.Api as Vintagestory.API.Server.ICoreServerAPI;
                var respawnRegistry = sapi?.ModLoader?.GetModSystem<VsQuest.Systems.EncounterEngine.EncounterRespawnRegistry>(true);
                var encounterRunner = sapi?.ModLoader?.GetModSystem<EncounterRunnerSystem>(true);
                respawnRegistry?.TryHandlePlayerDeath(player);
                encounterRunner?.TryHandlePlayerDeath(player);
            }
            catch (Exception ex)
            {
                QuestLog.Error("quests/quest-events", $"[vsquest] EntityBehaviorHealth.OnEntityDeath Prefix: {ex}");
            }

            if (!SecondChanceHelper.TryGetSecondChanceSlot(player, out var slot)) return;

            // Charges are set to 0 on the stack, and the slot is marked dirty so the change is not
            // left only on the in-memory stack.
            SecondChanceHelper.SetSecondChanceCharges(slot.Itemstack, 0f, player);
            slot.MarkDirty();
        }
    }

    // Keeps combined walkspeed debuffs from pushing the blended value below 0.35,
    // unless a hard-CC debuff ≤ -0.9 is present.
    [HarmonyPatch(typeof(EntityStats), nameof(EntityStats.GetBlended))]
    public static class WalkSpeedFloorPatch
    {
        public const  float Floor          = 0.35f;
        private const float HardCcThreshold = -0.9f;

        /// <summary>
        /// Acts only on walkspeed results already below 0.35. For example, with modifiers −0.5 and
        /// −0.3 and a blend of 0.2, the result becomes 0.35. A single −0.8 leaves it at 0.2, and
        /// any modifier at or below −0.9 leaves the result unchanged.
        /// </summary>
        private static void Postfix(EntityStats __instance, string category, ref float __result)
        {
            if (__result >= Floor || category != "walkspeed") return;
            if (__instance == null) return;

            int debuffCount = 0;
            // Every modifier in the category is checked. Positive modifiers neither count as
            // debuffs nor stop the floor.
            foreach (var stat in __instance[category].ValuesByKey.Values)
            {
                if (stat.Value <= HardCcThreshold) return;   // real slow/root — let it through
                if (stat.Value < 0f) debuffCount++;
            }

            // Only floor when multiple debuffs are combined; a single debuff is left as is.
            if (debuffCount >= 2) __result = Floor;
        }
    }
}
