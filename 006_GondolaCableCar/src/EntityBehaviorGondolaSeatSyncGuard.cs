/*
 * On clients, rebuilds a Universal cabin's seat array whenever the synced "seatdata" tree changes,
 * so the seats follow the tree's order of seat ids. Seats are reused by id and given fresh
 * configs, or created through the cabin when missing. A seat is replaced when it no longer matches
 * whether its bay's animal post is registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>
/// Keeps Harmony-added Universal seats aligned with the Quantity Of Seats
/// patch that recreates the standard cabin's dynamic seatable collection.
/// </summary>
public sealed class EntityBehaviorGondolaSeatSyncGuard : EntityBehavior
{
    public EntityBehaviorGondolaSeatSyncGuard(Entity entity) : base(entity) { }

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        base.Initialize(properties, attributes);
        if (entity.Api.Side == EnumAppSide.Client)
        {
            // Only clients listen. The server's seat array is never rebuilt here.
            entity.WatchedAttributes.RegisterModifiedListener("seatdata", AlignDynamicSeats);
        }
    }

    private void AlignDynamicSeats()
    {
        if (entity is not EntityGondolaCabin cabin || !GondolaCabinModules.IsUniversal(cabin)) return;
        if (entity.WatchedAttributes.GetTreeAttribute("seatdata") is not ITreeAttribute data
            || entity.GetBehavior<EntityBehaviorSeatable>() is not { } seatable) return;
        IMountableSeat[] current = seatable.Seats ?? Array.Empty<IMountableSeat>();
        List<IMountableSeat> seats = new(data.Count);
        // Entries are read as "s0" up to "s" followed by Count minus one, and that index order
        // becomes the seat order.
        for (int i = 0; i < data.Count; i++)
        {
            ITreeAttribute? seatData = data.GetTreeAttribute("s" + i);
            string? seatId = seatData?.GetString("seatid");
            // A missing id or an unknown config aborts the whole rebuild and leaves the current
            // seats unchanged.
            if (string.IsNullOrEmpty(seatId) || !GondolaCabinModules.TryCreateSeatConfig(seatId, out SeatConfig? config)) return;
            IMountableSeat? existing = current.FirstOrDefault(candidate => string.Equals(candidate.SeatId, seatId, StringComparison.Ordinal));
            bool postSeat = GondolaAnimalTransport.TryPostSeatId(seatId, out int bay) && GondolaAnimalTransport.IsRegisteredPost(cabin, bay);
            // A registered post bay gets the animal seat config instead.
            if (postSeat) config = GondolaAnimalTransport.SeatConfig(seatId);
            // A seat of the wrong kind is discarded so a seat of the right kind is created.
            if ((existing is GondolaAnimalSeat) != postSeat)
            {
                existing = null;
            }
            if (existing == null || existing.Config == null)
            {
                existing = cabin.CreateSeat(seatable, seatId, config!);
            }
            else
            {
                existing.Config = config;
            }
            seats.Add(existing);
        }
        // The rebuilt array replaces the old one, so seats whose ids are absent from the tree are
        // dropped.
        seatable.Seats = seats.ToArray();
    }

    public override string PropertyName() => "gondolaseatsyncguard";
}
