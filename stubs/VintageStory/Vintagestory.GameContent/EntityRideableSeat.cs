// Stand-in of the game's type Vintagestory.GameContent.EntityRideableSeat: a seat of a rideable entity, placed by the seat's rider offset.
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
    public class EntityRideableSeat : EntitySeat
    {
        private readonly EntityPos seatPos = new EntityPos();
        public EntityRideableSeat(IMountable mountablEntity, string seatId, SeatConfig config) : base(mountablEntity, seatId, config) { }
        public override Entity Entity => mountedEntity?.OnEntity;
        public override Matrixf RenderTransform => null;
        /// <summary>The entity's position, the rider offset turned by the entity's yaw added.</summary>
        public override EntityPos SeatPosition
        {
            get
            {
                var pos = Entity?.Pos ?? new EntityPos();
                var off = config?.RiderOffset ?? new Vec3f();
                double c = Math.Cos(pos.Yaw), s = Math.Sin(pos.Yaw);
                seatPos.SetPos(pos.X + off.X * c + off.Z * s, pos.Y + off.Y, pos.Z - off.X * s + off.Z * c);
                seatPos.Yaw = pos.Yaw + (config?.MountRotation?.Y ?? 0) * GameMath.DEG2RAD;
                seatPos.Dimension = pos.Dimension;
                return seatPos;
            }
        }
        public override void DidUnmount(EntityAgent entityAgent)
        {
            if (DoTeleportOnUnmount) tryTeleportToFreeLocation();
            base.DidUnmount(entityAgent);
        }
        /// <summary>Puts the leaving passenger next to the seat (the game searches a free spot around it).</summary>
        protected virtual void tryTeleportToFreeLocation()
        {
            var pos = SeatPosition;
            Passenger?.TeleportToDouble(pos.X, pos.Y + 0.1, pos.Z);
        }
    }
}
