// Stand-in of the game's type Vintagestory.GameContent.BlockEntityCrate: the crate block entity.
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
    /// <summary>
    /// A click stores the held stack when the crate is empty or holds the same item; otherwise the
    /// last filled slot's whole stack goes to the player, or drops above the crate if it doesn't
    /// fit.
    /// </summary>
    public class BlockEntityCrate : BlockEntityContainer
    {
        /// <summary>Puts the held stack into the crate when it matches the crate's item (or the crate is empty), else hands one stack out.</summary>
        public bool OnBlockInteractStart(IPlayer byPlayer, BlockSelection blockSel)
        {
            var hand = byPlayer?.InventoryManager?.ActiveHotbarSlot;
            var world = Api?.World;
            var first = Inventory.FirstNonEmptySlot?.Itemstack;
            if (hand != null && !hand.Empty && !retrieveOnly && !Inventory.PutLocked && (first == null || first.Equals(world, hand.Itemstack, GlobalConstants.IgnoredStackAttributes)))
            {
                int moved = 0;
                foreach (var slot in Inventory) { if (hand.Empty) break; moved += hand.TryPutInto(world, slot, hand.StackSize); }
                if (moved > 0) { hand.MarkDirty(); MarkDirty(); }
                return moved > 0;
            }
            if (Inventory.TakeLocked) return false;
            var full = Inventory.LastOrDefault(s => !s.Empty);
            if (full == null) return false;
            var stack = full.TakeOutWhole();
            if (!byPlayer.InventoryManager.TryGiveItemstack(stack, true)) world?.SpawnItemEntity(stack, Pos.ToVec3d().Add(0.5, 1, 0.5));
            full.MarkDirty(); MarkDirty();
            return true;
        }
        InventoryGeneric inventory;
        BlockCrate ownBlock;
        string type = "wood-aged";
        int quantitySlots = 16;
        bool retrieveOnly;
        public override InventoryBase Inventory => inventory ??= new InventoryGeneric(quantitySlots, "crate-0", null);
        public override string InventoryClassName => "crate";
    }
}
