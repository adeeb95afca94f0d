// Stand-in of the game's type Vintagestory.API.Common.EntitySeat: base of the seats of mountable entities.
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

namespace Vintagestory.API.Common
{
    public abstract class EntitySeat : IMountableSeat
    {
        protected IMountable mountedEntity;
        protected SeatConfig config;
        public Entity Passenger { get; protected set; }
        public long PassengerEntityIdForInit { get; set; }
        public string SeatId { get; set; }
        public bool DoTeleportOnUnmount { get; set; } = true;
        public EntityControls controls = new EntityControls();

        protected EntitySeat() { controls.OnAction = onControls; }
        protected EntitySeat(IMountable mountablEntity, string seatId, SeatConfig config) : this()
        {
            mountedEntity = mountablEntity; SeatId = seatId; this.config = config;
        }

        public virtual SeatConfig Config { get => config; set => config = value; }
        public virtual IMountable MountSupplier => mountedEntity;
        public abstract Entity Entity { get; }
        public abstract EntityPos SeatPosition { get; }
        public abstract Matrixf RenderTransform { get; }
        public virtual AnimationMetaData SuggestedAnimation => null;
        public virtual Vec3f LocalEyePos => new Vec3f(0, config?.EyeHeight ?? 1.5f, 0);
        public virtual EnumMountAngleMode AngleMode => config?.AngleMode ?? EnumMountAngleMode.Unaffected;
        public virtual float FpHandPitchFollow => 1;
        public virtual bool SkipIdleAnimation => false;
        public virtual bool CanControl => config?.Controllable ?? false;
        public virtual EntityControls Controls => controls;

        public virtual bool CanMount(EntityAgent entityAgent) => Passenger == null;
        public virtual bool CanUnmount(EntityAgent entityAgent) => true;
        public virtual void DidMount(EntityAgent entityAgent)
        {
            Passenger = entityAgent;
            PassengerEntityIdForInit = 0;
            (Entity as IMountableListener)?.DidMount(entityAgent);
        }
        public virtual void DidUnmount(EntityAgent entityAgent)
        {
            if (Passenger == entityAgent) Passenger = null;
            (Entity as IMountableListener)?.DidUnmount(entityAgent);
        }
        /// <summary>The seat's controls: as in the game, sneak lets the passenger off (the seat's unmount places him).</summary>
        protected virtual void onControls(EnumEntityAction action, bool on, ref EnumHandling handled)
        {
            if (action != EnumEntityAction.Sneak || !on) return;
            (Passenger as EntityAgent)?.TryUnmount();
            controls.StopAllMovement();
        }
        public virtual void MountableToTreeAttributes(TreeAttribute tree)
        {
            tree.SetString("seatId", SeatId);
        }
    }
}
