/*
 * Provides a mechanical power block that sits beneath a control of a standard large single
 * structure, connects only vertically, and takes its boxes, name and interactions from the
 * structure's block entity.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;
namespace GondolaCableCar;
public class BlockLargeSinglePowerFloor:BlockGondolaPower {
    internal const string CodePath="large-single-powerfloor-ud";
    /// <summary>
    /// True only for Standard large single profiles when the position is exactly one block below a
    /// control position derived from the site's planning node; unknown profile codes give false.
    /// </summary>
    internal static bool At(ConstructionSiteState site,BlockPos position){if(!LargeSingleConstructionAssembly.TryKind(site.ProfileCode,out LargeSingleStructureKind kind)||kind!=LargeSingleStructureKind.Standard)return false;foreach(BlockPos control in LargeSingleControls.Positions(LargeSinglePlanning.Node(site)))if(control.DownCopy().Equals(position))return true;return false;}
    public override bool HasMechPowerConnectorAt(IWorldAccessor world,BlockPos pos,BlockFacing face,BlockMPBase forblock)=>face==BlockFacing.UP||face==BlockFacing.DOWN;
    /// <summary>
    /// Without a structure entity there are no collision or selection boxes.
    /// </summary>
    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor accessor,BlockPos pos)=>accessor.GetBlockEntity<BlockEntityLargeSingleStructure>(pos)?.Boxes()??[];
    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor accessor,BlockPos pos)=>accessor.GetBlockEntity<BlockEntityLargeSingleStructure>(pos)?.SelectionBoxes()??[];
    public override string GetPlacedBlockName(IWorldAccessor world,BlockPos pos)=>world.BlockAccessor.GetBlockEntity(pos) is BlockEntityLargeSingleStructure{Owner:{} owner}?Lang.Get(BlockConstructionSite.StructureNameKey(owner.SiteView())):base.GetPlacedBlockName(world,pos);
    /// <summary>
    /// The gate is handled first, and roller exchange runs only when the gate did not take the
    /// click.
    /// </summary>
    public override bool OnBlockInteractStart(IWorldAccessor world,IPlayer player,BlockSelection selection)=>LargeStationGateInteraction.Handle(world,player,selection)||RollerInteraction.TryExchange(world,player,selection);
    /// <summary>
    /// Only the server asks the large world system to try removing the structure at this position.
    /// </summary>
    public override void OnBlockBroken(IWorldAccessor world,BlockPos pos,IPlayer byPlayer,float dropQuantityMultiplier=1) {if(world.Side==EnumAppSide.Server)GondolaCableCarModSystem.For(world)?.LargeWorld?.TryRemoveEmptyStructure(pos,byPlayer);}
}
