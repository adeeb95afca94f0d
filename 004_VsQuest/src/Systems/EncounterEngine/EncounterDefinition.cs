using System.Collections.Generic;
using ArcanumLib.Definitions;
using Newtonsoft.Json;
using VsQuest.Systems.BossLifecycle;
using VsQuest.Systems.EncounterEngine;

namespace VsQuest.Systems.EncounterEngine
{
    public class EncounterDefinition : IValidatableDefinition
    {
        public string encounterId;
        public string nameKey;
        /// <summary>Per-tier localized encounter names. Key = tier string, Value = tr() key.</summary>
        public Dictionary<string, string> tierNameKeys;
        public string descKey;
        public float activationRange = 8f;
        public float zoneRadius = 40f;
        /// <summary>
        /// If true, interaction is allowed anywhere in the encounter land,
        /// not just within activationRange of the block.
        /// </summary>
        public bool allowInteractionInAnyLand = false;
        public string activationBlock;
        public float spawnRadius = 0f;
        public float spawnMinDistance = 0f;
        public EncounterRespawnConfig respawn;
        public EncounterFailureConditions failureConditions;
        public EncounterQuestHooks questHooks;
        public float runeCooldownReduction = 0f;
        public EncounterHudDefinition hud;
        public EncounterInfoTabConfig infoTab;
        public int maxConcurrentPlayers = 4;
        public double cooldownMinutes = 10;
        public double abandonTimeoutMinutes = 30;
        public double preparationSeconds = 0;
        public string localizationPrefix = "";

        /// <summary>
        /// True when the encounter spawns waves from <see cref="endlessPool"/>.
        /// </summary>
        public bool endlessMode => endlessPool != null;

        /// <summary>Mode configuration (manual/scripted/endless/raid).</summary>
        public EncounterModeConfig mode;

        /// <summary>Whether a mode config is set.</summary>
        public bool HasMode => mode != null;

        /// <summary>
        /// Localization key prefix for chat messages. Uses the mode's prefix when set,
        /// otherwise <see cref="localizationPrefix"/> (empty if null).
        /// </summary>
        public string LocalizationPrefix =>
            string.IsNullOrWhiteSpace(mode?.localizationPrefix)
                ? (localizationPrefix ?? "")
                : mode.localizationPrefix;
        public EncounterStartEffects startEffects;
        public EncounterStormConfig storm;
        public int mobKillRewardAmount = 0;
        public string modeSymbol;
        public int spawnBatchSize = 1;

        /// <summary>Cap on mobs per wave. Must not be negative.</summary>
        public int maxMobsPerWave;

        public EncounterMessages messages;
        public EncounterPlayerScaling playerScaling;
        public Dictionary<string, EncounterDifficulty> difficulties;
        public EncounterEndlessPool endlessPool;

        /// <summary>
        /// Wave effect templates. References templates by name.
        /// Value = EncounterStartEffects that can be used in multiple waves.
        /// </summary>
        public Dictionary<string, EncounterStartEffects> waveEffectTemplates;

        /// <summary>
        /// Spawn presets. References presets by name.
        /// Value = EncounterSpawnPreset that defines spawn pattern/distance.
        /// </summary>
        public Dictionary<string, EncounterSpawnPreset> spawnPresets;

        /// <summary>Spawn animation configuration.</summary>
        public EncounterSpawnAnimationConfig spawnAnimation;
        /// <summary>Drop animation configuration.</summary>
        public EncounterDropAnimationConfig dropAnimation;
        /// <summary>Hologram configuration.</summary>
        public EncounterHologramDefinition hologram;
        /// <summary>Sound played when mobs are spawned in a wave.</summary>
        public string mobSpawnSound;
        /// <summary>Item reward given for each mob killed.</summary>
        public string mobKillRewardItem;

        /// <summary>Music to play while encounter is active (overridable by difficulty).</summary>
        public string ambientMusicKey;

        /// <summary>Leash configuration.</summary>
        public EncounterLeashConfig leash;

