/*
 * Harmony postfix on EntityAgent.TryUnmount that clears a player's body and head yaw limits after
 * a successful unmount. The original method is resolved by name, and the patch is skipped if it is
 * not found.
 */
using HarmonyLib;
using Vintagestory.API.Common;

namespace zenvonix.Modules.PhysicsSafety;

/// <summary>
/// <c>EntityAgent.TryUnmount()</c> does not reset <c>BodyYawLimits</c> or
/// <c>HeadYawLimits</c> that were set while mounted, so a player who dismounts
/// can keep a restricted view swing afterwards.
///
/// Postfix only: when the unmount succeeded and the entity is a player, both
/// limits are cleared. The original behavior is otherwise unchanged.
/// </summary>
internal static class PlayerYawLimitResetPatch
{
    internal static void ApplyManualPatches(Harmony harmony)
    {
        var original = AccessTools.Method(typeof(EntityAgent), nameof(EntityAgent.TryUnmount));
        if (original is null) return;

        harmony.Patch(
            original,
            postfix: new HarmonyMethod(typeof(PlayerYawLimitResetPatch), nameof(Postfix)));
    }

    /// <summary>
    /// __result is TryUnmount's own return value. False means the entity is still mounted, so its
    /// limits are left in place.
    /// </summary>
    private static void Postfix(EntityAgent __instance, bool __result)
    {
        if (!__result) return;
        // Non-player agents keep whatever limits they had.
        if (__instance is not EntityPlayer player) return;

        // Null means "no limits", same as never being mounted.
        player.BodyYawLimits = null;
        player.HeadYawLimits = null;
    }
}
