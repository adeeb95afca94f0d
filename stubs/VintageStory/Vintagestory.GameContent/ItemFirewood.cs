// Stand-in of the game's type Vintagestory.GameContent.ItemFirewood: the game's firewood item: sneak-using it on a block stacks a firewood pile next to it.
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
    public class ItemFirewood : Item
    {
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            if (blockSel != null && byEntity?.World != null && byEntity.Controls.ShiftKey && byEntity.World.GetBlock(new AssetLocation("game:firewoodpile")) is Block pile)
            {
                var pos = blockSel.Position.AddCopy(blockSel.Face);
                if (byEntity.World.BlockAccessor.GetBlock(pos).BlockId == 0)
                {
                    byEntity.World.BlockAccessor.SetBlock(pile.BlockId, pos);
                    // The pile is stacked from the held firewood.
                    if (byEntity.World.Side == EnumAppSide.Server) { slot.TakeOut(1); slot.MarkDirty(); }
                    handling = EnumHandHandling.PreventDefault;
                    return;
                }
            }
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
        }
    }
}
