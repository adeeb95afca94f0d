/*
 * Writes encounter attributes onto a newly spawned boss entity: the kill-action target and tier, a
 * leash anchor and ranges, the spawn time, the summoner's identity, the regen grace and,
 * optionally, per-tier stats. Configure is the single entry point and returns early when the
 * entity or config is null. It calls ApplyTierStats only when stats are requested, the tier is
 * positive and a boss entry is given. Both methods use the config's watched-attribute prefix,
 * which defaults to "brinevan:ambient" when null.
 */
using System;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace VsQuest.Systems.EncounterEngine;

public static class BossEntityConfigurator
{
    public static void Configure(
        Entity entity,
        EncounterModeConfig cfg,
        AmbientBossEntry? boss,
        double nowHours,
        int spawnTier = 0,
        string? playerUid = null,
        string? questId = null,
        BlockPos? anchorPos = null,
        float leashRange = 0f,
        float outOfCombatLeashRange = 0f,
        long regenGraceMs = 0,
        bool setPositionBeforeFalling = false,
        bool applyTierStats = false
    )
    {
        if (entity == null || cfg == null)
            return;

        string prefix = cfg.watchedAttributePrefix ?? "brinevan:ambient";

        EncounterAttrWriter.SetKillActionTargetId(entity, boss?.bossKey);
        // A spawnTier of 0, the default, means the boss has no tier, so the tier, summoner and
        // tier-stat writes below are all skipped.
        if (spawnTier > 0)
            EncounterAttrWriter.SetKillActionSpawnTier(entity, spawnTier);

        // Leash ranges are written only together with an anchor, and ranges of 0 or less are not
        // written.
        if (anchorPos != null)
        {
            EncounterAttrWriter.SetSpawnerAnchor(entity, anchorPos);
            if (leashRange > 0f)
                EncounterAttrWriter.SetLeashRange(entity, leashRange);
            if (outOfCombatLeashRange > 0f)
                EncounterAttrWriter.SetOutOfCombatLeashRange(entity, outOfCombatLeashRange);
        }

        // The spawn-time writer gets the prefix only for tiered spawns; with spawnTier 0 it
        // receives null.
        string? modifierPrefixForSpawnTier = spawnTier > 0 ? prefix : null;
        EncounterAttrWriter.SetSpawnTimeHours(entity, nowHours, modifierPrefixForSpawnTier);

        if (spawnTier > 0)
        {
            EncounterAttrWriter.SetSpawnTier(entity, spawnTier, prefix);
            if (!string.IsNullOrWhiteSpace(playerUid))
                EncounterAttrWriter.SetSummoningPlayerUid(entity, playerUid!, prefix);
            if (!string.IsNullOrWhiteSpace(questId))
                EncounterAttrWriter.SetSummoningQuestId(entity, questId!, prefix);
        }

        if (regenGraceMs > 0)
            EncounterAttrWriter.SetRegenGraceMs(entity, regenGraceMs);

        // Copies the current position into PositionBeforeFalling, but only when that vector
        // exists.
        if (setPositionBeforeFalling)
            entity.PositionBeforeFalling?.Set(entity.Pos.X, entity.Pos.Y, entity.Pos.Z);

        if (applyTierStats && spawnTier > 0 && boss != null)
            ApplyTierStats(entity, boss, spawnTier, cfg);
    }

    private static void ApplyTierStats(Entity entity, AmbientBossEntry boss, int spawnTier, EncounterModeConfig cfg)
    {
        // When GetTierData returns null, the entity gets no tier stats at all, and the texture
        // index is not set either.
        var tierData = boss.GetTierData(spawnTier);
        if (tierData == null)
            return;

        // Maps the tier to a texture index: tier 1 gives 0, tier 2 gives 1, and tier 3 or higher
        // gives 2.
        entity.WatchedAttributes.SetInt("textureIndex", Math.Clamp(spawnTier - 1, 0, 2));
        entity.WatchedAttributes.MarkPathDirty("textureIndex");

        string prefix = cfg.watchedAttributePrefix ?? "brinevan:ambient";

        if (tierData.maxHealth > 0)
        {
            // Sets max, base max and current health to the same value, so the boss spawns at full
            // health; this is skipped when maxHealth is 0 or less.
            var healthTree = entity.WatchedAttributes.GetOrAddTreeAttribute("health");
            healthTree.SetFloat("maxhealth", tierData.maxHealth);
            healthTree.SetFloat("basemaxhealth", tierData.maxHealth);
            healthTree.SetFloat("currenthealth", tierData.maxHealth);
            entity.WatchedAttributes.MarkPathDirty("health");
        }

        EncounterAttrWriter.SetDamageMult(entity, tierData.damageMult, prefix);

        // Speed is changed only when the multiplier differs from 1 by more than 0.001. The
        // walkspeed stat gets the difference, so a multiplier of 1.2 adds 0.2 under the
        // "ambienttier" key.
        if (Math.Abs(tierData.speedMult - 1.0f) > 0.001f)
        {
            EncounterAttrWriter.SetSpeedMult(entity, tierData.speedMult, prefix);
            var walkDelta = tierData.speedMult - 1.0f;
            if (Math.Abs(walkDelta) > 0.001f)
                entity.Stats?.Set("walkspeed", "ambienttier", walkDelta);
        }

        EncounterAttrWriter.SetEnrageTimerSeconds(entity, tierData.enrageTimerSeconds, prefix);
        // A value of 0 or less falls back to a tier default. For example, tier 2 without a value
        // gets 1.15 enrage damage, and its enrage speed then defaults to min(1.15, 1.15) = 1.15.
        // Tier 3 gets 1.20 damage but speed capped at 1.15.
        var enrageDamage = tierData.enrageDamageMult > 0
            ? tierData.enrageDamageMult
            : spawnTier switch { 1 => 1.10f, 2 => 1.15f, _ => 1.20f };
        EncounterAttrWriter.SetEnrageDamageMult(entity, enrageDamage, prefix);
        var enrageSpeed = tierData.enrageSpeedMult > 0
            ? tierData.enrageSpeedMult
            : Math.Min(enrageDamage, 1.15f);
        EncounterAttrWriter.SetEnrageSpeedMult(entity, enrageSpeed, prefix);
        var abilityDmg = tierData.abilityDamageMult > 0
            ? tierData.abilityDamageMult
            : spawnTier switch { 1 => 1.0f, 2 => 1.2f, 3 => 1.4f, _ => 1.0f };
        EncounterAttrWriter.SetAbilityDamageMult(entity, abilityDmg, prefix);
        var cooldownMult = tierData.abilityCooldownMult > 0
            ? tierData.abilityCooldownMult
            : spawnTier switch { 1 => 1.0f, 2 => 0.8f, 3 => 0.65f, _ => 1.0f };
        EncounterAttrWriter.SetAbilityCooldownMult(entity, cooldownMult, prefix);
        // The test uses >= 0, so an explicit 0 is kept; only negative values fall back, for
        // example to 0.60 at tier 3.
        var suppression = tierData.potionSuppressionPercent >= 0f
            ? tierData.potionSuppressionPercent
            : spawnTier switch { 1 => 0.30f, 2 => 0.45f, 3 => 0.60f, _ => 0.30f };
        EncounterAttrWriter.SetPotionSuppressionPercent(entity, suppression, prefix);
        // Silence duration is written only when it is positive, and it has no tier default.
        if (tierData.silenceDurationMult > 0)
            EncounterAttrWriter.SetSilenceDurationMult(entity, tierData.silenceDurationMult, prefix);
    }
}
