using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace VsQuest
{
    /// <summary>
    /// Rune definition as loaded from JSON. Type defaults to "shard"; code elsewhere in this model
    /// only treats "core" and "shard" as equippable, so any other value cannot be equipped.
    /// </summary>
    public class RuneDef
    {
        public string Id { get; set; }

        public string NameLangKey { get; set; }

        public string DescriptionLangKey { get; set; }

        /// <summary>
        /// Only "legendary" and "rare" get their own colour in the shop; any other value, including
        /// this default, draws in the primary text colour.
        /// </summary>
        public string Rarity { get; set; } = "common";

        public string Type { get; set; } = "shard";

        /// <summary>
        /// Plain string with no check here against any loaded rune id.
        /// </summary>
        public string CompatibleCore { get; set; }

        public string Attunement { get; set; } = "neutral";

        /// <summary>
        /// Upper bound for both AddLevel and AddResonance. A value of 1 or less also hides the
        /// level label in the shop.
        /// </summary>
        public int MaxLevel { get; set; } = 5;

        /// <summary>
        /// Effects listed on a core with AbilitiesFromAspects set are described as nested into its
        /// abilities instead of going to the Aspect system.
        /// </summary>
        public List<RuneEffectDef> Effects { get; set; } = new List<RuneEffectDef>();

        /// <summary>
        /// Overrides the attunement colour for the rune's hexagon icon; an unparsable value falls
        /// back to the default purple.
        /// </summary>
        [JsonProperty("particleColor")]
        public string ParticleColor { get; set; }

        [JsonProperty("castStyle")]
        public string CastStyle { get; set; }

        public List<RuneProcDef> Procs { get; set; } = new List<RuneProcDef>();

        [JsonProperty("case")]
        public RuneCaseDef Case { get; set; }

        public List<RuneActiveAbilityDef> ActiveAbilities { get; set; } = new List<RuneActiveAbilityDef>();
        public List<RuneAuraDef> Auras { get; set; } = new List<RuneAuraDef>();
        public List<RuneModifierDef> Modifiers { get; set; } = new List<RuneModifierDef>();

        /// <summary>
        /// Flat bonus added to coreLevel when resolving shard effects.
        /// Defined on the shard itself.
        /// </summary>
        public int CoreLevelBonus { get; set; } = 0;

        // --- Per-core slot overrides (Core runes only) ---

        /// <summary>Number of fixed aspect slots.</summary>
        [JsonProperty("fixedAspectSlots")]
        public int? FixedAspectSlots { get; set; }

        /// <summary>Number of fixed ability slots.</summary>
        [JsonProperty("fixedAbilitySlots")]
        public int? FixedAbilitySlots { get; set; }

        /// <summary>
        /// Skip the attunement-switch equip cooldown for this core.
        /// </summary>
        [JsonProperty("noEquipCooldown")]
        public bool NoEquipCooldown { get; set; } = false;

        /// <summary>
        /// When true, this rune's AspectProvider effects are nested inside each
        /// active ability's Effects list rather than applied to the Aspect system.
        /// </summary>
        [JsonProperty("abilitiesFromAspects")]
        public bool AbilitiesFromAspects { get; set; } = false;

        /// <summary>
        /// Material icon type: "staff" or "orb". Used when no IconAsset background.
        /// </summary>
        [JsonProperty("iconType")]
        public string IconType { get; set; }

        /// <summary>
        /// Game asset path for rune icon background. E.g. "brinevan:textures/gui/runes/icon-supermorph.png"
        /// </summary>
        [JsonProperty("iconAsset")]
        public string IconAsset { get; set; }
    }

    /// <summary>
    /// Content of an openable case: what it costs, how long opening takes and which rune ids it can
    /// award.
    /// </summary>
    public class RuneCaseDef
    {
        public string TitleLangKey { get; set; }
        public int Cost { get; set; } = 1;
        public float OpenDurationSeconds { get; set; } = 5f;
        public List<string> RewardRuneIds { get; set; } = new List<string>();
    }

    /// <summary>
    /// A stat value, by its property names, is BaseValue plus ValuePerLevel per level; with the
    /// default ValuePerLevel of 0 it does not scale.
    /// </summary>
    public class RuneEffectDef
    {
        /// <summary>Aspect-compatible format: asset:id (e.g. vsquest:spellcasting, vsquest:runedamageboost)</summary>
        public string Stat { get; set; }
        public float BaseValue { get; set; }
        public float ValuePerLevel { get; set; } = 0f;
    }

    /// <summary>
    /// Reactive trigger that fires on game events (hit received, hit dealt, kill, etc.).
    /// Each proc has its own independent cooldown clock.
    /// </summary>
    public class RuneProcDef
    {
        public string Trigger { get; set; } // e.g., "onHitReceived", "onHitDealt", "onKill", "onHitDealtPhysical"
        public string EffectType { get; set; } // e.g., "aoeShock", "freeze", "curse", "stealth"
        /// <summary>
        /// Chance per level grows in steps of ChancePerLevel; with the defaults a level 5 rune
        /// would be 0.1 + 4 * 0.02 = 0.18 if level 1 adds nothing.
        /// </summary>
        public float BaseChance { get; set; } = 0.1f;
        public float ChancePerLevel { get; set; } = 0.02f;
        public int CooldownSeconds { get; set; } = 5;
        public Dictionary<string, float> Params { get; set; } = new Dictionary<string, float>();
    }

    public class RuneActiveAbilityDef
    {
        public string Id { get; set; }
        public string NameLangKey { get; set; }
        public string DescriptionLangKey { get; set; }
        public string AbilityType { get; set; } // e.g., "dash", "aoeSlow", "chargedFireball"
        [JsonProperty("defId")]
        public string DefId { get; set; }
        [JsonProperty("particleColor")]
        public string ParticleColor { get; set; }
        [JsonProperty("castStyle")]
        public string CastStyle { get; set; }
        /// <summary>
        /// Cooldown and cast time each have a per-level step, defaulting to 0, so they stay flat
        /// unless the JSON sets one.
        /// </summary>
        public int CooldownSeconds { get; set; } = 30;
        public float CooldownPerLevel { get; set; } = 0f;
        public float CastTimeSec { get; set; } = 0f;
        public float CastTimePerLevel { get; set; } = 0f;
        public float Cost { get; set; } = 0f;
        public Dictionary<string, float> Params { get; set; } = new Dictionary<string, float>();
        public Dictionary<string, float> ParamsPerLevel { get; set; } = new Dictionary<string, float>();
        /// <summary>When true, the ability starts locked (requires story/quest)</summary>
        [JsonProperty("locked")]
        public bool Locked { get; set; } = false;
        /// <summary>Character level required to use this ability</summary>
        [JsonProperty("unlockLevel")]
        public int UnlockLevel { get; set; } = 1;
        /// <summary>
        /// Never null by default, but JSON with an explicit null would replace this empty list.
        /// </summary>
        [JsonProperty("effects")]
        public List<AbilityEffect> Effects { get; set; } = new List<AbilityEffect>();
        [JsonProperty("sounds")]
        public Dictionary<string, string> Sounds { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Single encounter id, next to the EncounterIds list of several compatible ones.
        /// </summary>
        [JsonProperty("encounterId")]
        public string EncounterId { get; set; }
        [JsonProperty("iconAsset")]
        public string IconAsset { get; set; }
        /// <summary>Cast sound key. Overrides the default rune sound.</summary>
        [JsonProperty("castSound")]
        public string CastSound { get; set; }
        /// <summary>List of encounter IDs compatible with this ability (e.g., all types of meteor encounters).</summary>
        [JsonProperty("encounterIds")]
        public List<string> EncounterIds { get; set; }
    }

    /// <summary>
    /// Passive aura effect that pulses at an interval (DoT in area, slow enemies in area, etc.).
    /// </summary>
    public class RuneAuraDef
    {
        public string AuraType { get; set; } // e.g., "dotAoe", "slowAura", "stunAura"
        public float Radius { get; set; } = 5f;
        /// <summary>
        /// Radius grows by half a unit per level by default, so with 5 levels the step adds 2 to
        /// 2.5 units depending on whether level 1 counts.
        /// </summary>
        public float RadiusPerLevel { get; set; } = 0.5f;
        public int TickIntervalMs { get; set; } = 1000;
        public Dictionary<string, float> Params { get; set; } = new Dictionary<string, float>();
        public Dictionary<string, float> ParamsPerLevel { get; set; } = new Dictionary<string, float>();
    }

    /// <summary>
    /// Modifier that changes how an existing ability or aura behaves when this shard is equipped.
    /// </summary>
    public class RuneModifierDef
    {
        public string Type { get; set; } // e.g., "bankteleport", "doubleprocs", "empoweredcore"
        /// <summary>
        /// Null targets the shard itself instead of a named ability.
        /// </summary>
        public string TargetAbility { get; set; } // Which ability this modifies (null = shard itself)
        public Dictionary<string, float> ParamMods { get; set; } = new Dictionary<string, float>();
        public Dictionary<string, float> ParamModsPerLevel { get; set; } = new Dictionary<string, float>();

        // Optional embedded sub-objects for complex modifiers with their own trigger/scope
        public RuneProcDef ProcDef { get; set; }
        public RuneAuraDef AuraDef { get; set; }
    }

    /// <summary>
    /// Root object of a rune JSON file. Runes is left null when the file has no "runes" array.
    /// </summary>
    public class RuneDefinitionWrapper
    {
        public List<RuneDef> Runes { get; set; }
    }
}
