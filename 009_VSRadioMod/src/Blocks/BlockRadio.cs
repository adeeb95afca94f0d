using VSRadioMod.BE;
using Vintagestory.API.Common;

namespace VSRadioMod.Blocks;

/// <summary>
/// The radio block. A right click hands on to its block entity, which opens the radio dialog on the client.
/// </summary>
public class BlockRadio : Block
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BERadio radio)
        {
            radio.OnInteract(byPlayer, blockSel);
            return true;
        }

        return base.OnBlockInteractStart(world, byPlayer, blockSel);
    }
}
