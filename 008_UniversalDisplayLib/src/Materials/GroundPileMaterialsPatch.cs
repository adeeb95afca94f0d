using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.GameContent;

namespace UniversalDisplayLib.Materials;

/// <summary>
/// Stacked ground piles take their face textures from the pile's own shape. This postfix
/// picks from the stored kit's materials first; kits with no materials-controlled fields are
/// left untouched.
/// </summary>
public static class GroundPileMaterialsPatch
{
    internal static MethodBase TargetMethod()
        => AccessTools.Method(typeof(BlockEntityGroundStorage), "get_Item", [typeof(string)]);

    internal static void Postfix(BlockEntityGroundStorage __instance, string textureCode, ref TextureAtlasPosition __result)
    {
        try
        {
            // Only the stacking layout reads textures per pile; other layouts keep their own
            // result.
            if (__instance?.StorageProps?.Layout != EnumGroundStorageLayout.Stacking) return;
            if (__instance.Api is not ICoreClientAPI capi) return;
            var stack = __instance.Inventory?[0]?.Itemstack;
            // Inventory slot 0 stands for the whole pile; only kits carrying the behavior are
            // changed.
            if (stack?.Collectible?.GetCollectibleBehavior<CollectibleBehaviorMaterials>(true) is not { } kitBehavior) return;
            var position = kitBehavior.PositionFor(capi, BlockBehaviorMaterials.TypesOf(stack.Attributes), textureCode, __instance.Pos);
            // A null position keeps the pile's own texture, so unresolved or still-loading codes
            // fall back.
            if (position != null) __result = position;
        }
        catch { /* do not let a patch fault take down rendering */ }
    }
}
