/*
 * Harmony finalizer on the chisel block entity's four-parameter SetVoxel overloads.
 * ApplyManualPatches resolves the type by name at runtime and attaches Finalizer to each matching
 * overload; a missing type or a reflection failure leaves things unpatched. Finalizer turns a
 * fixed set of exception types into a normal return and rethrows anything else. For swallowed
 * exceptions it logs once per exception type and position. It reads the block position and API
 * through reflection on the instance.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace zenvonix.Modules.PhysicsSafety;

/// <summary>
/// Server-side finalizer around the chisel <c>SetVoxel</c> call.
///
/// A buggy or malicious client can send a chisel packet whose voxel index or
/// material id falls outside what <c>BlockEntityChisel</c> allows, making
/// vanilla <c>SetVoxel</c> throw and take down the server tick.
///
/// We wrap SetVoxel in a Harmony finalizer that:
///   1. Catches the envelope of range/arg/null exceptions the vanilla call
///      can leak through.
///   2. Logs once per (exception-type, voxel-pos) pair using the existing
///      anti-spam set pattern.
///   3. Returns null so the caller continues normally; the offending voxel
///      is silently dropped.
///
/// The patch is intentionally narrow: it does NOT validate the index/material
/// itself. It only ensures the server cannot crash on a bad packet.
///
/// We resolve <c>SetVoxel</c> via TypeByName and patch every overload that
/// takes four parameters.
/// </summary>
internal static class ChiselSetVoxelGuardPatch
{
    /// <summary>
    /// Keys have the form "BlockEntityChisel.SetVoxel|ExceptionType|position". They are kept for
    /// the process lifetime.
    /// </summary>
    private static readonly HashSet<string> logAntiSpam = new();

    internal static void ApplyManualPatches(Harmony harmony)
    {
        var chiselType = AccessTools.TypeByName("Vintagestory.GameContent.BlockEntityChisel");
        // If the type cannot be resolved, nothing is patched and no message is written.
        if (chiselType is null) return;

        try
        {
            var methods = chiselType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var method in methods)
            {
                if (method?.Name != "SetVoxel") continue;
                var ps = method.GetParameters();
                // Only overloads with exactly four parameters are patched; every such overload
                // gets the same finalizer.
                if (ps.Length != 4) continue;
                harmony.Patch(method, finalizer: new HarmonyMethod(typeof(ChiselSetVoxelGuardPatch), nameof(Finalizer)));
            }
        }
        catch
        {
            // Tolerate API surface drift — worst case the patch doesn't apply
            // and the existing VS-version server behaviour remains.
        }
    }

    /// <summary>
    /// Exceptions we know chiseling can leak through and that should never
    /// take the server down.
    /// </summary>
    private static Exception? Finalizer(Exception __exception, object __instance)
    {
        if (__exception is null) return null;

        // The ArgumentException test also matches its subclasses, such as ArgumentNullException.
        bool recover = __exception is IndexOutOfRangeException
                    || __exception is ArgumentOutOfRangeException
                    || __exception is ArgumentException
                    || __exception is NullReferenceException;
        // Any other exception type is returned as-is, so Harmony rethrows it to the caller.
        if (!recover) return __exception;

        try
        {
            string posStr = "<unknown>";
            if (__instance is not null)
            {
                // Only a public instance field named Pos is read. If there is no such field, or it
                // does not hold a BlockPos, the text "<unknown>" is used.
                var field = __instance.GetType().GetField("Pos", BindingFlags.Instance | BindingFlags.Public);
                if (field?.GetValue(__instance) is BlockPos pos) posStr = pos.ToString();
            }

            // Every failure whose position could not be read shares the "<unknown>" key for its
            // exception type, so only the first of those is logged.
            string spamKey = "BlockEntityChisel.SetVoxel|" + __exception.GetType().Name + "|" + posStr;
            if (logAntiSpam.Add(spamKey))
            {
                // The key has already been added at this point. If Api cannot be read as ICoreAPI,
                // that combination is never logged, even on later occurrences.
                var apiProp = __instance?.GetType().GetProperty("Api", BindingFlags.Instance | BindingFlags.Public);
                if (apiProp?.GetValue(__instance) is ICoreAPI coreApi)
                {
                    coreApi.World.Logger.Warning(
                        "Suppressed {0} in BlockEntityChisel.SetVoxel at {1}. Invalid voxel or material id from client.",
                        __exception.GetType().Name, posStr);
                }
            }
        }
        catch
        {
            // best-effort logging
        }

        // Returning null tells Harmony to swallow this exception. The caller
        // continues with its existing state — for chisel paint we want the
        // bad packet to be silently ignored on the server.
        return null;
    }
}
