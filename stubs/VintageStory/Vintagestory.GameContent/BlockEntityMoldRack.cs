// Stand-in of the game's type Vintagestory.GameContent.BlockEntityMoldRack: the mold rack block entity.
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
    public class BlockEntityMoldRack : BlockEntity
    {
        /// <summary>The rack's own block.</summary>
        Block block;
        public InventoryGeneric Inventory { get; } = new InventoryGeneric(5, "moldrack-0", null);
        /// <summary>A click on a slot (its selection box): an empty hand takes the slot's mold, a held one goes into an empty slot.</summary>
        bool OnInteract(IPlayer byPlayer, BlockSelection blockSel)
        {
            var hand = byPlayer.InventoryManager.ActiveHotbarSlot; int index = blockSel.SelectionBoxIndex;
            if (index < 0 || index >= Inventory.Count) return false;
            var slot = Inventory[index];
            if (hand.Empty == slot.Empty) return false;
            if (hand.Empty) { hand.Itemstack = slot.TakeOutWhole(); hand.MarkDirty(); }
            else slot.Itemstack = hand.TakeOut(1);
            MarkDirty();
            return true;
        }
        /// <summary>Where each slot's mold shows: a move (a 4x4 matrix, column-major) to its fifth of the rack, left to right.</summary>
        float[][] genTransformationMatrices() => Enumerable.Range(0, Inventory.Count).Select(i => new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, (i + 0.5f) / 5, 0.5f, 0.5f, 1 }).ToArray();
    }
}
