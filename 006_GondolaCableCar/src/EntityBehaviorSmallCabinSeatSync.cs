/*
 * On the client, rebuilds the cabin's seat list whenever the synced "seatdata" tree changes. An
 * empty tree clears the seats, and a single attachableseat-0 entry keeps or creates one seat with
 * the current config. Any other layout is left unchanged. The listener is registered in Initialize
 * and removed on despawn.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace GondolaCableCar;

public sealed class EntityBehaviorSmallCabinSeatSync : EntityBehavior
{
    /// <summary>
    /// The delegate is kept so that the same instance can be unregistered.
    /// </summary>
    private Action listener;
    public EntityBehaviorSmallCabinSeatSync(Entity entity) : base(entity) { }
    public override string PropertyName() => "smallcabinseatsync";

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        base.Initialize(properties, attributes);
        if (entity.Api.Side != EnumAppSide.Client) return;
        listener = Align;
        entity.WatchedAttributes.RegisterModifiedListener("seatdata", listener);
    }

    private void Align()
    {
        if (entity is not EntitySmallGondolaCabin cabin || entity.GetBehavior<EntityBehaviorSeatable>() is not { } seatable ||
            entity.WatchedAttributes.GetTreeAttribute("seatdata") is not { } seatdata) return;
        if (seatdata.Count == 0) seatable.Seats = Array.Empty<IMountableSeat>();
        else if (seatdata.Count != 1 || seatdata.GetTreeAttribute("s0")?.GetString("seatid") != "attachableseat-0") return;
        else
        {
            var config = SmallCabinModules.SeatConfig();
            // An existing seat with a matching id is reused and only its config is replaced.
            var seat = seatable.Seats?.FirstOrDefault(s => s.SeatId == config.SeatId);
            if (seat is null) seat = cabin.CreateSeat(seatable, config.SeatId, config);
            else seat.Config = config;
            seatable.Seats = new[] { seat };
        }
    }

    public override void OnEntityDespawn(EntityDespawnData despawn)
    {
        if (listener is not null)
            entity.WatchedAttributes.UnregisterListener(listener);
        listener = null;
        base.OnEntityDespawn(despawn);
    }
}
