/*
 * Builds a TreeAttribute snapshot of a quern, oven, mold rack, tool mold or ingot mold for
 * display. Private engine members are reached through Harmony reflection: the two matrix
 * generators are bound once as delegates, while oven fields are read on every call. Stacks are
 * stored as clones under "itemN", and mold temperatures are read back from those stored entries,
 * so the items must be written first.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal static class LargeUtilityDisplay
{
    private static readonly Func<BlockEntityMoldRack, float[][]> RackMatrices =
        AccessTools.Method(typeof(BlockEntityMoldRack), "genTransformationMatrices")
            .CreateDelegate<Func<BlockEntityMoldRack, float[][]>>();
    private static readonly Func<BlockEntityOven, float[][]> OvenMatrices =
        AccessTools.Method(typeof(BlockEntityOven), "genTransformationMatrices")
            .CreateDelegate<Func<BlockEntityOven, float[][]>>();

    internal static bool Kind(LargeHouseModuleKind kind) => kind is
        LargeHouseModuleKind.Quern or LargeHouseModuleKind.Oven or LargeHouseModuleKind.MoldRack or
        LargeHouseModuleKind.ToolMold or LargeHouseModuleKind.IngotMold;

    internal static TreeAttribute Project(LargeNativeWorkplace owner)
    {
        // A utility kind whose Native matches none of the types below yields a tree holding only
        // "utility".
        if (!Kind(owner.Kind)) return null;
        var tree = new TreeAttribute();
        tree.SetInt("utility", (int)owner.Kind);
        if (owner.Native is BlockEntityQuern quern)
        {
            tree.SetBool("grinding", quern.GrindSpeed > 0);
            tree.SetBool("canGrind", LargeQuernFurniture.CanGrind(quern));
            LargeQuernFurniture.Dialog(quern, tree);
        }
        if (owner.Native is BlockEntityMoldRack rack)
        {
            var matrices = RackMatrices(rack);
            for (int slot = 0; slot < rack.Inventory.Count; slot++)
            {
                Item(slot, rack.Inventory[slot].Itemstack, tree);
                tree["matrix" + slot] = new FloatArrayAttribute(matrices[slot]);
            }
        }
        if (owner.Native is BlockEntityOven oven)
        {
            tree.SetBool("burning", oven.IsBurning);
            // The boxed field is unboxed to float before the int cast; a direct int cast of the
            // boxed value would throw.
            tree.SetInt("temperature", (int)(float)AccessTools.Field(typeof(BlockEntityOven), "ovenTemperature").GetValue(oven));
            tree.SetBool("fuel", oven.HasFuel);
            tree.SetFloat("burnTime", (float)AccessTools.Field(typeof(BlockEntityOven), "fuelBurnTime").GetValue(oven));
            var matrices = OvenMatrices(oven);
            var baking = (OvenItemData[])AccessTools.Field(typeof(BlockEntityOven), "bakingData").GetValue(oven);
            // Slots follow the generated matrices, and a slot temperature is written only where
            // bakingData has an entry.
            for (int slot = 0; slot < matrices.Length; slot++)
            {
                Item(slot, oven.Inventory[slot].Itemstack, tree);
                tree["matrix" + slot] = new FloatArrayAttribute(matrices[slot]);
                if (slot < baking.Length)
                    tree.SetInt("temperature" + slot, (int)baking[slot].temp);
            }
        }
        if (owner.Native is BlockEntityToolMold tool)
        {
            Item(0, tool.MetalContent, tree);
            tree.SetInt("fill0", tool.FillLevel);
            tree.SetBool("shattered0", tool.Shattered);
        }
        if (owner.Native is BlockEntityIngotMold ingot)
        {
            tree.SetInt("quantity", ingot.QuantityMolds);
            if (ingot.MoldLeft is not null) tree.SetItemstack("mold0", ingot.MoldLeft.Clone());
            if (ingot.MoldRight is not null) tree.SetItemstack("mold1", ingot.MoldRight.Clone());
            Item(0, ingot.ContentsLeft, tree);
            Item(1, ingot.ContentsRight, tree);
            tree.SetInt("fill0", ingot.FillLevelLeft);
            tree.SetInt("fill1", ingot.FillLevelRight);
            tree.SetBool("shattered0", ingot.ShatteredLeft);
            tree.SetBool("shattered1", ingot.ShatteredRight);
        }
        // Empty slots get no temperature key, and the value is truncated to an int.
        if (owner.Native is BlockEntityToolMold or BlockEntityIngotMold)
        {
            for (int slot = 0; slot < 2; slot++)
            {
                var stack = tree.GetItemstack("item" + slot);
                if (stack is not null)
                    tree.SetInt("temperature" + slot,
                        (int)stack.Collectible.GetTemperature(owner.Boundary.World, stack));
            }
        }
        return tree;
    }
    private static void Item(int slot, ItemStack stack, TreeAttribute tree)
    {
        // A missing "itemN" key marks an empty slot.
        if (stack is not null) tree.SetItemstack("item" + slot, stack.Clone());
    }
}
