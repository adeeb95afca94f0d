/*
 * Harmony postfix that reapplies the Alchemy config overrides after the Alchemy mod's StartPre
 * returns. Prepare makes Harmony skip the whole patch when neither type name resolves, so
 * TargetMethod is only reached when a type exists.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;

namespace zenvonix.Modules.Alchemy
{
    /// <summary>
    /// Postfix on AlchemyMod.StartPre that applies the Alchemy config overrides.
    /// </summary>
    [HarmonyPatch]
    public static class AlchemyModPatch
    {
        static bool Prepare()
        {
            var type = AccessTools.TypeByName("Alchemy.AlchemyMod")
                       ?? AccessTools.TypeByName("Alchemy.ModSystem.AlchemyMod");
            return type != null;
        }

        static MethodBase TargetMethod()
        {
            var type = AccessTools.TypeByName("Alchemy.AlchemyMod")
                       ?? AccessTools.TypeByName("Alchemy.ModSystem.AlchemyMod");
            if (type == null)
                throw new InvalidOperationException("Alchemy.AlchemyMod type not found");
            return type.GetMethod("StartPre", BindingFlags.Public | BindingFlags.Instance);
        }

        /// <summary>
        /// Harmony binds this parameter by name, so StartPre must have a parameter called api for
        /// it to be filled.
        /// </summary>
        static void Postfix(ICoreAPI api)
        {
            try
            {
                AlchemyConfigPatch.ApplyOverrides(api);
                // Logged after every call, including when ApplyOverrides returned early because
                // its flag was already set or the config was absent.
                api.Logger.Notification("[zenvonix] Alchemy config overrides applied via Postfix");
            }
            catch (Exception e)
            {
                api.Logger.Error("[zenvonix] Failed to apply Alchemy config overrides: " + e.Message);
            }
        }
    }
}
