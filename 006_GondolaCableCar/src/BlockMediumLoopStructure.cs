/*
 * Defines a block for cells of a medium loop structure that reads the record from
 * BlockEntityMediumLoopStructure to answer boxes, name, climbing and material, and routes clicks
 * to held tools, roller exchange or the loop control.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
namespace GondolaCableCar;
public sealed class BlockMediumLoopStructure:BlockGondolaStructure
{
    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor accessor,BlockPos pos)=>accessor.GetBlockEntity(pos) is BlockEntityMediumLoopStructure owner?owner.Boxes():[];
    /// <summary>
    /// Control selection is derived from the record and the collision boxes; with no entity the
    /// record passed is null.
    /// </summary>
    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor accessor,BlockPos pos)=>MediumLoopControl.Selection(accessor.GetBlockEntity(pos) is BlockEntityMediumLoopStructure owner?owner.Structure:null,pos,GetCollisionBoxes(accessor,pos));
    public override bool OnBlockInteractStart(IWorldAccessor world,IPlayer player,BlockSelection selection)
    {
        // A held route planner leaves the click unhandled and a held cable spool takes it over;
        // otherwise roller exchange is tried before the control.
        if(ItemRoutePlanner.IsHeldBy(player))return false;if(ItemCableSpool.IsHeldBy(player))return ItemCableSpool.HandleSelection(player.Entity,selection.Position,selection);
        return RollerInteraction.TryExchange(world,player,selection)||MediumLoopControl.Interact(world,player,selection);
    }
    public override string GetPlacedBlockInfo(IWorldAccessor world,BlockPos pos,IPlayer player)=>base.GetPlacedBlockInfo(world,pos,player)+RollerInteraction.Info(world,pos,player);
    /// <summary>
    /// Control cells show the control's name, and other cells show the item name of the kind's
    /// legacy kit.
    /// </summary>
    public override string GetPlacedBlockName(IWorldAccessor world,BlockPos pos)=>world.BlockAccessor.GetBlockEntity(pos) is BlockEntityMediumLoopStructure{Structure:{} record}?(MediumLoopControl.Cell(record,pos)?MediumLoopControl.Name(world,record):Lang.Get("gondolacablecar:item-"+MediumLoopConstructionProfiles.All[record.Kind].LegacyKitCode)):base.GetPlacedBlockName(world,pos);
    public override bool IsClimbable(BlockPos pos)=>api?.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityMediumLoopStructure{Structure.Construction:{} site}&&MediumLoopStructureAssets.LadderCell(api,site,pos);
    /// <summary>
    /// Ceiling kinds are metal; every other case, including no entity or no record, is wood.
    /// </summary>
    public override EnumBlockMaterial GetBlockMaterial(IBlockAccessor accessor,BlockPos pos,ItemStack? stack=null)=>pos is not null&&accessor?.GetBlockEntity(pos) is BlockEntityMediumLoopStructure{Structure:{} record}&&MediumLoopGeometry.IsCeiling(record.Kind)?EnumBlockMaterial.Metal:EnumBlockMaterial.Wood;
    /// <summary>
    /// Only the server tries removal, through the unconnected-structure check.
    /// </summary>
    public override void OnBlockBroken(IWorldAccessor world,BlockPos pos,IPlayer byPlayer,float dropQuantityMultiplier=1) {if(world.Side==EnumAppSide.Server)MediumLoopStructureRemoval.TryRemoveUnconnected(world,pos,byPlayer);}
}
