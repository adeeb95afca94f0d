// Stand-in of the game's type Vintagestory.API.Common.EntityAgent: an entity that acts: controls and held slots.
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

namespace Vintagestory.API.Common
{
    public class EntityAgent : Entity
    {
        public override bool IsCreature => true;
        public EntityControls Controls = new EntityControls();
        public EntityControls ServerControls => Controls;
        public virtual ItemSlot RightHandItemSlot { get; set; }
        public virtual ItemSlot LeftHandItemSlot { get; set; }
        public virtual ItemSlot ActiveHandItemSlot => RightHandItemSlot;
        public virtual IInventory GearInventory => null;
        /// <summary>Visits the slots of the entity's inventories until the handler returns false.</summary>
        public virtual void WalkInventory(OnInventorySlot handler)
        {
            foreach (var slot in new[] { LeftHandItemSlot, RightHandItemSlot }) if (slot != null && !handler(slot)) return;
            if (GearInventory != null) foreach (var slot in GearInventory) if (!handler(slot)) return;
        }
        public virtual bool TryGiveItemStack(ItemStack itemstack) => false;
        // Declared overrides (as in the game) so EntityAgent's own tick, interaction and damage can be patched.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            // As the game's mounted entities: a seated entity is carried with its seat.
            if (MountedOn?.SeatPosition is EntityPos seat) Pos.SetPos(seat.X, seat.Y, seat.Z);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode) { base.OnInteract(byEntity, itemslot, hitPosition, mode); }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool ReceiveDamage(DamageSource damageSource, float damage) => base.ReceiveDamage(damageSource, damage);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override string GetInfoText() => base.GetInfoText();
        public float BodyYaw;
        public float BodyYawServer;
        public IMountableSeat MountedOn { get; protected set; }
        /// <summary>Sits down on the seat if it takes this entity, leaving any other seat first.</summary>
        public virtual bool TryMount(IMountableSeat onmount)
        {
            if (onmount == null || !onmount.CanMount(this)) return false;
            if (MountedOn != null && MountedOn != onmount && !TryUnmount()) return false;
            MountedOn = onmount;
            onmount.DidMount(this);
            return true;
        }
        public virtual bool TryUnmount()
        {
            var seat = MountedOn;
            if (seat == null) return true;
            if (!seat.CanUnmount(this)) return false;
            MountedOn = null;
            seat.DidUnmount(this);
            return true;
        }
    }
}
