// Stand-in of the game's type Vintagestory.GameContent.BlockEntityFirepit: the firepit block entity; the stand-in keeps its inventory, temperatures and burn state.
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
    /// Runs a firepit over three slots: fuel, input and output. Each burn tick lights a new fuel
    /// item once the last has burnt out, and that fuel burns four times slower while the input is
    /// empty. The tick also moves the furnace, input and output temperatures by fixed steps towards
    /// their target. Once the input has stayed at its melting point for its melting duration per
    /// item, whole multiples of the smelting ratio turn into output.
    /// </summary>
    public class BlockEntityFirepit : BlockEntityOpenableContainer
    {
        internal InventorySmelting inventory = new InventorySmelting(null, null);
        public float furnaceTemperature = 20;
        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "stove";
        public ItemSlot fuelSlot => inventory[0];
        public ItemSlot inputSlot => inventory[1];
        public ItemSlot outputSlot => inventory[2];
        public ItemStack inputStack { get => inputSlot.Itemstack; set => inputSlot.Itemstack = value; }
        public ItemStack outputStack { get => outputSlot.Itemstack; set => outputSlot.Itemstack = value; }
        public bool IsBurning { get; set; }
        public float InputStackTemp { get; set; } = 20;
        public float OutputStackTemp { get; set; } = 20;
        public float enviromentTemperature() => 20;
        public float maxCookingTime() => inputStack == null ? 30f : inputStack.Collectible.CombustibleProps?.MeltingDuration * inputStack.StackSize ?? 30f;
        public EnumIgniteState GetIgnitableState(float secondsIgniting) => fuelSlot.Empty ? EnumIgniteState.NotIgnitablePreventDefault : secondsIgniting > 3 ? EnumIgniteState.IgniteNow : EnumIgniteState.Ignitable;
        float fuelBurnTime, maxFuelBurnTime, inputStackCookingTime;
        float emptyFirepitBurnTimeMulBonus = 4f;
        int maxTemperature;
        bool canIgniteFuel;
        // The calendar hour the fire was last lit or went out (the part stamps it when it lights a pit).
        double extinguishedTotalHours;
        CombustibleProperties FuelProps => fuelSlot.Itemstack?.Collectible.CombustibleProps;
        bool canSmelt() => FuelProps is { BurnTemperature: > 0, BurnDuration: > 0 };
        bool canHeatInput() => inputStack != null && inputStack.Collectible.CombustibleProps?.MeltingPoint > 0;
        bool canHeatOutput() => outputStack != null;
        bool canSmeltInput() => inputStack?.Collectible.CombustibleProps is { SmeltedStack: not null } props && inputStack.StackSize >= props.SmeltedRatio;
        /// <summary>One burn turn: lights the next fuel when allowed, burns it down (longer with nothing to heat), moves the furnace,
        /// input and output temperatures towards their target and smelts the input once it has cooked long enough.</summary>
        void OnBurnTick(float dt)
        {
            if (fuelBurnTime <= 0 && (IsBurning || canIgniteFuel) && canSmelt())
            {
                maxFuelBurnTime = fuelBurnTime = FuelProps.BurnDuration; maxTemperature = FuelProps.BurnTemperature;
                fuelSlot.TakeOut(1); fuelSlot.MarkDirty(); IsBurning = true; canIgniteFuel = false;
            }
            if (fuelBurnTime > 0) fuelBurnTime = Math.Max(0, fuelBurnTime - dt / (inputSlot.Empty ? emptyFirepitBurnTimeMulBonus : 1f));
            else IsBurning = false;
            float target = IsBurning ? maxTemperature : enviromentTemperature();
            furnaceTemperature = furnaceTemperature < target ? Math.Min(target, furnaceTemperature + 2 * dt * 10) : Math.Max(target, furnaceTemperature - dt * 10);
            if (canHeatInput()) InputStackTemp = InputStackTemp < furnaceTemperature ? Math.Min(furnaceTemperature, InputStackTemp + dt * 10) : Math.Max(furnaceTemperature, InputStackTemp - dt * 10);
            if (canHeatOutput()) OutputStackTemp = OutputStackTemp < furnaceTemperature ? Math.Min(furnaceTemperature, OutputStackTemp + dt * 10) : Math.Max(furnaceTemperature, OutputStackTemp - dt * 10);
            if (canSmeltInput() && InputStackTemp >= inputStack.Collectible.CombustibleProps.MeltingPoint)
            {
                inputStackCookingTime += dt;
                if (inputStackCookingTime >= maxCookingTime())
                {
                    var props = inputStack.Collectible.CombustibleProps;
                    props.SmeltedStack.Resolve(Api.World, "firepit");
                    var result = props.SmeltedStack.ResolvedItemstack.Clone(); result.StackSize *= inputStack.StackSize / props.SmeltedRatio;
                    inputSlot.TakeOut(inputStack.StackSize / props.SmeltedRatio * props.SmeltedRatio);
                    if (outputSlot.Empty) outputStack = result; else outputStack.StackSize += result.StackSize;
                    inputStackCookingTime = 0; MarkDirty(true);
                }
            }
            else if (inputStackCookingTime > 0) inputStackCookingTime = 0;
        }
        /// <summary>The values the firepit's dialog shows.</summary>
        void SetDialogValues(ITreeAttribute dialogTree)
        {
            dialogTree.SetFloat("furnaceTemperature", furnaceTemperature);
            dialogTree.SetInt("maxTemperature", maxTemperature);
            dialogTree.SetFloat("oreCookingTime", inputStackCookingTime);
            dialogTree.SetFloat("maxOreCookingTime", maxCookingTime());
            dialogTree.SetFloat("fuelBurnTime", fuelBurnTime);
            dialogTree.SetFloat("maxFuelBurnTime", maxFuelBurnTime);
            dialogTree.SetFloat("oreTemperature", InputStackTemp);
        }
        public static InFirePitProps GetRenderProps(ItemStack contentStack) => contentStack?.ItemAttributes?["inFirePitProps"].AsObject<InFirePitProps>();
    }
}
