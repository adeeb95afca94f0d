// Stand-in of the game's type Vintagestory.API.Common.DummyInventory: an inventory of plain slots held by no block or player, not saved.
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
    public class DummyInventory : InventoryBase
    {
        readonly ItemSlot[] slots;
        public DummyInventory(ICoreAPI api, int quantitySlots = 1) : base("dummy", "inv", api)
        {
            slots = new ItemSlot[quantitySlots];
            for (int i = 0; i < quantitySlots; i++) slots[i] = new ItemSlot(this);
        }
        public override int Count => slots.Length;
        public override ItemSlot this[int slotId] { get => slotId >= 0 && slotId < slots.Length ? slots[slotId] : null; set => slots[slotId] = value; }
        public override void FromTreeAttributes(ITreeAttribute tree) { }
        public override void ToTreeAttributes(ITreeAttribute tree) { }
    }
}
