// Stand-in of the game's type Vintagestory.GameContent.BlockEntityIngotMold: the ingot mold block entity: one or two molds with their metal.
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
    public class BlockEntityIngotMold : BlockEntity
    {
        public ItemStack MoldLeft, MoldRight;
        public ItemStack ContentsLeft, ContentsRight;
        public int FillLevelLeft, FillLevelRight;
        public bool ShatteredLeft, ShatteredRight;
        public int QuantityMolds = 1;
    }
}
