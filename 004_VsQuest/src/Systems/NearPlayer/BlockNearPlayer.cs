using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Client;
using ArcanumLib.Spatial;
using ArcanumLib.Common;

namespace VsQuest.Systems.NearPlayer;

/// <summary>
/// Block that carries a <see cref="BlockEntityNearPlayer"/> and forwards interactions to it.
/// On removal it also removes its block entity.
/// </summary>
public class BlockNearPlayer : Block
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // Returning false lets the default interaction continue when the block entity is not this
        // type.
        if (world == null || byPlayer == null || blockSel == null) return false;
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityNearPlayer trig) return false;
        trig.OnInteract(byPlayer);
        return true;
    }

    public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
    {
        // The block entity is removed explicitly after the base removal runs.
        base.OnBlockRemoved(world, pos);
        if (world == null) return;
        world.BlockAccessor?.RemoveBlockEntity(pos);
    }
}
