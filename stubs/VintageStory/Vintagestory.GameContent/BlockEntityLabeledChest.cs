// Stand-in of the game's type Vintagestory.GameContent.BlockEntityLabeledChest: the labeled chest block entity.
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
    public class BlockEntityLabeledChest : BlockEntityOpenableContainer
    {
        internal InventoryGeneric inventory = new InventoryGeneric(16, "chest-0", null);
        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "chest";
        int tempColor;
        ItemStack tempStack;
        /// <summary>With shift held and a pigment in hand, one pigment is taken (kept as the stack that may come back) and its
        /// colour becomes the colour of the label about to be written.</summary>
        public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
        {
            var hand = byPlayer?.InventoryManager?.ActiveHotbarSlot;
            var color = hand?.Itemstack?.ItemAttributes?["pigment"]?["color"];
            if (byPlayer.Entity?.Controls.ShiftKey != true || color == null || !color.Exists) return false;
            tempColor = ColorUtil.ToRgba(255, color["red"].AsInt(), color["green"].AsInt(), color["blue"].AsInt());
            tempStack = hand.TakeOut(1);
            hand.MarkDirty();
            return true;
        }
    }
}
