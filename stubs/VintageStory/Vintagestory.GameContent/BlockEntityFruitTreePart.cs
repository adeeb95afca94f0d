// Stand-in of the game's type Vintagestory.GameContent.BlockEntityFruitTreePart: a fruit tree part (branch or foliage) with its tree type, part kind and leaf state.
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
    public class BlockEntityFruitTreePart : BlockEntity
    {
        public string TreeType;
        public EnumTreePartType PartType;
        public EnumFoliageState FoliageState;
        protected bool harvested;
        public AssetLocation harvestingSound;

        /// <summary>Picks a ripe, not yet harvested part: it turns plain and is marked harvested.</summary>
        public virtual bool OnBlockInteractStop(float secondsUsed, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (FoliageState != EnumFoliageState.Ripe || harvested) return false;
            harvested = true;
            FoliageState = EnumFoliageState.Plain;
            MarkDirty(true);
            return true;
        }
    }
}
