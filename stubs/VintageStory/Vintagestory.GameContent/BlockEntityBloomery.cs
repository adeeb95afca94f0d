// Stand-in of the game's type Vintagestory.GameContent.BlockEntityBloomery: the bloomery block entity.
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
    public class BlockEntityBloomery : BlockEntity
    {
        public InventoryGeneric inventory = new InventoryGeneric(3, "bloomery-0", null);
        /// <summary>Moves up to the quantity from the player's held stack into the bloomery's first slot that takes it.</summary>
        public bool TryAdd(IPlayer byPlayer, int quantity = 1)
        {
            var hand = byPlayer?.InventoryManager?.ActiveHotbarSlot;
            if (hand == null || hand.Empty || IsBurning) return false;
            foreach (var slot in inventory) if (hand.TryPutInto(Api?.World, slot, quantity) > 0) { MarkDirty(); return true; }
            return false;
        }
        public bool IsBurning { get; set; }
        public bool TryIgnite() { if (IsBurning) return false; IsBurning = true; MarkDirty(); return true; }
    }
}
