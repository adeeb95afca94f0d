/*
 * Groups shared constants: audio volumes and ranges, stat code strings, timings in milliseconds,
 * and network channel names. All of them are const, so their values are compiled into each caller,
 * and callers must be rebuilt to see a change.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using VsQuest;
using Vintagestory.API.Common.Entities;
using VsQuest.Achievements;

namespace VsQuest.Constants
{
    #region Audio Constants
    /// <summary>
    /// Volumes run from 0.15 (VeryQuietVolume) to 1.0 (LoudVolume). Ranges run from 8 (ShortRange)
    /// to 56 (VeryLongRange), and MediumRange, at 24, is declared last even though it falls between
    /// 16 and 32.
    /// </summary>
    public static class AudioDefaults
    {
        public const float DefaultVolume = 0.35f;
        public const float QuietVolume = 0.3f;
        public const float LoudVolume = 1.0f;
        public const float VeryQuietVolume = 0.15f;
        public const float MediumVolume = 0.5f;

        public const float CloseRange = 16f;
        public const float DefaultRange = 32f;
        public const float LongRange = 48f;
        public const float VeryLongRange = 56f;
        public const float ShortRange = 8f;
        public const float MediumRange = 24f;
    }
    #endregion
    #region Stat Codes
    /// <summary>
    /// Stat code casing is mixed. Most codes are all lowercase, but RangedWeaponsAcc,
    /// RangedWeaponsDamage, MeleeWeaponsDamage and BowDrawingStrength are camelCase, so each must
    /// be written exactly as given wherever keys are matched case-sensitively.
    /// </summary>
    public static class StatCodes
    {
        public const string WalkSpeed = "walkspeed";
        public const string HungerRate = "hungerrate";
        public const string HealingEffectiveness = "healingeffectiveness";
        /// <summary>
        /// RangedAccuracy ("rangedaccuracy") and RangedWeaponsAcc ("rangedWeaponsAcc") are two
        /// different codes, not one name spelled two ways.
        /// </summary>
        public const string RangedAccuracy = "rangedaccuracy";
        public const string RangedWeaponsAcc = "rangedWeaponsAcc";
        public const string RangedWeaponsDamage = "rangedWeaponsDamage";
        public const string MeleeWeaponsDamage = "meleeWeaponsDamage";
        public const string BowDrawingStrength = "bowDrawingStrength";
        public const string RangedDamageMult = "rangeddamagemult";
        public const string AttackPower = "attackpower";
        public const string MeleeAttackPower = "meleeattackpower";
        public const string AttackSpeed = "attackspeed";
        public const string DamageTier = "damagetier";
        public const string Warmth = "warmth";
        public const string Protection = "protection";
        public const string MiningSpeedMult = "miningspeedmult";
        public const string FallDamageMult = "falldamagemult";
        public const string TemporalDrainMult = "temporaldrainmult";
        public const string JumpHeightMul = "jumpheightmul";
        public const string KnockbackMult = "knockbackmult";
        public const string MaxHealthFlat = "maxhealthflat";
        public const string MaxOxygen = "maxoxygen";
        public const string Stealth = "stealth";
        public const string WeightLimit = "weightlimit";
        public const string ViewDistance = "viewdistance";

        public const string CritChance = "critchance";
        public const string CritDamage = "critdamage";
        public const string BossDamage = "bossdamage";
        public const string PvpDamage = "pvpdamage";
        public const string FullHpDamage = "fullhpdamage";
        public const string HealOnKill = "healonkill";

    }
    #endregion
    #region Timing Constants
    /// <summary>
    /// Fields ending in Ms are milliseconds, so 1000 is one second and 250 is a quarter second.
    /// DefaultParticleCullingDistance has no Ms suffix and is a float distance, not a time.
    /// </summary>
    public static class TimingDefaults
    {
        public const int AnimationCheckMs = 1000;
        public const int ParticleTickMs = 500;
        public const int HudBroadcastMs = 1000;
        public const int DefaultTickMs = 1000;

        public const int HalfSecondMs = 500;
        public const int QuarterSecondMs = 250;
        /// <summary>
        /// At 50 ms per tick this gives 20 ticks per second.
        /// </summary>
        public const int CastEffectTickMs = 50;
        public const int CastFlashMs = 600;
        public const int DashTrailMs = 500;
        /// <summary>
        /// 500 ms divided by this 20 ms tick gives 25 ticks.
        /// </summary>
        public const int DashTrailTickMs = 20;

        public const float DefaultParticleCullingDistance = 64f;
    }
    #endregion
    #region Network Channel Constants
    /// <summary>
    /// Channel names mix separators and prefixes: a hyphen ("brinevan-reroll"), a colon
    /// ("brinevan:combat"), none at all ("brinevanmusic"), and a "vsquest:" prefix for runes.
    /// Client and server must register the exact same string for each channel.
    /// </summary>
    public static class NetworkChannels
    {
        /// <summary>
        /// Quest uses the bare "brinevan"; the hyphen and colon names build on it but are never
        /// equal to it.
        /// </summary>
        public const string Quest = "brinevan";
        public const string ItemAction = "brinevan-itemaction";
        public const string BossMusic = "brinevanmusic";

        // Combat / abilities
        public const string Reroll = "brinevan-reroll";
        public const string Combat = "brinevan:combat";

        // Runes
        public const string Runes = "vsquest:runes";
        public const string RuneAbilities = "vsquest:runeabilities";

        // Status effects HUD
        public const string StatusEffectHud = "brinevan:StatusEffectHud";

        // Shop
        public const string Shop = "brinevan:shop";
        public const string PrivateShop = "brinevan:privateshop";

        // Promo codes / redeemer
        public const string Promo = "brinevan-promo";

        // Admin tools
        public const string AdminRadial = "brinevan:adminradial";

        // Encounter (arena) service
        public const string EncounterHud = "brinevan-encounter-hud";
    }
    #endregion
}
