/*
 * Applies the crafting rule: two iron ingots in slot 0 become one product stack in slot 1 once
 * accumulated work reaches maximum. Restore loads saved progress, and CanWork checks both input
 * and output room. Advance turns drive speed times elapsed seconds into work. It then crafts as
 * many items as that work, the input and the output room allow.
 */
namespace GondolaCableCar;

using System;
using Vintagestory.API.Common;

internal readonly record struct CableExtruderDrive(double Speed, double Angle) {
    internal static readonly CableExtruderDrive Stopped = new(0, 0);
}

internal sealed class CableExtruderProcess {
    internal const int InputCount = 2;
    internal double Work { get; private set; }
    internal long Completed { get; private set; }

    internal void Restore(double work, long completed, double maximum)
    {
        if (!double.IsFinite(work) || work < 0 || completed < 0)
            throw new InvalidOperationException("Invalid cable extruder progress.");
        // Saved work above one item is cut back to one item.
        Work = Math.Min(work, maximum);
        Completed = completed;
    }

    internal static bool IsIron(ItemStack stack)
        => ((stack?.StackSize ?? 0) > 0) && stack!.Collectible?.Code?.ToString() == "game:ingot-iron";

    internal static bool OutputFits(InventoryBase inventory, ItemStack product)
    {
        if (!inventory[1].Empty)
            return inventory[1].Itemstack!.Collectible.GetMergableQuantity(
                    inventory[1].Itemstack!, product, EnumMergePriority.AutoMerge) >= product.StackSize
                && inventory[1].StackSize + product.StackSize <= inventory[1].MaxSlotStackSize;
        // An empty output slot takes the product if it fits in one stack.
        return product.StackSize <= Math.Min(
            product.Collectible.MaxStackSize, inventory[1].MaxSlotStackSize);
    }

    internal static bool CanWork(InventoryBase inventory, ItemStack product)
        => product is not null && IsIron(inventory[0].Itemstack)
        && inventory[0].StackSize >= InputCount && OutputFits(inventory, product);

    internal int Advance(InventoryBase inventory, ItemStack product,
        CableExtruderDrive drive, double seconds, double maximum)
    {
        if (!double.IsFinite(seconds) || seconds <= 0
            || !double.IsFinite(drive.Speed) || !double.IsFinite(maximum) || maximum <= 0
            || !CanWork(inventory, product)) return 0;
        var delta = seconds * Math.Abs(drive.Speed);
        if (!double.IsFinite(delta)) return 0;
        var capacity = inventory[1].Empty
            ? Math.Min(product.Collectible.MaxStackSize, inventory[1].MaxSlotStackSize)
            : Math.Min(inventory[1].Itemstack!.Collectible.GetMergableQuantity(
                    inventory[1].Itemstack!, product, EnumMergePriority.AutoMerge),
                inventory[1].MaxSlotStackSize - inventory[1].StackSize);
        // Crafts the input and output room allow, e.g. 5 ingots and ample room give 2; Work is
        // capped at that many items, so at most 2 × maximum is banked.
        var outputs = Math.Min(inventory[0].StackSize / InputCount,
            capacity / product.StackSize);
        Work = Math.Min(Work + delta, maximum * outputs);
        var produced = 0;
        // The 1e-9 tolerance lets sums just short of maximum still count. Each pass moves
        // InputCount ingots into one product and carries leftover work over, at most MaxStackSize
        // items per call.
        while (Work + 1e-9 >= maximum && CanWork(inventory, product)
            && produced < product.Collectible.MaxStackSize) {
            // Stops before the checked increment could overflow.
            if (Completed == long.MaxValue) break;
            var input = inventory[0].Itemstack!.Clone();
            input.StackSize -= InputCount;
            var output = inventory[1].Empty
                ? product.Clone()
                : inventory[1].Itemstack!.Clone();
            if (!inventory[1].Empty) output.StackSize += product.StackSize;
            inventory[0].Itemstack = input.StackSize == 0 ? null : input;
            inventory[1].Itemstack = output;
            Work = Math.Max(0, Work - maximum);
            Completed = checked(Completed + 1);
            ++produced;
        }
        // Once blocked, banked work drops to at most one item.
        if (!CanWork(inventory, product)) Work = Math.Min(Work, maximum);
        // Slots are marked dirty only when items moved.
        if (produced != 0) {
            inventory[0].MarkDirty();
            inventory[1].MarkDirty();
        }
        return produced;
    }
}
