// Stand-in of the game's type Vintagestory.GameContent.Mechanics.BlockAxle: an axle, joining the mechanical power blocks at its two ends.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent.Mechanics
{
    public class BlockAxle : BlockMPBase
    {
        /// <summary>Connects at the two faces its orientation names by their first letters (ud, ns, we).</summary>
        public override bool HasMechPowerConnectorAt(IWorldAccessor world, BlockPos pos, BlockFacing face, BlockMPBase forBlock) => Variant["orientation"].Contains(face.Code[0]);
        public override void DidConnectAt(IWorldAccessor world, BlockPos pos, BlockFacing face) { }
    }
}
