/*
 * Server-side helpers for filling HUD snapshots and deciding who sees them. Boss helpers turn an
 * entity into a health percent, a display key and a show flag, with dead or missing bosses
 * reported as hidden. BuildSilentSnapshot makes a placeholder snapshot whose boss-name slot
 * carries a localization key chosen by a fallback chain. The range helpers decide whether a player
 * belongs to an encounter: a land claim at the anchor makes claim membership decide, and otherwise
 * a plain distance check decides.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Common;
using ArcanumLib.Geometry;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Systems.Combat;

namespace VsQuest.Systems.EncounterEngine;

public static class EncounterHudSnapshotBuilder
{
    public static float GetBossHealthPercent(Entity? boss)
    {
        // Null and dead bosses both report 0, so the HUD cannot tell them apart by percent alone.
        if (boss == null || !boss.Alive) return 0f;
        return boss.GetHealthPercent();
    }

    public static (float HealthPercent, string? Name, bool Show) GetBossSnapshot(Entity? boss)
    {
        if (boss == null || !boss.Alive) return (0f, null, false);
        return (GetBossHealthPercent(boss), GetBossNameForHud(boss), true);
    }

    public static string? GetBossNameForHud(Entity? boss)
    {
        if (boss == null) return null;
        string? entityCode = boss.Code?.ToString();
        if (string.IsNullOrWhiteSpace(entityCode)) return boss.GetName();
        // With a code the name becomes "mob:" plus the code instead of the entity name, which is
        // used only when the code is blank.
        return "mob:" + entityCode;
    }

    public static EncounterHudSnapshot BuildSilentSnapshot(
        string? encounterId,
        string localizationPrefix,
        string? tierLabelKey = null,
        string? textKey = null,
        string? fallbackKey = null)
    {
        string prefix = localizationPrefix ?? "";
        // Example: no textKey and prefix "abc" first tries "abc-hud-no-quest". If that has no
        // text, the configured fallback or the built-in encounter-hud-no-quest key is tried, then
        // the prefix key again, then the built-in key, and finally the empty string.
        string defaultNoQuestKey = !string.IsNullOrWhiteSpace(textKey) ? textKey : prefix + "-hud-no-quest";
        string? resolvedNoQuestText = HasHudText(defaultNoQuestKey) ? defaultNoQuestKey : null;
        if (resolvedNoQuestText == null)
        {
            string configuredFallback = !string.IsNullOrWhiteSpace(fallbackKey)
                ? fallbackKey
                : "brinevan:encounter-hud-no-quest";
            resolvedNoQuestText = HasHudText(configuredFallback)
                ? configuredFallback
                : HasHudText(prefix + "-hud-no-quest") ? prefix + "-hud-no-quest"
                : HasHudText("brinevan:encounter-hud-no-quest")
                    ? "brinevan:encounter-hud-no-quest"
                    : "";
        }

        // Status 5 with a single participant of one; the resolved text key rides in bossName with
        // no boss wave and 0 health.
        return new EncounterHudSnapshot
        {
            encounterId = encounterId,
            status = 5,
            passive = false,
            elapsedMs = 0,
            difficultyId = tierLabelKey,
            bossName = resolvedNoQuestText,
            bossHealthPercent = 0f,
            bossWave = false,
            aliveParticipants = 1,
            totalParticipants = 1,
            challenges = new List<ChallengeEntry>()
        };
    }

    private static bool HasHudText(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return false;
        string value = LocalizationUtils.GetSafe(key);
        // A lookup that comes back equal to the key, ignoring case, counts as no text, as does a
        // blank result.
        return !string.IsNullOrWhiteSpace(value) && !string.Equals(value, key, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsPlayerInRange(IServerPlayer? player, Vec3d? position, float range)
    {
        if (player?.Entity == null || position == null) return false;
        if (range <= 0f) return false;

        return player.Entity.IsWithinRange(position, range);
    }

    public static bool IsPositionInRange(double x, double y, double z, int dim, BlockPos? anchorPos, float range)
    {
        if (anchorPos == null || range <= 0f) return false;
        if (anchorPos.dimension != dim) return false;

        // The anchor is measured from the block's center, and positions in another dimension never
        // count as in range.
        var anchorVec = new Vec3d(anchorPos.X + 0.5, anchorPos.Y + 0.5, anchorPos.Z + 0.5);
        var eventVec = new Vec3d(x, y, z);

        return eventVec.IsWithinRange(anchorVec, range);
    }

    public static bool HasLandClaim(IWorldAccessor world, BlockPos? pos)
    {
        if (world?.Claims == null || pos == null) return false;

        var landClaims = world.Claims.Get(pos);
        return landClaims != null && landClaims.Length > 0;
    }

    public static bool IsPlayerInSameLandClaim(IServerPlayer? player, IWorldAccessor world, BlockPos? anchorPos)
    {
        if (player?.Entity?.Pos == null || world?.Claims == null || anchorPos == null) return false;

        var anchorClaims = world.Claims.Get(anchorPos);
        if (anchorClaims == null || anchorClaims.Length == 0) return false;

        var playerClaims = world.Claims.Get(player.Entity.Pos.AsBlockPos);
        if (playerClaims == null || playerClaims.Length == 0) return false;

        for (int i = 0; i < anchorClaims.Length; i++)
        {
            var ownerClaim = anchorClaims[i];
            if (ownerClaim == null) continue;

            // Claims are matched by Description, or by LastKnownOwnerName when Description is
            // null; anchor claims with a blank key are skipped, and any case-insensitive match
            // between an anchor claim and a player claim is enough.
            string? ownerKey = ownerClaim.Description ?? ownerClaim.LastKnownOwnerName;
            if (string.IsNullOrWhiteSpace(ownerKey)) continue;

            for (int j = 0; j < playerClaims.Length; j++)
            {
                var playerClaim = playerClaims[j];
                if (playerClaim == null) continue;

                string? playerKey = playerClaim.Description ?? playerClaim.LastKnownOwnerName;
                if (string.Equals(ownerKey, playerKey, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        return false;
    }

    public static bool IsPlayerInEncounterRange(IServerPlayer? player, IWorldAccessor world, BlockPos? anchorPos, Vec3d? position, float range)
    {
        // A null anchorPos rejects the player even when position and range alone would have
        // passed.
        if (player?.Entity?.Pos == null || anchorPos == null) return false;

        // A claimed anchor makes distance irrelevant: the player must stand in a matching claim,
        // however close they are. Without a claim, distance is measured from position, not from
        // anchorPos.
        if (HasLandClaim(world, anchorPos))
            return IsPlayerInSameLandClaim(player, world, anchorPos);

        return IsPlayerInRange(player, position, range);
    }
}
