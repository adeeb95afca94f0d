// Stand-in of the game's type Vintagestory.GameContent.CollectibleBehaviorHeldBag: the behavior that makes a collectible a bag; contents are stored in the stack's "backpack" tree, and a bag attached to an entity gets a container workspace.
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
    public class CollectibleBehaviorHeldBag : CollectibleBehavior, IHeldBag
    {
        readonly Dictionary<(long, int), ContainerWorkspace> workspaces = new Dictionary<(long, int), ContainerWorkspace>();
        public CollectibleBehaviorHeldBag(CollectibleObject collObj) : base(collObj) { }
        public int GetQuantitySlots(ItemStack bagstack) => bagstack?.Collectible?.Attributes?["backpack"]?["quantitySlots"].AsInt(0) ?? 0;
        static ITreeAttribute Slots(ItemStack bagstack, bool create)
        {
            var backpack = create ? bagstack.Attributes.GetOrAddTreeAttribute("backpack") : bagstack.Attributes.GetTreeAttribute("backpack");
            return backpack == null ? null : create ? backpack.GetOrAddTreeAttribute("slots") : backpack.GetTreeAttribute("slots");
        }
        public ItemStack[] GetContents(ItemStack bagstack, IWorldAccessor world)
        {
            var slots = Slots(bagstack, false);
            var result = new ItemStack[GetQuantitySlots(bagstack)];
            if (slots == null) return result;
            for (int i = 0; i < result.Length; i++)
            {
                var stack = slots.GetItemstack("slot-" + i);
                if (stack != null && world != null) stack.ResolveBlockOrItem(world);
                result[i] = stack;
            }
            return result;
        }
        public bool IsEmpty(ItemStack bagstack) => GetContents(bagstack, null).All(s => s == null);
        public void Clear(ItemStack backPackStack) => backPackStack?.Attributes.GetTreeAttribute("backpack")?.RemoveAttribute("slots");
        public void Store(ItemStack bagstack, ItemSlotBagContent slot)
        {
            var slots = Slots(bagstack, true);
            if (slot.Itemstack == null) slots.RemoveAttribute("slot-" + slot.SlotIndex);
            else slots.SetItemstack("slot-" + slot.SlotIndex, slot.Itemstack.Clone());
        }
        public List<ItemSlotBagContent> GetOrCreateSlots(ItemStack bagstack, InventoryBase parentinv, int bagIndex, IWorldAccessor world)
        {
            var contents = GetContents(bagstack, world);
            var list = new List<ItemSlotBagContent>();
            for (int i = 0; i < contents.Length; i++) list.Add(new ItemSlotBagContent(parentinv, bagIndex, i) { Itemstack = contents[i] });
            return list;
        }
        public ContainerWorkspace getContainerWorkspace(int slotIndex, Entity entity) => entity != null && workspaces.TryGetValue((entity.EntityId, slotIndex), out var w) ? w : null;
        public ContainerWorkspace getOrCreateContainerWorkspace(int slotIndex, Entity entity, Action onRequireSave)
        {
            if (!workspaces.TryGetValue((entity.EntityId, slotIndex), out var w)) workspaces[(entity.EntityId, slotIndex)] = w = new ContainerWorkspace(this, onRequireSave);
            return w;
        }
    }
}
