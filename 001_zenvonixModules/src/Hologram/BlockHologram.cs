using Vintagestory.API.Common;

namespace zenvonix.Modules.Hologram;

/// <summary>
/// Block of every hologram obelisk: a click goes to its hologram block entity, which opens the
/// settings dialog (admins only, checked by the entity on the server).
/// </summary>
public class BlockHologram : Block
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world == null || byPlayer == null || blockSel == null) return false;
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityHologram be) return false;
        be.OnInteract(byPlayer);
        return true;
    }
}
