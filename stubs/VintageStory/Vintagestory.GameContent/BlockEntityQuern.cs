// Stand-in of the game's type Vintagestory.GameContent.BlockEntityQuern: the quern block entity.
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
    public class BlockEntityQuern : BlockEntityOpenableContainer
    {
        internal InventoryGeneric inventory = new InventoryGeneric(2, "quern-0", null);
        int quantityPlayersGrinding;
        float inputGrindTime;
        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "quern";
        public ItemSlot InputSlot => inventory[0];
        public ItemSlot OutputSlot => inventory[1];
        public GrindingProperties InputGrindProps => InputSlot.Itemstack?.Collectible?.GrindingProps;
        public float GrindSpeed => quantityPlayersGrinding > 0 ? 1 : 0;
        public bool CanGrind() => InputGrindProps != null;
        void Every100ms(float dt) { if (CanGrind() && GrindSpeed > 0) inputGrindTime += dt; }
        float maxGrindingTime() => 4;
    }
}
