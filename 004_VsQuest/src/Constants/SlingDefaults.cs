/*
 * Collects fixed tuning values for the ash sling: ammo, projectile flight and damage, animations,
 * charge timing, sounds and stat names. Every value is const except the damage type, which is a
 * static readonly field and is therefore read at run time instead of being inlined into callers.
 */
using Vintagestory.API.Common;

namespace VsQuest.Constants
{
    /// <summary>
    /// Ash-sling defaults.
    /// </summary>
    public static class SlingDefaults
    {
        public const string AmmoCode = "bone";
        public const int AmmoQuantity = 10;

        public const string ProjectileEntityCode = "melnevio:ashbolt";
        public const float ProjectileSpeedMultiplier = 0.5f;
        public const float ProjectileAccuracy = 0.9f;
        public const float ProjectileDrop = -0.2f;
        public const float ProjectileDeviation = 0.1f;
        public const float ProjectileSpread = 0.4f;
        public const int ProjectileLifetime = 20;
        public const float ProjectileDamage = 0f;
        public const int ProjectileDamageTier = 3;
        public static readonly EnumDamageType ProjectileDamageType = EnumDamageType.PiercingAttack;
        public const bool ProjectileCollectible = false;

        public const string AimAnimation = "slingaimbalearic";
        public const string ThrowAnimation = "slingthrowbalearic";
        public const float AimAnimationSpeed = 0.5f;

        public const float MinChargeSeconds = 5f;
        public const float RenderVariantSpeed = 0f;
        public const int RenderVariantMax = 3;

        public const string MaxChargeSound = "game:sounds/tick";
        public const float MaxChargeSoundRange = 8f;
        public const float MaxChargeSoundVolume = 0.5f;

        /// <summary>
        /// These delays are in milliseconds, unlike MinChargeSeconds, which is in seconds.
        /// PostAimVariantSetMs at 250 falls before PostAimRenderClearMs at 450.
        /// </summary>
        public const int PostAimVariantSetMs = 250;
        public const int PostAimRenderClearMs = 450;
        public const int ThrowAnimationStopMs = 400;

        /// <summary>
        /// These hold the same strings as LangKeys.SlingHeldHelp and LangKeys.SlingPiercingDamage.
        /// The two sets are separate constants, so a change to one must be repeated in the other.
        /// </summary>
        public const string HeldHelpLangKey = "heldhelp-ashsling";
        public const string DamageInfoLangKey = "sling-piercingdamage";

        public const float AimSoundRange = 8f;
        public const string SpeedStat = "bowDrawingStrength";

        public const float ThrowSoundRange = 8f;
        public const float ThrowSoundVolume = 0.3f;

        public const string DamageStat = "rangedWeaponsDamage";
    }
}
