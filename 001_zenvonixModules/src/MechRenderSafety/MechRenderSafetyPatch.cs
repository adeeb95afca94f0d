/*
 * Keeps a failure in the mechanical block renderer's UpdateCustomFloatBuffer from propagating. A
 * Harmony finalizer catches the exception, drops render devices whose AngleRad getter throws, and
 * lets the method return normally. Apply finds the renderer type, its renderedDevices and
 * quantityBlocks fields and the AngleRad property by name, and patches nothing if any is missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Client;

namespace zenvonix.Modules.MechRenderSafety
{
    internal static class MechRenderSafetyPatch
    {
        private static System.Reflection.FieldInfo devicesField;
        private static System.Reflection.FieldInfo quantityField;
        private static System.Reflection.PropertyInfo angleProp;
        /// <summary>
        /// Kept only so the finalizer can log removed devices.
        /// </summary>
        private static ICoreClientAPI capi;

        internal static void Apply(Harmony harmony, ICoreClientAPI api)
        {
            capi = api;

            var t = AccessTools.TypeByName("Vintagestory.GameContent.Mechanics.MechBlockRenderer");
            if (t == null)
            {
                capi.Logger.Warning("[MechRenderSafety] MechBlockRenderer type not found, patch skipped");
                return;
            }

            var method = AccessTools.Method(t, "UpdateCustomFloatBuffer");
            devicesField = AccessTools.Field(t, "renderedDevices");
            quantityField = AccessTools.Field(t, "quantityBlocks");
            Type iface = AccessTools.TypeByName("Vintagestory.GameContent.Mechanics.IMechanicalPowerRenderable");
            angleProp = iface == null ? null : AccessTools.Property(iface, "AngleRad");

            if (method == null || devicesField == null || quantityField == null || angleProp == null)
            {
                capi.Logger.Warning("[MechRenderSafety] Failed to resolve members, patch skipped");
                return;
            }

            harmony.Patch(method, finalizer: new HarmonyMethod(typeof(MechRenderSafetyPatch), nameof(Finalizer)));
        }

        private static Exception Finalizer(object __instance, Exception __exception)
        {
            // With no exception there is nothing to repair. Every path below returns null, so the
            // original exception is swallowed even when no broken device is found.
            if (__exception == null) return null;

            try
            {
                var devices = devicesField.GetValue(__instance) as IDictionary;
                if (devices == null) return null;

                List<object> broken = null;
                // Keys are collected first and removed after the loop, because removing entries
                // from the dictionary while enumerating it would invalidate the enumerator.
                foreach (DictionaryEntry entry in devices)
                {
                    try { angleProp.GetValue(entry.Value); }
                    catch
                    {
                        if (broken == null) broken = new List<object>();
                        broken.Add(entry.Key);
                    }
                }

                if (broken != null)
                {
                    foreach (var key in broken)
                    {
                        devices.Remove(key);
                        capi?.Logger.Warning("[MechRenderSafety] Removed broken mechanical render device at {0}", key);
                    }
                    // quantityBlocks is reset to the remaining count only when something was
                    // removed; for example, 5 devices with 1 broken leaves 4.
                    quantityField.SetValue(__instance, devices.Count);
                }
            }
            catch { }

            return null;
        }
    }
}
