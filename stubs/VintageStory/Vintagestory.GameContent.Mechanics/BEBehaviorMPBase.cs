// Stand-in of the game's type Vintagestory.GameContent.Mechanics.BEBehaviorMPBase: base of the block-entity behaviours of the mechanical power network.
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
    public abstract class BEBehaviorMPBase : BlockEntityBehavior, IMechanicalPowerRenderable
    {
        protected BEBehaviorMPBase(BlockEntity blockentity) : base(blockentity) { }
        public MechanicalNetwork Network { get; set; }
        public BlockPos Position => Blockentity.Pos;
        public int[] AxisSign = { 0, 0, 1 };
        public virtual BlockFacing OutFacingForNetworkDiscovery { get; set; }
        /// <summary>Speed of the network in the turn sense of this block (no network: 0).</summary>
        public virtual float TrueSpeed => Network == null ? 0 : Math.Abs(Network.Speed);
        public virtual float AngleRad => Network?.AngleRad ?? 0;
        /// <summary>The angle as the renderer reads it each frame: its network's, which a device left in the renderer after its network went has not (it throws).</summary>
        float IMechanicalPowerRenderable.AngleRad => Network.AngleRad;
        public abstract float GetResistance();
        /// <summary>The device joins its side's mechanical power mod, which puts it in the network of the blocks it connects to.</summary>
        public override void Initialize(ICoreAPI api, JsonObject properties)
        {
            base.Initialize(api, properties);
            api.ModLoader.GetModSystem<MechanicalPowerMod>(false)?.Join(this);
        }
        public override void OnBlockRemoved() { base.OnBlockRemoved(); Api?.ModLoader.GetModSystem<MechanicalPowerMod>(false)?.Leave(this); }
        public override void OnBlockUnloaded() { base.OnBlockUnloaded(); Api?.ModLoader.GetModSystem<MechanicalPowerMod>(false)?.Leave(this); }
        /// <summary>The shape the game's renderer draws the device with; one renderer a shape.</summary>
        protected internal virtual CompositeShape GetShape() => Block?.Shape;
    }
}
