using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using VsQuest.Systems.Reputation;

namespace VsQuest.Systems.EncounterEngine;

/// <summary>
/// Typed config for the encounter engine's boss encounters.
/// </summary>
public class EncounterModeConfig : VsQuest.Systems.Combat.IChallengeConfigProvider, EncounterEngine.Combat.IEncounterProgressionConfig
{
    public List<AmbientBossEntry>? bosses;
    public AmbientTierSetDefinition? tierSet;
    public string? tierSetAsset;
    public AmbientChallengeSetDefinition? challengeSet;
    public string? challengeSetAsset;
    public AmbientRewardTableDefinition? rewardTable;
    public string? rewardTableAsset;
    public AmbientProgressionDefinition? progression;
    public string? progressionAsset;
    public bool arenaEnabled;

    public double rotationDays = 7.0;
    public bool resetCooldownOnServerRestart = false;
    public float activationRange = 160f;
    public double respawnInGameHours = 24.0;
    public double softResetIdleHours = 1.0;
    public double softResetAntiSpamHours = 0.25;
    public double relocateIntervalHours = 0.0;
    public double noRelocateAfterDamageMinutes = 10.0;
    public double rotationPostponeAfterDamageHours = 0.25;
    public string localizationPrefix = "";
    public string spawnMode = "proximity";
    public float summonActivationRange = 4f;

    /// <summary>
    /// Anchor cooldown in in-game days. If tier-specific value not found in
    /// <see cref="anchorCooldownDaysPerTier"/>, falls back to this property.
    /// </summary>
    public double anchorCooldownDays = 1.0;

    /// <summary>
    /// Per-tier anchor cooldown overrides (tier 1, 2, 3...).
    /// Falls back to <see cref="anchorCooldownDays"/> if a tier isn't listed.
    /// </summary>
    public Dictionary<int, double> anchorCooldownDaysPerTier = new();

    public EncounterArenaAnchorConfig arenaAnchor = new EncounterArenaAnchorConfig();
    public int activeBossCount = 1;
    public bool rerollOnRotation = true;
    public bool showFailureReasons = true;
    public double modifierIntervalDays = 0.0;
    public string watchedAttributePrefix = "brinevan:ambient";
    /// <summary>
    /// Lang key for the solo-violation failure message.
    /// </summary>
    public string soloViolationLangKey = "";
    public string? legacyReputationKey = "";

    public float soloDamageSharePercent = 100f;

    public bool soloIgnoreNonPlayerDamage = true;

    public double disconnectedPlayerDamageTimeoutMinutes = 10.0;

    public int armorScanIntervalMs = 1000;

    public List<RankDefinition> ranks = new();
    public bool keepInventory = true;

    public List<AmbientTriggerActionDefinition> triggerActions = new();

    /// <summary>
    /// Per-tier override for how many Random Challenges the boss rolls each
    /// cycle. Key is the boss tier. Falls back to
    /// <see cref="rolledChallengeCount"/> when the specific tier is missing.
    /// </summary>
    public Dictionary<int, int>? rolledChallengeCountPerTier;

    public int bossRegenGraceMs = 0;
    public int rolledChallengeCount = 3;

    /// <summary>
    /// Base quest reward amount per variant.
    /// </summary>
    public Dictionary<int, int>? baseRewards;

    /// <summary>
    /// Challenge quest reward amount per variant.
    /// </summary>
    public Dictionary<int, int>? challengeRewards;

    /// <summary>
    /// Legacy standing reward amount per variant. Falls back to base rewards when unset.
    /// </summary>
    public Dictionary<int, int>? reputationRewards;

    public string rotationNotificationId = "";


    public bool deathEffectEnabled = false;
    public string deathEffectType = "themed";
    public float deathEffectRadius = 3f;
    public int deathDespawnDelayMs = 2000;
    public string deathEffectSound = "game:sounds/effect/translocate-breakdimension";
    public string summonCompleteSound = "game:sounds/effect/translocate-breakdimension";
    public string summonCompleteSoundTier2Plus = "game:sounds/weather/lightning-verynear";
    public float summonCompleteSoundRange = 48f;

