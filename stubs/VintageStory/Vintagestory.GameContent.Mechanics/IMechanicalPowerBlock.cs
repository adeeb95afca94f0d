// Stand-in of the game's type Vintagestory.GameContent.Mechanics.IMechanicalPowerBlock: a block that joins the mechanical power network.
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

namespace Vintagestory.GameContent.Mechanics
{
    /// <summary>
    /// MechanicalPowerMod's network search joins two neighbours only when both report a connector
    /// at their shared face.
    /// </summary>
    public interface IMechanicalPowerBlock
    {
        bool HasMechPowerConnectorAt(IWorldAccessor world, BlockPos pos, BlockFacing face, BlockMPBase forBlock);
        void DidConnectAt(IWorldAccessor world, BlockPos pos, BlockFacing face);
    }
}
