/*
 * Server-side quest action that lets a player spend health to locate the nearest active boss of
 * their tracked encounter, then draws a particle trail toward it. Execute resolves the encounter
 * definition and tracker config from the message's questId and runs its checks in order: cooldown,
 * active quest, health, target, dimension. Each failed check ends with a discovery notification.
 * On success it deducts health, stores a per-player cooldown in watched attributes, reports the
 * distance, plays a sound and starts a trail. The trail reschedules itself through QuestDeferred
 * under a per-player key until the configured duration runs out. ResetEncounterTrackerAction
 * clears the same cooldown attribute.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using ArcanumLib.Common;
using ArcanumLib.Data;
using ArcanumLib.Particles;
using VsQuest.Constants;
using VsQuest.Services;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest
{
    public class TrackEncounterAction : IQuestAction
    {
        /// <summary>
        /// This key must match the one in ResetEncounterTrackerAction. It stores the absolute
        /// in-game hour at which the cooldown ends, not a duration.
        /// </summary>
        private const string AttrCooldownUntilHours = "brinevan:encountertracker:cooldownUntilHours";

        public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string[] args)
        {
            if (sapi == null || player?.Entity == null) return;

            var encounterSystem = sapi.ModLoader.GetModSystem<EncounterRunnerSystem>(true);
            if (encounterSystem == null) return;

            // Resolve associated encounter from the active tracker quest's questId
            var questId = message?.questId;
            // A missing or blank questId leaves linkedDef null, which also disables the altar
            // fallback below.
            var linkedDef = !string.IsNullOrWhiteSpace(questId)
                ? encounterSystem.FindDefinitionByQuestId(questId)
                : null;

            // When linkedDef is null, the fallbacks look the same questId up again. The prefix can
            // then end up empty, giving keys such as "-tracker-cooldown". The config falls back to
            // the first definition that has a tracker, or to a default config.
            var locPrefix = linkedDef?.LocalizationPrefix ?? ResolveLocPrefix(encounterSystem, questId);
            var config = linkedDef?.tracker ?? ResolveTrackerConfig(encounterSystem, questId);

            // Game calendar hours, so the cooldown follows in-game time rather than real time.
            double currentHours = sapi.World.Calendar.TotalHours;

            // Check cooldown
            if (config.cooldownMinutes > 0)
            {
                double cooldownUntil = player.Entity.WatchedAttributes.GetDouble(AttrCooldownUntilHours, 0);
                if (cooldownUntil > currentHours)
                {
                    double remainHours = cooldownUntil - currentHours;
                    // Rounded up so a running cooldown never shows 0. For example, until 10.25 at
                    // 10.0 leaves 0.25 h, which is 15 min, and 0.01 h remaining becomes 0.6, which
                    // rounds up to 1.
                    int remainMin = (int)Math.Ceiling(remainHours * 60);
                    SendDiscoveryMessage(sapi, player, $"{locPrefix}-tracker-cooldown", remainMin.ToString());
                    return;
                }
            }

            // Check active quest
            var activeKeys = EncounterTrackerHelper.GetActiveBossKeys(player, sapi, encounterSystem);
            if (activeKeys.Count == 0)
            {
                SendDiscoveryMessage(sapi, player, $"{locPrefix}-tracker-no-quest");
                return;
            }

            // Check HP cost
            var healthBehavior = player.Entity.GetBehavior<EntityBehaviorHealth>();
            // Health must exceed hpCost by more than half a point, so the payment never drops the
            // player to zero. With hpCost 4, health 4.5 is refused and 4.6 passes. An entity
            // without a health behavior skips the check.
            if (healthBehavior != null && healthBehavior.Health <= config.hpCost + 0.5f)
            {
                SendDiscoveryMessage(sapi, player, $"{locPrefix}-tracker-no-hp");
                return;
            }

            // Find nearest boss position
            var targetPos = EncounterTrackerHelper.FindNearestBossPosition(
                encounterSystem, player.Entity.Pos.XYZ, activeKeys);

            // With no living boss found, the search falls back to the nearest altar of the linked
            // encounter in the player's dimension.
            if (targetPos == null && linkedDef != null)
            {
                int dim = player.Entity.Pos?.Dimension ?? 0;
                targetPos = EncounterTrackerHelper.FindNearestAltarPosition(
                    player.Entity.Pos.XYZ,
                    dim,
                    encounterSystem,
                    new List<string> { linkedDef.encounterId },
                    null);
            }

            if (targetPos == null)
            {
                SendDiscoveryMessage(sapi, player, $"{locPrefix}-tracker-no-target");
                return;
            }

            // Check same-dimension requirement
            if (config.requireSameDimension)
            {
                // Only the first alive tracked boss is compared, because of the break. If no
                // tracked boss is alive, for instance when the target is an altar, the check
                // passes.
                int playerDim = player.Entity.Pos?.Dimension ?? 0;
                foreach (var bossKey in activeKeys)
                {
                    var bossEntity = encounterSystem.EntityTracker?.GetTrackedEntity(bossKey);
                    if (bossEntity != null && bossEntity.Alive)
                    {
                        int bossDim = bossEntity.Pos?.Dimension ?? 0;
                        if (playerDim != bossDim)
                        {
                            SendDiscoveryMessage(sapi, player, $"{locPrefix}-tracker-different-dimension");
                            return;
                        }
                        break;
                    }
                }
            }

            // Deduct HP
            player.Entity.ReceiveDamage(
                DamageHelper.CreateInternal(EnumDamageType.Injury, 0, 0f, true),
                config.hpCost);

            // Set cooldown
            if (config.cooldownMinutes > 0)
            {
                // For example, 30 minutes at hour 100.0 stores 100.5. SetAndMarkDirty syncs the
                // watched attribute to clients.
                double cooldownHours = currentHours + (config.cooldownMinutes / 60.0);
                player.Entity.SetAndMarkDirty(AttrCooldownUntilHours, cooldownHours);
            }

            // Calculate distance and send success notification
            double distance = player.Entity.Pos.XYZ.DistanceTo(targetPos);
            // The full 3D distance, rounded to whole blocks. The trail below uses only the
            // horizontal direction.
            string distStr = ((int)Math.Round(distance)).ToString();
            SendDiscoveryMessage(sapi, player, $"{locPrefix}-tracker-activated", distStr);

            // Play activation sound
            if (!string.IsNullOrWhiteSpace(config.activationSound))
                sapi.World.PlaySoundAt(new AssetLocation(config.activationSound), player.Entity, null, false, 32, 0.5f);

            // Start trail visualization (distance-limited, refreshes direction as player moves)
            var playerUid = player.PlayerUID;
            // Stops a trail still running from an earlier activation, so repeated use never runs
            // two refresh chains for one player.
            QuestDeferred.Cancel("track-encounter-trail-" + playerUid);

            // An elapsed time of 0 starts the chain.
            ScheduleTrailRefresh(sapi, player, encounterSystem, targetPos, 0, config, locPrefix);
        }

        private static string ResolveLocPrefix(EncounterRunnerSystem encounterSystem, string questId)
        {
            if (!string.IsNullOrWhiteSpace(questId))
            {
                var def = encounterSystem.FindDefinitionByQuestId(questId);
                if (def != null && !string.IsNullOrWhiteSpace(def.LocalizationPrefix))
                    return def.LocalizationPrefix;
            }
            // Returns an empty string when the quest has no definition or the definition has no
            // prefix.
            return "";
        }

        private static EncounterTrackerConfig ResolveTrackerConfig(
            EncounterRunnerSystem encounterSystem, string questId)
        {
            if (!string.IsNullOrWhiteSpace(questId))
            {
                var def = encounterSystem.FindDefinitionByQuestId(questId);
                if (def?.tracker != null) return def.tracker;
            }
            // Without a matching definition, the first definition in GetDefinitions order that has
            // a tracker is used. A fresh EncounterTrackerConfig is used only when none has one.
            foreach (var def in encounterSystem.GetDefinitions())
                if (def?.tracker != null) return def.tracker;
            return new EncounterTrackerConfig();
        }

        private void SendDiscoveryMessage(
            ICoreServerAPI sapi, IServerPlayer player, string notification, string arg = null)
        {
            var msg = new ShowDiscoveryMessage { Notification = notification };
            if (arg != null) msg.Args = new[] { arg };
            // The notification key and its single optional argument travel over the mod's network
            // channel to that player only.
            sapi.Network.GetChannel("brinevan")
                .SendPacket(msg, player);
        }

        private void ScheduleTrailRefresh(
            ICoreServerAPI sapi,
            IServerPlayer player,
            EncounterRunnerSystem encounterSystem,
            Vec3d targetPos,
            int elapsedSec,
            EncounterTrackerConfig config,
            string locPrefix)
        {
            // The chain ends once the elapsed time reaches the duration. With a 30 s duration and
            // a 5 s interval, bursts run at 0, 5, 10, 15, 20 and 25 seconds.
            if (elapsedSec >= config.trailDurationSeconds) return;
            if (player?.Entity == null) return;

            // The burst and sound happen before scheduling, so the first one shows immediately.
            SpawnTrailParticles(sapi, player, targetPos, config);

            if (!string.IsNullOrWhiteSpace(config.trailSound))
                sapi.World.PlaySoundAt(new AssetLocation(config.trailSound), player.Entity, player, false, 16, 0.3f);

            string playerUid = player.PlayerUID;
            // The key matches the one cancelled in Execute. Each callback checks again that the
            // player is alive and connected, then looks up the nearest boss afresh. If none is
            // found, including when the first target was an altar, the chain stops. The delay is
            // in milliseconds.
            QuestDeferred.Schedule("track-encounter-trail-" + playerUid, () =>
            {
                if (player?.Entity == null || !player.Entity.Alive) return;
                if (player.ConnectionState != EnumClientState.Playing) return;

                var activeKeys = EncounterTrackerHelper.GetActiveBossKeys(player, sapi, encounterSystem);
                var freshTarget = EncounterTrackerHelper.FindNearestBossPosition(
                    encounterSystem, player.Entity.Pos.XYZ, activeKeys);

                if (freshTarget == null) return;

                ScheduleTrailRefresh(sapi, player, encounterSystem, freshTarget,
                    elapsedSec + config.trailRefreshIntervalSeconds, config, locPrefix);
            }, config.trailRefreshIntervalSeconds * 1000);
        }

        private static void SpawnTrailParticles(
            ICoreServerAPI sapi, IServerPlayer player, Vec3d targetPos, EncounterTrackerConfig config)
        {
            var playerPos = player.Entity.Pos.XYZ;
            double dx = targetPos.X - playerPos.X;
            double dz = targetPos.Z - playerPos.Z;
            double dist = Math.Sqrt(dx * dx + dz * dz);
            // A target within one block horizontally gets no trail.
            if (dist < 1) return;

            double nx = dx / dist, nz = dz / dist;
            // The trail length is capped by the visibility range. With range 20, a boss 55 blocks
            // away gives 20 steps, and one 7.8 away gives 7 steps.
            double span = Math.Min(config.trailVisibilityRange, dist);

            int mainColor = ParseColor(config.particleColor);
            int secondaryColor = ParseColor(config.particleColorSecondary);

            // One burst per block along the horizontal unit direction, at 1.5 above the player's
            // feet, drifting toward the target.
            for (int step = 1; step <= (int)span; step++)
            {
                double px = playerPos.X + nx * step;
                double py = playerPos.Y + 1.5;
                double pz = playerPos.Z + nz * step;
                double jitter = 0.3;

                sapi.World.SpawnParticles(
                    new ParticleEffectBuilder()
                        .Count(3, 6)
                        .Color(mainColor)
                        .Position(new Vec3d(px - jitter, py - jitter, pz - jitter),
                                  new Vec3d(px + jitter, py + jitter, pz + jitter))
                        .Velocity(
                            new Vec3f((float)nx * 0.08f, 0.08f, (float)nz * 0.08f),
                            new Vec3f((float)nx * 0.2f, 0.3f, (float)nz * 0.2f))
                        .Life(3f)
                        .Gravity(-0.01f)
                        .Size(0.35f, 0.55f)
                        .Build());

                // Every second step adds smaller secondary particles rising straight up.
                if (step % 2 == 0)
                {
                    sapi.World.SpawnParticles(
                        new ParticleEffectBuilder()
                            .Count(1, 3)
                            .Color(secondaryColor)
                            .Position(new Vec3d(px - 0.15, py + 0.2, pz - 0.15),
                                      new Vec3d(px + 0.15, py + 0.5, pz + 0.15))
                            .Velocity(new Vec3f(0, 0.1f, 0),
                                      new Vec3f(0, 0.25f, 0))
                            .Life(2.5f)
                            .Gravity(-0.02f)
                            .Size(0.15f, 0.25f)
                            .Build());
                }
            }
        }

        private static int ParseColor(string rgba)
        {
            // The value is read as "r,g,b" or "r,g,b,a". Fewer than three parts or any non-numeric
            // colour part returns the default tracker colour.
            if (string.IsNullOrWhiteSpace(rgba)) return Colors.DefaultTracker;
            var parts = rgba.Split(',');
            if (parts.Length >= 3 &&
                int.TryParse(parts[0], out int r) &&
                int.TryParse(parts[1], out int g) &&
                int.TryParse(parts[2], out int b))
            {
                // A missing or non-numeric alpha becomes 230, so "255,128,0" gives alpha 230.
                int a = parts.Length >= 4 && int.TryParse(parts[3], out int aVal) ? aVal : 230;
                return ColorUtil.ToRgba(a, r, g, b);
            }
            return Colors.DefaultTracker;
        }
    }

    /// <summary>
    /// Sets the cooldown end to hour 0, which is never later than the current time, so the next
    /// tracker use skips the cooldown check.
    /// </summary>
    public class ResetEncounterTrackerAction : IQuestAction
    {
        private const string AttrCooldownUntilHours = "brinevan:encountertracker:cooldownUntilHours";

        public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string[] args)
        {
            if (sapi == null || player?.Entity?.WatchedAttributes == null) return;
            player.Entity.SetAndMarkDirty(AttrCooldownUntilHours, 0.0);
        }
    }
}