    /// <summary>
    /// Valid when at least one boss entry exists or the arena anchor is enabled; a single null or
    /// invalid boss entry invalidates the whole config.
    /// </summary>
    public bool IsValid() {
        bool hasLegacyBoss = bosses != null && bosses.Count > 0;
        bool hasArenaAnchor = arenaAnchor is { enabled: true };
        if (!hasLegacyBoss && !hasArenaAnchor) return false;
        
        if (hasLegacyBoss)
        {
            foreach (var boss in bosses!)
            {
                if (boss == null || !boss.IsValid()) return false;
            }
        }
        
        return true;
    }

    /// <summary>
    /// Returns the respawn/expiry duration in in-game hours for a specific boss.
    /// If the boss has a per-boss override (respawnInGameHours &gt; 0),
    /// that value is used; otherwise falls back to the global setting.
    /// </summary>
    public double GetRespawnHours(AmbientBossEntry? boss)
    {
        // A per-boss value only wins when strictly positive; 0, the field's likely unset value,
        // defers to the scope setting.
        if (boss is { respawnInGameHours: > 0 })
            return boss.respawnInGameHours;
        // Zero or negative means unset at both levels, so a config that sets the global to 0 still
        // gets the 24-hour default rather than an instant respawn.
        return respawnInGameHours > 0 ? respawnInGameHours : 24.0;
    }

    /// <summary>
    /// Returns the activation range for a specific boss.
    /// Per-boss override (Boss.activationRange &gt; 0) wins over scope-level.
    /// </summary>
    public float GetActivationRange(AmbientBossEntry? boss)
    {
        if (boss is { activationRange: > 0 })
            return boss.activationRange;
        // Same fallback rule as respawn: a non-positive scope range is treated as unset and
        // becomes 160 blocks.
        return activationRange > 0 ? activationRange : 160f;
    }

    /// <summary>
    /// Returns in-game hours between one boss's position relocations. Boss-level
    /// override wins over scope-level.
    /// </summary>
    public double GetRelocateIntervalHours(AmbientBossEntry? boss)
    {
        if (boss is { relocateIntervalHours: > 0 })
            return boss.relocateIntervalHours;
        // Unlike respawn and activation range, no default is forced here, so the scope value of 0
        // passes through unchanged to the caller.
        return relocateIntervalHours;
    }

    /// <summary>Hours since last player damage before a boss may relocate.</summary>
    public double GetNoRelocateAfterDamageHours()
    {
        // Converts minutes to hours; a non-positive setting falls back to 10 minutes, i.e. 10 / 60
        // ≈ 0.167 hours, so relocation after damage can never be fully disabled this way.
        return noRelocateAfterDamageMinutes > 0 ? noRelocateAfterDamageMinutes / 60.0 : (10.0 / 60.0);
    }

    /// <summary>
    /// Tier-aware rolled-challenge count. Falls back to the scalar
    /// <see cref="rolledChallengeCount"/> when the tier has no override.
    /// </summary>
    public int GetRolledChallengeCount(int tier)
    {
        // A tier listed with 0 returns 0, it does not fall back to the scalar.
        if (rolledChallengeCountPerTier != null &&
            rolledChallengeCountPerTier.TryGetValue(tier, out var perTier))
            return perTier;
        return rolledChallengeCount;
    }

    /// <summary>
    /// Tier-aware anchor cooldown in days. Prioritizes per-tier config,
    /// falls back to the scalar property.
    /// </summary>
    public double GetAnchorCooldownDays(int tier)
    {
        // The field is initialised but public, so a deserialised null map is tolerated and yields
        // the scalar.
        if (anchorCooldownDaysPerTier != null &&
            anchorCooldownDaysPerTier.TryGetValue(tier, out var perTier))
            return perTier;
        return anchorCooldownDays;
    }

