// Stand-in of the game's type Vintagestory.GameContent.ILiquidMetalSink: something molten metal can be poured into.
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
    public interface ILiquidMetalSink
    {
        bool CanReceiveAny { get; }
        bool CanReceive(ItemStack key);
        void BeginFill(Vec3d hitPosition);
        void ReceiveLiquidMetal(ItemStack key, ref int transferedAmount, float temp);
        void OnPourOver();
    }
}
