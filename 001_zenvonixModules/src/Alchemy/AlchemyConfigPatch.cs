/*
 * Writes a fixed set of values into the Alchemy mod's loaded configuration object through
 * reflection, so no compile-time reference to that mod is needed. ApplyOverrides finds the config
 * type under one of two names, reads its static Loaded property, and passes each named value to
 * SetProperty. SetProperty skips any property that is missing, read-only or rejects the value, and
 * it does so without a trace. The static _applied flag lets the writes happen once per process,
 * but it is set only after a config object is found. Any earlier exit leaves a later call free to
 * try again.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;

namespace zenvonix.Modules.Alchemy
{
    public static class AlchemyConfigPatch
    {
        /// <summary>
        /// Guards against running twice, because both the module's Initialize and the StartPre
        /// postfix call this. The flag is set once the overrides are applied.
        /// </summary>
        private static bool _applied;

        /// <summary>
        /// Can be called any number of times and from more than one place. Every path either
        /// returns early, applies all values once, or logs a warning. No path lets an exception
        /// escape.
        /// </summary>
        public static void ApplyOverrides(ICoreAPI api)
        {
            // The flag is checked before any reflection work, so repeat calls after a successful
            // run return at once.
            if (_applied) return;

            try
            {
                // The second name is looked up only when the first returns null.
                var configType = AccessTools.TypeByName("Alchemy.AlchemyConfig")
                                 ?? AccessTools.TypeByName("Alchemy.ModConfig.AlchemyConfig");
                if (configType == null)
                {
                    // _applied stays false here, so a later call repeats the lookup once the mod's
                    // types can be resolved.
                    api.Logger.Notification("[zenvonix] Alchemy mod not found, skipping Alchemy patches");
                    return;
                }

                var loadedProp = configType.GetProperty("Loaded", BindingFlags.Static | BindingFlags.Public);
                // A missing Loaded property or a null value skips the overrides quietly.
                if (loadedProp == null) return;

                // Loaded is static, so no instance is passed; a null value means there is no
                // config object yet to write into.
                var cfg = loadedProp.GetValue(null);
                if (cfg == null) return;
                // Set before the writes but after every early exit. Because SetProperty swallows
                // its own errors, reaching this line means the run counts as done.
                _applied = true;

                api.Logger.Notification("[zenvonix] Applying Alchemy config overrides...");

                // Base multipliers
                SetProperty(cfg, "WeakPotionMultiplier", 1f);
                // The literal's own type, float or int, is what gets boxed. A value that
                // reflection cannot assign to the property's type throws inside SetProperty and is
                // dropped there, leaving the mod's value unchanged.
                SetProperty(cfg, "MediumPotionMultiplier", 2f);
                SetProperty(cfg, "StrongPotionMultiplier", 3f);

                // Mining potion
                SetProperty(cfg, "MiningPotionSpeed", 0.261f);
                SetProperty(cfg, "MiningPotionOreDrop", 0.1305f);
                // Values are written exactly as given. SetProperty applies no range, sign or unit
                // check, so each number must already suit the mod's property.
                SetProperty(cfg, "MiningPotionDuration", 900);

                // Melee potion
                SetProperty(cfg, "MeleePotionDamage", 0.261f);
                SetProperty(cfg, "MeleePotionDuration", 600);

                // Hunter potion
                SetProperty(cfg, "HunterPotionAnimalDrop", 0.17400001f);
                SetProperty(cfg, "HunterPotionAnimalSeek", -0.043500002f);
                SetProperty(cfg, "HunterPotionForageDrop", 0.17400001f);
                SetProperty(cfg, "HunterPotionWildDrop", 0.17400001f);
                SetProperty(cfg, "HunterPotionDuration", 900);

                // Looter potion
                SetProperty(cfg, "LooterPotionForageDrop", 0.17400001f);
                SetProperty(cfg, "LooterPotionGearDrop", 0.17400001f);
                SetProperty(cfg, "LooterPotionVesselContentDrop", 0.261f);
                SetProperty(cfg, "LooterPotionWildDrop", 0.17400001f);
                SetProperty(cfg, "LooterPotionDuration", 900);

                // Hunger suppression potion
                SetProperty(cfg, "HungerSupressPotionValue", -0.261f);
                SetProperty(cfg, "HungerSupressPotionDuration", 600);

                // Healing effect potion
                SetProperty(cfg, "HealingEffectPotionValue", 0.261f);
                SetProperty(cfg, "HealingEffectPotionDuration", 600);

                // Archer potion
                SetProperty(cfg, "ArcherPotionDamage", 0.17400001f);
                SetProperty(cfg, "ArcherPotionAcc", 0.043500002f);
                SetProperty(cfg, "ArcherPotionSpeed", 0.17400001f);
                SetProperty(cfg, "ArcherPotionDuration", 600);

                // Water breathe potion
                SetProperty(cfg, "WaterBreathePotionDuration", 1000);

                // Vitality potion
                SetProperty(cfg, "VitalityPotionMaxHealth", 0.2175f);
                SetProperty(cfg, "VitalityPotionDuration", 300);

                // Speed potion
                SetProperty(cfg, "SpeedPotionValue", 0.2175f);
                SetProperty(cfg, "SpeedPotionDuration", 600);

                // Scent mask potion
                SetProperty(cfg, "ScentMaskPotionAnimalSeek", -0.17400001f);
                SetProperty(cfg, "ScentMaskPotionDuration", 900);

                // Predator potion
                SetProperty(cfg, "PredatorPotionAnimalSeek", 0.34800002f);
                SetProperty(cfg, "PredatorPotionDuration", 900);

                // Regen potion
                SetProperty(cfg, "RegenPotionHealth", 0.435f);
                SetProperty(cfg, "RegenPotionDuration", 30);
                SetProperty(cfg, "RegenPotionTickSec", 3);

                // Poison potion
                SetProperty(cfg, "PoisonPotionHealth", -0.435f);
                SetProperty(cfg, "PoisonPotionDuration", 30);
                SetProperty(cfg, "PoisonPotionTickSec", 3);

                // Glow potion
                SetProperty(cfg, "GlowPotionDuration", 1000);
                SetProperty(cfg, "GlowPotionStrength", 15);

                // Stability potion
                SetProperty(cfg, "StabilityPotionTemporalStabilityGain", 0.17400001f);

                // Hunger enhance potion
                SetProperty(cfg, "HungerEnhancePotionValue", 0.261f);
                SetProperty(cfg, "HungerEnhancePotionDuration", 600);

                // Logged even when some properties were skipped, because SetProperty reports
                // nothing back.
                api.Logger.Notification("[zenvonix] Alchemy config overrides applied");
            }
            catch (Exception e)
            {
                // Only the message is logged, not the stack trace. At this point _applied may
                // already be true, so no retry follows a failure that comes after the config
                // object was found.
                api.Logger.Warning("[zenvonix] Failed to apply Alchemy config: {0}", e.Message);
            }
        }

        /// <summary>
        /// Sets a property on an object using reflection
        /// </summary>
        private static void SetProperty(object target, string propertyName, object value)
        {
            // Looks up only public instance properties on the target's runtime type. A missing
            // property, a read-only property or a throwing SetValue all end with the target
            // unchanged.
            try
            {
                var property = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
                if (property != null && property.CanWrite)
                {
                    property.SetValue(target, value);
                }
            }
            catch { }
        }
    }
}