    public float[] GetBaseChances(int caseTier)
    {
        // A loaded progression definition fully replaces these built-in tables, including for
        // unknown tiers.
        if (progression != null) return progression.GetBaseChances(caseTier);
        // Four weights per tier, each row summing to 100 (e.g. tier 3: 33 + 40 + 20 + 7); unknown
        // tiers reuse the tier-1 row.
        return caseTier switch
        {
            1 => new float[] { 50f, 30f, 15f, 5f },
            2 => new float[] { 42f, 35f, 18f, 5f },
            3 => new float[] { 33f, 40f, 20f, 7f },
            4 => new float[] { 20f, 35f, 30f, 15f },
            _ => new float[] { 50f, 30f, 15f, 5f },
        };
    }

    /// <summary>
    /// Lookup order is the exact variant, then variant 1, then 20; for example with only {1: 30}
    /// configured, variant 3 yields 30.
    /// </summary>
    public int GetBaseReward(int variant) =>
        baseRewards != null && baseRewards.TryGetValue(variant, out var v) ? v :
        (baseRewards != null && baseRewards.TryGetValue(1, out var v1) ? v1 : 20);

    /// <summary>
    /// Same chain as base rewards, ending at 12.
    /// </summary>
    public int GetChallengeReward(int variant) =>
        challengeRewards != null && challengeRewards.TryGetValue(variant, out var v) ? v :
        (challengeRewards != null && challengeRewards.TryGetValue(1, out var v1) ? v1 : 12);

