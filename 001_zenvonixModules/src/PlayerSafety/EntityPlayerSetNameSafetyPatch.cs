/*
 * Harmony prefix that, on any non-client side, stores the given name in the player's watched
 * "nametag" tree under "name" and returns false, so the original SetName does not run.
 */
using HarmonyLib;
using Vintagestory.API.Common;

namespace zenvonix.Modules.PlayerSafety;

// Client-seitige setName-Aufrufe passieren unveraendert.
[HarmonyPatch(typeof(EntityPlayer), nameof(EntityPlayer.SetName))]
internal static class EntityPlayerSetNameSafetyPatch
{
    static bool Prefix(EntityPlayer __instance, string name)
    {
        var api = __instance.Api;
        if (api?.Side == EnumAppSide.Client) return true;

        var watched = __instance.WatchedAttributes;
        // Without watched attributes, the name is dropped and the original method is still
        // skipped.
        if (watched == null) return false;

        var tree = watched.GetTreeAttribute("nametag");
        if (tree == null)
        {
            tree = new Vintagestory.API.Datastructures.TreeAttribute();
            watched["nametag"] = tree;
        }
        tree.SetString("name", name);
        return false;
    }
}
