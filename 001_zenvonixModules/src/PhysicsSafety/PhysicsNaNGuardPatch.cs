/*
 * Wraps the controlled-physics ApplyTests method with two Harmony hooks. Prefix rewrites NaN and
 * infinite values to zero, in place, in the entity position, rotation, motion and walk vector,
 * then always lets the original run. Finalizer swallows any ArithmeticException, including
 * divide-by-zero and overflow subclasses, and rethrows everything else.
 */
using HarmonyLib;
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace zenvonix.Modules.PhysicsSafety;

/// <summary>
/// Last-resort guard around EntityBehaviorControlledPhysics.ApplyTests: NaN/Infinity
/// values in the incoming entity pose, motion and walk vector are replaced with 0
/// before the physics code runs.
///
/// Any ArithmeticException the method still throws is swallowed so the tick for
/// that entity survives.
/// </summary>
internal static class PhysicsNaNGuardPatch
{
    internal static void ApplyManualPatches(Harmony harmony)
    {
        var physicsType = AccessTools.TypeByName("Vintagestory.GameContent.EntityBehaviorControlledPhysics");
        // If either the type or the method is missing, the module silently goes without this
        // guard.
        if (physicsType is null)
            return;

        var applyTestsMethod = AccessTools.Method(physicsType, "ApplyTests");
        if (applyTestsMethod is null)
            return;

        // Both hooks go in one Patch call, so they are applied or skipped together.
        harmony.Patch(
            applyTestsMethod,
            prefix: new HarmonyMethod(typeof(PhysicsNaNGuardPatch), nameof(Prefix)),
            finalizer: new HarmonyMethod(typeof(PhysicsNaNGuardPatch), nameof(Finalizer)));
    }

    /// <summary>
    /// Harmony injects pos and controls by parameter name, so these names must match ApplyTests'
    /// own parameters.
    /// </summary>
    private static bool Prefix(object __instance, EntityPos pos, EntityControls controls)
    {
        // A null pos skips sanitising but still returns true, so the original runs with whatever
        // it was given.
        if (__instance is null || pos is null) return true;

        pos.X = Sanitize(pos.X);
        pos.Y = Sanitize(pos.Y);
        pos.Z = Sanitize(pos.Z);
        // Float angles are widened to double for the check and cast back. NaN or infinity becomes
        // 0f; finite values come back unchanged.
        pos.Yaw = (float)Sanitize(pos.Yaw);
        pos.Pitch = (float)Sanitize(pos.Pitch);
        pos.Roll = (float)Sanitize(pos.Roll);
        pos.Motion.X = Sanitize(pos.Motion.X);
        pos.Motion.Y = Sanitize(pos.Motion.Y);
        pos.Motion.Z = Sanitize(pos.Motion.Z);

        // controls may be null, so the walk vector is only cleaned when both it and controls
        // exist.
        if (controls?.WalkVector != null)
        {
            controls.WalkVector.X = Sanitize(controls.WalkVector.X);
            controls.WalkVector.Y = Sanitize(controls.WalkVector.Y);
            controls.WalkVector.Z = Sanitize(controls.WalkVector.Z);
        }

        return true;
    }

    // Swallow arithmetic exceptions from ApplyTests so the tick for that entity
    // survives instead of aborting.
    private static Exception? Finalizer(Exception? __exception)
    {
        // ArithmeticException also matches its subclasses, such as DivideByZeroException and
        // OverflowException.
        if (__exception is ArithmeticException)
            return null;
        return __exception;
    }

    private static double Sanitize(double value)
    {
        // NaN, +Infinity and -Infinity all become 0. Any finite value, even 1e300, passes through
        // unchanged.
        if (double.IsNaN(value) || double.IsInfinity(value))
            return 0.0;
        return value;
    }
}
