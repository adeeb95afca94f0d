// Stand-in of the game's type Vintagestory.API.Common.Item: an item type.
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
    public class Item : CollectibleObject
    {
        public int ItemId;
        public override int Id => ItemId;
        public Dictionary<string, CompositeTexture> Textures = new Dictionary<string, CompositeTexture>();
        public override EnumItemClass ItemClass => EnumItemClass.Item;
        public CompositeShape Shape;
    }
}
