// Stand-in of the game's type Vintagestory.GameContent.Mechanics.BlockAngledGears: angled gears, turning the power around a corner.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent.Mechanics
{
    public class BlockAngledGears : BlockMPBase
    {
        /// <summary>Connects at the faces its orientation names by their first letters (nd: north and down).</summary>
        public override bool HasMechPowerConnectorAt(IWorldAccessor world, BlockPos pos, BlockFacing face, BlockMPBase forBlock) => Variant["orientation"].Contains(face.Code[0]);
        public override void DidConnectAt(IWorldAccessor world, BlockPos pos, BlockFacing face) { }
    }
}
