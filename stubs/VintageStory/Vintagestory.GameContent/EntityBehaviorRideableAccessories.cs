// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorRideableAccessories: the wearable accessories of a rideable entity;
// an attached item with a seat config (attributes.attachableToEntity.seatConfig) is a seat of the entity, "attachableseat-<slot>".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory.GameContent
{
    public class EntityBehaviorRideableAccessories : EntityBehaviorAttachable
    {
        public EntityBehaviorRideableAccessories(Entity entity) : base(entity) { }
        public override string PropertyName() => "rideableaccessories";
        public const string SeatIdPrefix = "attachableseat-";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            inv.SlotModified += _ => { if (entity.Api?.Side == EnumAppSide.Server) UpdateSeats(); };
        }

        public override void AfterInitialized(bool onFirstSpawn)
        {
            base.AfterInitialized(onFirstSpawn);
            if (entity.Api?.Side == EnumAppSide.Server) UpdateSeats();
        }

        /// <summary>
        /// Server: the seatable's seats are its own ones plus one per slot holding a seat item (the item's seat config, at the
        /// slot's attachment point), made by the entity where it is an ISeatInstSupplier; a seat that goes lets its passenger off.
        /// A changed seat list goes to the clients as "seatdata".
        /// </summary>
        public void UpdateSeats()
        {
            var seatable = entity.GetBehavior<EntityBehaviorSeatable>();
            if (seatable == null) return;
            var current = seatable.Seats ?? Array.Empty<IMountableSeat>();
            var seats = current.Where(s => s?.SeatId?.StartsWith(SeatIdPrefix) != true).ToList();
            for (int i = 0; i < inv.Count; i++)
            {
                var seatConfig = inv[i].Itemstack?.ItemAttributes?["attachableToEntity"]["seatConfig"];
                if (seatConfig?.Exists != true) continue;
                string id = SeatIdPrefix + i;
                var seat = current.FirstOrDefault(s => s?.SeatId == id);
                if (seat == null)
                {
                    var config = seatConfig.AsObject<SeatConfig>() ?? new SeatConfig();
                    config.SeatId = id;
                    config.APName ??= wearableSlots[i]?.AttachmentPointCode;
                    seat = (entity as ISeatInstSupplier)?.CreateSeat(seatable, id, config) ?? new EntityRideableSeat(seatable, id, config);
                }
                seats.Add(seat);
            }
            foreach (var gone in current.Where(s => s != null && !seats.Contains(s))) (gone.Passenger as EntityAgent)?.TryUnmount();
            if (seats.SequenceEqual(current)) return;
            seatable.Seats = seats.ToArray();
            seatable.StoreSeatData();
        }
    }
}
