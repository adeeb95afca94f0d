/*
 * Turns server-side combat and health events into rune "proc" effects. Four Harmony postfixes each
 * call TryProc with a trigger name: damage taken by a player, damage dealt by a player, a kill by
 * a player, and a throttled low-health check. TryProc reads the player's cached rune build, rolls
 * each matching proc's chance and applies a per-player cooldown per effect type. Procs that pass
 * go to ExecuteProcEffect, which builds an AbilityEffect and applies it through AbilitySystem's
 * effect registry. Cooldown and throttle times live in static dictionaries shared by all players.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Common;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using VsQuest;
using VsQuest.Systems;

namespace VsQuest.Harmony.Players
{
    public static class RuneProcPatches
    {
        /// <summary>
        /// Keyed "playerUID:effectType", ignoring case, and holding the World.ElapsedMilliseconds
        /// of the last firing. Two procs with the same EffectType therefore share one cooldown for
        /// that player.
        /// </summary>
        private static readonly Dictionary<string, long> _procCooldowns = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        private static void TryProc(EntityPlayer player, string trigger, float contextDamage)
        {
            // Client calls and players without a loaded world return here, before any build lookup
            // or random roll.
            if (player?.World?.Api?.IsServer() != true) return;

            var sapi = player.World.Api as ICoreServerAPI;
            var runeSystem = sapi?.ModLoader.GetModSystem<RuneAbilitySystem>(true);
            var build = runeSystem?.GetCachedBuild(player.Player as IServerPlayer);
            if (build?.Procs == null || build.Procs.Count == 0) return;

            var coreLevel = build.CoreLevel;

            foreach (var proc in build.Procs)
            {
                if (!string.Equals(proc.Trigger, trigger, StringComparison.OrdinalIgnoreCase)) continue;

                // The chance grows per core level above 1. For example, BaseChance 0.1,
                // ChancePerLevel 0.05 and CoreLevel 3 give 0.1 + 0.05 × 2 = 0.2. The clamp keeps
                // the result within 0..1.
                var chance = proc.BaseChance + (proc.ChancePerLevel * (coreLevel - 1));
                chance = GameMath.Clamp(chance, 0f, 1f);
                // The proc passes when the roll does not exceed the chance, so a chance of 1
                // always passes.
                if (player.World.Rand.NextDouble() > chance) continue;

                var key = player.PlayerUID + ":" + proc.EffectType;
                var now = player.World.ElapsedMilliseconds;
                // The cooldown is checked only after a successful roll, so failed rolls never
                // start it. With CooldownSeconds 2, a proc fired at 10000 ms can fire again from
                // 12000 ms.
                if (_procCooldowns.TryGetValue(key, out var last) && now - last < proc.CooldownSeconds * 1000) continue;
                _procCooldowns[key] = now;

                ExecuteProcEffect(player, proc);
            }
        }

        /// <summary>
        /// Returns without effect if the server API or AbilitySystem is missing. Float Params are
        /// copied into Args, Targets is left as an empty AbilityTarget, and the state is tagged
        /// "runeproc".
        /// </summary>
        private static void ExecuteProcEffect(EntityPlayer player, RuneProcDef proc)
        {
            if (!(player.World.Api is ICoreServerAPI sapi)) return;
            var abilitySystem = sapi.ModLoader.GetModSystem<AbilitySystem>(true);
            if (abilitySystem == null) return;

            var effect = new AbilityEffect
            {
                Type = MapRuneEffectType(proc.EffectType),
                Args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            };

            foreach (var p in proc.Params ?? new Dictionary<string, float>())
                effect.Args[p.Key] = p.Value;

            var ctx = new AbilityContext
            {
                Sapi = sapi,
                Api = sapi,
                Player = player.Player as IServerPlayer,
                Source = player,
                SourceKind = AbilitySource.Proc,
                Targets = new AbilityTarget()
            };
            var state = new AbilityState(player, "runeproc");

            abilitySystem.EffectRegistry.TryApply(ctx, state, effect);
        }

        /// <summary>
        /// Lowercases the name and maps the known ones to their PascalCase form. Any other name is
        /// returned exactly as given, and null stays null.
        /// </summary>
        private static string MapRuneEffectType(string effectType)
        {
            switch ((effectType ?? "").ToLowerInvariant())
            {
                case "repulse": return "Repulse";
                case "shield": return "Shield";
                case "lifedrain": return "LifeDrain";
                case "woundedmark": return "WoundedMark";
                case "dash": return "Dash";
                case "voidzone": return "VoidZone";
                case "voidbarrage": return "VoidBarrage";
                case "teleport": return "Teleport";
                case "knockback": return "Knockback";
                case "shardswarm": return "ShardSwarm";
                case "sandwave": return "SandWave";
                default: return effectType;
            }
        }

        /// <summary>
        /// Runs after damage is applied and fires only when the victim is a player. Zero damage and
        /// healing are ignored.
        /// </summary>
        [HarmonyPatch(typeof(EntityAgent), nameof(EntityAgent.ReceiveDamage))]
        public class RuneOnDamagedProcPatch
        {
            public static void Postfix(EntityAgent __instance, DamageSource damageSource, float damage)
            {
                if (!HarmonyPatchSwitches.RuneSystemPatchesEnabled) return;
                if (!(__instance is EntityPlayer player)) return;
                if (damage <= 0) return;
                if (damageSource?.Type == EnumDamageType.Heal) return;

                RuneProcPatches.TryProc(player, "onDamaged", damage);
            }
        }

        /// <summary>
        /// Patches the same method separately, for the attacker's side. It fires whenever the cause
        /// entity is a player, whatever the victim is, and skips self-damage. When one player hits
        /// another, both this and the onDamaged patch fire.
        /// </summary>
        [HarmonyPatch(typeof(EntityAgent), nameof(EntityAgent.ReceiveDamage))]
        public class RuneOnHitProcPatch
        {
            public static void Postfix(EntityAgent __instance, DamageSource damageSource, float damage)
            {
                if (!HarmonyPatchSwitches.RuneSystemPatchesEnabled) return;
                if (damage <= 0) return;
                if (damageSource?.Type == EnumDamageType.Heal) return;

                var attacker = damageSource?.GetCauseEntity() as EntityPlayer;
                if (attacker == null) return;
                if (ReferenceEquals(__instance, attacker)) return;

                RuneProcPatches.TryProc(attacker, "onHit", damage);
            }
        }

        /// <summary>
        /// Fires for the death of any entity whose killer is a player, including other players,
        /// with no damage value.
        /// </summary>
        [HarmonyPatch(typeof(EntityBehaviorHealth), nameof(EntityBehaviorHealth.OnEntityDeath))]
        public class RuneOnKillProcPatch
        {
            public static void Postfix(EntityBehaviorHealth __instance, DamageSource damageSourceForDeath)
            {
                if (!HarmonyPatchSwitches.RuneSystemPatchesEnabled) return;
                var attacker = damageSourceForDeath?.GetCauseEntity() as EntityPlayer;
                if (attacker == null) return;
                RuneProcPatches.TryProc(attacker, "onKill", 0f);
            }
        }

        [HarmonyPatch(typeof(EntityPlayer), nameof(EntityPlayer.OnGameTick))]
        public class RuneOnGameTickProcPatch
        {
            /// <summary>
            /// Last health-check time per entity id, used to run the check at most once every 250
            /// ms per player.
            /// </summary>
            private static readonly Dictionary<long, long> LastHealthCheckMs = new Dictionary<long, long>();
            private const long HealthCheckIntervalMs = 250L;

            public static void Postfix(EntityPlayer __instance, float dt)
            {
                if (!HarmonyPatchSwitches.RuneSystemPatchesEnabled) return;
                if (__instance?.World?.Api?.IsServer() != true) return;
                if (!__instance.Alive) return;

                var nowMs = __instance.World.ElapsedMilliseconds;
                if (LastHealthCheckMs.TryGetValue(__instance.EntityId, out var lastMs)
                    && nowMs - lastMs < HealthCheckIntervalMs) return;

                LastHealthCheckMs[__instance.EntityId] = nowMs;

                // Evict stale entries when dictionary gets large (player left the server).
                if (LastHealthCheckMs.Count > 256)
                {
                    // Cleanup runs only once more than 256 ids are tracked. It drops ids not
                    // checked for over 60 s.
                    var stale = LastHealthCheckMs
                        .Where(kvp => nowMs - kvp.Value > 60000)
                        .Select(kvp => kvp.Key)
                        .ToList();
                    foreach (var key in stale) LastHealthCheckMs.Remove(key);
                }

                var healthBehavior = __instance.GetBehavior<EntityBehaviorHealth>();
                if (healthBehavior == null) return;

                // Math.Max guards against a MaxHealth of 0. For example, 7 / 20 = 0.35 triggers
                // the check. While health stays low, TryProc is called every 250 ms, and each
                // proc's cooldown limits how often it actually fires.
                var ratio = healthBehavior.Health / Math.Max(1f, healthBehavior.MaxHealth);
                if (ratio <= 0.35f)
                {
                    RuneProcPatches.TryProc(__instance, "onHealthBelow", 0f);
                }
            }
        }
    }
}
