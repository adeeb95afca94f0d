/*
 * Points a player at the nearest boss of their tracked encounters, or at the nearest altar, by
 * drawing a particle trail from the player toward it. Apply gathers encounter ids from the effect
 * args and takes the localization prefix and tracker config from the first id, with effect-arg
 * overrides layered on top. It finds a target and reports the outcome as a discovery notification.
 * On success it takes health and starts a trail loop. The loop draws one pulse and then
 * reschedules itself through QuestDeferred, searching for the target again each time. A static
 * per-player dictionary holds the pending callback key so a new activation cancels the old loop.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Common;
using ArcanumLib.Particles;
using VsQuest.Constants;
using VsQuest.Services;
using VsQuest.Systems.EncounterEngine;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest
{
    public class TrackerEffect : IAbilityEffect
    {
        public string Type => "Tracker";

        /// <summary>Ключ — UID игрока: повторный вызов отменяет предыдущий цикл, чтобы след не дублировался.</summary>
        private static readonly Dictionary<string, string> _trackerTrailCallbacks = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Returns with no message and no cost when the server API, the player entity or the
        /// encounter system is missing. Every other failure sends a discovery notification before
        /// returning. Health is taken only once a target has been found.
        /// </summary>
        public void Apply(AbilityContext ctx, AbilityState state, AbilityEffect effect)
        {
            ICoreServerAPI sapi = ctx?.Sapi;
            IServerPlayer player = ctx?.Player;
            if (sapi == null || player?.Entity == null) return;

            var encounterSystem = sapi.ModLoader.GetModSystem<EncounterRunnerSystem>();
            if (encounterSystem == null) return;

            string encounterId = effect?.GetArg<string>("encounterId", "") ?? "";
            List<string> encounterIds = effect?.GetArg<List<string>>("encounterIds", null);
            bool trackAltar = effect?.GetArg<bool>("trackAltar", false) ?? false;

            // Собираем список encounterId для таргетинга
            var wantedEncounterIds = new List<string>();
            // Blank entries are dropped, and encounterId is appended only if it is not already
            // listed. For example, encounterIds ["a", ""] with encounterId "b" gives ["a", "b"];
            // duplicates inside encounterIds itself are kept.
            if (encounterIds != null) foreach (var id in encounterIds) { if (!string.IsNullOrWhiteSpace(id)) wantedEncounterIds.Add(id); }
            if (!string.IsNullOrWhiteSpace(encounterId) && !wantedEncounterIds.Contains(encounterId)) wantedEncounterIds.Add(encounterId);

            // Получаем конфиг из первого энкаунтера или используем дефолт
            string firstEncKey = wantedEncounterIds.Count > 0 ? wantedEncounterIds[0] : null;
            string locPrefix = ResolveEncounterLocPrefix(sapi, encounterSystem, firstEncKey);
            EncounterTrackerConfig trackerConfig = BuildRuntimeConfig(ResolveEncounterTrackerConfig(encounterSystem, firstEncKey), effect);

            Vec3d targetPos = null;
            List<string> altarBlockCodes = null;

            if (trackAltar)
            {
                // The altar block codes are passed to this search and again to every trail
                // refresh.
                altarBlockCodes = effect?.GetArg<List<string>>("altarBlockCodes", null);
                int playerDim = player.Entity.Pos?.Dimension ?? 0;
                targetPos = EncounterTrackerHelper.FindNearestAltarPosition(
                    player.Entity.Pos.XYZ, playerDim, encounterSystem, wantedEncounterIds, altarBlockCodes);

                if (targetPos == null)
                {
                    // A failed altar search returns before any health cost.
                    SendAbilityDiscovery(sapi, player, locPrefix + "-tracker-no-target");
                    return;
                }

                // The distance is rounded to a whole block, so 23.6 is shown as "24". A blank
                // lookup result, or one starting with the prefix and a colon, is replaced by the
                // bare key.
                double distance = player.Entity.Pos.XYZ.DistanceTo(targetPos);
                string distStr = ((int)Math.Round(distance)).ToString();
                string activatedMsg = LocalizationUtils.GetSafe(locPrefix + "-tracker-activated", distStr);
                if (string.IsNullOrWhiteSpace(activatedMsg) || activatedMsg.StartsWith(locPrefix + ":", StringComparison.Ordinal))
                    activatedMsg = locPrefix + "-tracker-activated";
                SendAbilityDiscovery(sapi, player, activatedMsg);
            }
            else
            {
                List<string> effectiveKeys;
                // With explicit ids, the boss keys of each listed encounter are concatenated.
                // Without them, every active boss key for the player is used.
                if (wantedEncounterIds.Count > 0)
                {
                    effectiveKeys = new List<string>();
                    foreach (var encKey in wantedEncounterIds)
                        effectiveKeys.AddRange(EncounterTrackerHelper.GetBossKeysForEncounter(player, sapi, encounterSystem, encKey));
                }
                else
                {
                    effectiveKeys = EncounterTrackerHelper.GetActiveBossKeys(player, sapi, encounterSystem);
                }

                // "no-quest" means there are no boss keys at all. "no-target" below means keys
                // exist but no position was found for them.
                if (effectiveKeys.Count == 0)
                {
                    SendAbilityDiscovery(sapi, player, locPrefix + "-tracker-no-quest");
                    return;
                }

                targetPos = EncounterTrackerHelper.FindNearestBossPosition(encounterSystem, player.Entity.Pos.XYZ, effectiveKeys);
                if (targetPos == null)
                {
                    SendAbilityDiscovery(sapi, player, locPrefix + "-tracker-no-target");
                    return;
                }
            }

            // Both branches reach this point only with a non-null target.
            ApplyTrackerHpCost(player, trackerConfig.hpCost);

            // The boss branch announces after paying the cost, while the altar branch announced
            // before it. On a failed lookup this branch sends an empty string instead of the bare
            // key.
            if (!trackAltar)
            {
                double distance = player.Entity.Pos.XYZ.DistanceTo(targetPos);
                string distStr = ((int)Math.Round(distance)).ToString();
                string activatedMsg = LocalizationUtils.GetSafe(locPrefix + "-tracker-activated", distStr);
                if (string.IsNullOrWhiteSpace(activatedMsg) || activatedMsg.StartsWith(locPrefix + ":", StringComparison.Ordinal))
                    activatedMsg = "";
                SendAbilityDiscovery(sapi, player, activatedMsg);
            }

            if (trackAltar)
                StartAltarTrackerTrail(sapi, player, targetPos, trackerConfig, wantedEncounterIds, altarBlockCodes);
            else
                StartTrackerTrail(sapi, player, targetPos, trackerConfig, wantedEncounterIds);

            // The activation sound plays once at the player's entity, separately from the
            // per-pulse trail sound.
            if (!string.IsNullOrWhiteSpace(trackerConfig.activationSound))
                sapi.World.PlaySoundAt(new AssetLocation(trackerConfig.activationSound), player.Entity, null, false, 32f, 0.5f);
        }

        /// <summary>
        /// Skips the damage when current health is at or below hpCost + 0.5. With hpCost 4, a
        /// player at 4.5 HP pays nothing while one at 5 HP takes 4. Without a health behavior, the
        /// damage is always applied.
        /// </summary>
        private static void ApplyTrackerHpCost(IServerPlayer player, float hpCost)
        {
            if (player?.Entity == null) return;

            EntityBehaviorHealth healthBehavior = player.Entity.GetBehavior<EntityBehaviorHealth>();
            if (healthBehavior != null && healthBehavior.Health <= hpCost + 0.5f) return;

            player.Entity.ReceiveDamage(DamageHelper.CreateInternal(EnumDamageType.Injury, 0, 0f, true), hpCost);
        }

        /// <summary>
        /// Запускает цикл следа частиц к цели: при каждом обновлении заново ищет ближайшую цель
        /// и перерисовывает след к ней. Отменяет предыдущий цикл при повторном вызове.
        /// </summary>
        private static void StartTrackerTrail(ICoreServerAPI sapi, IServerPlayer player,
            Vec3d targetPos, EncounterTrackerConfig config, List<string> encounterIds = null)
        {
            string playerUid = player.PlayerUID;
            // Boss and altar loops share this per-player slot, so starting either kind cancels a
            // pending pulse of the other kind.
            if (_trackerTrailCallbacks.TryGetValue(playerUid, out string oldKey) && !string.IsNullOrEmpty(oldKey))
            {
                QuestDeferred.Cancel(oldKey);
                _trackerTrailCallbacks.Remove(playerUid);
            }

            // Starting at elapsed 0 makes the first pulse draw immediately.
            ScheduleTrackerTrailRefresh(sapi, player, targetPos, config, 0, encounterIds);
        }

        /// <summary>
        /// Запускает цикл следа частиц к алтарю: при каждом обновлении ищет ближайший алтарь
        /// и перерисовывает след. Отменяет предыдущий цикл при повторном вызове.
        /// </summary>
        private static void StartAltarTrackerTrail(ICoreServerAPI sapi, IServerPlayer player,
            Vec3d targetPos, EncounterTrackerConfig config, List<string> encounterIds,
            List<string> altarBlockCodes)
        {
            string playerUid = player.PlayerUID;
            if (_trackerTrailCallbacks.TryGetValue(playerUid, out string oldKey) && !string.IsNullOrEmpty(oldKey))
            {
                QuestDeferred.Cancel(oldKey);
                _trackerTrailCallbacks.Remove(playerUid);
            }

            ScheduleAltarTrackerTrailRefresh(sapi, player, targetPos, config, 0, encounterIds, altarBlockCodes);
        }

        /// <summary>
        /// Draws one pulse now, then schedules the next one trailRefreshIntervalSeconds later with
        /// elapsedSec advanced by that amount. With a duration of 30 and an interval of 5, pulses
        /// run at 0, 5, 10, 15, 20 and 25 seconds, and the call at 30 stops.
        /// </summary>
        private static void ScheduleTrackerTrailRefresh(ICoreServerAPI sapi, IServerPlayer player,
            Vec3d targetPos, EncounterTrackerConfig config, int elapsedSec, List<string> encounterIds = null)
        {
            if (elapsedSec >= config.trailDurationSeconds) return;
            if (player?.Entity == null) return;

            SpawnTrackerTrailParticles(sapi, player, targetPos, config);

            if (!string.IsNullOrWhiteSpace(config.trailSound))
                sapi.World.PlaySoundAt(new AssetLocation(config.trailSound), player.Entity, player, false, 16f, 0.3f);

            // The key is the same for every pulse of one player. Recording it lets
            // StartTrackerTrail cancel whichever pulse is pending.
            string cbKey = "tracker-trail-" + player.PlayerUID;
            _trackerTrailCallbacks[player.PlayerUID] = cbKey;

            QuestDeferred.Schedule(cbKey, () =>
            {
                // A dead or disconnected player ends the loop without rescheduling.
                if (player?.Entity == null || !player.Entity.Alive) return;
                if (player.ConnectionState != EnumClientState.Playing) return;

                var encounterSystem = sapi.ModLoader.GetModSystem<EncounterRunnerSystem>();
                if (encounterSystem == null) return;

                // Boss keys are resolved again on every pulse, so the trail can switch to a nearer
                // or newly available boss.
                List<string> effectiveKeys;
                if (encounterIds != null && encounterIds.Count > 0)
                {
                    effectiveKeys = new List<string>();
                    foreach (var encKey in encounterIds)
                        effectiveKeys.AddRange(EncounterTrackerHelper.GetBossKeysForEncounter(player, sapi, encounterSystem, encKey));
                }
                else
                {
                    effectiveKeys = EncounterTrackerHelper.GetActiveBossKeys(player, sapi, encounterSystem);
                }

                Vec3d newTarget = EncounterTrackerHelper.FindNearestBossPosition(
                    encounterSystem, player.Entity.Pos.XYZ, effectiveKeys);

                // Losing the target ends the trail before its duration runs out.
                if (newTarget == null) return;

                ScheduleTrackerTrailRefresh(sapi, player, newTarget, config,
                    elapsedSec + config.trailRefreshIntervalSeconds, encounterIds);
            }, config.trailRefreshIntervalSeconds * 1000);
        }

        /// <summary>
        /// Same pulse cycle as the boss trail, but it searches again for the nearest altar in the
        /// player's current dimension. It uses its own key prefix while sharing the same dictionary
        /// slot.
        /// </summary>
        private static void ScheduleAltarTrackerTrailRefresh(ICoreServerAPI sapi, IServerPlayer player,
            Vec3d targetPos, EncounterTrackerConfig config, int elapsedSec,
            List<string> encounterIds, List<string> altarBlockCodes)
        {
            if (elapsedSec >= config.trailDurationSeconds) return;
            if (player?.Entity == null) return;

            SpawnTrackerTrailParticles(sapi, player, targetPos, config);

            if (!string.IsNullOrWhiteSpace(config.trailSound))
                sapi.World.PlaySoundAt(new AssetLocation(config.trailSound), player.Entity, player, false, 16f, 0.3f);

            string cbKey = "tracker-altar-trail-" + player.PlayerUID;
            _trackerTrailCallbacks[player.PlayerUID] = cbKey;

            QuestDeferred.Schedule(cbKey, () =>
            {
                if (player?.Entity == null || !player.Entity.Alive) return;
                if (player.ConnectionState != EnumClientState.Playing) return;

                var encounterSystem = sapi.ModLoader.GetModSystem<EncounterRunnerSystem>();
                if (encounterSystem == null) return;

                int playerDim = player.Entity.Pos?.Dimension ?? 0;
                Vec3d newTarget = EncounterTrackerHelper.FindNearestAltarPosition(
                    player.Entity.Pos.XYZ, playerDim, encounterSystem, encounterIds, altarBlockCodes);

                if (newTarget == null) return;

                ScheduleAltarTrackerTrailRefresh(sapi, player, newTarget, config,
                    elapsedSec + config.trailRefreshIntervalSeconds, encounterIds, altarBlockCodes);
            }, config.trailRefreshIntervalSeconds * 1000);
        }

        /// <summary>
        /// Lookup order: the named definition's prefix, then the first definition with a non-blank
        /// prefix, then "". An empty prefix produces keys such as "-tracker-no-target".
        /// </summary>
        private static string ResolveEncounterLocPrefix(ICoreServerAPI sapi, EncounterRunnerSystem encounterSystem, string encounterId = null)
        {
            if (encounterSystem != null)
            {
                if (!string.IsNullOrWhiteSpace(encounterId))
                {
                    var def = encounterSystem.GetDefinition(encounterId);
                    if (def != null && !string.IsNullOrWhiteSpace(def.LocalizationPrefix)) return def.LocalizationPrefix;
                }

                foreach (var def in encounterSystem.GetDefinitions())
                {
                    if (def != null && !string.IsNullOrWhiteSpace(def.LocalizationPrefix))
                        return def.LocalizationPrefix;
                }
            }

            return "";
        }

        /// <summary>
        /// Uses the same order as the prefix lookup. Falls back to a default-constructed config
        /// when no definition carries one.
        /// </summary>
        private static EncounterTrackerConfig ResolveEncounterTrackerConfig(EncounterRunnerSystem encounterSystem, string encounterId = null)
        {
            if (!string.IsNullOrWhiteSpace(encounterId))
            {
                var def = encounterSystem.GetDefinition(encounterId);
                if (def?.tracker != null) return def.tracker;
            }

            foreach (var def in encounterSystem.GetDefinitions())
            {
                if (def?.tracker != null) return def.tracker;
            }

            return new EncounterTrackerConfig();
        }

        /// <summary>
        /// Copies field by field so the overrides below change only this activation's config and
        /// leave the definition's tracker object untouched.
        /// </summary>
        private static EncounterTrackerConfig BuildRuntimeConfig(EncounterTrackerConfig config, AbilityEffect effect)
        {
            if (config == null) return new EncounterTrackerConfig();

            var runtime = new EncounterTrackerConfig
            {
                hpCost = config.hpCost,
                cooldownMinutes = config.cooldownMinutes,
                trailDurationSeconds = config.trailDurationSeconds,
                trailRefreshIntervalSeconds = config.trailRefreshIntervalSeconds,
                trailVisibilityRange = config.trailVisibilityRange,
                particleColor = config.particleColor,
                particleColorSecondary = config.particleColorSecondary,
                activationSound = config.activationSound,
                trailSound = config.trailSound,
                requireActiveQuest = config.requireActiveQuest,
                requireSameDimension = config.requireSameDimension
            };

            if (effect == null) return runtime;

            // Zero or non-positive args mean "keep the configured value", so a packed color of 0
            // cannot be selected through the args.
            int color = effect.GetArg<int>("color", 0);
            int colorSecondary = effect.GetArg<int>("colorSecondary", 0);
            int trailDuration = effect.GetArg<int>("trailDuration", 0);
            float trailVisibilityRange = effect.GetArg<float>("trailVisibilityRange", 0);

            // Colors become "r,g,b,a" strings here and are turned back into packed ints by
            // ParseColor each time particles spawn.
            if (color != 0) runtime.particleColor = IntToRgba(color);
            if (colorSecondary != 0) runtime.particleColorSecondary = IntToRgba(colorSecondary);
            if (trailDuration > 0) runtime.trailDurationSeconds = trailDuration;
            if (trailVisibilityRange > 0f) runtime.trailVisibilityRange = trailVisibilityRange;

            return runtime;
        }

        /// <summary>
        /// Reads the int as packed alpha, red, green, blue from the high byte down. The bit pattern
        /// 0x80FF4020 gives "255,64,32,128".
        /// </summary>
        private static string IntToRgba(int color)
        {
            byte a = (byte)((color >> 24) & 0xFF);
            byte r = (byte)((color >> 16) & 0xFF);
            byte g = (byte)((color >> 8) & 0xFF);
            byte b = (byte)(color & 0xFF);
            return $"{r},{g},{b},{a}";
        }

        /// <summary>
        /// Direction and distance are horizontal only, so a target within one block horizontally
        /// draws nothing even if it is far above or below.
        /// </summary>
        private static void SpawnTrackerTrailParticles(ICoreServerAPI sapi, IServerPlayer player, Vec3d targetPos, EncounterTrackerConfig config)
        {
            Vec3d playerPos = player.Entity.Pos.XYZ;
            double dx = targetPos.X - playerPos.X;
            double dz = targetPos.Z - playerPos.Z;
            double dist = Math.Sqrt(dx * dx + dz * dz);
            if (dist < 1.0) return;

            // The trail is cut to the visibility range when one is set. Height rises along the
            // full line to the target, scaled by the visible fraction, so the trail keeps the true
            // slope.
            double visibilityRange = config.trailVisibilityRange > 0 ? Math.Min(dist, config.trailVisibilityRange) : dist;
            double dxNorm = dx / dist;
            double dzNorm = dz / dist;
            double dy = targetPos.Y - playerPos.Y;

            int colorPrimary = ParseColor(config.particleColor, Colors.DefaultParticle);
            int colorSecondary = ParseColor(config.particleColorSecondary, Colors.DefaultParticle);
            // About one segment per block, capped at 40. A target 100 blocks away with range 25
            // gives 25 segments one block apart. With no range it gives 40 segments 2.5 blocks
            // apart. Since t stops at (n-1)/n, the last segment falls short of the range end.
            int segmentCount = Math.Min(40, (int)visibilityRange);
            Random rand = sapi.World.Rand;

            for (int i = 0; i < segmentCount; i++)
            {
                double t = (double)i / segmentCount;
                double px = playerPos.X + dxNorm * t * visibilityRange;
                double pz = playerPos.Z + dzNorm * t * visibilityRange;
                // The 0.5 lift places the trail above foot level.
                double py = playerPos.Y + dy * t * (visibilityRange / dist) + 0.5;

                sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(1, 2)
                    .Color(colorPrimary)
                    .Position(new Vec3d(px - 0.25, py, pz - 0.25), new Vec3d(px + 0.25, py + 0.6, pz + 0.25))
                    .Velocity(new Vec3f(-0.05f, 0.02f, -0.05f), new Vec3f(0.05f, 0.12f, 0.05f))
                    .Life(1.2f)
                    .Gravity(0.04f)
                    .Size(0.35f, 0.15f)
                    .Quad()
                    .Build());

                // Offsets of up to ±0.15 blocks scatter the secondary sparks around the main puff.
                double jitterX = (rand.NextDouble() - 0.5) * 0.3;
                double jitterZ = (rand.NextDouble() - 0.5) * 0.3;

                // A count of 0 to 1 means a segment may get no secondary particle.
                sapi.World.SpawnParticles(new ParticleEffectBuilder()
                    .Count(0, 1)
                    .Color(colorSecondary)
                    .Position(new Vec3d(px + jitterX - 0.15, py + 0.2, pz + jitterZ - 0.15), new Vec3d(px + jitterX + 0.15, py + 0.6, pz + jitterZ + 0.15))
                    .Velocity(new Vec3f(-0.02f, 0.05f, -0.02f), new Vec3f(0.02f, 0.15f, 0.02f))
                    .Life(0.9f)
                    .Gravity(0.04f)
                    .Size(0.15f, 0.05f)
                    .Quad()
                    .Build());
            }
        }

        /// <summary>
        /// Expects "r,g,b" or "r,g,b,a". Components are parsed as ints, so surrounding spaces are
        /// accepted, and then cast to bytes, so 300 wraps to 44. Alpha defaults to 255 when it is
        /// missing or unparsable. Fewer than three parts or a non-numeric r, g or b returns the
        /// default.
        /// </summary>
        private static int ParseColor(string colorStr, int defaultColor)
        {
            if (string.IsNullOrWhiteSpace(colorStr)) return defaultColor;

            string[] parts = colorStr.Split(',');
            if (parts.Length >= 3 &&
                int.TryParse(parts[0], out int r) &&
                int.TryParse(parts[1], out int g) &&
                int.TryParse(parts[2], out int b))
            {
                int a = parts.Length >= 4 && int.TryParse(parts[3], out int aVal) ? aVal : 255;
                return ColorUtil.ToRgba((byte)a, (byte)r, (byte)g, (byte)b);
            }

            return defaultColor;
        }

        /// <summary>
        /// Sends the notification only to this player. It does nothing if the channel is not
        /// registered.
        /// </summary>
        private static void SendAbilityDiscovery(ICoreServerAPI sapi, IServerPlayer player, string langKey)
        {
            if (sapi == null || player == null) return;

            var channel = sapi.Network.GetChannel("brinevan");
            if (channel == null) return;

            channel.SendPacket(new ShowDiscoveryMessage { Notification = langKey }, player);
        }
    }
}
