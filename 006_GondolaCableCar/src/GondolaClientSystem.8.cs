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
    /// The frame's construction preview for what the player is about to place: a Large single or
    /// medium loop structure chosen in the planner (or held as a medium loop kit), or a held small
    /// structure kit.
    /// </summary>
    private void DrawPlanningPreview()
    {
        IClientPlayer player = api.World.Player;
        if (player?.Entity is null) return;
        ItemStack stack = player.InventoryManager.ActiveHotbarSlot?.Itemstack;
        string profile = draftSelection is null ? plannerConstructionProfile : draftConstructionProfile;
        if (profile is not null && LargeSingleConstructionAssembly.TryKind(profile, out _)) DrawLargeSingleConstructionPreview(player);
        else if (stack?.Collectible is ItemMediumLoopKit || profile is not null && MediumLoopConstructionProfiles.ByCode.ContainsKey(profile))
            DrawMediumLoopConstructionPreview(player);
        else if (stack?.Collectible is ItemSmallStructureKit) DrawSmallStructurePreview(stack, player);
    }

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
        if (player is null || tree?.GetInt("system", 0) != 3 || GondolaUtil.ReadSpoolSelection(player).NodeId != message.First) return;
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
