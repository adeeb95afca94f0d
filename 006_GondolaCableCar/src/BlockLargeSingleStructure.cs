/*
 * Defines a block for cells of a large single structure whose collision, selection, climbing and
 * name all come from the BlockEntityLargeSingleStructure at the position, with empty boxes and the
 * default name when there is none.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
namespace GondolaCableCar;
public sealed class BlockLargeSingleStructure:BlockGondolaStructure
{
    internal const string CodePath="large-single-structure";
    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor accessor,BlockPos pos)=>accessor.GetBlockEntity(pos) is BlockEntityLargeSingleStructure owner?owner.Boxes():[];
    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor accessor,BlockPos pos)=>accessor.GetBlockEntity(pos) is BlockEntityLargeSingleStructure owner?owner.SelectionBoxes():[];
    public override string GetPlacedBlockName(IWorldAccessor world,BlockPos pos)=>world.BlockAccessor.GetBlockEntity(pos) is BlockEntityLargeSingleStructure{Owner:{} owner}?Lang.Get(BlockConstructionSite.StructureNameKey(owner.SiteView())):base.GetPlacedBlockName(world,pos);
    /// <summary>
    /// Climbable only when the api is set and the entity reports a ladder cell.
    /// </summary>
    public override bool IsClimbable(BlockPos pos)=>api?.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityLargeSingleStructure owner&&owner.IsLadder();
    public override bool OnBlockInteractStart(IWorldAccessor world,IPlayer player,BlockSelection selection)=>LargeStationGateInteraction.Handle(world,player,selection)||RollerInteraction.TryExchange(world,player,selection);
    /// <summary>
    /// Roller details are appended to the standard block info.
    /// </summary>
    public override string GetPlacedBlockInfo(IWorldAccessor world,BlockPos pos,IPlayer player)=>base.GetPlacedBlockInfo(world,pos,player)+RollerInteraction.Info(world,pos,player);
    /// <summary>
    /// Only the server asks the large world system to try removing the structure at this position.
    /// </summary>
    public override void OnBlockBroken(IWorldAccessor world,BlockPos pos,IPlayer byPlayer,float dropQuantityMultiplier=1) {if(world.Side==EnumAppSide.Server)GondolaCableCarModSystem.For(world)?.LargeWorld?.TryRemoveEmptyStructure(pos,byPlayer);}
}
