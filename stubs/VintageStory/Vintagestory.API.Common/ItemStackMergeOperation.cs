// Stand-in of the game's type Vintagestory.API.Common.ItemStackMergeOperation: a merge of one slot's stack into another's, as the collectible does it.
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
    public class ItemStackMergeOperation : ItemStackMoveOperation
    {
        public ItemSlot SinkSlot;
        public ItemSlot SourceSlot;
        public ItemStackMergeOperation(IWorldAccessor world, EnumMouseButton mouseButton, int modifiers, EnumMergePriority currentPriority, int requestedQuantity)
            : base(world, mouseButton, modifiers, currentPriority, requestedQuantity) { }
    }
}
