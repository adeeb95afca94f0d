// Stand-in of the game's type Vintagestory.API.Common.InventoryGeneric: an inventory of plain slots.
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
    public class InventoryGeneric : InventoryBase
    {
        protected ItemSlot[] slots;
        public InventoryGeneric(int quantitySlots, string className, string instanceId, ICoreAPI api, NewSlotDelegate onNewSlot = null) : base(className, instanceId, api)
        {
            slots = new ItemSlot[quantitySlots];
            for (int i = 0; i < quantitySlots; i++) slots[i] = onNewSlot?.Invoke(i, this) ?? NewSlot(i);
        }
        public InventoryGeneric(int quantitySlots, string invId, ICoreAPI api, NewSlotDelegate onNewSlot = null) : base(invId, api)
        {
            slots = new ItemSlot[quantitySlots];
            for (int i = 0; i < quantitySlots; i++) slots[i] = onNewSlot?.Invoke(i, this) ?? NewSlot(i);
        }
        protected virtual ItemSlot NewSlot(int slotId) => new ItemSlot(this);
        public Dictionary<EnumFoodCategory, float> PerishableFactorByFoodCategory;
        public Dictionary<EnumTransitionType, float> TransitionableSpeedMulByType;
        /// <summary>The speed of a transition in this inventory: the hooks' factor, times this inventory's factor for the type and, for perishing, for the food's category.</summary>
        public override float GetTransitionSpeedMul(EnumTransitionType transType, ItemStack stack)
        {
            float mul = base.GetTransitionSpeedMul(transType, stack);
            if (TransitionableSpeedMulByType != null && TransitionableSpeedMulByType.TryGetValue(transType, out float byType)) mul *= byType;
            var nutrition = stack?.Collectible?.NutritionProps;
            if (transType == EnumTransitionType.Perish && nutrition != null && PerishableFactorByFoodCategory != null && PerishableFactorByFoodCategory.TryGetValue(nutrition.FoodCategory, out float byFood)) mul *= byFood;
            return mul;
        }
        public InventoryGeneric(ICoreAPI api) : base((string)null, api) { slots = Array.Empty<ItemSlot>(); }
        public void Init(int quantitySlots, string className, string instanceId, NewSlotDelegate onNewSlot = null)
        {
            this.className = className; this.instanceID = instanceId; InventoryID = className + "-" + instanceId;
            slots = new ItemSlot[quantitySlots];
            for (int i = 0; i < quantitySlots; i++) slots[i] = onNewSlot?.Invoke(i, this) ?? NewSlot(i);
        }
        public override int Count => slots.Length;
        public override ItemSlot this[int slotId] { get => slotId >= 0 && slotId < slots.Length ? slots[slotId] : null; set => slots[slotId] = value; }
        /// <summary>
        /// The slot count stays as built because qslots is never read, so saved stacks past it are
        /// lost. The game resizes the slots to the saved count.
        /// </summary>
        public override void FromTreeAttributes(ITreeAttribute tree)
        {
            var slotsTree = tree.GetTreeAttribute("slots");
            for (int i = 0; i < slots.Length; i++)
            {
                var stack = slotsTree?.GetItemstack(i.ToString());
                if (stack != null && Api?.World != null) stack.ResolveBlockOrItem(Api.World);
                slots[i].Itemstack = stack;
            }
        }
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("qslots", slots.Length);
            var slotsTree = new TreeAttribute();
            for (int i = 0; i < slots.Length; i++) if (slots[i].Itemstack != null) slotsTree.SetItemstack(i.ToString(), slots[i].Itemstack.Clone());
            tree["slots"] = slotsTree;
        }
    }
}
