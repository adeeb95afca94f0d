using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace GondolaCableCar;

/// <summary>
/// Cable spools taken from a player's slots for a cable: reserved at once, kept when the build
/// commits, and put back into the same slots when it is disposed without a commit.
/// </summary>
internal sealed class SmallSpoolPayment : IDisposable
{
    private readonly List<(ItemSlot Slot, ItemStack Original)> originals = new();
    private bool committed, disposed;

    /// <summary>The player's carried slots, hotbar first, then the backpack.</summary>
    internal static IEnumerable<ItemSlot> PlayerSlots(IPlayer player)
    {
        var manager = player?.InventoryManager;
        if (manager is null) yield break;
        foreach (var className in new[] { GlobalConstants.hotBarInvClassName, GlobalConstants.backpackInvClassName })
        {
            if (manager.GetOwnInventory(className) is not { } inventory) continue;
            foreach (var slot in inventory) if (slot is not null) yield return slot;
        }
    }

    /// <summary>
    /// Takes the spools from the slots, fewest slots first in slot order. Nothing is taken when the
    /// slots hold fewer; zero spools reserve nothing and succeed.
    /// </summary>
    internal static bool TryReserve(IEnumerable<ItemSlot> slots, int spools, out SmallSpoolPayment payment)
    {
        payment = new SmallSpoolPayment();
        if (spools < 0) return false;
        var sources = slots.Distinct().Where(s => s.Itemstack?.Collectible is ItemCableSpool).ToArray();
        if (sources.Sum(s => (long)s.StackSize) < spools) return false;
        int remaining = spools;
        foreach (var slot in sources)
        {
            if (remaining == 0) break;
            payment.originals.Add((slot, slot.Itemstack.Clone()));
            int take = Math.Min(remaining, slot.StackSize);
            if (slot.TakeOut(take)?.StackSize != take)
            {
                payment.Dispose();
                throw new InvalidOperationException("Cable spools changed during reservation.");
            }
            slot.MarkDirty();
            remaining -= take;
        }
        return true;
    }

    internal void Commit()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        committed = true;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (committed) return;
        foreach (var (slot, original) in originals)
        {
            slot.Itemstack = original;
            slot.MarkDirty();
        }
    }
}
