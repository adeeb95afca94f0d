/*
 * Holds the mod's fixed identifiers and maps cabin variant strings to entity and item asset codes.
 * Unknown variants fall back to the passenger cabin or the universal cabin, depending on the
 * mapping. The lifting tool item sends a held interaction to whichever subsystem owns the target:
 * construction-site cabin pickup, large cabins, small cabins, medium loop cabins, or route cabins.
 * A refused action is shown to the player as a localized in-game error.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using HarmonyLib;
using ProtoBuf;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.API.Common.CommandAbbr;
using Vintagestory.GameContent;
using Vintagestory.Server;

namespace GondolaCableCar;

internal static class GondolaConstants
{
    internal const string ModId = "gondolacablecar";
    internal const string NetworkChannel = "gondolacablecar:main";
    internal const string SaveDataKey = "gondolacablecar:routes";
    internal const string LegacySaveDataKey = "gondolalift:routes";
    internal const string ConfigFileName = "GondolaCableCarConfig.json";
    internal const string LegacyConfigFileName = "GondolaLiftConfig.json";
    internal const string PlannerSelectionTree = "gondolacablecarPlanner";
    internal const string SelectedRouteKey = "routeId";
    internal const string SelectedNodeKey = "nodeId";
    internal const string SelectedRevisionKey = "revision";
    internal const string SpoolSelectionTree = "gondolacablecarSpool";

    internal static readonly AssetLocation StationBlockCode = new(ModId, "station");
    internal static readonly AssetLocation TowerBlockCode = new(ModId, "tower");
    internal static readonly AssetLocation StructurePartBlockCode = new(ModId, "structurepart");
    internal static readonly AssetLocation CabinEntityCode = new(ModId, "cabin");
    internal const string PassengerCabinVariant = "passenger";
    internal static readonly AssetLocation CargoCabinEntityCode = new(ModId, "cabin-cargo");
    internal const string CargoCabinVariant = "cargo";
    internal static readonly AssetLocation UniversalCabinEntityCode = new(ModId, "cabin-universal");
    internal static readonly AssetLocation UniversalCabinItemCode = new(ModId, "gondola-cabin");
    internal const string UniversalCabinVariant = "universal";
    internal static readonly AssetLocation LuxuryCabinEntityCode = new(ModId, "cabin-luxury");
    internal static readonly AssetLocation LuxuryCabinItemCode = new(ModId, "gondola-cabin-luxury");
    internal const string LuxuryCabinVariant = "luxury";
    internal static readonly AssetLocation SteampunkCabinEntityCode = new(ModId, "cabin-steampunk");
    internal static readonly AssetLocation SteampunkCabinItemCode = new(ModId, "gondola-cabin-steampunk");
    internal const string SteampunkCabinVariant = "steampunk";
    internal static readonly AssetLocation VikingCabinEntityCode = new(ModId, "cabin-viking");
    internal static readonly AssetLocation VikingCabinItemCode = new(ModId, "gondola-cabin-viking");
    internal const string VikingCabinVariant = "viking";
    internal static readonly AssetLocation DerelictCabinEntityCode = new(ModId, "cabin-derelict");
    internal static readonly AssetLocation DerelictCabinItemCode = new(ModId, "gondola-cabin-derelict");
    internal const string DerelictCabinVariant = "derelict";
    /// <summary>
    /// Five variants count as modular; "passenger" and "cargo" do not.
    /// </summary>
    internal static bool IsModularCabinVariant(string variant) => variant is UniversalCabinVariant or LuxuryCabinVariant
        or SteampunkCabinVariant or DerelictCabinVariant or VikingCabinVariant;

    /// <summary>
    /// Any non-modular variant, such as "cargo", "passenger" or an unknown string, is placed as the
    /// universal cabin.
    /// </summary>
    internal static string PlacedCabinVariant(string variant) =>
        IsModularCabinVariant(variant) ? variant : UniversalCabinVariant;

    /// <summary>
    /// Here cargo, passenger and unknown variants all resolve to the universal cabin item. In
    /// CabinItemCodeFor, those variants get their own kit items instead.
    /// </summary>
    internal static AssetLocation RecoveredCabinItemCode(string variant) => variant switch
    {
        VikingCabinVariant => VikingCabinItemCode,
        DerelictCabinVariant => DerelictCabinItemCode,
        SteampunkCabinVariant => SteampunkCabinItemCode,
        LuxuryCabinVariant => LuxuryCabinItemCode,
        _ => UniversalCabinItemCode
    };

    /// <summary>
    /// Any unrecognized value, including null, becomes "passenger". So NormalizeCabinVariant("foo")
    /// returns PassengerCabinVariant.
    /// </summary>
    internal static string NormalizeCabinVariant(string? variant) => variant switch
    {
        VikingCabinVariant => VikingCabinVariant,
        DerelictCabinVariant => DerelictCabinVariant,
        LuxuryCabinVariant => LuxuryCabinVariant,
        SteampunkCabinVariant => SteampunkCabinVariant,
        UniversalCabinVariant => UniversalCabinVariant,
        CargoCabinVariant => CargoCabinVariant,
        _ => PassengerCabinVariant
    };

    /// <summary>
    /// After normalization, passenger (and therefore any unknown variant) maps to the plain "cabin"
    /// entity code.
    /// </summary>
    internal static AssetLocation CabinEntityCodeFor(string? variant) => NormalizeCabinVariant(variant) switch
    {
        UniversalCabinVariant => UniversalCabinEntityCode,
        VikingCabinVariant => VikingCabinEntityCode,
        DerelictCabinVariant => DerelictCabinEntityCode,
        LuxuryCabinVariant => LuxuryCabinEntityCode,
        SteampunkCabinVariant => SteampunkCabinEntityCode,
        CargoCabinVariant => CargoCabinEntityCode,
        _ => CabinEntityCode
    };

    /// <summary>
    /// Cargo and passenger kit codes are built as new AssetLocation objects on each call rather
    /// than taken from stored fields.
    /// </summary>
    internal static AssetLocation CabinItemCodeFor(string? variant) => NormalizeCabinVariant(variant) switch
    {
        UniversalCabinVariant => UniversalCabinItemCode,
        LuxuryCabinVariant => LuxuryCabinItemCode,
        CargoCabinVariant => new AssetLocation(ModId, "kit-cabin-cargo"),
        SteampunkCabinVariant => SteampunkCabinItemCode,
        DerelictCabinVariant => DerelictCabinItemCode,
        VikingCabinVariant => VikingCabinItemCode,
        _ => new AssetLocation(ModId, "kit-cabin")
    };
}

public sealed class ItemGondolaLiftingTool : Item
{
    /// <summary>
    /// Targets are tested in a fixed order, and the first match returns: a cabin construction site
    /// under the block selection, then large, small and general gondola cabins. Every match blocks
    /// the default action on both sides, but work happens only on the first event.
    /// </summary>
    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel,
        EntitySelection? entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        if (blockSel != null && byEntity.World.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityConstructionSite assembly &&
            assembly.State is ConstructionSiteState assemblyState && CabinAssemblyAssets.IsCabin(assemblyState))
        {
            handling = EnumHandHandling.PreventDefaultAction;
            if (firstEvent && byEntity is EntityPlayer pp && pp.Player is IServerPlayer assemblyPlayer)
            {
                // If the construction-site subsystem is absent, the call never runs, and this
                // default message key is reported.
                string assemblyMessage = "gondolacablecar:cabin-assembly-pickup-unavailable";
                if (GondolaCableCarModSystem.For(byEntity.World)?.ConstructionSites?.TryPickUpCabin(assemblyPlayer, blockSel, out assemblyMessage) != true)
                    assemblyPlayer.SendIngameError("gondola-assembly", Lang.GetL(assemblyPlayer.LanguageCode, assemblyMessage));
            }
            return;
        }
        if (entitySel?.Entity is EntityLargeGondolaCabin house)
        {
            handling = EnumHandHandling.PreventDefaultAction;
            if (firstEvent && byEntity is EntityPlayer hp && hp.Player is IServerPlayer hsp)
            {
                var large = GondolaCableCarModSystem.For(byEntity.World)?.LargeWorld;
                // If no large-cabin subsystem exists, the interaction is consumed silently without
                // an error.
                if (large != null && !large.TryLiftHouse(hsp, house, out string message))
                    hsp.SendIngameError("gondola-lifting", Lang.GetL(hsp.LanguageCode, message));
            }
            return;
        }
        if (entitySel?.Entity is EntitySmallGondolaCabin smallCabin)
        {
            handling = EnumHandHandling.PreventDefaultAction;
            if (firstEvent) TryUseSmall(byEntity, smallCabin);
            return;
        }
        if (entitySel?.Entity is not EntityGondolaCabin cabin) return;
        handling = EnumHandHandling.PreventDefaultAction;
        if (firstEvent) TryUse(byEntity, cabin);
    }

    internal static void TryUseSmall(EntityAgent actor, EntitySmallGondolaCabin cabin)
    {
        // A locked cabin ignores the tool without any message.
        if (VirtualTransportInteractionLocks.IsLocked(cabin)) return;
        // There is no explicit side check here; only a server player passes the IServerPlayer
        // pattern, so the lift starts only on the server.
        if (actor is EntityPlayer player && player.Player is IServerPlayer sp)
            GondolaCableCarModSystem.For(actor.World)?.SmallPlacement?.BeginLift(sp, cabin);
    }


    internal static void TryUse(EntityAgent actor, EntityGondolaCabin cabin)
    {
        if (VirtualTransportInteractionLocks.IsLocked(cabin)) return;
        // The client side and non-player actors stop here, so lifting logic runs only on the
        // server for a real player.
        if (actor.World.Side != EnumAppSide.Server || actor is not EntityPlayer player || player.Player is not IServerPlayer sp) return;
        // Medium loop cabins go to the maintenance subsystem instead of the route manager, and no
        // error is reported on that path.
        if (cabin.IsMediumLoopCabin)
        {
            GondolaCableCarModSystem.For(actor.World)?.MediumMaintenance?.BeginLift(sp, cabin);
            return;
        }
        var manager = GondolaCableCarModSystem.For(actor.World)?.RouteManager;
        // When the route manager is missing, nothing happens. An error is shown only when the
        // manager refuses the lift.
        if (manager != null && !manager.TryLiftCabin(sp, cabin, out string message))
            sp.SendIngameError("gondola-lifting", Lang.GetL(sp.LanguageCode, message));
    }
}
