// Stand-in of the game's type Vintagestory.API.Common.EntityPlayer: the entity of a player.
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
using System.Runtime.CompilerServices;
using Vintagestory.GameContent;

namespace Vintagestory.API.Common
{
    public class EntityPlayer : EntityAgent
    {
        /// <summary>Another player interacts with this one (a Harmony target: binds slot).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnInteract(EntityAgent byEntity, ItemSlot slot, Vec3d hitPosition, EnumInteractMode mode) { base.OnInteract(byEntity, slot, hitPosition, mode); }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            // The held item is told each tick while the hand is not in use.
            var slot = Player?.InventoryManager?.ActiveHotbarSlot;
            if (Controls.HandUse == EnumHandInteract.None && slot?.Itemstack != null) slot.Itemstack.Collectible?.OnHeldIdle(slot, this);
        }
        /// <summary>Plays the step sound of the block under the player (a Harmony target; the stand-in plays none).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void PlayStepSound(IPlayer player, bool playingInsideSound) { }
        public override byte[] LightHsv
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => base.LightHsv;
            set => base.LightHsv = value;
        }
        public BlockSelection BlockSelection;
        public EntitySelection EntitySelection;
        public Vec3d CameraPosOffset = new Vec3d();
        public BlockFacing ClimbingOnFace;
        public BlockFacing ClimbingIntoFace;
        public AngleConstraint BodyYawLimits, HeadYawLimits;
        public string PlayerUID;
        public float walkSpeed = 1f;
        public Vec3d CameraPos => Pos.XYZ.Add(0, 1.6, 0);
        public IPlayer Player => World?.PlayerByUid(PlayerUID);
        public override ItemSlot RightHandItemSlot { get => Player?.InventoryManager.ActiveHotbarSlot; set { } }
        public override ItemSlot LeftHandItemSlot { get => Player?.InventoryManager.OffhandHotbarSlot; set { } }
        public override string GetName() => Player?.PlayerName;
        /// <summary>Visits every slot of the player's inventories until the handler returns false.</summary>
        public override void WalkInventory(OnInventorySlot handler)
        {
            var inventories = Player?.InventoryManager?.Inventories;
            if (inventories == null) return;
            foreach (var inv in inventories.Values)
                foreach (var slot in inv)
                    if (slot != null && !handler(slot)) return;
        }
        public override bool TryGiveItemStack(ItemStack itemstack) => Player?.InventoryManager.TryGiveItemstack(itemstack) ?? false;

        /// <summary>The eye position relative to the entity; the camera sits there.</summary>
        public Vec3d LocalEyePos = new Vec3d(0, 1.7, 0);
        private float secondsDead;

        /// <summary>Names the player through its name tag behaviour (absent on an entity without one).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetName(string name) => GetBehavior<EntityBehaviorNameTag>().SetName(name);

        /// <summary>While dead the eye sinks to the ground over the first second; alive it sits at the eye height.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void updateLocalEyePos()
        {
            if (Alive) { secondsDead = 0; LocalEyePos.Y = Properties.EyeHeight; return; }
            LocalEyePos.Y = Properties.EyeHeight * Math.Max(0, 1 - secondsDead);
        }

        /// <summary>Moves the eye height towards the entity's eye height.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void updateEyeHeight(float dt)
        {
            LocalEyePos.Y += (Properties.EyeHeight - LocalEyePos.Y) * Math.Min(1, dt * 10);
        }
    }
}
