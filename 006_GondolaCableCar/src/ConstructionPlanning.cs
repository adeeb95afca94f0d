/*
 * Lets a player pick a construction site with the planner and previews it together with the sites
 * linked to it. ConstructionPlanning checks sites, turns them into tree attributes and back, and
 * on selection writes the chosen site and up to 16 linked sites into the player's watched
 * "gondolacablecarPlanner" attributes. The server reads sites from the mod system's registry,
 * while the client rebuilds them from those synced snapshots through Read.
 * ConstructionPlanningPreview caches that context and lays unfinished sites over copies of the
 * live route, small circuit, medium loop or large records, rebuilding a view only when the
 * selection or its source changes.
 */
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

internal static class ConstructionPlanning
{
    internal const string RoutePrefix = "construction:";
    internal const string SnapshotKey = "constructionPlanning";
    private const string ContextKey = "constructionContext";

    /// <summary>
    /// A selection is a site when its route id is the prefix plus its node id, which is how
    /// WriteSelection builds it; node "abc" needs route id "construction:abc".
    /// </summary>
    internal static bool IsSite(PlannerSelection selection) => selection.IsSet && selection.RouteId == RoutePrefix + selection.NodeId;

    /// <summary>
    /// Requires schema 1, no refund, a non-blank id and a profile code known to one of the three
    /// profile tables; Write throws for anything else, and every view filters such sites out.
    /// </summary>
    internal static bool Available(ConstructionSiteState site) => site != null && site.Schema == 1 && site.Refund == null &&
        !string.IsNullOrWhiteSpace(site.SiteId) && (ConstructionProfiles.All.ContainsKey(site.ProfileCode) ||
        MediumLoopConstructionProfiles.ByCode.ContainsKey(site.ProfileCode) || LargeSingleConstructionAssembly.TryKind(site.ProfileCode, out _));

    /// <summary>
    /// Large is checked first, then medium, then the Small flag of the general profile, with Route
    /// as the fallback; the dictionary indexer throws for a code in no table, so callers pass sites
    /// that passed Available.
    /// </summary>
    internal static int SystemOf(ConstructionSiteState site) => LargeSingleConstructionAssembly.TryKind(site.ProfileCode, out _) ? PlannerSystem.Large :
        MediumLoopConstructionProfiles.ByCode.ContainsKey(site.ProfileCode) ? PlannerSystem.Medium : ConstructionProfiles.All[site.ProfileCode].Small ? PlannerSystem.Small : PlannerSystem.Route;

    /// <summary>
    /// Produces the key layout Read expects; the plan revision is stored only for large profiles,
    /// because Read rebuilds their profile from it.
    /// </summary>
    internal static TreeAttribute Write(ConstructionSiteState site)
    {
        if (!Available(site)) throw new ArgumentException("Unavailable construction planning point.");
        var tree = new TreeAttribute();
        tree.SetString("id", site.SiteId); tree.SetString("profile", site.ProfileCode); tree.SetInt("x", site.X); tree.SetInt("y", site.Y); tree.SetInt("z", site.Z);
        tree.SetInt("dimension", site.Dimension); tree.SetInt("heading", site.Heading); tree.SetInt("style", site.MediumStyleValue); tree.SetLong("revision", site.Revision);
        tree.SetString("previous", site.PlannedPreviousId); tree.SetString("station", site.StationId); tree.SetInt("side", site.StationSide); tree.SetInt("phase", (int)site.Phase);
        if (LargeSingleConstructionAssembly.TryKind(site.ProfileCode, out _)) tree.SetInt("largePlanRevision", site.PlanRevision);
        return tree;
    }

