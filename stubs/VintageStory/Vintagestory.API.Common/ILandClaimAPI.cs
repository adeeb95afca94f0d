// Stand-in of the game's type Vintagestory.API.Common.ILandClaimAPI: land claims of the world.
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
    public interface ILandClaimAPI
    {
        List<LandClaim> All { get; }
        bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
        EnumWorldAccessResponse TestAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
        LandClaim[] Get(BlockPos pos);
        void Add(LandClaim claim);
        bool Remove(LandClaim claim);
    }
}
