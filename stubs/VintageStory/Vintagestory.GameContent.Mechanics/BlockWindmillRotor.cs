// Stand-in of the game's type Vintagestory.GameContent.Mechanics.BlockWindmillRotor: the windmill rotor, a power source turning in a steady wind.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent.Mechanics
{
    public class BlockWindmillRotor : BlockMPBase
    {
        /// <summary>The speed (rad/s) the rotor turns the network at, from the block type's attributes (1 by default).</summary>
        public float SteadySpeed => Attributes?["speed"].AsFloat(1) ?? 1;
        /// <summary>The torque the rotor gives its network, from the block type's attributes (10 by default).</summary>
        public float Torque => Attributes?["torque"].AsFloat(10) ?? 10;
        /// <summary>The shaft leaves the rotor at its back, the face opposite its side.</summary>
        public override bool HasMechPowerConnectorAt(IWorldAccessor world, BlockPos pos, BlockFacing face, BlockMPBase forBlock) => face == BlockFacing.FromCode(Variant["side"]).Opposite;
        public override void DidConnectAt(IWorldAccessor world, BlockPos pos, BlockFacing face) { }
    }
}
