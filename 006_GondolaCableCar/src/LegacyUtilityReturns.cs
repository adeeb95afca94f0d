/*
 * Turns legacy station add-ons into item stacks to hand back. Prepare removes a kit- prefix and
 * passes the profile to LegacyStructureMaterials, along with a lookup that resolves each code to a
 * world block or item. Legacy decides which block entities qualify. SmallAddons collects stacks
 * from small ceiling add-ons, and MediumAddons with PreflightMedium walk a medium station's
 * platform and controls. CanBreak turns a preparation failure into a warning and a false result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal static class LegacyUtilityReturns
{
    internal static ItemStack[] Prepare(IWorldAccessor world, string kitOrProfile, bool creative)
    {
        // The prefix is four characters long, so "kit-x" and "x" resolve to the same profile.
        var profile = kitOrProfile.StartsWith("kit-", StringComparison.Ordinal) ? kitOrProfile[4..] : kitOrProfile;
        // Ordinary ItemStacks are never constructed: incomplete BuildStack objects are invalid,
        // and complete legacy stacks would persist stale constructed or nested materials.
        return LegacyStructureMaterials.Prepare(profile, null, creative, (code, kind) =>
            kind == EnumItemClass.Block ? (CollectibleObject)world.GetBlock(code) : world.GetItem(code));
    }

    /// <summary>
    /// True when the entity has no construction-utility behaviour or that behaviour holds no
    /// construction data; a null entity is never legacy.
    /// </summary>
    internal static bool Legacy(BlockEntity? entity) => entity is not null &&
                                                       BEBehaviorConstructionUtility.Of(entity)?.Construction.HasData != true;

    internal static ItemStack[] SmallAddons(IWorldAccessor world, SmallStructureRecord station, bool creative) =>
        SmallCeilingAddons.Installed(world, station)
            .Where(a => Legacy(world.BlockAccessor.GetBlockEntity(a.Position)))
            .SelectMany(a => Prepare(world, a.Kind, creative))
            .ToArray();

    internal static IEnumerable<(BlockEntity Entity, string Profile)> MediumAddons(
        IWorldAccessor world, BlockEntityCableNode station)
    {
        // Only Station nodes of Surface or Ceiling style have medium add-ons, so any other node
        // yields nothing.
        if (station.Kind != GondolaNodeKind.Station || station.StructureStyle is not (GondolaStructureStyle.Surface or GondolaStructureStyle.Ceiling))
            yield break;
        // The platform is yielded only when it matches this station's node id, so a platform bound
        // to another node is skipped; controls are filtered the same way below.
        if (world.BlockAccessor.GetBlockEntity(StationBoardingPlatform.GetBasePosition(station)) is BlockEntityStationBoardingPlatform platform &&
            platform.Matches(station.NodeId))
            yield return (platform, "stationplatform");
        if (station.StructureStyle == GondolaStructureStyle.Ceiling)
            foreach (var position in CeilingStationControl.Positions(station.StructureOrigin, station.QuarterTurns))
                if (world.BlockAccessor.GetBlockEntity(position) is BlockEntityCeilingStationControl control &&
                    control.NodeId == station.NodeId) yield return (control, "stationcontrol");
    }

    internal static void PreflightMedium(IWorldAccessor world, BlockEntityCableNode station, bool creative)
    {
        // The prepared stacks are discarded and add-ons that are not legacy are skipped; any
        // exception from Prepare reaches the caller.
        foreach (var addon in MediumAddons(world, station))
            if (Legacy(addon.Entity)) Prepare(world, addon.Profile, creative);
    }

    internal static bool CanBreak(IWorldAccessor world, BlockEntity entity, string profile, IPlayer? player)
    {
        // A null player counts as non-creative. Any exception is reported through
        // ConstructionStructureDrops.Warn and becomes false instead of propagating.
        try { Prepare(world, profile, player?.WorldData.CurrentGameMode == EnumGameMode.Creative); return true; }
        catch (Exception exception) { ConstructionStructureDrops.Warn(world, entity, exception, player); return false; }
    }
}
