using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Common;

namespace TalvoVex.Tailoring;

/// <summary>
/// Forward migration for stored items whose codes changed: pattern papers and the tailoring
/// loom moved from the old contraptions domain to this one, and some garment and pattern
/// paths were renamed. After a stack resolves, this postfix re-points it at the code
/// registered here.
/// </summary>
public static class MovedItemFix
{
    private const string OldDomain = "cyterexcontraptions";

    /// <summary>Renamed garment and pattern paths.</summary>
    private static readonly Dictionary<string, string> Renamed = new()
    {
        ["clothes-head-tricorn"] = "clothes-head-buccaneer-hat",
        ["clothes-head-bandana"] = "clothes-head-smith-bandana",
        ["clothes-face-eyepatch"] = "clothes-face-buccaneer-eyepatch",
        ["clothes-waist-pirate-sash"] = "clothes-waist-buccaneer-sash",
        ["pattern-ashen"] = "pattern-ashen-scribe",
    };

    private static readonly AccessTools.FieldRef<ItemStack, Item> ItemRef =
        AccessTools.FieldRefAccess<ItemStack, Item>("item");
    private static readonly AccessTools.FieldRef<ItemStack, Block> BlockRef =
        AccessTools.FieldRefAccess<ItemStack, Block>("block");

    public static void Patch(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.Method(typeof(ItemStack), nameof(ItemStack.ResolveBlockOrItem)),
            postfix: new HarmonyMethod(typeof(MovedItemFix), nameof(ResolvePostfix)));
    }

    /// <summary>Re-points a resolved stack with an old or renamed code at this mod's current code, in place.</summary>
    public static void ResolvePostfix(ItemStack __instance, IWorldAccessor resolver, ref bool __result)
    {
        // Only stacks that resolved successfully are touched; a failed resolve is left for the
        // game to handle.
        if (!__result || resolver == null) return;
        var code = __instance.Collectible?.Code;
        if (code == null) return;
        AssetLocation mapped;
        if (code.Domain == OldDomain)
        {
            // From the old domain only pattern papers and the loom move; other old-domain codes
            // are left as they were.
            if (!code.Path.StartsWith("pattern-")
                && !code.Path.StartsWith("tailoringloom")) return;
            mapped = new AssetLocation("talvovex", Renamed.TryGetValue(code.Path, out string renamedPath) ? renamedPath : code.Path);
        }
        else if (code.Domain == "talvovex" && Renamed.TryGetValue(code.Path, out string newPath))
        {
            mapped = new AssetLocation("talvovex", newPath);
        }
        else return;

        // The private item or block field is swapped together with Id so the stack points to the
        // new collectible in memory.
        if (__instance.Class == EnumItemClass.Item)
        {
            var item = resolver.GetItem(mapped);
            // If the new code is not registered, the stack keeps its old resolved collectible.
            if (item == null) return;
            ItemRef(__instance) = item;
            __instance.Id = item.Id;
        }
        else
        {
            var block = resolver.GetBlock(mapped);
            if (block == null) return;
            BlockRef(__instance) = block;
            __instance.Id = block.Id;
        }
    }
}
