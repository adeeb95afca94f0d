// Stand-in of the game's type Vintagestory.GameContent.BEBehaviorAnimatable: the block entity behaviour "Animatable" that holds the block entity's animation util.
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
    /// <summary>
    /// Makes its BlockEntityAnimationUtil on Initialize unless one was set before, so animUtil is
    /// null until then.
    /// </summary>
    public class BEBehaviorAnimatable : BlockEntityBehavior
    {
        public BlockEntityAnimationUtil animUtil;
        public BEBehaviorAnimatable(BlockEntity blockentity) : base(blockentity) { }
        public override void Initialize(ICoreAPI api, JsonObject properties)
        {
            base.Initialize(api, properties);
            animUtil ??= new BlockEntityAnimationUtil(api, Blockentity);
        }
    }
}