        // ── Combat options, all optional ──────────
        /// <summary>Tracker HUD configuration.</summary>
        public EncounterTrackerConfig tracker;
        /// <summary>Boss phase configuration. null = disabled.</summary>
        public BossPhaseConfig bossPhases;
        /// <summary>Boss enrage configuration. null = disabled.</summary>
        public BossEnrageConfig bossEnrage;
        /// <summary>Boss add configuration. null = disabled.</summary>
        public BossAddConfig bossAdds;
        /// <summary>Mob affix pool. null = disabled.</summary>
        public EncounterAffixPool affixPool;

        // ── Arena extensions, all optional ────

        /// <summary>Structured zone config.</summary>
        public EncounterZoneConfig zone;

        /// <summary>Environment configuration describing how the zone is embodied.</summary>
        public EncounterEnvironmentConfig environment;

        /// <summary>Explicit loot table.</summary>
        public EncounterLootTable lootTable;

        /// <summary>Between-wave backfill configuration.</summary>
        public EncounterBackfillConfig backfill;

        /// <summary>Scoring configuration.</summary>
        public EncounterScoreConfig scoring;

        /// <summary>Wave checkpoint/retry configuration.</summary>
        public EncounterCheckpointConfig checkpoints;

        /// <summary>Spectator mode configuration.</summary>
        public EncounterSpectatorConfig spectator;

        /// <summary>Boss pool registry used to validate boss pool references. Not serialized.</summary>
        [JsonIgnore]
        public EncounterBossPoolRegistry bossPoolRegistry;

        /// <summary>Group scaling multiplier config for mobs and bosses. null = no scaling.</summary>
        public EncounterGroupScalerConfig groupScaling;

        /// <summary>
        /// Summon ritual definition override. Null = use fallback.
        /// </summary>
        public EncounterSummonRitualConfig summonRitualConfig;

        /// <summary>
        /// Achievement eventType to record when encounter completes.
        /// Null/empty = no achievement recording.
        /// </summary>
        public string achievementEventType;

        /// <summary>
        /// Templates and presets are resolved before waves and the endless pool, which read them
        /// from these dictionaries.
        /// </summary>
        public void Resolve()
        {
            // Ensure templates/presets dictionaries exist
            waveEffectTemplates ??= new Dictionary<string, EncounterStartEffects>(System.StringComparer.OrdinalIgnoreCase);
            spawnPresets ??= new Dictionary<string, EncounterSpawnPreset>(System.StringComparer.OrdinalIgnoreCase);

            // Resolve templates/presets first
            foreach (var kv in System.Linq.Enumerable.ToList(waveEffectTemplates))
            {
                kv.Value?.Resolve();
            }
            foreach (var kv in System.Linq.Enumerable.ToList(spawnPresets))
            {
                kv.Value?.Resolve();
            }

            if (difficulties != null)
            {
                foreach (var diff in difficulties.Values)
                {
                    if (diff?.waves != null)
                    {
                        foreach (var wave in diff.waves)
                        {
                            wave?.Resolve(this);
                        }
                    }
                }
            }
            endlessPool?.Resolve(this);
        }

        public bool IsValid()
        {
            if (string.IsNullOrWhiteSpace(encounterId)) return false;
            if (string.IsNullOrWhiteSpace(activationBlock)) return false;
            // Zero is allowed; only negative caps are rejected.
            if (maxMobsPerWave < 0) return false;
            if (spawnBatchSize < 1) return false;
            bool hasWaves = false;
            // A mode or an endless pool counts as a wave source even without difficulties.
            if (HasMode)
            {
                if (!mode.IsValid()) return false;
                hasWaves = true;
            }
            if (endlessMode)
            {
                if (!endlessPool.IsValid()) return false;
                hasWaves = true;
            }
            if (difficulties != null)
            {
                foreach (var diff in difficulties.Values)
                {
                    if (diff == null || !diff.IsValid()) return false;
                }
            }
            // Without a mode or endless pool there must be at least one difficulty, and each
            // difficulty needs waves.
            if (!hasWaves && (difficulties == null || difficulties.Count == 0))
                return false;
            if (!ValidateWaveEffectTemplates()) return false;
            if (!ValidateSpawnPresets()) return false;
            if (!ValidateBossPoolRefs()) return false;
            return true;
        }

