/*
 * Pours molten metal from a crucible in a slot into a native liquid-metal sink, and plans the
 * return of a stack into an inventory slot. Both parts serialize the slot's stack beforehand and
 * then compare its instance and bytes before they count the slot as unchanged. TryPour snapshots
 * the workplace first and restores it when the pour doesn't complete. LargeMoldReturn.Prepare only
 * simulates the merge and returns a plan whose Unchanged check callers can repeat.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal static class LargeMoldPouring
{
    /// <summary>
    /// Delegates bound once to the container's non-public GetContents and HasSolidifed methods.
    /// </summary>
    private static readonly Func<BlockSmeltedContainer, IWorldAccessor, ItemStack, KeyValuePair<ItemStack?, int>> Contents =
        AccessTools.Method(typeof(BlockSmeltedContainer), "GetContents").CreateDelegate<Func<BlockSmeltedContainer, IWorldAccessor, ItemStack, KeyValuePair<ItemStack?, int>>>();
    private static readonly Func<BlockSmeltedContainer, ItemStack, ItemStack, IWorldAccessor, bool> Solidified =
        AccessTools.Method(typeof(BlockSmeltedContainer), "HasSolidifed").CreateDelegate<Func<BlockSmeltedContainer, ItemStack, ItemStack, IWorldAccessor, bool>>();

    internal static bool IsCrucible(ItemStack? stack) => stack is not null && stack.StackSize == 1 && stack.Block is BlockSmeltedContainer && stack.Block.Code?.Domain == "game";

    /// <summary>
    /// maximum caps the units poured per call and must be from 1 to 20.
    /// </summary>
    internal static bool TryPour(LargeNativeWorkplace owner, ItemSlot source, Vec3d hit, int maximum)
    {
        if (owner.Native is not ILiquidMetalSink sink || source.Inventory is null || source.Inventory.TakeLocked || !IsCrucible(source.Itemstack)
            || maximum is < 1 or > 20 || !sink.CanReceiveAny) return false;
        var container = source.Itemstack!;
        byte[] expected = container.ToBytes();
        // The clone is read and later edited, so the slot's stack stays untouched until the pour
        // commits.
        var probe = container.Clone();
        var crucible = (BlockSmeltedContainer)probe.Block;
        var pair = Contents(crucible, owner.Boundary.World, probe);
        if (pair.Key is null || pair.Value <= 0 || !sink.CanReceive(pair.Key) || Solidified(crucible, probe, pair.Key, owner.Boundary.World)) return false;
        float temperature = probe.Collectible.GetTemperature(owner.Boundary.World, probe);
        if (!float.IsFinite(temperature)) return false;
        ItemStack? replacement = null;
        // The emptied crucible block keeps the original temperature and is used when no units
        // remain.
        string? emptied = crucible.Attributes?["emptiedBlockCode"].AsString();
        if (emptied is null) return false;
        var block = owner.Boundary.World.GetBlock(new AssetLocation(emptied));
        if (block is null || block.Id == 0) return false;
        replacement = new(block, 1);
        replacement.Collectible.SetTemperature(owner.Boundary.World, replacement, temperature);
        // From here on, any return before changed is set, or any exception, reloads the native
        // entity and its returns from this snapshot in the finally block.
        var snapshot = owner.Save();
        bool changed = false;
        try
        {
            sink.BeginFill(hit);
            int poured = Math.Min(maximum, pair.Value);
            int taken = poured;
            // taken goes in as the amount offered and comes back as what the sink left over. For
            // example, offering 20 of 50 units with 5 coming back removes 15 and leaves 35.
            sink.ReceiveLiquidMetal(pair.Key.Clone(), ref taken, temperature);
            sink.OnPourOver();
            int removed = poured - taken;
            if (removed <= 0 || taken < 0 || taken > poured) return false;
            // The pour counts only if the slot still holds the same instance with the same bytes
            // and isn't take-locked.
            if (!ReferenceEquals(source.Itemstack, container) || !expected.AsSpan().SequenceEqual(container.ToBytes())
                || source.Inventory.TakeLocked) return false;
            int units = pair.Value - removed;
            probe.Attributes.SetInt("units", units);
            probe.Attributes.RemoveAttribute("nowPouringEntityId");
            // With zero units left, the emptied crucible replaces the stack; otherwise the probe
            // with new units and no pouring marker does.
            source.Itemstack = units == 0 ? replacement : probe;
            changed = true;
            owner.Boundary.MarkChanged();
            source.MarkDirty();
            return true;
        }
        finally
        {
            if (!changed)
            {
                owner.Native.FromTreeAttributes(snapshot.GetTreeAttribute("native")!, owner.Boundary.World);
                owner.Boundary.RestoreReturns(snapshot.GetTreeAttribute("returns"));
            }
        }
    }
}

/// <summary>
/// A plan for putting a returned stack into a slot: Result is the slot's stack after merging, and
/// Remainder is what didn't fit when partial placement was allowed.
/// </summary>
internal sealed class LargeMoldReturn
{
    private readonly ItemSlot target;
    private readonly ItemStack? original;
    private readonly byte[]? bytes;
    internal ItemStack Result { get; }
    internal ItemStack? Remainder { get; }

    private LargeMoldReturn(ItemSlot slot, ItemStack? original, byte[]? bytes, ItemStack result, ItemStack? remainder)
    {
        target = slot; this.original = original; this.bytes = bytes; Result = result; Remainder = remainder;
    }

    /// <summary>
    /// True while the slot isn't put-locked and still holds the same stack instance with the same
    /// bytes as when the plan was made.
    /// </summary>
    internal bool Unchanged() => !target.Inventory.PutLocked && ReferenceEquals(target.Itemstack, original) &&
        (original is null || ((Span<byte>)(bytes!)).SequenceEqual(original.ToBytes()));

    /// <summary>
    /// Without merge, the slot must be empty. Without partial, the whole receipt must fit, so a
    /// receipt of 3 with space 2 fails. With partial, requested is 2, Result gains 2 and Remainder
    /// keeps 1.
    /// </summary>
    internal static bool Prepare(IWorldAccessor world, ItemSlot? target, ItemStack receipt, bool merge, out LargeMoldReturn? plan, bool partial = false)
    {
        plan = null;
        if (target?.Inventory is null || target.Inventory.PutLocked || receipt.StackSize <= 0 || (!merge && !target.Empty)) return false;
        var before = target.Itemstack;
        byte[]? bytes = before?.ToBytes();
        if (!target.CanHold(new DummySlot(receipt.Clone()))) return false;
        int space = target.GetRemainingSlotSpace(receipt);
        int requested = partial ? Math.Min(space, receipt.StackSize) : receipt.StackSize;
        if (requested <= 0 || space < requested) return false;
        var merged = new DummySlot(before?.Clone());
        var pending = new DummySlot(receipt.Clone());
        // The merge runs on dummy slots holding clones, so neither the target nor the receipt is
        // changed here.
        int moved = pending.TryPutInto(world, merged, requested);
        if (moved <= 0 || moved > requested || (!partial && (moved != requested || !pending.Empty)) || merged.Itemstack is null) return false;
        var candidate = new LargeMoldReturn(target, before, bytes, merged.Itemstack!, pending.Itemstack?.Clone());
        if (!candidate.Unchanged()) return false;
        plan = candidate;
        return true;
    }
}
