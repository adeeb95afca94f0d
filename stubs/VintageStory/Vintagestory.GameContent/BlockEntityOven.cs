// Stand-in of the game's type Vintagestory.GameContent.BlockEntityOven: the clay oven block entity.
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
    public class BlockEntityOven : BlockEntityContainer
    {
        internal InventoryGeneric inventory = new InventoryGeneric(5, "oven-0", null);
        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "oven";
        public ItemSlot FuelSlot => inventory[4];
        public bool IsBurning { get; set; }
        int rotationDeg;
        OvenItemData[] bakingData = { new OvenItemData(), new OvenItemData(), new OvenItemData(), new OvenItemData() };
        /// <summary>Where each baking slot's item shows: a move (a 4x4 matrix, column-major) to its quarter of the oven's floor.</summary>
        float[][] genTransformationMatrices() => Enumerable.Range(0, 4).Select(i => new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0.25f + (i % 2) * 0.5f, 0.1f, 0.25f + (i / 2) * 0.5f, 1 }).ToArray();
        float ovenTemperature = 20;
        float fuelBurnTime;
        /// <summary>One burn turn: a lit oven burns its fuel (the next piece when one is used up, else it goes out) and heats
        /// towards 300 degrees; an unlit one cools towards the air around it.</summary>
        void OnBurnTick(float dt)
        {
            if (IsBurning && fuelBurnTime <= 0)
            {
                var props = FuelSlot.Itemstack?.Collectible.CombustibleProps;
                if (props?.BurnDuration > 0) { fuelBurnTime = props.BurnDuration; FuelSlot.TakeOut(1); FuelSlot.MarkDirty(); }
                else IsBurning = false;
            }
            if (IsBurning) fuelBurnTime -= dt;
            float target = IsBurning ? 300f : Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.NowValues)?.Temperature ?? 20f;
            ovenTemperature += (target - ovenTemperature) * Math.Min(1f, dt / 10f);
        }
        public bool HasFuel => !FuelSlot.Empty;
        public bool HasBakeables => inventory.Take(4).Any(s => !s.Empty);
        public bool TryIgnite() { if (IsBurning || !HasFuel) return false; IsBurning = true; MarkDirty(); return true; }
        /// <summary>A right click on the oven: an empty hand takes one item out of the last filled baking slot; a held stack puts one
        /// item in, fuel (an item that burns) into the fuel slot, anything else into the first free baking slot. True when an item moved.</summary>
        public bool OnInteract(IPlayer byPlayer, BlockSelection bs)
        {
            var hand = byPlayer.InventoryManager.ActiveHotbarSlot;
            ItemSlot from, to;
            if (hand.Empty) { from = inventory.Take(4).LastOrDefault(s => !s.Empty); to = hand; }
            else
            {
                from = hand;
                to = hand.Itemstack.Collectible.CombustibleProps?.BurnDuration > 0 ? FuelSlot : inventory.Take(4).FirstOrDefault(s => s.Empty);
            }
            if (from == null || to == null || from.TryPutInto(Api?.World, to, 1) == 0) return false;
            MarkDirty();
            return true;
        }
        public void RenderParticleTick(IAsyncParticleManager manager, BlockPos pos, float windAffectednessAtPos, float secondsTicking, AdvancedParticleProperties[] particles) { }
    }
}
