// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorSeatable: the behaviour that gives an entity its seats.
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
    public class EntityBehaviorSeatable : EntityBehavior, IMountable
    {
        public IMountableSeat[] Seats { get; set; } = Array.Empty<IMountableSeat>();
        public EntityPos Position => entity.SidedPos;
        public double StepPitch => 0;
        public bool AnyMounted() => Seats.Any(s => s?.Passenger != null);
        public Entity Controller => Seats.FirstOrDefault(s => s?.Passenger != null)?.Passenger;
        public Entity OnEntity => entity;
        public EntityControls ControllingControls => (Controller as EntityAgent)?.Controls;
        public EntityBehaviorSeatable(Entity entity) : base(entity) { }
        public override string PropertyName() => "seatable";

        /// <summary>Makes one seat for each entry of the behaviour's "seats" list (none when the list is absent).</summary>
        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            var configs = attributes?["seats"].AsObject<SeatConfig[]>();
            if (configs == null) return;
            Seats = configs.Select((c, i) => (IMountableSeat)new EntityRideableSeat(this, c.SeatId ?? "seat" + i, c)).ToArray();
        }

        /// <summary>Writes the seats to the watched "seatdata" tree (s0, s1, ...: "seatid", "passenger"), which goes to the clients.</summary>
        public void StoreSeatData()
        {
            var tree = new TreeAttribute();
            for (int i = 0; i < Seats.Length; i++)
            {
                var seat = new TreeAttribute();
                seat.SetString("seatid", Seats[i]?.SeatId);
                seat.SetLong("passenger", Seats[i]?.Passenger?.EntityId ?? 0);
                tree["s" + i] = seat;
            }
            entity.WatchedAttributes["seatdata"] = tree;
            entity.WatchedAttributes.MarkPathDirty("seatdata");
        }

        /// <summary>The client's mount request: the seat it chose, by its id.</summary>
        public const int MountPacketId = 1600;

        /// <summary>A click on the entity seats the clicking entity on the first seat that takes it (a seat whose selection box
        /// is the clicked one first); a client sends the server the seat it chose.</summary>
        public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled)
        {
            if (mode != EnumInteractMode.Interact || byEntity == null || byEntity.MountedOn?.MountSupplier == this) return;
            string code = entity.GetBehavior<EntityBehaviorSelectionBoxes>()?.AttachmentPointCodeAt((byEntity as EntityPlayer)?.EntitySelection?.SelectionBoxIndex ?? 0);
            var seat = Seats.OrderBy(s => code != null && s?.Config?.SelectionBox == code ? 0 : 1)
                .FirstOrDefault(s => s != null && s.Passenger == null && s.CanMount(byEntity));
            if (seat == null || !byEntity.TryMount(seat)) return;
            handled = EnumHandling.PreventSubsequent;
            (entity.Api as ICoreClientAPI)?.Network.SendEntityPacket(entity.EntityId, MountPacketId, System.Text.Encoding.UTF8.GetBytes(seat.SeatId));
        }

        /// <summary>Server: the client's mount request seats its player on the seat of that id, where it is free.</summary>
        public override void OnReceivedClientPacket(IServerPlayer player, int packetid, byte[] data, ref EnumHandling handled)
        {
            if (packetid != MountPacketId) return;
            var seat = Seats.FirstOrDefault(s => s?.SeatId == System.Text.Encoding.UTF8.GetString(data));
            if (seat != null && seat.Passenger == null && seat.CanMount(player.Entity) && player.Entity.TryMount(seat)) handled = EnumHandling.PreventSubsequent;
        }
    }
}
