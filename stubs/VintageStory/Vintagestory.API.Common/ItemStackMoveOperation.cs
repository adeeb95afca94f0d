// Stand-in of the game's type Vintagestory.API.Common.ItemStackMoveOperation: a move of items between two slots.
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
    public class ItemStackMoveOperation
    {
        public IWorldAccessor World;
        public EnumMouseButton MouseButton;
        public EnumModifierBit Modifiers;
        public EnumMergePriority CurrentPriority;
        public int RequestedQuantity;
        public int MovedQuantity;
        public IPlayer ActingPlayer;
        public ItemStackMoveOperation(IWorldAccessor world, EnumMouseButton mouseButton, int modifiers, EnumMergePriority currentPriority, int requestedQuantity = 0)
        { World = world; MouseButton = mouseButton; Modifiers = (EnumModifierBit)modifiers; CurrentPriority = currentPriority; RequestedQuantity = requestedQuantity; }
    }
}
