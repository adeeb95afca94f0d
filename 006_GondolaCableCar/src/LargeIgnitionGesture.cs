using System;
using Vintagestory.API.Common;

namespace GondolaCableCar;

/// <summary>
/// Client-only authorization ticket for workshop ignition. It retains the full raycast address;
/// the server must rediscover that exact owner/furniture pair before consuming tool durability.
/// </summary>
internal sealed class LargeIgnitionGesture
{
    internal readonly LargeWorkshopClientAddress Address;
    internal readonly IPlayer Player;
    internal readonly ItemSlot Slot;
    internal readonly ItemStack Stack;
    internal readonly LargeLiveWorkplace Owner;
    private readonly byte[] original;
    private readonly long started;

    internal LargeIgnitionGesture(LargeWorkshopClientAddress address, IPlayer player, ItemSlot slot,
        LargeLiveWorkplace owner, long now)
    {
        Address = address; Player = player; Slot = slot;
        // The tool stack is required; its bytes are snapshotted now so any later change voids the
        // ticket.
        Stack = slot.Itemstack ?? throw new ArgumentException("Missing ignition tool.");
        Owner = owner; original = Stack.ToBytes(); started = now;
    }

    internal bool Valid(IPlayer player, long now)
        => ReferenceEquals(Player, player) && !Owner.Released && now >= started && now - started <= 30000 &&
            ReferenceEquals(player.InventoryManager.ActiveHotbarSlot, Slot) &&
            ReferenceEquals(Slot.Itemstack, Stack) && original.AsSpan().SequenceEqual(Stack.ToBytes());

    /// <summary>
    /// Elapsed time in seconds, e.g. 4500 gives 4.5.
    /// </summary>
    internal float Seconds(long now) => (now - started) / 1000f;
}
