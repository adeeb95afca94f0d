/*
 * Handles the client side of small cable circuits and of planner construction. A hotkey either
 * opens the hammer modes of an aimed large cabin or opens a radial menu that picks the
 * construction profile for a held route planner. A cable preview comes either from a server
 * preview message or from a local aim preview. The aim preview is cached by a key and refreshed by
 * an obstacle scan that runs at most every 100 ms. Cable meshes are built lazily per circuit,
 * stored in smallCableMeshes with the circuit revision, and disposed when that revision changes,
 * the circuit leaves range or the player changes dimension.
 */
using System;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.ChatCommands;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal sealed partial class GondolaClientSystem : IRenderer, IDisposable
{
    /// <summary>
    /// One hotkey serves two uses. Aiming at a large cabin while no non-chat dialog is open uses
    /// the key when OpenAnvilHammerModes returns true. Otherwise it falls through to the planner
    /// menu, which needs an ItemRoutePlanner in the active hotbar slot.
    /// </summary>
    private void ConstructionMenuKeyDown(KeyEvent e)
    {
        var hotkey = api.Input.GetHotKeyByCode("toolmodeselect")?.CurrentMapping;
        if (hotkey != null && e.KeyCode == hotkey.KeyCode && hotkey.Ctrl == e.CtrlPressed && hotkey.Alt == e.AltPressed && hotkey.Shift == e.ShiftPressed)
        {
            var target = api.World.Player?.Entity.EntitySelection?.Entity as EntityLargeGondolaCabin;
            // The chat dialog, whose toggle code is "beginchat", is the one open dialog that
            // doesn't block the key.
            if (target != null && !api.Gui.OpenedGuis.Any(gui => gui.DialogType == EnumDialogType.Dialog && gui.ToggleKeyCombinationCode != "beginchat") && target.OpenAnvilHammerModes())
            {
                e.Handled = true;
                return;
            }
        }
        var slot = api.World.Player?.InventoryManager.ActiveHotbarSlot;
        // The hotkey match is tested again because the cabin branch can fall through with no
        // target, or with OpenAnvilHammerModes returning false.
        if (hotkey == null || e.KeyCode != hotkey.KeyCode || hotkey.Ctrl != e.CtrlPressed || hotkey.Alt != e.AltPressed || hotkey.Shift != e.ShiftPressed || slot?.Itemstack?.Collectible is not ItemRoutePlanner) return;
        // Pressing the key while the menu is open only swallows the event, so a second menu is
        // never stacked on the first.
        if (constructionMenu?.IsOpened() == true)
        {
            e.Handled = true;
            return;
        }
        if (api.Gui.OpenedGuis.Any(gui => gui.DialogType == EnumDialogType.Dialog && gui.ToggleKeyCombinationCode != "beginchat")) return;
        // The callback gets the chosen code or null. It applies a choice only if the same planner
        // is still in the same active slot. It always resets constructionMenu so the next key
        // press can open a new menu.
        constructionMenu = new GuiDialogConstructionRadial(api, slot, hotkey.KeyCode, code =>
        {
            if (code is not null && ConstructionProfiles.TryPlanner(code, out var profile) && api.World.Player?.InventoryManager.ActiveHotbarSlot == slot && slot.Itemstack?.Collectible is ItemRoutePlanner)
            {
                // The item code is found in order: a cabin profile's ItemCode, then "kit-" plus
                // the code for a large single assembly kind, then the profile's LegacyKitCode.
                var itemCode = CabinConstructionProfiles.ByCode.TryGetValue(code, out var cabin) ? cabin.ItemCode
                    : LargeSingleConstructionAssembly.TryKind(code, out _) ? "kit-" + code : profile.LegacyKitCode;
                var stack = api.World.GetItem(new AssetLocation("gondolacablecar", itemCode));
                // If the item lookup fails nothing changes. Otherwise the old draft is cleared
                // before the new profile and preview stack are stored, so no stale draft stays on
                // screen.
                if (stack is not null) { ClearStructureDraft(); plannerConstructionProfile = code; plannerPreviewStack = new(stack); }
            }
            constructionMenu = null;
        }, MediumLoopAvailability.Planner, LargeSingleAvailability.Planner);
        // When the menu can't open it is disposed at once, and the key is left unhandled.
        if (!constructionMenu.TryOpen()) { constructionMenu.Dispose(); constructionMenu = null; return; }
        e.Handled = true;
    }

    /// <summary>
    /// Acts only while a profile is selected, so calling it with no profile leaves any other
    /// structure draft in place.
    /// </summary>
    internal void ClearPlannerConstruction()
    {
        if (plannerConstructionProfile is not null)
        {
            plannerConstructionProfile = null;
            plannerPreviewStack = null;
            ClearStructureDraft();
        }
    }

    /// <summary>
    /// Returns true whenever a planner profile is active, so the click is consumed even while the
    /// radial menu is open and nothing is placed. A missing hit falls back to draftSelection.
    /// </summary>
    internal bool ClickPlannerConstruction(ItemSlot slot, BlockSelection? hit)
    {
        if (plannerConstructionProfile is null) return false;
        hit ??= draftSelection;
        if (hit == null) return false;
        if (constructionMenu?.IsOpened() != true) ClickStructureDraft(slot, hit);
        return true;
    }

    /// <summary>
    /// distanceShown is set even when the HUD update is throttled, which marks the HUD as in use
    /// this frame. Non-finite or non-positive lengths are ignored without marking. The HUD is
    /// created on first use and updated at most once per 100 ms.
    /// </summary>
    private void ShowPlanningDistance(double length, int spools, bool approximate = false)
    {
        if (!double.IsFinite(length) || length <= 0) return;
        distanceShown = true;
        long now = api.World.ElapsedMilliseconds;
        if (now < nextDistanceUpdate) return;
        nextDistanceUpdate = now + 100;
        (distanceHud ??= new PlanningDistanceHud(api)).Show(length, spools, approximate);
    }

    /// <summary>
    /// A server message is kept only while the player is in small-cable mode (system 1) with the
    /// same node and port still selected, so replies to an older selection are dropped. At most 100
    /// obstacles are shown.
    /// </summary>
    private void ReceiveSmallPreview(SmallCablePreviewMessage message)
    {
        var attr = api.World.Player.Entity.WatchedAttributes.GetTreeAttribute("gondolacablecarSpool");
        if (attr?.GetInt("system") != 1 || GondolaUtil.ReadSpoolSelection(api.World.Player.Entity).NodeId != message.First || attr.GetString("port") != message.FirstPort) return;
        smallPreview = message;
        obstacleWatch = null;
        SetObstaclePreview(message.Obstacles.Take(100));
    }

    /// <summary>
    /// Returns false only when the spool isn't in small-cable mode, after clearing all preview and
    /// aim state. Otherwise it returns true, even when nothing is drawn. A server preview takes
    /// precedence over the local aim preview.
    /// </summary>
    private bool DrawSmallPreview()
    {
        var player = api.World.Player.Entity;
        var attr = player.WatchedAttributes.GetTreeAttribute("gondolacablecarSpool");
        if (attr?.GetInt("system") != 1) {
            if (smallPreview != null) { smallPreview = null; ClearObstaclePreview(); }
            smallAimPreview = null;
            smallAimScan = null;
            smallAimProbe = null;
            smallAimKey = string.Empty;
            return false;
        }
        SmallCablePreviewMessage? preview = smallPreview ?? AimSmallPreview();
        if (preview == null) return true;
        var selected = GondolaUtil.ReadSpoolSelection(player);
        if (selected.NodeId != preview.First || attr.GetString("port") != preview.FirstPort)
        { smallPreview = null; ClearObstaclePreview(); return true; }
        var cache = GondolaCableCarModSystem.For(api)?.ClientSmallCircuits;
        var first = cache?.FindStructure(preview.First)?.Structures.FirstOrDefault(s => s.Id == preview.First);
        var second = cache?.FindStructure(preview.Second)?.Structures.FirstOrDefault(s => s.Id == preview.Second);
        if (first == null || second == null || first.Dimension != player.Pos.Dimension || second.Dimension != first.Dimension)
        { smallPreview = null; ClearObstaclePreview(); return true; }
        // Unknown ports skip drawing but keep the preview, unlike the cases above, which discard
        // it.
        if (!SmallStructureGeometry.Ports(first.Kind).Contains(preview.FirstPort) || !SmallStructureGeometry.Ports(second.Kind).Contains(preview.SecondPort)) return true;
        var a = SmallStructureGeometry.Port(first, preview.FirstPort);
        var b = SmallStructureGeometry.Port(second, preview.SecondPort);
        // Only the horizontal distance is checked, squared on both sides. With MaxSpanBlocks 40,
        // dx 30 and dz 30 give 1800 > 1600, so nothing is drawn.
        if (Math.Pow(a.X - b.X, 2) + Math.Pow(a.Z - b.Z, 2) > config.MaxSpanBlocks * config.MaxSpanBlocks) return true;
        DrawParabola(a, b, preview.Sag, CablePreviewLineColor((CablePreviewStatus)preview.Status));
        distanceShown = true;
        // Testing nextDistanceUpdate here avoids running TryMeasure on every frame that
        // ShowPlanningDistance would throttle anyway.
        if (api.World.ElapsedMilliseconds >= nextDistanceUpdate && SmallCableGeometry.TryMeasure(first, preview.FirstPort, second, preview.SecondPort, config, out var edge, out _))
            ShowPlanningDistance(edge.ApproximateLength, SmallCircuitRules.Spools(edge.ApproximateLength));
        return true;
    }

    /// <summary>
    /// Builds a local preview from the structure the spool holder aims at. All derived state is
    /// rebuilt only when the key changes, and the key includes both cache revisions, so edits to
    /// either circuit force a recheck.
    /// </summary>
    private SmallCablePreviewMessage? AimSmallPreview()
    {
        var player = api.World.Player;
        if (!ItemCableSpool.IsHeldBy(player)) return null;
        var selection = player.CurrentBlockSelection;
        if (selection?.HitPosition == null || api.World.BlockAccessor.GetBlockEntity(selection.Position) is not BlockEntitySmallStructure part || part.Structure == null) return null;
        var selected = GondolaUtil.ReadSpoolSelection(player.Entity);
        if (!selected.IsSet) return null;
        var cache = GondolaCableCarModSystem.For(api)?.ClientSmallCircuits;
        var origin = cache?.FindStructure(selected.NodeId);
        var target = cache?.FindStructure(part.Structure.Id);
        var first = origin?.Structures.FirstOrDefault(s => s.Id == selected.NodeId);
        var second = target?.Structures.FirstOrDefault(s => s.Id == part.Structure.Id);
        if (first == null || second == null || first.Id == second.Id || first.Dimension != second.Dimension) return null;
        string port = player.Entity.WatchedAttributes.GetTreeAttribute("gondolacablecarSpool").GetString("port", string.Empty)!;
        // HitPosition is relative to the hit block, so the block position is added to get the
        // world-space point used to pick the roller.
        var roller = SmallCircuitConnections.PickRoller(second, selection.HitPosition.AddCopy(selection.Position.X, selection.Position.Y, selection.Position.Z));
        if (roller == null) return null;
        // For example, node A port p in revision 3 aimed at roller r of B in revision 5 gives
        // "A:p:3:B:r:5".
        string key = $"{first.Id}:{port}:{origin!.Revision}:{second.Id}:{roller}:{target!.Revision}";
        // The same target as last frame reuses the cached preview and only advances its scan.
        if (key == smallAimKey) return RefreshSmallAim();
        smallAimKey = key;
        smallAimPreview = null;
        smallAimScan = null;
        smallAimProbe = null;
        smallAimNextCheck = 0;
        // The cached record is deep-cloned so the projection doesn't change the cache. For two
        // different circuits, the target's structures and cables are merged in so the connection
        // is tested as if the circuits were joined.
        var projected = Serializer.DeepClone(origin);
        if (origin.CircuitId != target.CircuitId) { projected.Structures.AddRange(target.Structures); projected.Cables.AddRange(target.Cables); }
        // The key is already stored, so until the key changes, later frames return the null
        // smallAimPreview through RefreshSmallAim instead of measuring again.
        if (!SmallCableGeometry.TryMeasure(first, port, second, roller, config, out var edge, out var error))
            return null;
        // A rejected connection stays Denied. With no scan or probe created, RefreshSmallAim
        // returns it unchanged.
        bool accepted = SmallCircuitConnections.TryPrepare(projected, new(first.Id, port), new(second.Id, roller), config, out var attempt, out error);
        smallAimPreview = new()
        {
            First = first.Id, FirstPort = port, Second = second.Id, SecondPort = roller, Sag = edge.Sag,
            Status = accepted ? (int)CablePreviewStatus.Checking : (int)CablePreviewStatus.Denied
        };
        if (accepted && attempt != null)
        {
            smallAimProbe = new SmallCableWorldProbe(api, player, projected);
            smallAimScan = new CableObstacleScan(key, first.Id, attempt.Sag,
                SmallCableWorldProbe.Positions(first, port, second, roller, attempt, config));
        }
        return RefreshSmallAim();
    }

    /// <summary>
    /// Every 100 ms the scan advances with a budget of 512 per call. Status is chosen in order:
    /// blocked cells or a denied probe give Denied, unfinished work or missing columns give
    /// Checking, and anything else gives Accepted.
    /// </summary>
    private SmallCablePreviewMessage? RefreshSmallAim()
    {
        if (smallAimPreview == null || smallAimScan == null || smallAimProbe == null) return smallAimPreview;
        if (api.World.ElapsedMilliseconds >= smallAimNextCheck)
        {
            smallAimNextCheck = api.World.ElapsedMilliseconds + 100;
            var blocked = smallAimScan.Refresh(smallAimProbe.Probe, 512);
            smallAimPreview.Status = blocked.Count > 0 ? (int)CablePreviewStatus.Denied
                : smallAimProbe.Denied ? (int)CablePreviewStatus.Denied
                : smallAimScan.HasMoreWork || smallAimScan.MissingColumns.Count > 0 ? (int)CablePreviewStatus.Checking
                : (int)CablePreviewStatus.Accepted;
            obstacleWatch = null;
            SetObstaclePreview(blocked.Select(p => new ObstacleBlockMessage { X = p.X, Y = p.Y, Z = p.Z, Dimension = p.dimension }));
        }
        return smallAimPreview;
    }

    /// <summary>
    /// Disposes meshes whose circuit disappeared or whose revision changed. RenderSmallCables
    /// rebuilds them when they are next in range.
    /// </summary>
    private void SmallTopologyChanged()
    {
        var cache = GondolaCableCarModSystem.For(api)?.ClientSmallCircuits;
        foreach (var id in smallCableMeshes.Keys.ToArray())
        {
            if (cache == null || !cache.Circuits.TryGetValue(id, out var record) || record.Revision != smallCableMeshes[id].Revision)
            { smallCableMeshes[id].Dispose(); smallCableMeshes.Remove(id); }
        }
    }

    private void RenderSmallCables()
    {
        var cache = GondolaCableCarModSystem.For(api)?.ClientSmallCircuits;
        if (cache == null) return;
        var camera = api.World.Player.Entity.CameraPos;
        int dimension = api.World.Player.Entity.Pos.Dimension;
        // Cleanup runs once a second. Meshes are built within RenderRange + MaxSpanBlocks but
        // discarded only beyond that plus 64. With 128 and 40, they are built within 168 and
        // discarded past 232, so a mesh near the edge isn't rebuilt repeatedly.
        if (api.World.ElapsedMilliseconds - smallMeshCleanupMs >= 1000)
        {
            smallMeshCleanupMs = api.World.ElapsedMilliseconds;
            double discardRange = RenderRange + config.MaxSpanBlocks + 64;
            foreach (var id in smallCableMeshes.Keys.ToArray())
                if (!cache.Circuits.TryGetValue(id, out var record) || record.Structures.Count == 0 || record.Structures[0].Dimension != dimension
                    || !record.Structures.Any(s => camera.SquareDistanceTo(s.X, s.Y, s.Z) < discardRange * discardRange))
                { smallCableMeshes[id].Dispose(); smallCableMeshes.Remove(id); }
        }
        foreach (var record in cache.Circuits.Values)
        {
            // A circuit's dimension is taken from its first structure.
            if (record.Structures.Count == 0 || record.Structures[0].Dimension != dimension) continue;
            if (!smallCableMeshes.TryGetValue(record.CircuitId, out var meshes))
            {
                double meshRange = RenderRange + config.MaxSpanBlocks;
                if (!record.Structures.Any(s => camera.SquareDistanceTo(s.X, s.Y, s.Z) < meshRange * meshRange)) continue;
                meshes = BuildSmallCables(record);
                smallCableMeshes.Add(record.CircuitId, meshes);
            }
            foreach (var entry in meshes.Meshes)
            {
                // Each mesh is also culled on its own by the distance from its midpoint to the
                // camera.
                if (entry.Midpoint.SquareDistanceTo(camera) > entry.VisibleRange * entry.VisibleRange) continue;
                var shader = api.Render.PreparedStandardShader((int)entry.Origin.X, (int)entry.Origin.Y, (int)entry.Origin.Z);
                shader.Tex2D = cableTextureId;
                shader.AlphaTest = 0.05f;
                shader.NormalShaded = 0;
                shader.RgbaTint = new Vec4f(0.42f, 0.38f, 0.34f, 1f);
                shader.FogMinIn = api.Render.FogMin;
                shader.FogDensityIn = api.Render.FogDensity;
                shader.RgbaFogIn = api.Render.FogColor;
                // The mesh origin is placed relative to the camera because the view matrix is the
                // origin-based camera matrix.
                shader.ModelMatrix = new Matrixf().Identity().Translate((float)(entry.Origin.X - camera.X), (float)(entry.Origin.Y - camera.Y), (float)(entry.Origin.Z - camera.Z)).Values;
                shader.ViewMatrix = api.Render.CameraMatrixOriginf;
                shader.ProjectionMatrix = api.Render.CurrentProjectionMatrix;
                api.Render.GLEnableDepthTest();
                api.Render.RenderMesh(entry.Mesh);
                shader.Stop();
            }
        }
    }

    /// <summary>
    /// Builds one route of meshes for a circuit, tagged with its revision. If anything throws, the
    /// meshes already added are disposed before the exception is rethrown.
    /// </summary>
    private CachedCableRoute BuildSmallCables(SmallCircuitRecord record)
    {
        var result = new CachedCableRoute(record.Revision);
        try
        {
        var byId = record.Structures.ToDictionary(s => s.Id, StringComparer.Ordinal);
        foreach (var cable in record.Cables)
        {
            // Cables that name a missing structure or an invalid port are skipped silently.
            if (!byId.TryGetValue(cable.StructureA, out var a) || !byId.TryGetValue(cable.StructureB, out var b)
                || !SmallStructureGeometry.Ports(a.Kind).Contains(cable.PortA) || !SmallStructureGeometry.Ports(b.Kind).Contains(cable.PortB)) continue;
            var pa = SmallStructureGeometry.Port(a, cable.PortA);
            var pb = SmallStructureGeometry.Port(b, cable.PortB);
            double length = Math.Sqrt(Math.Pow(pa.X - pb.X, 2) + Math.Pow(pa.Z - pb.Z, 2));
            // Degenerate, too-long, negative, too-deep or non-finite spans are skipped. Sample
            // spacing is never below 0.45.
            if (length < 1e-8 || length > config.MaxSpanBlocks || cable.Sag < 0 || cable.Sag > config.MaxSagBlocks || !double.IsFinite(cable.Sag)) continue;
            MeshCable(result, CableGeometry.SampleSpan(pa, pb, cable.Sag, Math.Max(0.45, config.CableSampleSpacing)).ToArray());
        }
        foreach (var structure in record.Structures) switch (structure.Kind)
        {
            // A drive unit draws one straight segment per side, from the front port to the rear
            // port.
            case SmallStructureKind.DriveUnit:
                MeshCable(result, new[] { SmallStructureGeometry.Port(structure, "left-front"), SmallStructureGeometry.Port(structure, "left-rear") });
                MeshCable(result, new[] { SmallStructureGeometry.Port(structure, "right-front"), SmallStructureGeometry.Port(structure, "right-rear") });
                break;
            // The 65 points cover a half circle, with angle running from 0 to π. At i=0 the local
            // point is x=-2, z=0. At i=32 the radius is 2.035, giving x≈0 and z=StationSide·2.035.
            // At i=64 the point is x=2, z=0.
            case SmallStructureKind.Turnaround: MeshCable(result, Enumerable.Range(0, 65).Select(i => {
                double angle = Math.PI * i / 64, radius = 2 + 0.035 * Math.Sin(angle);
                return SmallStructureGeometry.LocalToWorld(structure, -radius * Math.Cos(angle), SmallStructureGeometry.CableHeight(structure),
                    structure.StationSide * radius * Math.Sin(angle));
            }).ToArray()); break;
        }
        return result;
        }
        catch { result.Dispose(); throw; }
    }
}
