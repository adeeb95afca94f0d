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
        /// <summary>The bloomery's slots (fuel, ore, output): the same inventory.</summary>
        InventoryGeneric bloomeryInv;
        BlockFacing ownFacing;
        double burningStartTotalDays, burningUntilTotalDays;
        public BlockEntityBloomery() { bloomeryInv = inventory; }
        /// <summary>How many ore items the bloomery takes.</summary>
        int OreCapacity => 16;
        /// <summary>A burn lasts until its end day: then the fire goes out and the ore comes out as what it smelts into.</summary>
        void OnGameTick(float dt)
        {
            if (!IsBurning || Api.World.Calendar.TotalDays < burningUntilTotalDays) return;
            IsBurning = false;
            var ore = bloomeryInv[1].Itemstack;
            if (ore?.Collectible.CombustibleProps?.SmeltedStack is JsonItemStack smelted && smelted.Resolve(Api.World, "bloomery"))
            {
                var result = smelted.ResolvedItemstack.Clone();
                result.StackSize *= ore.StackSize / Math.Max(1, ore.Collectible.CombustibleProps.SmeltedRatio);
                bloomeryInv[1].Itemstack = null;
                if (result.StackSize > 0) bloomeryInv[2].Itemstack = result;
            }
            bloomeryInv[0].Itemstack = null;
            MarkDirty(true);
        }
        /// <summary>Moves up to the quantity from the player's held stack into the bloomery's first slot that takes it.</summary>
        public bool TryAdd(IPlayer byPlayer, int quantity = 1)
        {
            var hand = byPlayer?.InventoryManager?.ActiveHotbarSlot;
            if (hand == null || hand.Empty || IsBurning) return false;
            foreach (var slot in inventory) if (hand.TryPutInto(Api?.World, slot, quantity) > 0) { MarkDirty(); return true; }
            return false;
        }
        public bool IsBurning { get; set; }
        /// <summary>The slots go at the top level of the tree (not under "inventory"), with the burn's days.</summary>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            inventory.ToTreeAttributes(tree);
            tree.SetBool("burning", IsBurning);
            tree.SetDouble("burningStartTotalDays", burningStartTotalDays);
            tree.SetDouble("burningUntilTotalDays", burningUntilTotalDays);
        }
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            inventory.FromTreeAttributes(tree);
            IsBurning = tree.GetBool("burning");
            burningStartTotalDays = tree.GetDouble("burningStartTotalDays");
            burningUntilTotalDays = tree.GetDouble("burningUntilTotalDays");
        }
        public bool TryIgnite()
        {
            if (IsBurning) return false;
            IsBurning = true;
            burningStartTotalDays = Api?.World.Calendar.TotalDays ?? 0;
            burningUntilTotalDays = burningStartTotalDays + 10 / 24.0;
            MarkDirty(); return true;
        }
    }
}