        /// <summary>
        /// Skipped when no registry is attached; otherwise each named pool reference must already
        /// have resolved to a non-empty pool.
        /// </summary>
        private bool ValidateBossPoolRefs()
        {
            if (bossPoolRegistry == null) return true;
            if (difficulties == null) return true;
            foreach (var diff in difficulties.Values)
            {
                if (diff?.waves == null) continue;
                foreach (var wave in diff.waves)
                {
                    if (wave == null) continue;
                    if (!string.IsNullOrWhiteSpace(wave.bossPoolRef))
                    {
                        if (wave.bossPool == null || wave.bossPool.Count == 0)
                            return false;
                    }
                    if (!string.IsNullOrWhiteSpace(wave.secondaryBossPoolRef))
                    {
                        if (wave.secondaryBossPool == null || wave.secondaryBossPool.Count == 0)
                            return false;
                    }
                }
            }
            return true;
        }

        private bool ValidateWaveEffectTemplates()
        {
            if (waveEffectTemplates == null) return true;
            foreach (var kv in waveEffectTemplates)
            {
                if (string.IsNullOrWhiteSpace(kv.Key)) return false;
                if (kv.Value == null || !kv.Value.IsValid()) return false;
            }
            return true;
        }

        private bool ValidateSpawnPresets()
        {
            if (spawnPresets == null) return true;
            foreach (var kv in spawnPresets)
            {
                if (string.IsNullOrWhiteSpace(kv.Key)) return false;
                if (kv.Value == null || !kv.Value.IsValid()) return false;
            }
            return true;
        }
    }

    // ── Config classes ────────────────────────────────────────────────────────

    public class EncounterDifficulty
    {
        public string difficultyId;
        public string nameKey;
        public string descKey;
        public string symbol;
        public int waveCount;
        public double timeLimitMinutes;
        public int damageTierBonus;
        public int tier = 1;
        public List<string> modifiers;
        public List<WaveDefinition> waves;
        public EncounterRewards rewards;

        /// <summary>Music to play while encounter is active (overrides encounter-level).</summary>
        public string ambientMusicKey;

        /// <summary>Fog color tint as [R, G, B] multipliers (1.0 = no change).</summary>
        public float[] fogColor;
        public float healthMult = 1f;
        public float damageMult = 1f;
        public float bossHealthMult = 1f;
        public float bossDamageMult = 1f;
        public float miniBossHealthMult = 1f;
        public float miniBossDamageMult = 1f;
        /// <summary>
        /// A value of -1 on these multipliers means "not set", so a higher level's value or the
        /// default applies.
        /// </summary>
        public float abilityDamageMult = -1f;
        public float abilityCooldownMult = -1f;
        public float summonLimitMult = -1f;
        public float enrageDamageMult = -1f;
        public float enrageSpeedMult = -1f;
        /// <summary>Rune cooldown reduction for this difficulty (overrides encounter-level).</summary>
        public float runeCooldownReduction = -1f;
        public float maxFogDensity = -1f; // -1 = unchanged
        public float mobKillRewardMult = 1f;

