/*
 * Implements three server chat command handlers for ambient encounters: a read-only status report,
 * a forced boss rotation, and a rescan of anchor blocks. Each handler looks up
 * EncounterRunnerSystem through the mod loader on every call and reads the encounter id from the
 * first parsed argument. It then fetches that encounter's orchestrator or anchor store from the
 * runner. Status only reads orchestrator, definition and store state and formats it into one text
 * block. Skip and reload change state; when they fail they log the exception under system/errors
 * and return its message instead of throwing. Reload scans a cube around each online player, with
 * a half-width from the second argument or 512 blocks by default.
 */
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Services;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest
{
    /// <summary>
    /// Slash commands for ambient encounter lifecycle inspection and testing.
    /// </summary>
    public class AmbientEncounterCommandHandler
    {
        /// <summary>
        /// Server API used to reach the mod loader, the world calendar and the block accessor; a
        /// null value makes every handler return the runner-missing error.
        /// </summary>
        private readonly ICoreServerAPI sapi;

        public AmbientEncounterCommandHandler(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        /// <summary>
        /// Fails early with an error when the runner, orchestrator or active boss is missing, so a
        /// report is only built while a boss is in rotation.
        /// </summary>
        public TextCommandResult HandleStatus(TextCommandCallingArgs args)
        {
            EncounterRunnerSystem runner = sapi?.ModLoader?.GetModSystem<EncounterRunnerSystem>();
            if (runner == null)
            {
                return TextCommandResult.Error("EncounterRunnerSystem not available.");
            }

            // ExtractEncounterId returns null when the first argument is missing or blank, and
            // that null is passed to the runner unchanged.
            string encounterId = ExtractEncounterId(args);
            AmbientEncounterOrchestrator orchestrator = runner.GetAmbientOrchestrator(encounterId);
            if (orchestrator == null)
            {
                return TextCommandResult.Error($"No ambient orchestrator for '{encounterId}'.");
            }

            EncounterDefinition definition = runner.GetDefinition(encounterId);
            EncounterModeConfig modeConfig = definition?.mode;

            AmbientBossEntry activeBoss = orchestrator.GetActiveBoss();
            if (activeBoss == null)
            {
                return TextCommandResult.Error("No active boss in rotation.");
            }

            double now = sapi.World.Calendar.TotalHours;
            double nextRotation = orchestrator.RotationSystem.GetNextRotationTime();
            // Clamps to zero so an overdue rotation shows 0.0h instead of a negative value; for
            // example, next at 130h and now at 106h gives 24.0h, shown as ~1.0d.
            double hoursUntilNext = nextRotation > now ? nextRotation - now : 0.0;
            double daysUntilNext = hoursUntilNext / 24.0;

            AmbientAnchorStore store = runner.GetAmbientAnchorStore();
            // A missing store is shown as zero anchors rather than an error, unlike in
            // HandleReload.
            int anchorCount = store?.GetPointCount(encounterId) ?? 0;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"=== Ambient Encounter: {encounterId} ===");

            string nameKey = definition?.nameKey;
            string displayName = LocalizationUtils.GetSafe(nameKey);
            // The Name line is skipped when the lookup gives blank text or returns the key
            // unchanged.
            if (!string.IsNullOrWhiteSpace(displayName) && displayName != nameKey)
            {
                sb.AppendLine($"Name: {displayName}");
            }

            // Falls back to bossKey when the entry has no nameKey.
            string bossName = LocalizationUtils.GetSafe(activeBoss.nameKey ?? activeBoss.bossKey);
            sb.AppendLine($"Active boss: {bossName} [{activeBoss.bossKey}]");
            sb.AppendLine($"  Quest: {activeBoss.questId}");
            sb.AppendLine($"  Entity: {activeBoss.GetEntityCode()}");

            // The checks run in priority order: a pending respawn time outranks the spawned flag,
            // which outranks the animation flag. WAITING is reported only when none of them apply.
            if (orchestrator.DeadUntilTotalHours > now)
            {
                sb.AppendLine($"  State: DEAD (respawn in {orchestrator.DeadUntilTotalHours - now:0.0}h)");
            }
            else if (orchestrator.IsSpawned)
            {
                sb.AppendLine($"  State: SPAWNED");
            }
            else if (orchestrator.IsSpawnAnimationPlaying)
            {
                sb.AppendLine($"  State: SPAWN ANIMATION PLAYING");
            }
            else
            {
                sb.AppendLine($"  State: WAITING (no player nearby)");
            }

            sb.AppendLine($"Rotation: {hoursUntilNext:0.0}h (~{daysUntilNext:0.0}d) until next boss");
            sb.AppendLine($"Anchors: {anchorCount}");

            if (modeConfig?.bosses != null && modeConfig.bosses.Count > 0)
            {
                sb.AppendLine($"Bosses ({modeConfig.bosses.Count}):");
                for (int i = 0; i < modeConfig.bosses.Count; i++)
                {
                    AmbientBossEntry entry = modeConfig.bosses[i];
                    string entryName = LocalizationUtils.GetSafe(entry.nameKey ?? entry.bossKey);
                    // Keys are compared ignoring case, so entries whose bossKey differs only by
                    // case would all be marked active.
                    bool isActive = string.Equals(entry.bossKey, activeBoss.bossKey, StringComparison.OrdinalIgnoreCase);
                    string marker = isActive ? " >>> " : "     ";
                    string activeTag = isActive ? " [ACTIVE]" : "";
                    sb.AppendLine($"{marker}{entryName} [{entry.bossKey}]{activeTag}");
                }
            }

            // This line is added only when the definition has a spawn animation that passes its
            // own IsValid check.
            if (definition?.spawnAnimation != null && definition.spawnAnimation.IsValid())
            {
                string unitSec = LocalizationUtils.GetSafeMatching("brinevan:unit-sec", "s");
                sb.AppendLine($"Spawn animation: {definition.spawnAnimation.durationSeconds:0.0}{unitSec}, trigger range {definition.spawnAnimation.triggerRange:0.0}, particles={definition.spawnAnimation.particleType ?? "none"}");
            }

            // TrimEnd removes the newline left by the last AppendLine.
            return TextCommandResult.Success(sb.ToString().TrimEnd());
        }

        /// <summary>
        /// Advances the rotation immediately with ForceRotate and reports the boss that becomes
        /// active.
        /// </summary>
        public TextCommandResult HandleSkip(TextCommandCallingArgs args)
        {
            EncounterRunnerSystem runner = sapi?.ModLoader?.GetModSystem<EncounterRunnerSystem>();
            if (runner == null)
            {
                return TextCommandResult.Error("EncounterRunnerSystem not available.");
            }

            string encounterId = ExtractEncounterId(args);
            AmbientEncounterOrchestrator orchestrator = runner.GetAmbientOrchestrator(encounterId);
            if (orchestrator == null)
            {
                return TextCommandResult.Error($"No ambient orchestrator for '{encounterId}'.");
            }

            try
            {
                orchestrator.ForceRotate();
                // The active boss is read after rotating, so the reply names the new boss rather
                // than the old one.
                AmbientBossEntry newBoss = orchestrator.GetActiveBoss();
                if (newBoss == null)
                {
                    return TextCommandResult.Error("Rotation advanced but no active boss found.");
                }
                return TextCommandResult.Success($"Ambient '{encounterId}' rotated to '{newBoss.bossKey}' (quest '{newBoss.questId}').");
            }
            catch (Exception ex)
            {
                QuestLog.Error(
                    "system/errors",
                    "[AmbientEncounterCommand] Skip failed for '{0}': {1}", encounterId, ex);
                return TextCommandResult.Error("Rotation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Wipes the registered anchors for an ambient encounter and
        /// re-registers them from anchor blocks currently loaded near
        /// the online players.
        /// </summary>
        public TextCommandResult HandleReload(TextCommandCallingArgs args)
        {
            EncounterRunnerSystem runner = sapi?.ModLoader?.GetModSystem<EncounterRunnerSystem>();
            if (runner == null)
            {
                return TextCommandResult.Error("EncounterRunnerSystem not available.");
            }

            string encounterId = ExtractEncounterId(args);
            // Half-width of the scan cube in blocks; 512 unless a positive int is given.
            int radius = ExtractRadius(args);

            AmbientAnchorStore store = runner.GetAmbientAnchorStore();
            if (store == null)
            {
                return TextCommandResult.Error("AmbientAnchorStore not available.");
            }

            int reregistered = 0;
            int chunksScanned = 0;

            IBlockAccessor blockAccessor = sapi.World?.BlockAccessor;
            if (blockAccessor == null)
            {
                return TextCommandResult.Error("World.BlockAccessor not available.");
            }

            try
            {
                // Wipe any stale anchor entries for this encounter first,
                // so a subsequent scan starts from a clean slate.
                store.UnregisterAll(encounterId);

                // Stepping by one chunk width visits each chunk along an axis once. For radius 512
                // that is 33 positions per axis, so up to 33×33×33 = 35,937 chunk lookups per
                // player.
                const int step = 32; // chunk size in blocks
                foreach (IServerPlayer plr in QuestOnlinePlayers.All)
                {
                    if (plr?.Entity == null)
                    {
                        continue;
                    }

                    EntityPos playerPos = plr.Entity.Pos;
                    // The casts truncate toward zero, which only shifts the sample grid and does
                    // not change which chunks are in range.
                    Vec3i baseBlockPos = new Vec3i((int)playerPos.X, (int)playerPos.Y, (int)playerPos.Z);

                    for (int x = baseBlockPos.X - radius; x <= baseBlockPos.X + radius; x += step)
                    {
                        for (int y = baseBlockPos.Y - radius; y <= baseBlockPos.Y + radius; y += step)
                        {
                            for (int z = baseBlockPos.Z - radius; z <= baseBlockPos.Z + radius; z += step)
                            {
                                // Chunks that are not loaded return null and are skipped, so only
                                // chunks in memory are searched.
                                IWorldChunk chunk = blockAccessor.GetChunkAtBlockPos(new BlockPos(x, y, z));
                                if (chunk == null)
                                {
                                    continue;
                                }

                                // The count is per visit, so a chunk inside the ranges of two
                                // players is counted once for each.
                                chunksScanned++;
                                foreach (BlockEntity blockEntity in chunk.BlockEntities.Values)
                                {
                                    // Skips every block entity that is not an encounter control
                                    // block in ambient mode bound to this encounter id (compared
                                    // ignoring case).
                                    if (!(blockEntity is BlockEntityEncounterControl ambientControl &&
                                          ambientControl.Mode is AmbientEncounterMode ambientMode) ||
                                        !string.Equals(
                                            ambientControl.EncounterId,
                                            encounterId,
                                            StringComparison.OrdinalIgnoreCase))
                                    {
                                        continue;
                                    }

                                    // Only registrations that the mode reports as successful are
                                    // counted.
                                    if (ambientMode.TryForceRegisterAnchorServerSide())
                                    {
                                        reregistered++;
                                    }
                                }
                            }
                        }
                    }
                }

                return TextCommandResult.Success(
                    $"Ambient '{encounterId}' anchors reloaded. " +
                    $"Scanned chunks: {chunksScanned}, re-registered: {reregistered}.");
            }
            catch (Exception ex)
            {
                QuestLog.Error(
                    "system/errors",
                    "[AmbientEncounterCommand] Reload failed for '{0}': {1}", encounterId, ex);
                return TextCommandResult.Error("Reload failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first parsed argument when it is a non-blank string. Otherwise it returns
        /// null, including when GetValue throws; the exception is passed to the log and not
        /// rethrown.
        /// </summary>
        private static string ExtractEncounterId(TextCommandCallingArgs args)
        {
            if (args?.Parsers != null && args.Parsers.Count > 0)
            {
                try
                {
                    object val = args.Parsers[0].GetValue();
                    string id = val as string;
                    if (id != null && !string.IsNullOrWhiteSpace(id))
                    {
                        return id;
                    }
                }
                catch (Exception ex)
                {
                    QuestLog.Swallow(ex, "bosses/boss-combat", "[AmbientEncounterCommandHandler]", null);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the second parsed argument when it is a positive int. A missing, non-int, zero
        /// or negative value, or one whose GetValue throws, falls back to 512.
        /// </summary>
        private static int ExtractRadius(TextCommandCallingArgs args)
        {
            if (args?.Parsers != null && args.Parsers.Count > 1)
            {
                try
                {
                    object val = args.Parsers[1].GetValue();
                    if (val is int radius && radius > 0)
                    {
                        return radius;
                    }
                }
                catch (Exception ex)
                {
                    QuestLog.Swallow(ex, "bosses/boss-combat", "[AmbientEncounterCommandHandler]", null);
                }
            }
            return 512;
        }
    }
}
