// Stand-in of the game's type Vintagestory.GameContent.BlockEntityForge: the forge block entity: fuel, a work item and its heat; the stand-in keeps the state its callers read.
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
    public class BlockEntityForge : BlockEntity
    {
        readonly InventoryGeneric inventory = new InventoryGeneric(2, "forge-0", null);
        public InventoryGeneric Inventory => inventory;
        public ItemSlot FuelSlot => inventory[0];
        public ItemSlot WorkItemSlot => inventory[1];
        public ItemStack WorkItemStack => WorkItemSlot.Itemstack;
        /// <summary>The fuel left, in fuel items: the fuel slot's stack less the part of an item already burnt (unless set).</summary>
        public float FuelLevel { get => fuelLevel ?? Math.Max(0, FuelSlot.StackSize - partialFuelConsumed); set => fuelLevel = value; }
        float? fuelLevel;
        bool burning;
        double lastTickTotalHours;
        float partialFuelConsumed;
        float extraOxygenRate;
        public bool IsBurning { get => burning; set => burning = value; }
        /// <summary>The forge's common turn: burns fuel at its burn rate for the hours since the last turn (an item goes when
        /// a whole one is used up; no fuel puts the fire out), heats the work item towards the forge's maximum and lets the
        /// extra air from the bellows die down.</summary>
        void OnCommonTick200ms(float dt)
        {
            double now = Api.World.Calendar.TotalHours, hours = Math.Max(0, now - lastTickTotalHours);
            if (burning)
            {
                partialFuelConsumed += (float)(hours * BurnRate * (1 + extraOxygenRate));
                while (partialFuelConsumed >= 1 && !FuelSlot.Empty) { FuelSlot.TakeOut(1); partialFuelConsumed -= 1; }
                if (FuelSlot.Empty) { burning = false; partialFuelConsumed = 0; }
                if (WorkItemStack is ItemStack item)
                {
                    float t = item.Collectible.GetTemperature(Api.World, item);
                    if (t < MaxTemperature) item.Collectible.SetTemperature(Api.World, item, Math.Min(MaxTemperature, t + dt * 10 * (1 + extraOxygenRate)));
                }
            }
            extraOxygenRate = Math.Max(0, extraOxygenRate - dt / 2f);
            lastTickTotalHours = now;
        }
        public bool IsHot => IsBurning;
        public bool CanIgnite => !IsBurning && FuelLevel > 0;
        public float BurnRate => 1f / 90f;
        public int MaxTemperature => 1100;
        public float MaxExtraHeatRate => 1f;
        public void TryIgnite() { if (CanIgnite) { IsBurning = true; MarkDirty(); } }
        /// <summary>The slots go at the top level of the tree, with the fire (an int, 1 while burning), the hour of the last turn and the part of a fuel item burnt.</summary>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            inventory.ToTreeAttributes(tree);
            tree.SetInt("burning", burning ? 1 : 0);
            tree.SetDouble("lastTickTotalHours", lastTickTotalHours);
            tree.SetFloat("partialFuelConsumed", partialFuelConsumed);
        }
        /// <summary>Reads back what ToTreeAttributes wrote, the slots' stacks resolved in the world given.</summary>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            inventory.FromTreeAttributes(tree);
            foreach (var slot in inventory) slot.Itemstack?.ResolveBlockOrItem(worldForResolving);
            burning = tree.GetInt("burning") != 0;
            lastTickTotalHours = tree.GetDouble("lastTickTotalHours");
            partialFuelConsumed = tree.GetFloat("partialFuelConsumed");
        }
    }
}