    /// <summary>
    /// Returns null instead of throwing for any tree it rejects, since the client feeds it synced
    /// attribute data; large profiles are rebuilt from the stored plan revision, the others are
    /// looked up by code.
    /// </summary>
    internal static ConstructionSiteState Read(ITreeAttribute tree)
    {
        if (tree == null) return null;
        string code = tree.GetString("profile", ""); bool large = LargeSingleConstructionAssembly.TryKind(code, out LargeSingleStructureKind kind);
        bool medium = MediumLoopConstructionProfiles.ByCode.TryGetValue(code, out ConstructionProfile profile);
        if (large)
        {
            int planRevision = tree.GetInt("largePlanRevision");
            // The stored plan revision must lie between 0 and the current revision of that kind;
            // with a current revision of 3, values 0 to 3 pass and 4 is rejected.
            if (planRevision < 0 || planRevision > LargeSingleConstructionAssembly.Profiles[kind].PlanRevision) return null;
            profile = LargeSingleConstructionAssembly.For(kind, planRevision);
        }
        // Large and medium codes have already set profile above, so the general table is consulted
        // only when neither matched.
        if (!large && !medium && !ConstructionProfiles.All.TryGetValue(code, out profile)) return null;
        string id = tree.GetString("id", ""); int heading = tree.GetInt("heading", -1), style = tree.GetInt("style", -1);
        // Headings run 0 to 7, and general non-small profiles and four-heading large designs
        // accept only even values; a missing heading or revision defaults to -1 and fails, and the
        // side must be -1, 0 or 1.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 128 || heading < 0 || heading > 7 || (!medium && !large && !profile.Small && heading % 2 != 0) ||
            (large && LargeSingleStructureDesign.For(kind).HeadingCount == 4 && heading % 2 != 0) || !Enum.IsDefined((GondolaStructureStyle)style) ||
            tree.GetLong("revision", -1) < 0 || Math.Abs((long)tree.GetInt("side")) > 1) return null;
        var site = new ConstructionSiteState
        {
            SiteId = id, ProfileCode = profile.Code, X = tree.GetInt("x"), Y = tree.GetInt("y"), Z = tree.GetInt("z"), Dimension = tree.GetInt("dimension"),
            Heading = heading, MediumStyleValue = style, Revision = tree.GetLong("revision"), Phase = (ConstructionCompletionPhase)tree.GetInt("phase"),
            PlannedPreviousId = tree.GetString("previous", ""), StationId = tree.GetString("station", ""), StationSide = tree.GetInt("side")
        };
        // Phase is cast from a plain int, so a value outside the enum is rejected here.
        if (!Enum.IsDefined(site.Phase)) return null;
        if (medium || large)
        {
            // Medium and large sites are always marked as charging full material cost and take the
            // plan revision of the resolved profile.
            site.FullMaterialCost = true; site.PlanRevision = profile.PlanRevision;
            // Large sites need style 0, X and Z below 30,000,000 and Y below 100,000 in absolute
            // value, and station and previous ids of at most 128 characters.
            if (large && (style != 0 || Math.Abs((long)site.X) >= 30_000_000 || Math.Abs((long)site.Z) >= 30_000_000 || Math.Abs((long)site.Y) >= 100_000 ||
                    site.StationId.Length > 128 || site.PlannedPreviousId.Length > 128)) return null;
            if (medium && !MediumLoopGeometry.ValidHeading(MediumLoopSiteGeometry.Record(site))) return null;
        }
        return site;
    }

    /// <summary>
    /// Yaw uses integer division of the heading by 2, so headings 2 and 3 both give a quarter turn
    /// (π/2) and heading 6 gives 3π/2; the cable anchor height is Y plus the offset of the resolved
    /// structure profile.
    /// </summary>
    internal static RouteNodeRecord MediumNode(ConstructionSiteState site, GondolaCableCarConfig config)
    {
        var kind = ConstructionSiteGeometry.MediumKind(site); var style = (GondolaStructureStyle)site.MediumStyleValue;
        return new RouteNodeRecord
        {
            NodeId = site.SiteId, Kind = kind, StructureStyle = style, X = site.X, Y = site.Y, Z = site.Z, Dimension = site.Dimension,
            YawRadians = site.Heading / 2 * (float)(Math.PI / 2), CableAnchorY = site.Y + StructureProfile.Resolve(kind, style, config).CableAnchorOffset,
            CorridorProfileVersion = 1, PlannedPreviousNodeId = site.PlannedPreviousId, AttachedStationNodeId = site.StationId, StationPort = site.StationSide
        };
    }

    /// <summary>
    /// The server returns the registry entry only if it is still available; the client decodes the
    /// snapshot WriteSelection stored and uses it only when its id matches the selection's node id,
    /// so a stale snapshot yields null.
    /// </summary>
    internal static ConstructionSiteState Selected(EntityAgent actor)
    {
        var selection = GondolaUtil.ReadPlannerSelection(actor);
        if (!IsSite(selection)) return null;
        if (actor.World.Side == EnumAppSide.Server)
        {
            var state = GondolaCableCarModSystem.For(actor.World)?.ConstructionSites?.Find(selection.NodeId);
            return Available(state) ? state : null;
        }
        var site = Read(actor.WatchedAttributes.GetTreeAttribute("gondolacablecarPlanner")?.GetTreeAttribute(SnapshotKey));
        return site?.SiteId == selection.NodeId ? site : null;
    }

    /// <summary>
    /// Keeps available sites in the same dimension and system that are linked to the selected one:
    /// its previous site, its station, sites sharing its station (or using it as station when it
    /// has none) and sites naming it as previous. The station comes first, then the previous site,
    /// then the rest in ordinal id order; the selected site is excluded.
    /// </summary>
    internal static ConstructionSiteState[] Neighborhood(ConstructionSiteState selected, System.Collections.Generic.IEnumerable<ConstructionSiteState> sites)
    {
        int system = SystemOf(selected);
        string station = string.IsNullOrEmpty(selected.StationId) ? selected.SiteId : selected.StationId;
        return sites.Where(s => Available(s) && s.SiteId != selected.SiteId && s.Dimension == selected.Dimension && SystemOf(s) == system &&
            (s.SiteId == selected.PlannedPreviousId || s.SiteId == selected.StationId || s.StationId == station || s.PlannedPreviousId == selected.SiteId))
            .OrderBy(s => s.SiteId == selected.StationId ? 0 : s.SiteId == selected.PlannedPreviousId ? 1 : 2)
            .ThenBy(s => s.SiteId, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Returns the selected site followed by its neighbours, or an empty array when nothing valid
    /// is selected.
    /// </summary>
    internal static ConstructionSiteState[] Context(EntityAgent actor)
    {
        var selected = Selected(actor);
        if (selected == null) return Array.Empty<ConstructionSiteState>();
        if (actor.World.Side == EnumAppSide.Server)
        {
            return Neighborhood(selected, GondolaCableCarModSystem.For(actor.World).ConstructionSites.Snapshot())
                .Prepend(selected).ToArray();
        }
        var tree = actor.WatchedAttributes.GetTreeAttribute("gondolacablecarPlanner")?.GetTreeAttribute(ContextKey);
        var sites = new System.Collections.Generic.List<ConstructionSiteState>();
        // The client reads keys "0" to "15", matching the cap of 16 in WriteSelection, skips
        // entries Read rejects and recomputes the neighbourhood from the rest.
        for (int i = 0; i < 16; i++) { var site = Read(tree?.GetTreeAttribute(i.ToString(System.Globalization.CultureInfo.InvariantCulture))); if (site != null) sites.Add(site); }
        return Neighborhood(selected, sites).Prepend(selected).ToArray();
    }

    /// <summary>
    /// Works on a deep clone so the live route is left untouched, and appends unfinished
    /// route-system sites whose ids are not yet nodes; a null live route yields a new route holding
    /// only those sites.
    /// </summary>
    internal static RouteRecord MediumView(RouteRecord live, System.Collections.Generic.IEnumerable<ConstructionSiteState> sites, GondolaCableCarConfig config)
    {
        var view = live?.DeepClone(true) ?? new RouteRecord();
        foreach (var site in sites.Where(s => Available(s) && s.Phase != ConstructionCompletionPhase.Complete && SystemOf(s) == PlannerSystem.Route))
            if (view.FindNode(site.SiteId) == null) view.Nodes.Add(MediumNode(site, config));
        return view;
    }

    /// <summary>
    /// Same overlay as MediumView for small circuits, with the copy made by protobuf-net's
    /// DeepClone; a structure whose id is already present is not added again.
    /// </summary>
    internal static SmallCircuitRecord SmallView(SmallCircuitRecord live, System.Collections.Generic.IEnumerable<ConstructionSiteState> sites)
    {
        var view = live == null ? new SmallCircuitRecord() : ProtoBuf.Serializer.DeepClone(live);
        foreach (var site in sites.Where(s => Available(s) && s.Phase != ConstructionCompletionPhase.Complete && SystemOf(s) == PlannerSystem.Small))
            if (!view.Structures.Any(s => s.Id == site.SiteId)) view.Structures.Add(ConstructionSiteGeometry.SmallRecord(site));
        return view;
    }

    /// <summary>
    /// Same overlay for medium loops, with structures built from the loop geometry of each site.
    /// </summary>
    internal static MediumCircuitRecord MediumLoopView(MediumCircuitRecord live, System.Collections.Generic.IEnumerable<ConstructionSiteState> sites)
    {
        var view = live == null ? new MediumCircuitRecord() : ProtoBuf.Serializer.DeepClone(live);
        foreach (var site in sites.Where(s => Available(s) && s.Phase != ConstructionCompletionPhase.Complete && SystemOf(s) == PlannerSystem.Medium))
            if (!view.Structures.Any(s => s.Id == site.SiteId)) view.Structures.Add(MediumLoopSiteGeometry.Record(site));
        return view;
    }

    /// <summary>
    /// On the server the registry state is used, on the client the block entity's own copy; the
    /// actor must be a player in the same dimension with use access under land claims.
    /// </summary>
    internal static bool Select(EntityAgent actor, BlockPos position)
    {
        if (actor.World.BlockAccessor.GetBlockEntity(position) is not BlockEntityConstructionSite block) return false;
        var selected = actor.World.Side == EnumAppSide.Server
            ? GondolaCableCarModSystem.For(actor.World)?.ConstructionSites?.Find(block.SiteId) : block.State;
        if (!Available(selected) || actor.Pos.Dimension != selected.Dimension) return false;
        // The distance runs from eye position to block centre and is compared squared; a picking
        // range of 5 allows up to 6.75 blocks, a squared limit of about 45.6.
        if (actor is not EntityPlayer { Player: { } player } || !actor.World.Claims.TryAccess(player, position, EnumBlockAccessFlags.Use) ||
            actor.Pos.XYZ.Add(actor.LocalEyePos).SquareDistanceTo(position.ToVec3d().Add(.5, .5, .5)) > Math.Pow(player.WorldData.PickingRange + 1.75, 2)) return false;
        // Only after every check passes is the selection written, planner durability charged and
        // the player notified.
        WriteSelection(actor, selected);
        RoutePlannerDurability.ChargeSelection(actor, selected.SiteId);
        GondolaUtil.Notify(player, "Selected " + Lang.Get(BlockConstructionSite.StructureNameKey(selected)) + ".");
        return true;
    }

    /// <summary>
    /// Stores the selection with the site's revision and the site snapshot, and on the server the
    /// first 16 neighbours under keys "0" to "15"; marking the path dirty at the end syncs all of
    /// it to the client, where Selected and Context read it back.
    /// </summary>
    internal static void WriteSelection(EntityAgent actor, ConstructionSiteState site)
    {
        GondolaUtil.WritePlannerSelection(actor, new PlannerSelection(RoutePrefix + site.SiteId, site.SiteId, site.Revision));
        var attributes = actor.WatchedAttributes.GetTreeAttribute("gondolacablecarPlanner");
        attributes[SnapshotKey] = Write(site);
        if (actor.World.Side == EnumAppSide.Server)
        {
            var context = new TreeAttribute(); var sites = Neighborhood(site, GondolaCableCarModSystem.For(actor.World).ConstructionSites.Snapshot());
            for (int i = 0; i < Math.Min(16, sites.Length); i++) context.SetAttribute(i.ToString(System.Globalization.CultureInfo.InvariantCulture), Write(sites[i]));
            attributes[ContextKey] = context;
        }
        // Route sites set no "system" value here; small sites also store kind, position, heading
        // and the ceiling flag of their record.
        if (SystemOf(site) == PlannerSystem.Large) attributes.SetInt("system", PlannerSystem.Large);
        else if (SystemOf(site) == PlannerSystem.Medium) attributes.SetInt("system", PlannerSystem.Medium);
        else if (SystemOf(site) == PlannerSystem.Small)
        {
            var small = ConstructionSiteGeometry.SmallRecord(site);
            attributes.SetInt("system", PlannerSystem.Small); attributes.SetInt("kind", (int)small.Kind); attributes.SetInt("x", site.X); attributes.SetInt("y", site.Y);
            attributes.SetInt("z", site.Z); attributes.SetInt("dimension", site.Dimension); attributes.SetInt("heading", site.Heading); attributes.SetBool("ceiling", small.CeilingMounted);
        }
        actor.WatchedAttributes.MarkPathDirty("gondolacablecarPlanner");
    }
}

/// <summary>
/// Caches the selection's site context and one view per planner system, rebuilding a view only when
/// the selection, its source record or that record's revision changes, or for large views the cache
/// generation.
/// </summary>
internal sealed class ConstructionPlanningPreview
{
    private ITreeAttribute selectionTree;
    private string selectionNode = "";
    private long selectionRevision = -1;
    private ConstructionSiteState[] sites = Array.Empty<ConstructionSiteState>();
    private RouteRecord mediumSource, mediumView;
    private SmallCircuitRecord smallSource, smallView;
    private MediumCircuitRecord loopSource, loopView;
    private LargeSinglePlanningView largeView;
    private long mediumRevision = -1, smallRevision = -1, loopRevision = -1, largeGeneration = -1;

    private bool Refresh(EntityAgent actor)
    {
        var selection = GondolaUtil.ReadPlannerSelection(actor);
        var tree = ConstructionPlanning.IsSite(selection)
            ? actor.WatchedAttributes.GetTreeAttribute("gondolacablecarPlanner") : null;
        return RefreshSelection(tree, selection, () => ConstructionPlanning.Context(actor));
    }

    /// <summary>
    /// Any change in tree reference, node id or revision reloads the context and clears all cached
    /// views; the delegate is not called when tree is null, and the result tells whether any sites,
    /// headed by the selected one, are known.
    /// </summary>
    internal bool RefreshSelection(ITreeAttribute tree, PlannerSelection selection, Func<ConstructionSiteState[]> readContext)
    {
        if (tree != selectionTree || selection.NodeId != selectionNode || selection.Revision != selectionRevision)
        {
            selectionTree = tree; selectionNode = selection.NodeId; selectionRevision = selection.Revision;
            sites = tree == null ? Array.Empty<ConstructionSiteState>() : readContext(); mediumSource = mediumView = null;
            smallSource = smallView = null; mediumRevision = smallRevision = -1;
            loopSource = loopView = null; loopRevision = -1; largeView = null; largeGeneration = -1;
        }
        return sites.Length != 0;
    }

    internal RouteRecord Medium(EntityAgent actor, ClientRouteCache cache, GondolaCableCarConfig config)
    {
        if (!Refresh(actor) || ConstructionPlanning.SystemOf(sites[0]) != PlannerSystem.Route) return null;
        // The source is the first live node found for the sites' own, station or previous ids in
        // context order, so a record for the selected site itself wins.
        var source = sites.SelectMany(s => new[] { s.SiteId, s.StationId, s.PlannedPreviousId }).Select(id => cache.FindNode(id) is var found && found.HasValue ? found.Value.Item1 : null).FirstOrDefault(r => r != null);
        if (mediumView == null || source != mediumSource || mediumRevision != (source?.Revision ?? -1))
        { mediumSource = source; mediumRevision = source?.Revision ?? -1; mediumView = ConstructionPlanning.MediumView(source, sites, config); }
        return mediumView;
    }

    internal SmallCircuitRecord Small(EntityAgent actor, ClientSmallCircuitCache cache)
    {
        if (!Refresh(actor) || ConstructionPlanning.SystemOf(sites[0]) != PlannerSystem.Small) return null;
        var source = sites.SelectMany(s => new[] { s.SiteId, s.StationId, s.PlannedPreviousId }).Select(cache.FindStructure).FirstOrDefault(r => r != null);
        if (smallView == null || source != smallSource || smallRevision != (source?.Revision ?? -1))
        { smallSource = source; smallRevision = source?.Revision ?? -1; smallView = ConstructionPlanning.SmallView(source, sites); }
        return smallView;
    }

    internal MediumCircuitRecord Loop(EntityAgent actor, ClientMediumCircuitCache cache)
    {
        if (!Refresh(actor) || ConstructionPlanning.SystemOf(sites[0]) != PlannerSystem.Medium) return null;
        var source = sites.SelectMany(s => new[] { s.SiteId, s.StationId, s.PlannedPreviousId }).Select(cache.FindStructure).FirstOrDefault(r => r != null);
        if (loopView == null || source != loopSource || loopRevision != (source?.Revision ?? -1))
        {
            loopSource = source; loopRevision = source?.Revision ?? -1;
            loopView = ConstructionPlanning.MediumLoopView(source, sites);
        }
        return loopView;
    }

    /// <summary>
    /// Unlike the other views it ignores the result of Refresh and the planner system; the selected
    /// node is looked up first, then the sites' station and previous ids.
    /// </summary>
    internal LargeSinglePlanningView Large(EntityAgent actor, ClientLargeSinglePlanningCache cache)
    {
        Refresh(actor);
        if (largeView == null || largeGeneration != cache.Generation)
        {
            var source = cache.FindNode(selectionNode ?? string.Empty) ?? sites.SelectMany(s => new[] { s.StationId, s.PlannedPreviousId })
                .Select(cache.FindNode).FirstOrDefault(r => r != null);
            largeView = LargeSinglePlanning.View(source, sites); largeGeneration = cache.Generation;
        }
        return largeView;
    }
}
