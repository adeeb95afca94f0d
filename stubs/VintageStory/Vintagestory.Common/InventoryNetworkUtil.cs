// Stand-in of the game's type Vintagestory.Common.InventoryNetworkUtil: reads and writes inventory contents in their network form.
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

namespace Vintagestory.Common
{
    public class InventoryNetworkUtil
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static ItemStack ItemStackFromPacket(IWorldAccessor resolver, Packet_ItemStack pItemStack) => StackConverter.FromPacket(pItemStack, resolver);
    }
}