        public bool IsValid()
        {
            if (waves == null || waves.Count == 0) return false;
            if (string.IsNullOrWhiteSpace(difficultyId)) return false;
            var ids = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var wave in waves)
            {
                if (wave == null || !wave.IsValid()) return false;
                // Wave ids must be unique within a difficulty, ignoring case.
                if (!ids.Add(wave.waveId)) return false;
            }
            return true;
        }
    }

    public class EncounterRewards
    {
        public List<ItemReward> itemRewards;
        public RandomItemReward randomItemRewards;
        public List<ActionWithArgs> actionRewards;
    }

    public class EncounterFailureConditions
    {
        public bool allPlayersDead = true;
        /// <summary>
        /// If true, the encounter fails when all players have died at least once.
        /// </summary>
        public bool allPlayersDiedOnce = false;
        public bool timeLimit = true;
        public double zoneLeaveGraceSeconds = 30;

        /// <summary>
        /// Seconds to wait after the last living player disconnects before
        /// firing the all-players-dead condition. Set to 0 to disable.
        /// </summary>
        public double allPlayersDeadOfflineGraceSeconds = 60;

        /// <summary>
        /// Seconds without any player death before the encounter fails automatically.
        /// 0 = no timeout (default).
        /// </summary>
        public int noDeathTimeoutSeconds = 0;
    }

    public class EncounterWaveHook
    {
        public int wave;
        /// <summary>Actions run when the wave is reached.</summary>
        public string[] actions;
    }

    public class EncounterQuestHooks
    {
        public string[] onStart;
        public string[] onWaveStart;
        public EncounterWaveHook[] onWaveReached;
        public string[] onComplete;
        public string[] onFail;
    }

    public class EncounterRespawnConfig
    {
        public string mode = "anchor";
        public bool respawnAtBlock = true;
        public float respawnRadius = 5;
        public bool clearBindingOnEnd = true;
        public bool preserveDietOnDeath = true;
    }

    public class EncounterEndlessPool
    {
        public List<EndlessMobEntry> mobs;
        public List<EndlessBossEntry> miniBosses;
        public List<EndlessBossEntry> bosses;
        public EndlessScaling scaling;
        public Dictionary<string, EndlessDifficultyModifier> difficulties;
        public string baseDifficultyNameKey;
        public string baseDifficultyDescKey;
        public string baseDifficultySymbol;

        /// <summary>
        /// Wave effects for each endless wave (particles, sounds).
        /// </summary>
        public EncounterStartEffects waveEffects;
        public string waveEffectTemplate;
        public EncounterRewards rewards;
        public float healthMult = 1f;
        public float damageMult = 1f;
        public float bossHealthMult = -1f;
        public float bossDamageMult = -1f;
        public float miniBossHealthMult = -1f;
        public float miniBossDamageMult = -1f;
        public float abilityDamageMult = -1f;
        public float abilityCooldownMult = -1f;
        public float summonLimitMult = -1f;
        public float enrageDamageMult = -1f;
        public float enrageSpeedMult = -1f;

        public void Resolve(EncounterDefinition def)
        {
            // Resolve template if specified and defined
            if (def?.waveEffectTemplates != null &&
                !string.IsNullOrWhiteSpace(waveEffectTemplate) &&
                def.waveEffectTemplates.TryGetValue(waveEffectTemplate, out var template))
            {
                // With no own effects the template is copied, so later changes to this pool never
                // alter the shared template.
                if (waveEffects == null)
                {
                    waveEffects = template.Clone();
                }
                else
                {
                    // Merge treats default-valued fields as unset, so a field set on purpose to
                    // its default still takes the template value.
                    waveEffects.MergeWithTemplate(template);
                }
            }

            // Resolve mob entries
            if (mobs != null)
            {
                foreach (var entry in mobs)
                {
                    entry?.Resolve(def);
                }
            }
        }

        public bool IsValid()
        {
            // The endless pool needs at least one mob and a scaling block; boss lists are
            // optional.
            if (mobs == null || mobs.Count == 0) return false;
            if (scaling == null || !scaling.IsValid()) return false;
            foreach (var entry in mobs)
            {
                if (entry == null || !entry.IsValid()) return false;
            }
            if (miniBosses != null)
            {
                foreach (var entry in miniBosses)
                {
                    if (entry == null || !entry.IsValid()) return false;
                }
            }
            if (bosses != null)
            {
                foreach (var entry in bosses)
                {
                    if (entry == null || !entry.IsValid()) return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Modifies endless scaling per difficulty.
    /// </summary>
    public class EndlessDifficultyModifier
    {
        public string difficultyId;
        public string nameKey;
        public string descKey;
        public string symbol;
        public float healthMultScale = 1f;
        public float damageMultScale = 1f;
        public float countBonusScale = 1f;
        public int maxMobsBonus;
        public int damageTierBonus;
        public float bossHealthMult = -1f;
        public float bossDamageMult = -1f;
        public float miniBossHealthMult = -1f;
        public float miniBossDamageMult = -1f;
        public float bossHealthMultScale = 1f;
        public float bossDamageMultScale = 1f;
        public float miniBossHealthMultScale = 1f;
        public float miniBossDamageMultScale = 1f;
        public float abilityDamageMult = -1f;
        public float abilityCooldownMult = -1f;
        public float summonLimitMult = -1f;
        public float enrageDamageMult = -1f;
        public float enrageSpeedMult = -1f;
        /// <summary>Rune cooldown reduction for endless encounters.</summary>
        public float runeCooldownReduction = -1f;
        public EncounterRewards rewards;
        public float mobKillRewardMult = 1f;
    }

    public class EndlessMobEntry
    {
        public string entityCode;
        public float weight = 1;
        public int minWave = 1;
        public string spawnPreset;

        public void Resolve(EncounterDefinition def)
        {
            // Copies through locals because fields cannot be passed by ref into the preset
            // resolver.
            var pattern = spawnPattern;
            var min = minDistance;
            var max = maxDistance;
            WaveMobEntry.ResolvePreset(ref pattern, ref min, ref max, spawnPreset, def);
            spawnPattern = pattern;
            minDistance = min;
            maxDistance = max;
        }
        public string spawnPattern = "surround";
        public float minDistance = 5f;
        public float maxDistance = 20f;
        public bool ignoreForWaveClear = false;
        public bool despawnOnWaveClear = false;

        public bool IsValid()
        {
            if (string.IsNullOrWhiteSpace(entityCode)) return false;
            if (weight <= 0) return false;
            if (minWave < 1) return false;
            return true;
        }
    }

    public class EndlessBossEntry
    {
        public string entityCode;
        public int everyNWave = 5;
        public bool alternate;

        public bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(entityCode) && everyNWave > 0;
        }
    }

    public class EndlessScaling
    {
        public float healthMultPerWave = 0.08f;
        public float damageMultPerWave = 0.05f;
        public float countBonusPerWave = 0.5f;
        public int maxMobsPerWave = 30;
        public float bossHealthMultPerWave = -1f;
        public float bossDamageMultPerWave = -1f;
        public float miniBossHealthMultPerWave = -1f;
        public float miniBossDamageMultPerWave = -1f;
        public int tierBonusAfterWave;
        public int tierBonusAmount = 1;

        public bool IsValid()
        {
            return maxMobsPerWave >= 0;
        }

        public float GetHealthMultPerWave(bool isBoss, bool isMiniboss)
        {
            // A miniboss never falls back to the boss rate: with no miniboss value it uses the
            // regular rate, even if also flagged as a boss.
            if (isMiniboss)
            {
                if (miniBossHealthMultPerWave >= 0) return miniBossHealthMultPerWave;
            }
            else if (isBoss && bossHealthMultPerWave >= 0) return bossHealthMultPerWave;
            return healthMultPerWave;
        }

        public float GetDamageMultPerWave(bool isBoss, bool isMiniboss)
        {
            if (isMiniboss)
            {
                if (miniBossDamageMultPerWave >= 0) return miniBossDamageMultPerWave;
            }
            else if (isBoss && bossDamageMultPerWave >= 0) return bossDamageMultPerWave;
            return damageMultPerWave;
        }
    }

    public class EncounterStartEffects
    {
        public string sound;
        public float soundVolume = 32f;
        public float soundPitch = 1f;
        public string particleType;
        public int particleColor;
        public float particleRadius = 3f;
        public float particleHeight = 4f;
        public int particleIntensity = 1;
        public int delayMs;
        public float screenShake;
        public float screenShakeDurationSeconds = 1f;
        public string chatMessageKey;

        /// <summary>
        /// Replaces non-positive values with safe defaults.
        /// </summary>
        public void Resolve()
        {
            // These defaults must stay equal to the field initializers and the values
            // MergeWithTemplate compares against.
            if (soundVolume <= 0) soundVolume = 32f;
            if (soundPitch <= 0) soundPitch = 1f;
            if (particleRadius <= 0) particleRadius = 3f;
            if (particleHeight <= 0) particleHeight = 4f;
            if (particleIntensity < 1) particleIntensity = 1;
            if (screenShakeDurationSeconds <= 0) screenShakeDurationSeconds = 1f;
        }

        /// <summary>
        /// Merges this instance with a template, using template values as fallback
        /// when this instance's values are empty or at their defaults.
        /// </summary>
        public void MergeWithTemplate(EncounterStartEffects template)
        {
            if (template == null) return;

            if (string.IsNullOrWhiteSpace(sound)) sound = template.sound;
            // Exact float comparison with the initial default; any other value counts as
            // explicitly set.
            if (soundVolume == 32f) soundVolume = template.soundVolume;
            if (soundPitch == 1f) soundPitch = template.soundPitch;

            if (string.IsNullOrWhiteSpace(particleType)) particleType = template.particleType;
            if (particleColor == 0) particleColor = template.particleColor;
            if (particleRadius == 3f) particleRadius = template.particleRadius;
            if (particleHeight == 4f) particleHeight = template.particleHeight;
            if (particleIntensity == 1) particleIntensity = template.particleIntensity;

            if (delayMs == 0) delayMs = template.delayMs;
            if (screenShake == 0f) screenShake = template.screenShake;
            if (screenShakeDurationSeconds == 1f) screenShakeDurationSeconds = template.screenShakeDurationSeconds;

            if (string.IsNullOrWhiteSpace(chatMessageKey)) chatMessageKey = template.chatMessageKey;
        }

        /// <summary>Creates a copy of this instance.</summary>
        public EncounterStartEffects Clone()
        {
            return new EncounterStartEffects
            {
                sound = this.sound,
                soundVolume = this.soundVolume,
                soundPitch = this.soundPitch,
                particleType = this.particleType,
                particleColor = this.particleColor,
                particleRadius = this.particleRadius,
                particleHeight = this.particleHeight,
                particleIntensity = this.particleIntensity,
                delayMs = this.delayMs,
                screenShake = this.screenShake,
                screenShakeDurationSeconds = this.screenShakeDurationSeconds,
                chatMessageKey = this.chatMessageKey
            };
        }

        public bool IsValid()
        {
            if (delayMs < 0) return false;
            if (particleIntensity < 0) return false;
            return true;
        }
    }

    /// <summary>
    /// Spawn preset definition. Named preset with spawn parameters.
    /// Can be referenced in WaveMobEntry with "spawnPreset" field.
    /// </summary>
    public class EncounterSpawnPreset
    {
        public string spawnPattern = "surround";
        public float minDistance = 5f;
        public float maxDistance = 20f;

        public void Resolve()
        {
            // Set defaults if not specified
            if (string.IsNullOrWhiteSpace(spawnPattern)) spawnPattern = "surround";
            // Non-positive distances get defaults, so IsValid after Resolve only fails when
            // maxDistance is below minDistance.
            if (minDistance <= 0) minDistance = 5f;
            if (maxDistance <= 0) maxDistance = 20f;
        }

        public bool IsValid()
        {
            if (string.IsNullOrWhiteSpace(spawnPattern)) return false;
            if (minDistance <= 0) return false;
            if (maxDistance <= 0) return false;
            if (maxDistance < minDistance) return false;
            return true;
        }
    }

    public class EncounterMessages
    {
        public string preparationChatKey;
        public string preparationDiscordKey;
        public string completionChatKey;
        public string completionDiscordKey;
        public string failChatKey;
        public string failDiscordKey;
        /// <summary>Localization key for the Discord hologram rotation broadcast.</summary>
        public string hologramRotationKey;
        /// <summary>Localization key for the Discord hologram respawn broadcast.</summary>
        public string hologramRespawnKey;
        /// <summary>Localization key for the chat announcement when a modifier is applied.</summary>
        public string modifierChatKey;
        /// <summary>Localization key for the Discord broadcast when a modifier is applied.</summary>
        public string modifierDiscordKey;
        /// <summary>Discord broadcast kind for the preparation message. Default "BossHuntEvent".</summary>
        public string discordBroadcastKind = "BossHuntEvent";
    }
}
