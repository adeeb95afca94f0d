// Stand-in of the game's type Vintagestory.GameContent.Mechanics.BEBehaviorMPConsumer: the block-entity behaviour of a mechanical power consumer.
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
    /// A consumer whose resistance is just the public Resistance field, 0 until something sets it.
    /// </summary>
    public class BEBehaviorMPConsumer : BEBehaviorMPBase
    {
        public float Resistance;
        public BEBehaviorMPConsumer(BlockEntity blockentity) : base(blockentity) { }
        public override float GetResistance() => Resistance;
    }
}
