using System.Collections.Generic;

namespace VsQuest.Systems.LootChest
{
    /// <summary>
    /// A single loot table row.
    /// </summary>
    public class LootChestEntry
    {
        /// <summary>
        /// Null or blank codes are written out as an empty first field when the entry is stored.
        /// </summary>
        public string? itemCode;
        public int minStack = 1;
        public int maxStack = 1;
        public float weight = 1f;
    }

    /// <summary>
    /// Visual/audio feedback played when the opening animation starts.
    /// </summary>
    public class LootChestEffectConfig
    {
        public string? sound = "game:sounds/block/chestopen";
        public string? openLoopSound;
        public float openLoopSoundVolume = 1f;
        public string? finishSound = "game:sounds/effect/rewardsound";
        /// <summary>
        /// Empty values read back as "glow".
        /// </summary>
        public string particleType = "glow";
        /// <summary>RGBA, 0-255 each.</summary>
        public int[] particleColor = new[] { 255, 200, 100, 255 };
        /// <summary>
        /// Zero or negative values read back as 10.
        /// </summary>
        public float durationSeconds = 10f;
    }

    /// <summary>
    /// Authoring-time config for a single loot chest instance.
    /// </summary>
    public class LootChestConfig
    {
        /// <summary>Optional key item code. Null = no key requirement.</summary>
        public string? keyItemCode;
        public string? achievementTriggerCode;
        public string? achievementDirectUnlock;

        public List<LootChestEntry> entries = new List<LootChestEntry>();
        public LootChestLootMode lootMode = LootChestLootMode.Direct;
        /// <summary>
        /// Kept as given; nothing here or in the serializer clamps it.
        /// </summary>
        public int itemLimit = 0;
        public bool oneTime = false;
        public float cooldownSeconds = 0f;
        public LootChestAccessMode accessMode = LootChestAccessMode.PerPlayer;
        /// <summary>
        /// Stored and restored as is, even when keyItemCode is null.
        /// </summary>
        public bool consumeKeyItem = true;

        public LootChestEffectConfig effect = new LootChestEffectConfig();
        public string openAnimation = "open-lid";
        public float openAnimationSpeed = 1f;
    }
}
