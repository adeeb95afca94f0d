// Stand-in of the game's type Vintagestory.GameContent.BlockBaseDoor: a door, open or closed.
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
    public class BlockBaseDoor : Block
    {
        /// <summary>A use opens a closed door and closes an open one: on the server the door becomes its other state, which the clients are sent.</summary>
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world.Side == EnumAppSide.Server)
                world.BlockAccessor.ExchangeBlock(world.GetBlock(CodeWithVariant("state", Variant["state"] == "opened" ? "closed" : "opened")).BlockId, blockSel.Position);
            return true;
        }
    }
}
