/*
 * Harmony patches on GUI dialog methods that drive the rollback in DialogRollbackState: an Escape
 * key press marks the dialog's snapshot as cancelled, and the close-path methods then ask for that
 * snapshot to be restored.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;

namespace zenvonix.Modules.CharacterDialogs;

[HarmonyPatch]
public static class DialogClosePatch
{
    /// <summary>
    /// Returns each of OnGuiClosed, TryClose and Close that AccessTools.Method finds on every
    /// discovered dialog type, so any of these close routes runs the prefix.
    /// </summary>
    public static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var type in DialogTypeDiscovery.GetGuiDialogDerivedTypes())
        {
            var onGuiClosed = AccessTools.Method(type, "OnGuiClosed");
            if (onGuiClosed != null) yield return onGuiClosed;

            var tryClose = AccessTools.Method(type, "TryClose");
            if (tryClose != null) yield return tryClose;

            var close = AccessTools.Method(type, "Close");
            if (close != null) yield return close;
        }
    }

    public static void Prefix(object __instance)
    {
        DialogRollbackState.RestoreIfNotCommitted(__instance);
    }
}

[HarmonyPatch]
public static class DialogKeydownPatch
{
    public static IEnumerable<MethodBase> TargetMethods()
    {
        // Includes GuiDialog itself so that an Escape handled only by the base OnKeyDown is still
        // seen.
        foreach (var type in DialogTypeDiscovery.GetGuiDialogDerivedTypes(includeBase: true))
        {
            var onKeyDown = AccessTools.Method(type, "OnKeyDown");
            if (onKeyDown != null) yield return onKeyDown;
        }
    }

    public static void Prefix(object __instance, KeyEvent args)
    {
        // Only Escape counts as cancelling; other keys leave the snapshot uncancelled, so the next
        // close keeps the current state.
        if (__instance != null && args != null && args.KeyCode == (int)GlKeys.Escape)
            DialogRollbackState.MarkCancelled(__instance);
    }
}
