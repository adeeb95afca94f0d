/*
 * Decides, position by position, whether a planned cable may pass, and keeps Denied set once any
 * position is refused by dimension or claim. Clearance exceptions are built from the plan with a
 * mapper that uses a structure's construction or adopted node when present. Otherwise the mapper
 * uses a fresh site from the kind's profile with the same heading and station side. Probe checks
 * dimension, loading and claims first, then whether the block belongs to the plan's own structures
 * or utilities, and otherwise defers to the terrain obstacle test.
 */
using System.IO;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>Probes one block position for cable clearance: null when unloaded, true when
/// denied or blocked, false when clear or owned by the planned cable's structures.</summary>
sealed class MediumCableWorldProbe
{
    private readonly Vintagestory.API.Common.ICoreAPI api;
    private readonly IPlayer player;
    private readonly MediumCableClearanceExceptions exceptions;
    /// <summary>
    /// Once set by any denied probe, it is never cleared by this class.
    /// </summary>
    internal bool Denied { get; private set; }

    internal MediumCableWorldProbe(Vintagestory.API.Common.ICoreAPI api,
        IPlayer player, MediumCablePlan plan)
    {
        this.api = api; this.player = player;
        exceptions = new MediumCableClearanceExceptions(plan, structure =>
        {
            if (structure.Construction != null || structure.AdoptedNode != null)
                return MediumLoopStructureAssets.Map(api, structure);
            ConstructionSiteState site = ConstructionSiteState.Create(
                MediumLoopConstructionProfiles.All[structure.Kind], structure.Id);
            site.Heading = structure.Heading; site.StationSide = structure.StationSide;
            return MediumLoopStructureAssets.Map(api, site);
        });
    }
    internal bool? Probe(BlockPos position)
    {
        IBlockAccessor blocks=api.World.BlockAccessor;
        // A dimension other than the player's counts as both denied and blocked.
        if(position.dimension!=player.Entity.Pos.Dimension){Denied=true;return true;}
        if(blocks.GetChunkAtBlockPos(position)==null)return null;
        if(!api.World.Claims.TryAccess(player,position,EnumBlockAccessFlags.BuildOrBreak)){Denied=true;return true;}
        BlockEntity? blockEntity=blocks.GetBlockEntity(position);
        // Construction sites of the plan's own structures are clear. Other sites fall through to
        // the later checks.
        if(blockEntity is BlockEntityConstructionSite site && exceptions.IsOwnedStructure(site.SiteId,position.dimension))return false;
        // Built structures and cable nodes block unless the plan owns them.
        if(blockEntity is BlockEntityMediumLoopStructure structure)return !exceptions.IsOwnedStructure(structure.Structure?.Id,position.dimension);
        if(blockEntity is BlockEntityCableNode node) return !exceptions.IsOwnedStructure(node.NodeId,position.dimension);
        // Parts defer to their master. An unloaded master gives unknown, and a cable node master
        // decides by ownership. Any other master falls through to the utility and terrain checks.
        if(blockEntity is BlockEntityStructurePart part){if(blocks.GetChunkAtBlockPos(part.MasterPosition)==null)return null;if(blocks.GetBlockEntity(part.MasterPosition) is BlockEntityCableNode masterNode)return !exceptions.IsOwnedStructure(masterNode.NodeId,position.dimension);}
        if(exceptions.IsOwnUtility(position,BEBehaviorConstructionUtility.Of(blockEntity)?.Construction.State))return false;
        // The protected-terrain exemption applies only where there is no block entity.
        if(blockEntity == null && exceptions.IsProtectedTerrain(position))return false;
        return CableTerrainObstacle.Blocks(blocks,position);
    }
}
