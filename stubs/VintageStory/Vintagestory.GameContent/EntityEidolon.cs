// Stand-in of the game's type Vintagestory.GameContent.EntityEidolon: the eidolon boss entity; its drops are the list of the stage it reached.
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
    public class EntityEidolon : EntityAgent
    {
        /// <summary>The drop list of each stage, picked by the watched "stage" attribute.</summary>
        public ItemStack[][] StageDrops = new ItemStack[0][];

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer)
        {
            return StageDrops[WatchedAttributes.GetInt("stage")];
        }
    }
}
