/*
 * Converts a LootChestConfig to and from LootChestConfigData, a flat protobuf contract whose
 * public fields are all serialized implicitly. ToData copies the nested effect settings into
 * prefixed fields and stores both mode enums as ints. It also packs the loot entries into one
 * newline-separated text field. FromData reverses this: it rebuilds the effect object and parses
 * the entry lines. For blank text and non-positive speed, volume and duration it uses the same
 * defaults LootChestConfig starts with, except sound, which becomes null.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsQuest.Systems.LootChest
{
    /// <summary>
    /// Flat mirror of LootChestConfig for protobuf round-tripping.
    /// Enums are stored as int.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class LootChestConfigData
    {
        // Entries flattened as "code|min|max|weight" per line.
        public string? entriesSerialized;

        /// <summary>
        /// Holds the LootChestLootMode value cast to int; FromData casts it straight back.
        /// </summary>
        public int lootMode;
        public int itemLimit;
        public bool oneTime;
        public float cooldownSeconds;
        public int accessMode;

        /// <summary>
        /// ToData writes null text fields as empty strings, and FromData maps empty or whitespace
        /// back to null or to a default.
        /// </summary>
        public string? keyItemCode;
        public bool consumeKeyItem;

        public string? achievementTriggerCode;
        public string? achievementDirectUnlock;

        public string? effectSound;
        public string? effectOpenLoopSound;
        public float effectOpenLoopSoundVolume;
        public string? effectFinishSound;
        public string? effectParticleType;
        public int[]? effectParticleColor;
        public float effectDurationSeconds;

        public string? openAnimation;
        public float openAnimationSpeed;
    }

    public static class LootChestConfigSerializer
    {
        public static LootChestConfigData ToData(LootChestConfig cfg)
        {
            // A null config yields data with every field at its type default. FromData then turns
            // the zero speed, volume and duration into 1, 1 and 10.
            if (cfg == null) return new LootChestConfigData();

            var entryLines = new List<string>();
            foreach (var e in cfg.entries)
            {
                // Example: code game:flint, stacks 2 to 5 and weight 0.5 become
                // "game:flint|2|5|0.5"; a null code leaves the first field empty.
                entryLines.Add($"{e.itemCode}|{e.minStack}|{e.maxStack}|{e.weight}");
            }

            // Volume and animation speed at or below zero are written as 1. Duration is copied as
            // is and is 10 only when effect is null, and a null particle color stays null here.
            return new LootChestConfigData
            {
                entriesSerialized = string.Join("\n", entryLines),
                lootMode = (int)cfg.lootMode,
                itemLimit = cfg.itemLimit,
                oneTime = cfg.oneTime,
                cooldownSeconds = cfg.cooldownSeconds,
                accessMode = (int)cfg.accessMode,
                keyItemCode = cfg.keyItemCode ?? "",
                consumeKeyItem = cfg.consumeKeyItem,
                achievementTriggerCode = cfg.achievementTriggerCode ?? "",
                achievementDirectUnlock = cfg.achievementDirectUnlock ?? "",
                effectSound = cfg.effect?.sound ?? "",
                effectOpenLoopSound = cfg.effect?.openLoopSound ?? "",
                effectOpenLoopSoundVolume = cfg.effect?.openLoopSoundVolume > 0f ? cfg.effect.openLoopSoundVolume : 1f,
                effectFinishSound = cfg.effect?.finishSound ?? "",
                effectParticleType = cfg.effect?.particleType ?? "",
                effectParticleColor = cfg.effect?.particleColor,
                effectDurationSeconds = cfg.effect?.durationSeconds ?? 10f,
                openAnimation = cfg.openAnimation ?? "open-lid",
                openAnimationSpeed = cfg.openAnimationSpeed > 0f ? cfg.openAnimationSpeed : 1f,
            };
        }

        public static LootChestConfig FromData(LootChestConfigData data)
        {
            // A null input returns a fresh config with its built-in defaults and no entries.
            if (data == null) return new LootChestConfig();

            // Blank sound and openLoopSound come back as null, while blank finishSound, particle
            // type and animation name get their defaults.
            var cfg = new LootChestConfig
            {
                lootMode = (LootChestLootMode)data.lootMode,
                itemLimit = data.itemLimit,
                oneTime = data.oneTime,
                cooldownSeconds = data.cooldownSeconds,
                accessMode = (LootChestAccessMode)data.accessMode,
                keyItemCode = string.IsNullOrWhiteSpace(data.keyItemCode) ? null : data.keyItemCode,
                consumeKeyItem = data.consumeKeyItem,
                achievementTriggerCode = string.IsNullOrWhiteSpace(data.achievementTriggerCode) ? null : data.achievementTriggerCode,
                achievementDirectUnlock = string.IsNullOrWhiteSpace(data.achievementDirectUnlock) ? null : data.achievementDirectUnlock,
                effect = new LootChestEffectConfig
                {
                    sound = string.IsNullOrWhiteSpace(data.effectSound) ? null : data.effectSound,
                    openLoopSound = string.IsNullOrWhiteSpace(data.effectOpenLoopSound) ? null : data.effectOpenLoopSound,
                    openLoopSoundVolume = data.effectOpenLoopSoundVolume > 0f ? data.effectOpenLoopSoundVolume : 1f,
                    finishSound = string.IsNullOrWhiteSpace(data.effectFinishSound) ? "game:sounds/effect/rewardsound" : data.effectFinishSound,
                    particleType = string.IsNullOrWhiteSpace(data.effectParticleType) ? "glow" : data.effectParticleType,
                    particleColor = data.effectParticleColor ?? new[] { 255, 200, 100, 255 },
                    durationSeconds = data.effectDurationSeconds > 0f ? data.effectDurationSeconds : 10f,
                },
                openAnimation = string.IsNullOrWhiteSpace(data.openAnimation) ? "open-lid" : data.openAnimation,
                openAnimationSpeed = data.openAnimationSpeed > 0f ? data.openAnimationSpeed : 1f,
            };

            if (!string.IsNullOrWhiteSpace(data.entriesSerialized))
            {
                // Empty lines are skipped, so a trailing newline adds no entry.
                foreach (var line in data.entriesSerialized.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = line.Split('|');
                    if (parts.Length < 1) continue;
                    // Missing or unparsable fields keep the LootChestEntry defaults, so
                    // "game:flint|4" gives min 4, max 1 and weight 1. A line without '|' still
                    // adds an entry that has only a code.
                    var entry = new LootChestEntry { itemCode = parts[0].Trim() };
                    if (parts.Length > 1 && int.TryParse(parts[1], out int min)) entry.minStack = min;
                    if (parts.Length > 2 && int.TryParse(parts[2], out int max)) entry.maxStack = max;
                    if (parts.Length > 3 && float.TryParse(parts[3], out float w)) entry.weight = w;
                    // Entries are appended in line order to the empty list created by the
                    // initializer.
                    cfg.entries.Add(entry);
                }
            }

            return cfg;
        }
    }
}
