/*
 * Harmony finalizer on every ClientAnimator method named calculateMatrices. ApplyManualPatches
 * resolves the type by name at runtime, and reflection failures leave it unpatched. Finalizer
 * swallows index, argument-out-of-range and null-reference exceptions and rethrows all others. It
 * warns once per exception type and entity code through the world logger of the animator's entity.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace zenvonix.Modules.PhysicsSafety;

/// <summary>
/// Client-side finalizer around <c>ClientAnimator.calculateMatrices</c> that
/// recovers from <c>IndexOutOfRangeException</c> /
/// <c>ArgumentOutOfRangeException</c> / <c>NullReferenceException</c>.
///
/// When an entity's shape and its animation disagree on the element count,
/// <c>ClientAnimator.calculateMatrices</c> can throw on the game thread.
/// The upstream bug belongs to the animation pack. The patch cannot fix the
/// animation, but it prevents one bad entity from breaking the game loop.
/// </summary>
internal static class ClientAnimatorIndexGuardPatch
{
    /// <summary>
    /// Keys have the form "ClientAnimator.calculateMatrices|ExceptionType|entityCode". They are
    /// never cleared.
    /// </summary>
    private static readonly HashSet<string> logAntiSpam = new();

    internal static void ApplyManualPatches(Harmony harmony)
    {
        var animatorType = AccessTools.TypeByName("Vintagestory.API.Common.ClientAnimator");
        if (animatorType is null) return;

        try
        {
            var methods = animatorType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var method in methods)
            {
                // Unlike the chisel guard, there is no parameter-count filter, so every overload
                // with this name gets the finalizer.
                if (method?.Name != "calculateMatrices") continue;
                harmony.Patch(
                    method,
                    finalizer: new HarmonyMethod(typeof(ClientAnimatorIndexGuardPatch), nameof(Finalizer)));
            }
        }
        catch
        {
            // Tolerate API surface drift — worst case the patch doesn't apply
            // and we keep the pre-patch behaviour.
        }
    }

    /// <summary>
    /// Broad catch — we don't know exactly which exception type the
    /// <c>transformationMatrices4x4[index4x4]</c> write throws in any
    /// specific build, and unknown cases would otherwise stay unpatched.
    /// </summary>
    private static Exception? Finalizer(Exception __exception, object __instance)
    {
        if (__exception is null) return null;

        // Plain ArgumentException is not in this list, so argument errors other than out-of-range
        // still propagate.
        bool recover = __exception is IndexOutOfRangeException
                    || __exception is ArgumentOutOfRangeException
                    || __exception is NullReferenceException;
        if (!recover) return __exception;

        try
        {
            // If the instance is not an AnimatorBase, or has no logging entity, the code falls
            // back to "<null>". All such cases share one spam key per exception type.
            string entityCode = (__instance as AnimatorBase)
                ?.entityForLogging?.Code?.ToShortString() ?? "<null>";

            string spamKey = "ClientAnimator.calculateMatrices|" + __exception.GetType().Name + "|" + entityCode;
            var entity = (__instance as AnimatorBase)?.entityForLogging;
            // The logger is checked before Add is called, so a key is only used up when a warning
            // can actually be written. A later occurrence with a logger will still be reported.
            if (entity?.World?.Logger is not null && logAntiSpam.Add(spamKey))
            {
                entity.World.Logger.Warning(
                    "Suppressed {0} in ClientAnimator.calculateMatrices for entity {1}. " +
                    "This usually indicates an animation/shape element count mismatch.",
                    __exception.GetType().Name, entityCode);
            }
        }
        catch
        {
            // best-effort logging
        }

        // Null swallows the recovered exception, and the caller carries on as though
        // calculateMatrices returned normally.
        return null;
    }
}
