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

namespace Vintagestory.API.Common
{
    public class EntityPlayer : EntityAgent
    {
        public BlockSelection BlockSelection;
        public EntitySelection EntitySelection;
        public AngleConstraint BodyYawLimits;
        public AngleConstraint HeadYawLimits;
        public Vec3d CameraPosOffset = new Vec3d();
        public BlockFacing ClimbingOnFace;
        public BlockFacing ClimbingIntoFace;
        public string PlayerUID;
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
    }
}
