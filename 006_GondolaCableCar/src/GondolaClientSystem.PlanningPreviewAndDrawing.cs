using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal sealed partial class GondolaClientSystem : IRenderer, IDisposable
{
    /// <summary>
    /// The frame's construction preview for what the player is about to place, picked as the server
    /// picks the placement: a cabin, utility, medium loop or Large single profile chosen in the
    /// planner or held as a medium loop kit, else the kit held or standing for the planner's profile.
    /// </summary>
    private void DrawPlanningPreview()
    {
        IClientPlayer player = api.World.Player;
        if (player?.Entity is null) return;
        // A held medium loop kit is the construction choice, as a profile chosen in the planner's menu is.
        if (plannerPreviewStack is null) plannerConstructionProfile = ItemMediumLoopKit.Profile(player.InventoryManager.ActiveHotbarSlot?.Itemstack)?.Code;
        ItemStack stack = plannerPreviewStack ?? player.InventoryManager.ActiveHotbarSlot?.Itemstack;
        string profile = draftSelection is null ? plannerConstructionProfile : draftConstructionProfile;
        if (profile is not null && CabinConstructionProfiles.ByCode.ContainsKey(profile)) DrawCabinConstructionPreview(player);
        else if (profile is not null && ConstructionUtilities.IsUtility(profile)) DrawUtilityConstructionPreview(player);
        else if (profile is not null && LargeSingleConstructionAssembly.TryKind(profile, out _)) DrawLargeSingleConstructionPreview(player);
        else if (stack?.Collectible is ItemMediumLoopKit || profile is not null && MediumLoopConstructionProfiles.ByCode.ContainsKey(profile))
            DrawMediumLoopConstructionPreview(player);
        else if (stack?.Collectible is ItemSmallStructureKit) DrawSmallStructurePreview(stack, player);
        else if (stack?.Collectible is ItemStructureKit) DrawStructureKitPreview(stack, player);
    }

    /// <summary>
    /// The draft of a station, tower or entry/exit support kit: the block beside the clicked face,
    /// or, as the server snaps it, the selected station's free port for an entry/exit support (and
    /// for an underground tower at a ceiling station); valid where the structure's volume is free.
    /// </summary>
    private void DrawStructureKitPreview(ItemStack stack, IClientPlayer player)
    {
        BlockSelection selection = draftSelection ?? player.CurrentBlockSelection;
        if (selection is null) return;
        string path = stack.Collectible.Code.Path;
        GondolaNodeKind kind = path.Contains("stationguide", StringComparison.Ordinal) ? GondolaNodeKind.StationGuide
            : path.Contains("tower", StringComparison.Ordinal) ? GondolaNodeKind.Tower : GondolaNodeKind.Station;
        (GondolaStructureStyle style, int quarterTurns) = StructureProfile.PlacementForKit(path, draftSelection is null ? player.Entity.Pos.Yaw : draftYaw);
        BlockPos target = DraftTarget(selection);
        RouteNodeRecord attach = routes.FindNode(GondolaUtil.ReadPlannerSelection(player.Entity).NodeId ?? "")?.Node;
        bool underground = kind == GondolaNodeKind.Tower && style == GondolaStructureStyle.Underground;
        if (kind == GondolaNodeKind.StationGuide || underground && !string.IsNullOrEmpty(attach?.AttachedStationNodeId))
        {
            RouteNodeRecord station = StructurePlanningRules.StationAnchor(attach, id => routes.FindNode(id ?? "")?.Node);
            if (station is not null && (kind == GondolaNodeKind.StationGuide || StructurePlanningRules.OfferCeilingStationSnap(station, target, config))) attach = station;
        }
        if (attach is not null && routes.FindNode(attach.NodeId) is { } found
            && (kind == GondolaNodeKind.StationGuide && attach.Kind == GondolaNodeKind.Station || underground && StructureDefinition.IsCeilingStation(attach)))
        {
            int port = StructurePlanningRules.FreePort(found.Route, attach, target);
            target = StructureDefinition.GetStationGuideSnapPosition(attach, port, config);
            quarterTurns = StructureDefinition.GetStationGuideQuarterTurns(attach, port);
        }
        if (!KeepDraftTarget(target, quarterTurns * 90)) return;
        BlockPos[] cells = StructureDefinition.GetReservedOffsets(kind, quarterTurns, config, 3, style).Select(o => GondolaUtil.AddOffset(target, o)).Append(target).ToArray();
        bool valid = ItemStructureKit.ValidateVolume(api.World, player, target, kind, style, quarterTurns, config, out _);
        Vec3d min = new(cells.Min(p => p.X), cells.Min(p => p.Y), cells.Min(p => p.Z));
        Vec3d max = new(cells.Max(p => p.X) + 1, cells.Max(p => p.Y) + 1, cells.Max(p => p.Z) + 1);
        UpdateDraftArea(min, max, valid, cells, true);
        DrawBox(min, max, valid ? ColorUtil.ToRgba(255, 32, 255, 32) : ColorUtil.ToRgba(255, 255, 24, 24));
    }

    /// <summary>One cable tube through the points, added to the route's meshes.</summary>
    private void MeshCable(CachedCableRoute result, Vec3d[] points) => BuildCableMesh(points, ref result);

    /// <summary>
    /// The draft area of a scanned placement (a Large single structure, a cabin), whose cells and
    /// scan obstacles come as arrays; includeBoundary lets replaceable blocks inside the area pass,
    /// as replaceableAllowed does in the other form.
    /// </summary>
    private void UpdateDraftArea(Vec3d min, Vec3d max, bool valid, BlockPos[] occupied, bool includeBoundary, BlockPos[] extraObstacles) =>
        UpdateDraftArea(min, max, valid, (IEnumerable<BlockPos>)occupied, includeBoundary, extraObstacles);

    /// <summary>A preview line between two world points.</summary>
    private void DrawLine(Vec3d a, Vec3d b, int color)
    {
        var origin = new BlockPos((int)Math.Floor(a.X), (int)Math.Floor(a.Y), (int)Math.Floor(a.Z), api.World.Player?.Entity?.Pos.Dimension ?? 0);
        api.Render.RenderLine(origin, (float)(a.X - origin.X), (float)(a.Y - origin.Y), (float)(a.Z - origin.Z),
            (float)(b.X - origin.X), (float)(b.Y - origin.Y), (float)(b.Z - origin.Z), color);
    }

    /// <summary>The twelve edges of the box between two corners.</summary>
    private void DrawBox(Vec3d min, Vec3d max, int color)
    {
        Vec3d Corner(int i) => new((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
        foreach (var (a, b) in new[] { (0, 1), (2, 3), (4, 5), (6, 7), (0, 2), (1, 3), (4, 6), (5, 7), (0, 4), (1, 5), (2, 6), (3, 7) })
            DrawLine(Corner(a), Corner(b), color);
    }

    /// <summary>A hanging cable between two points with the given sag, drawn as line segments.</summary>
    private void DrawParabola(Vec3d a, Vec3d b, double sag, int color) =>
        DrawMediumCable(CableGeometry.SampleSpan(a, b, sag, Math.Max(0.25, config.CableSampleSpacing)), color);

    private void ReceiveLargeCablePreview(LargeSingleCablePreviewMessage message)
    {
        // A reply counts only while the spool still holds its start node in large-cable mode.
        var player = api.World.Player?.Entity;
        ITreeAttribute tree = player?.WatchedAttributes.GetTreeAttribute("gondolacablecarSpool");
        if (player is null || tree?.GetInt("system", 0) != LargeSingleCableInteraction.SystemCode || GondolaUtil.ReadSpoolSelection(player).NodeId != message.First) return;
        largeCablePreview = message;
        largeCableAim = null;
        largeCableAimKey = string.Empty;
    }

    private void ClearLargeCablePreview()
    {
        largeCablePreview = null;
        largeCableAim = null;
        largeCableAimKey = string.Empty;
        largeCableAimScan = null;
        largeCableAimProbe = null;
    }

    private void StopLargeCableClient()
    {
        if (largeCableClientCache is not null) largeCableClientCache.Changed -= LargeCableTopologyChanged;
        if (largeCableClientNetwork is not null) largeCableClientNetwork.PreviewReceived -= ReceiveLargeCablePreview;
        largeCableClientCache = null;
        largeCableClientNetwork = null;
        foreach (CachedCableRoute cable in largeCableMeshes.Values) cable.Dispose();
        largeCableMeshes.Clear();
        ClearLargeCablePreview();
    }
}
