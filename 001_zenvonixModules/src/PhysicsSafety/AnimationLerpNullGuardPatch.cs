/*
 * Harmony patch that intercepts the animation keyframe lerp for one channel of one element.
 * ApplyManualPatches stores the logger in static state and attaches Prefix to the exact
 * lerpKeyFrameElement signature. It must run first, or warnings are dropped. Prefix lets the
 * original run when all six X/Y/Z values of the requested channel are present. Otherwise it fills
 * the pose itself through LerpSafe and skips the original. LogOnce then reports the malformed
 * channel, using a static key set so each report appears only once.
 */
using HarmonyLib;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace zenvonix.Modules.PhysicsSafety;

/// <summary>
/// Prefix replacement for <c>Animation.lerpKeyFrameElement</c> that guards against a NRE
/// when a mod animation has a shape element with a channel <i>half-written</i> (e.g.
/// <c>OffsetX</c> set but <c>OffsetY</c>/<c>OffsetZ</c> null).
///
/// Behaviour:
///   - Both keyframe elements null → return false (skip entirely; render shape at its
///     baked-in position, same as a channel-less animation).
///   - All six values of the channel present → let vanilla handle it.
///   - Partial channel coverage → lerp the present side(s) with a fallback for the
///     missing one, and log once per (animation, element, channel) tuple so the
///     content creator can find and fix the malformed shape JSON.
/// </summary>
internal static class AnimationLerpNullGuardPatch
{
    /// <summary>
    /// Assigned by ApplyManualPatches. While it is null, every warning in this class is silently
    /// skipped through the null-conditional calls.
    /// </summary>
    private static ILogger? logger;
    /// <summary>
    /// Keys have the form "animationCode|elementName|channel". Entries are never removed, so each
    /// combination warns at most once for the life of the process.
    /// </summary>
    private static readonly HashSet<string> logAntiSpam = new();

    internal static void ApplyManualPatches(Harmony harmony, ILogger log)
    {
        logger = log;

        // The lookup matches on name plus exact parameter types, including the by-ref ElementPose
        // built with MakeByRefType. Any signature drift returns null rather than binding the wrong
        // overload.
        var original = AccessTools.Method(
            typeof(Animation), "lerpKeyFrameElement",
            [typeof(AnimationKeyFrameElement), typeof(AnimationKeyFrameElement), typeof(int), typeof(float), typeof(ElementPose).MakeByRefType()]);

        if (original is null)
        {
            logger?.Warning("[PhysicsSafety] Animation.lerpKeyFrameElement not found — null-guard patch skipped.");
            return;
        }

        // Harmony binds Prefix's parameters by name, so prev, next, forFlag, t and transform must
        // keep the original method's parameter names.
        harmony.Patch(
            original,
            prefix: new HarmonyMethod(typeof(AnimationLerpNullGuardPatch), nameof(Prefix)));
    }

    private static bool Prefix(
        Animation __instance,
        AnimationKeyFrameElement? prev,
        AnimationKeyFrameElement? next,
        int forFlag,
        float t,
        ref ElementPose transform)
    {
        // Both null — render shape at its baked-in position.
        if (prev is null && next is null) return false;

        // forFlag 0 means offset and 1 means rotation; any other value is treated as stretch.
        // LogOnce uses the same mapping, so the two switches must stay in step.
        switch (forFlag)
        {
            case 0: // offset
            {
                var values = new double?[] { prev?.OffsetX, next?.OffsetX, prev?.OffsetY, next?.OffsetY, prev?.OffsetZ, next?.OffsetZ };
                // Returning true runs the original lerp untouched. The guard only takes over when
                // at least one of the six values is null.
                if (HasAll(values)) return true; // all fine — let vanilla handle it
                // Offsets are divided by 16 before being stored as translation. For example,
                // prev.OffsetX = 8 with next.OffsetX missing gives LerpSafe 8, so translateX =
                // 0.5.
                transform.translateX = LerpSafe(prev?.OffsetX, next?.OffsetX, t) / 16f;
                transform.translateY = LerpSafe(prev?.OffsetY, next?.OffsetY, t) / 16f;
                transform.translateZ = LerpSafe(prev?.OffsetZ, next?.OffsetZ, t) / 16f;
                break;
            }
            case 1: // rotation
            {
                var values = new double?[] { prev?.RotationX, next?.RotationX, prev?.RotationY, next?.RotationY, prev?.RotationZ, next?.RotationZ };
                if (HasAll(values)) return true;
                transform.degX = LerpSafe(prev?.RotationX, next?.RotationX, t);
                transform.degY = LerpSafe(prev?.RotationY, next?.RotationY, t);
                transform.degZ = LerpSafe(prev?.RotationZ, next?.RotationZ, t);
                break;
            }
            default: // stretch
            {
                var values = new double?[] { prev?.StretchX, next?.StretchX, prev?.StretchY, next?.StretchY, prev?.StretchZ, next?.StretchZ };
                if (HasAll(values)) return true;
                // Stretch falls back to 1.0 rather than the 0 used for offset and rotation. An
                // axis missing on both keyframes then stays unscaled instead of collapsing to zero
                // size.
                transform.scaleX = LerpSafe(prev?.StretchX, next?.StretchX, t, 1.0f);
                transform.scaleY = LerpSafe(prev?.StretchY, next?.StretchY, t, 1.0f);
                transform.scaleZ = LerpSafe(prev?.StretchZ, next?.StretchZ, t, 1.0f);
                break;
            }
        }

        // This is reached only on the partial-channel path, because the complete path has already
        // returned true.
        LogOnce(__instance, prev, next, forFlag);
        // False skips the original, so the null-dereferencing code never sees the half-written
        // channel.
        return false; // we handled it
    }

    private static bool HasAll(params double?[] values)
    {
        // A single null among the six values is enough to send the call down the fallback path.
        foreach (var v in values) if (v is null) return false;
        return true;
    }

    private static float LerpSafe(double? a, double? b, float t, float fallback = 0)
    {
        // A missing side holds the other side's value, so the value stays still. With a = 2 and b
        // missing, fa = fb = 2, giving 2 for any t. With a missing and b = 4, the result is 4. If
        // both are missing, the fallback is used. With a = 2, b = 6 and t = 0.5, the result is 4.
        float fa = a.HasValue ? (float)a.Value : (b.HasValue ? (float)b.Value : fallback);
        float fb = b.HasValue ? (float)b.Value : fa;
        return fa + (fb - fa) * t;
    }

    private static void LogOnce(Animation? anim, AnimationKeyFrameElement? prev,
                                  AnimationKeyFrameElement? next, int forFlag)
    {
        try
        {
            // Prefix has already returned when both keyframes are null, so at least one side is
            // non-null here. The "?" default only covers a missing ForElement or Name.
            var element = (prev ?? next)?.ForElement;
            string elementName = element?.Name ?? "?";
            string flag = forFlag switch
            {
                0 => "offset",
                1 => "rotation",
                _ => "stretch",
            };
            string key = $"{anim?.Code}|{elementName}|{flag}";
            // HashSet.Add returns false for a key already seen, which ends the call before any
            // logging.
            if (!logAntiSpam.Add(key)) return;
            logger?.Warning(
                "[PhysicsSafety] Animation '{0}' element '{1}' has a partially-written {2} channel (one of X/Y/Z missing) — lerped with hold-still fallback. Fix the shape JSON.",
                anim?.Code, elementName, flag);
        }
        catch
        {
            // never throw from a logging path
        }
    }
}
