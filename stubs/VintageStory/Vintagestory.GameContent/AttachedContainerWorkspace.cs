// Stand-in of the game's type Vintagestory.GameContent.AttachedContainerWorkspace: the workspace of a bag attached to an entity (a pack animal's saddle bag): its wrapper inventory opened by a player.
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
    public class AttachedContainerWorkspace
    {
        /// <summary>The bag's slots as an inventory of their own, made on the first interaction.</summary>
        public InventoryGeneric WrapperInv;
        public int BagSlots = 4;

        /// <summary>Opens the bag on the entity for the interacting player, or closes it when it is open.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool OnInteract(ItemSlot bagSlot, int slotIndex, Entity onEntity, EntityAgent byEntity, Vec3d hitPosition)
        {
            var player = (byEntity as EntityPlayer)?.Player;
            if (player == null || bagSlot?.Itemstack == null) return false;
            WrapperInv ??= new InventoryGeneric(BagSlots, "mountedbaginv", slotIndex + "-" + onEntity.EntityId, onEntity.Api);
            if (WrapperInv.HasOpened(player)) WrapperInv.Close(player); else WrapperInv.Open(player);
            return true;
        }
    }
}
