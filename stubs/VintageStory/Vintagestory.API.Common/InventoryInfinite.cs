// Stand-in of the game's type Vintagestory.API.Common.InventoryInfinite: an inventory whose slots are keyed by string ids and created on demand.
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

namespace Vintagestory.API.Common
{
    public class InventoryInfinite : InventoryBase
    {
        public Dictionary<string, ItemSlot> SlotsByslotId = new Dictionary<string, ItemSlot>();
        private readonly Func<string, InventoryBase, ItemSlot> slotFactory;
        public InventoryInfinite(Func<string, InventoryBase, ItemSlot> slotFactory = null) : base("infinite", "0", null) { this.slotFactory = slotFactory; }
        private List<string> Keys => SlotsByslotId.Keys.ToList();
        public override int Count => SlotsByslotId.Count;
        public override ItemSlot this[int slotId] { get { var k = Keys; return slotId >= 0 && slotId < k.Count ? SlotsByslotId[k[slotId]] : null; } set { var k = Keys; SlotsByslotId[k[slotId]] = value; } }
        public ItemSlot this[string slotId] { get => slotId != null && SlotsByslotId.TryGetValue(slotId, out var s) ? s : null; set => SlotsByslotId[slotId] = value; }
        public ItemSlot Allocate(string slotId)
        {
            if (!SlotsByslotId.TryGetValue(slotId, out var s)) SlotsByslotId[slotId] = s = slotFactory?.Invoke(slotId, this) ?? new ItemSlot(this);
            return s;
        }
        public override void FromTreeAttributes(ITreeAttribute tree)
        {
            var slotsTree = tree.GetTreeAttribute("slots");
            SlotsByslotId.Clear();
            if (slotsTree == null) return;
            foreach (var kv in slotsTree)
            {
                var stack = slotsTree.GetItemstack(kv.Key);
                if (stack == null) continue;
                if (Api?.World != null) stack.ResolveBlockOrItem(Api.World);
                Allocate(kv.Key).Itemstack = stack;
            }
        }
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            var slotsTree = new TreeAttribute();
            foreach (var kv in SlotsByslotId) if (kv.Value?.Itemstack != null) slotsTree.SetItemstack(kv.Key, kv.Value.Itemstack.Clone());
            tree["slots"] = slotsTree;
        }
    }
}
