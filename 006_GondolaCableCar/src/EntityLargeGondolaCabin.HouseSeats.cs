/*
 * Turns seat furniture in the cabin's house layout into seats a player can mount. The client sends
 * a seat request tagged with the cabin identity and the published layout revision, and the server
 * checks it before mounting the player. Seat objects are cached in houseSeats by module id, and
 * the cache is pruned whenever the placement list instance changes. Entries in mountingHouseSeats
 * mark seats that are mid-mount, so those seats count as occupied. PruneHouseSeats unmounts dead
 * or mismatched players, and StopHouseSeats unmounts everyone and clears all seat state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace GondolaCableCar;

public sealed partial class EntityLargeGondolaCabin
{
    /// <summary>
    /// Reads the live furnishings when house is set; otherwise it reads the published public
    /// layout.
    /// </summary>
    internal bool IsCurrentHouseSeat(Guid id) =>
        (house?.Furnishings.Placements ?? PublicHouseLayout).Any(
            module => module.Id == id && module.Kind == LargeHouseModuleKind.Seat);

    /// <summary>
    /// A seat counts as taken while a mount is in progress, even before it has a passenger.
    /// </summary>
    internal bool IsHouseSeatOccupied(Guid id) =>
        mountingHouseSeats.Contains(id) ||
        houseSeats.TryGetValue(id, out var seat) && seat.Passenger is not null;

    internal LargeFurnitureSeat? GetHouseSeat(Guid id)
    {
        var placements = house?.Furnishings.Placements ?? PublicHouseLayout;
        // The cache is keyed to the placement list instance, so a new list means the layout
        // changed and cached seats whose ids are no longer seats are dropped.
        if (!ReferenceEquals(placements, houseSeatLayout))
        {
            var ids = new HashSet<Guid>(placements
                .Where(m => m.Kind == LargeHouseModuleKind.Seat).Select(m => m.Id));
            // ToArray snapshots the keys so entries can be removed from the dictionary inside the
            // loop.
            foreach (var key in houseSeats.Keys.Where(key => !ids.Contains(key)).ToArray())
                houseSeats.Remove(key);
            houseSeatLayout = placements;
        }
        foreach (var placement in placements)
        {
            if (placement.Id != id || placement.Kind != LargeHouseModuleKind.Seat ||
                LargeSeatFurniture.Resolve(Api, placement.ItemCode) is null) continue;
            if (houseSeats.TryGetValue(id, out var existing))
            {
                // The cached seat is kept if the item is unchanged, or if someone sits on it so
                // the passenger keeps the object they are mounted on; otherwise a new seat object
                // replaces it.
                if (existing.Placement.ItemCode == placement.ItemCode ||
                    existing.Passenger is not null) return existing;
            }
            var seat = new LargeFurnitureSeat(this, placement);
            houseSeats[id] = seat;
            return seat;
        }
        return null;
    }

    internal void RequestHouseSeat(Guid module)
    {
        if (Api is not ICoreClientAPI client || !IsCurrentHouseSeat(module) ||
            CabinIdentity == Guid.Empty) return;
        // A missing layout tree reads as -1, and no packet is sent until a revision has been
        // published.
        long revision = WatchedAttributes.GetTreeAttribute(PublicLayoutKey)
            ?.GetLong("revision", -1) ?? -1;
        if (revision >= 0)
            client.Network.SendEntityPacket(EntityId, HouseSeatPacket,
                LargeWorkplacePickupWire.Encode(new LargeWorkplacePickupRequest(
                    CabinIdentity, module, revision)));
    }

    void HandleHouseSeat(IServerPlayer player, byte[] data)
    {
        // Rejects requests for another cabin or an outdated layout revision, and ignores use while
        // shift is held.
        if (player?.Entity is null ||
            !LargeWorkplacePickupWire.TryRead(data, out var request) ||
            request.Cabin != CabinIdentity ||
            house?.Furnishings.Revision != request.LayoutRevision ||
            player.Entity.Controls.ShiftKey) return;
        TryUseHouseSeat(player, request.Module);
    }

    internal bool TryUseHouseSeat(IServerPlayer player, Guid module)
    {
        // The mountingHouseSeats reservation is made only after every other check passes, and it
        // fails for a duplicate request that is already mounting.
        if (Api is not ICoreServerAPI || house is null ||
            !CanInteractWithWorkplace(player, module) || player.Entity.MountedOn is not null ||
            IsHouseSeatOccupied(module) || GetHouseSeat(module) is not { } seat ||
            !mountingHouseSeats.Add(module)) return false;
        bool mounted = false;
        // If TryMount fails but left the player on this seat, the player is unmounted; the inner
        // finally releases the reservation even if unmounting throws.
        try { return mounted = player.Entity.TryMount(seat); }
        finally
        {
            try
            {
                if (!mounted && player.Entity.MountedOn == seat) player.Entity.TryUnmount();
            }
            finally { mountingHouseSeats.Remove(module); }
        }
    }

    void PruneHouseSeats()
    {
        // pruningSeats stops a nested call from running while a prune is in progress.
        if (houseSeats.Count == 0 || pruningSeats) return;
        pruningSeats = true;
        try
        {
            // Passengers are gathered first, so no unmount runs while houseSeats is being
            // enumerated.
            seatPrune.Clear();
            foreach (var seat in houseSeats.Values)
                if (seat.Passenger is not null) seatPrune.Add(seat);
            foreach (var seat in seatPrune)
            {
                // Non-player passengers are skipped. A player is unmounted if dead or if their uid
                // no longer resolves to this same entity.
                if (seat.Passenger is not EntityPlayer player || player.Alive &&
                    Api.World.PlayerByUid(player.PlayerUID)?.Entity == player) continue;
                player.TryUnmount();
            }
        }
        finally { seatPrune.Clear(); pruningSeats = false; }
    }

    void StopHouseSeats()
    {
        // Only agents still mounted on this exact seat are unmounted.
        foreach (var seat in houseSeats.Values.ToArray())
            if (seat.Passenger is EntityAgent agent && agent.MountedOn == seat)
                agent.TryUnmount();
        houseSeats.Clear(); mountingHouseSeats.Clear(); houseSeatLayout = null;
    }
}
