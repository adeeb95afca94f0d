/*
 * Helpers for mold racks, tool molds and ingot molds held as native block entities in a
 * LargeNativeWorkplace. They decide which held stacks count as molds and which controls pick one
 * up. They push the boundary block's attributes and the receipt into the native entity by
 * reflection. On pickup they turn the native block's drops into the single stack that is returned.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal static class LargeMoldFurniture
{
    /// <summary>
    /// Falls back to the ceramic place sound when the block has no place sound or that sound has no
    /// location.
    /// </summary>
    internal static SoundAttributes PlacementSound(BlockSounds? sounds) => sounds?.Place is { Location: { } } sound ? sound : new(new AssetLocation("sounds/block/ceramicplace"));

    internal static bool IsFloorMold(LargeHouseModuleKind kind) => kind is LargeHouseModuleKind.ToolMold or LargeHouseModuleKind.IngotMold;

    /// <summary>
    /// Floor molds need no shift and no active hand use, with an empty hand or a tool or ingot mold
    /// in it; any other kind needs shift and an empty hand.
    /// </summary>
    internal static bool PickupControls(LargeHouseModuleKind kind, EntityControls controls, ItemStack? held) =>
        IsFloorMold(kind) ? !controls.ShiftKey && controls.HandUse == EnumHandInteract.None && PickupHand(held) : controls.ShiftKey && held is null;

    private static bool PickupHand(ItemStack? held) => held is null || held.Block is BlockToolMold or BlockIngotMold;

    /// <summary>
    /// Because | binds tighter than &amp;&amp;, the fill test reads (fill0 is 0) or singleUse. The
    /// mold must also not be shattered, and an ingot mold must have quantity 1, which is the
    /// default when the attribute is missing.
    /// </summary>
    internal static bool PickupPreview(LargeHouseModuleKind kind, EntityControls controls, ItemStack? held, ITreeAttribute? values, bool singleUse = false) =>
        IsFloorMold(kind) && PickupControls(kind, controls, held) && values is not null && values.GetInt("fill0") == 0 | singleUse && !values.GetBool("shattered0") && (kind == LargeHouseModuleKind.ToolMold || values.GetInt("quantity", 1) == 1);

    /// <summary>
    /// Only exact type matches from the game domain pass, so subclasses are rejected, and molds
    /// must be the fired variant; on false, kind is left as Seat.
    /// </summary>
    internal static bool TryKind(ItemStack? stack, out LargeHouseModuleKind kind)
    {
        kind = LargeHouseModuleKind.Seat;
        var block = stack?.Block;
        if (block is null || block.Code?.Domain != "game") return false;
        if (block.GetType() == typeof(BlockMoldRack)) { kind = LargeHouseModuleKind.MoldRack; return true; }
        if (block.GetType() == typeof(BlockToolMold) && block.Variant?["materialtype"] == "fired") { kind = LargeHouseModuleKind.ToolMold; return true; }
        if (block.GetType() == typeof(BlockIngotMold) && block.Variant?["type"] == "fired") { kind = LargeHouseModuleKind.IngotMold; return true; }
        return false;
    }

    /// <summary>
    /// Writes requiredUnits (default 100), fillHeight (default 2) and breaksWhenFilled (default
    /// false) from the boundary block's attributes into the tool mold's private fields. An ingot
    /// mold gets a one-item clone of the receipt as its left mold.
    /// </summary>
    internal static void Prepare(LargeNativeWorkplace owner, ItemStack? receipt)
    {
        if (owner.Native is BlockEntityToolMold tool)
        {
            var attributes = owner.Boundary.Block.Attributes;
            AccessTools.Field(typeof(BlockEntityToolMold), "requiredUnits").SetValue(tool, attributes?["requiredUnits"].AsInt(100) ?? 100);
            AccessTools.Field(typeof(BlockEntityToolMold), "fillHeight").SetValue(tool, attributes?["fillHeight"].AsFloat(2) ?? 2);
            AccessTools.Field(typeof(BlockEntityToolMold), "breaksWhenFilled").SetValue(tool, attributes?["breaksWhenFilled"].AsBool() ?? false);
        }
        if (owner.Native is BlockEntityIngotMold ingot && receipt is not null)
        {
            ingot.MoldLeft = receipt.Clone();
            ingot.MoldLeft.StackSize = 1;
        }
        if (owner.Native is BlockEntityMoldRack rack) AccessTools.Field(typeof(BlockEntityMoldRack), "block").SetValue(rack, owner.Boundary.Block);
        if (owner.Kind is LargeHouseModuleKind.ToolMold or LargeHouseModuleKind.IngotMold) LargeNativeMoldWear.Prepare(owner, receipt);
    }

    /// <summary>
    /// An ingot mold counts as empty only when both sides are empty and it has a single mold;
    /// unmatched native types are never empty.
    /// </summary>
    internal static bool Empty(LargeNativeWorkplace owner) => owner.Native switch
    {
        BlockEntityMoldRack rack => rack.Inventory.Empty,
        BlockEntityToolMold tool => tool.MetalContent is null && tool.FillLevel == 0,
        BlockEntityIngotMold ingot => ingot.ContentsLeft is null && ingot.ContentsRight is null && ingot.QuantityMolds == 1,
        _ => false
    };

    internal static ItemStack Pickup(LargeNativeWorkplace owner, ItemStack? paid)
    {
        // Exactly one non-null drop with at least one item is required, both here and after the
        // adjustment below.
        var drops = owner.Native.Block.GetDrops(owner.Boundary.World, owner.Native.Pos, null);
        if (drops.Length != 1 || drops[0] is null || drops[0].StackSize < 1)
            throw new InvalidOperationException("Mold pickup requires one complete native return.");
        // Wear & Tear patches these native Block.GetDrops methods in the single-player host when
        // that mod is present. A direct official instance call cannot see that patch.
        foreach (var behavior in owner.Native.Behaviors)
        {
            // Only the first behavior from that assembly is used. Tool molds get the tool fix
            // unless shattered, and ingot molds get the ingot fix unless the left mold is
            // shattered. The loop then stops.
            var assembly = behavior.GetType().Assembly;
            if (assembly.GetName().Name != "wearandtear") continue;
            if (owner.Native is BlockEntityToolMold tool && !tool.Shattered)
                drops[0] = (ItemStack)assembly.GetType("WearAndTear.Code.HarmonyPatches.ToolMoldPatches")!.GetMethod("FixItemStack")!.Invoke(null, [drops[0], tool, null])!;
            if (owner.Native is not BlockEntityIngotMold ingot || ingot.ShatteredLeft) break;
            drops[0] = (ItemStack)assembly.GetType("WearAndTear.Code.HarmonyPatches.IngotMoldPatches")!.GetMethod("FixItemstack")!.Invoke(null, [drops[0], ingot])!;
            break;
        }
        if (drops.Length != 1 || drops[0] is null || drops[0].StackSize < 1)
            throw new InvalidOperationException("Mold pickup requires one complete native return.");
        return drops[0];
    }
}