    public AmbientBossEntry? FindBoss(string bossKey)
    {
        if (string.IsNullOrWhiteSpace(bossKey) || bosses == null) return null;
        // Match is case-insensitive and returns the first entry, so duplicate keys differing only
        // in case hide later entries.
        return bosses.Find(b => b is not null &&
            string.Equals(b.bossKey, bossKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Find a boss entry that owns a specific challenge quest ID.
    /// Scans all bosses' tierSet.tiers[*].questId.
    /// </summary>
    public (string BossKey, int Tier)? FindBossByQuestId(string? questId)
    {
        if (string.IsNullOrWhiteSpace(questId) || bosses == null) return null;

        foreach (var boss in bosses)
        {
            if (boss?.tierSet?.tiers == null) continue;

            foreach (var kvp in boss.tierSet.tiers)
            {
                // Returns the first boss and tier whose quest id matches case-insensitively; later
                // duplicates are never reported.
                if (string.Equals(kvp.Value?.questId, questId, StringComparison.OrdinalIgnoreCase))
                    return (boss.bossKey, kvp.Key);
            }
        }

        return null;
    }

    string[] VsQuest.Systems.Combat.IChallengeConfigProvider.PotionItemCodePatterns =>
        progression?.potionItemCodePatterns ?? Array.Empty<string>();
    string[] VsQuest.Systems.Combat.IChallengeConfigProvider.PotionAttributeSuffixes =>
        progression?.potionAttributeSuffixes ?? Array.Empty<string>();
    /// <summary>
    /// Defaults to true when no progression is loaded.
    /// </summary>
    bool VsQuest.Systems.Combat.IChallengeConfigProvider.NopotionsFailOnPreexisting =>
        progression?.nopotionsFailOnPreexisting ?? true;

    string VsQuest.Systems.EncounterEngine.Combat.IEncounterProgressionConfig.ReputationKey => progression?.reputationKey ?? "";
    string VsQuest.Systems.EncounterEngine.Combat.IEncounterProgressionConfig.CurrencyKey => progression?.currencyKey ?? "";
    string VsQuest.Systems.EncounterEngine.Combat.IEncounterProgressionConfig.NpcReputationKey => progression?.npcReputationKey ?? "";
    string VsQuest.Systems.EncounterEngine.Combat.IEncounterProgressionConfig.ProgressiveDefinitionId => progression?.progressiveDefinitionId ?? "";
    int VsQuest.Systems.EncounterEngine.Combat.IEncounterProgressionConfig.ProgressiveMaxSteps => progression?.progressiveMaxSteps ?? 10;
    float VsQuest.Systems.EncounterEngine.Combat.IEncounterProgressionConfig.ProgressiveStepPercent => progression?.progressiveStepPercent ?? 0.05f;
    float VsQuest.Systems.EncounterEngine.Combat.IEncounterProgressionConfig.ProgressiveShardBonusPerStep => progression?.progressiveShardBonusPerStep ?? 5f;
    int VsQuest.Systems.EncounterEngine.Combat.IEncounterProgressionConfig.PityRadiantOpens => progression?.pityRadiantOpens ?? 8;
    int VsQuest.Systems.EncounterEngine.Combat.IEncounterProgressionConfig.PityAbyssalOpens => progression?.pityAbyssalOpens ?? 25;
    string VsQuest.Systems.EncounterEngine.Combat.IEncounterProgressionConfig.PityDefinitionPrefix => progression?.pityDefinitionPrefix ?? "";
    string VsQuest.Systems.EncounterEngine.Combat.IEncounterProgressionConfig.PityRadiantDisplayNameKey => progression?.pityRadiantDisplayNameKey ?? "";
    string VsQuest.Systems.EncounterEngine.Combat.IEncounterProgressionConfig.PityAbyssalDisplayNameKey => progression?.pityAbyssalDisplayNameKey ?? "";
    string VsQuest.Systems.EncounterEngine.Combat.IEncounterProgressionConfig.LegacyReputationKey => legacyReputationKey ?? "";
    // Bridge the existing variant-indexed methods onto the interface signature.
    int VsQuest.Systems.EncounterEngine.Combat.IEncounterProgressionConfig.GetBaseReward(int variant) => GetBaseReward(variant);
    int VsQuest.Systems.EncounterEngine.Combat.IEncounterProgressionConfig.GetChallengeReward(int variant) => GetChallengeReward(variant);
    /// <summary>
    /// Variant missing here falls through to the full base-reward chain, not to variant 1 of this
    /// map.
    /// </summary>
    int VsQuest.Systems.EncounterEngine.Combat.IEncounterProgressionConfig.GetReputationReward(int variant) =>
        (reputationRewards != null && reputationRewards.TryGetValue(variant, out var rep)) ? rep : GetBaseReward(variant);
}

public class EncounterArenaAnchorConfig
{
    /// <summary>
    /// Enable player-arena spawn mode.
    /// </summary>
    public bool enabled = false;

    public bool keepInventory = false;

    /// <summary>
    /// Vertical offset added to configured arena/respawn positions before entity spawn.
    /// </summary>
    public float yOffset = 1.0f;

    /// <summary>
    /// Horizontal max distance for player-relative respawn.
    /// </summary>
    public float respawnRadius = 5f;

    /// <summary>
    /// Radius around the arena position.
    /// </summary>
    public float arenaRadius = -1f;

    /// <summary>
    /// Delay before entity spawn, in milliseconds.
    /// </summary>
    public int spawnDelayMs = 500;

    public bool pvpDisabled = false;
    public bool preserveDiet = true;
}

/// <summary>
/// Member numbers form the wire format; renumbering breaks clients running the other numbering.
/// </summary>
[ProtoBuf.ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
public class AmbientSpawnAnimationPacket
{
    [ProtoBuf.ProtoMember(1)]
    public string? encounterId;

    // Anchor position for animation
    [ProtoBuf.ProtoMember(2)]
    public double posX;
    [ProtoBuf.ProtoMember(3)]
    public double posY;
    [ProtoBuf.ProtoMember(4)]
    public double posZ;

    // Screen shake intensity
    [ProtoBuf.ProtoMember(5)]
    public float screenShake;

    [ProtoBuf.ProtoMember(6)]
    public string? particleType;
    [ProtoBuf.ProtoMember(7)]
    public int particleColor;
    [ProtoBuf.ProtoMember(8)]
    public float particleRadius;
    [ProtoBuf.ProtoMember(9)]
    public float particleHeight;
    [ProtoBuf.ProtoMember(10)]
    public int particleIntensity;

    // Sound effects
    [ProtoBuf.ProtoMember(11)]
    public string? sound;
    [ProtoBuf.ProtoMember(12)]
    public float soundVolume;
    [ProtoBuf.ProtoMember(13)]
    public float soundPitch;

    // Timing info
    [ProtoBuf.ProtoMember(14)]
    public double durationSeconds;
}
