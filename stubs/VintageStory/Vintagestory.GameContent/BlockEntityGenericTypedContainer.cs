// Stand-in of the game's type Vintagestory.GameContent.BlockEntityGenericTypedContainer: a chest-like container whose type sets its slots and dialog title.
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
    public class BlockEntityGenericTypedContainer : BlockEntityOpenableContainer
    {
        public string dialogTitleLangCode = "chestcontents";
        InventoryGeneric inventory;
        public override InventoryBase Inventory => inventory ??= new InventoryGeneric(16, "chest-" + Pos, Api);
        public override string InventoryClassName => "chest";
    }
}
