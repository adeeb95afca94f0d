/*
 * Previews a cable link while the player holds a cable spool, outlines the blocks that obstruct
 * it, and renders the tube meshes of built cable routes. UpdateAndDrawCablePreview reads the spool
 * selection stored on the player entity, sends preview requests through network, and draws the
 * returned sag as a parabola. The obstacle side keeps a watched node pair and an outline mesh, and
 * records nearby block changes through OnPreviewBlockChanged. RefreshObstaclePreview, run from
 * RenderObstaclePreview, resends the watch request when those changes call for it. Both request
 * paths share previewRequestSequence, lastSentPreviewRequest, previewRequestInFlight and
 * lastCablePreviewRequestMs, so their throttles interact. Built cables are cached per route and
 * rebuilt when a route's revision changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal sealed partial class GondolaClientSystem : IRenderer, IDisposable
{
    /// <summary>
    /// Precedence: with no spool selection, everything is cleared. A pinned preview is drawn next,
    /// even without the spool in hand, as long as its first node is still the selected one. Only
    /// after that does holding the spool let hovering over another cable node request and draw a
    /// live preview.
    /// </summary>
    private void UpdateAndDrawCablePreview()
    {
        var player = api.World.Player;
        var heldStack = player.InventoryManager.ActiveHotbarSlot?.Itemstack;
        // The comparison with true turns a null anywhere in the chain into false, so an empty slot
        // or an item without a code counts as not holding the spool.
        var cableTool = heldStack?.Collectible?.Code?.Path.Equals("cablespool", StringComparison.Ordinal) == true;
        var playerSelection = GondolaUtil.ReadSpoolSelection(player.Entity);
        if (!playerSelection.IsSet)
        {
            ClearCableSelectionPreview();
            return;
        }

        var pinned = pinnedCablePreview.Current;
        if (pinned is not null)
        {
            if (playerSelection.NodeId != pinned.FirstNodeId)
            {
                ClearCableSelectionPreview();
                return;
            }

            DrawCablePreview(pinned, persistent: true);
            return;
        }

        if (!cableTool)
        {
            // Resetting the key means that picking the spool up again always produces a new key,
            // which triggers a fresh request.
            lastCablePreviewKey = string.Empty;
            ClearCableLinePreview();
            return;
        }

        var selection = playerSelection;
        var firstNodeId = selection.NodeId;
        var firstRouteId = selection.RouteId;
        var hovered = cableTool && player.CurrentBlockSelection is not null
            ? GondolaUtil.ResolveCableNode(api.World, player.CurrentBlockSelection.Position)
            : null;
        var first = routes.FindNode(firstNodeId);
        // The stored selection may name an old route id or revision after routes are merged or
        // edited. Rewriting it from the local route table keeps ExpectedRevision in step. For
        // example, a selection saved at revision 3 for a node whose route is now at revision 5 is
        // rewritten with 5 and stored back on the player.
        if (first.HasValue &&
            (!string.Equals(firstRouteId, first.Value.Item1.RouteId, StringComparison.Ordinal) ||
             selection.Revision != first.Value.Item1.Revision))
        {
            selection = new CableSpoolSelection(
                first.Value.Item1.RouteId,
                firstNodeId,
                first.Value.Item1.Revision
            );
            firstRouteId = selection.RouteId;
            GondolaUtil.WriteSpoolSelection(player.Entity, selection);
        }

        // FindNode yields a nullable pair: Item1 is the route record (RouteId, Revision) and Item2
        // is the node (AnchorPosition, Dimension).
        var second = hovered is not null ? routes.FindNode(hovered.NodeId) : null;
        if (first.HasValue && second.HasValue &&
            GondolaUtil.ExceedsHorizontalSpan(
                first.Value.Item2,
                second.Value.Item2,
                config.MaxSpanBlocks
            ))
        {
            ClearCableLinePreview();
            cablePreview = null;
            // The out-of-range suffix makes this key differ from any real request key
            // "a|b|revision". Moving back within range therefore always counts as a change and
            // sends a request.
            lastCablePreviewKey = PreviewPairKey(firstNodeId, hovered.NodeId) + "|out-of-range";
            return;
        }

        if (!string.IsNullOrWhiteSpace(firstNodeId) &&
            hovered is not null &&
            !string.Equals(firstNodeId, hovered.NodeId, StringComparison.Ordinal)
           )
        {
            var pair = PreviewPairKey(firstNodeId, hovered.NodeId);
            // A suppressed pair sends nothing and leaves the current state untouched. Hovering any
            // other pair lifts the suppression.
            if (string.Equals(pair, suppressedCablePair, StringComparison.Ordinal))
                return;
            suppressedCablePair = string.Empty;
            var now = api.World.ElapsedMilliseconds;
            // Including the revision means an edit to the route re-requests the same pair. For
            // example, nodes n1 and n2 at revision 4 give the key "n1|n2|4".
            var key = pair + "|" + selection.Revision;
            var pending = cablePreview?.Status == (byte)CablePreviewStatus.Pending;
            // A new request goes out when the key changed, or when the last result is still
            // Pending and at least 750 ms have passed since the previous request. For example, a
            // request sent at t=2000 is retried no earlier than t=2750 while the result stays
            // Pending.
            if (!string.Equals(key, lastCablePreviewKey, StringComparison.Ordinal) ||
                (
                    pending &&
                    now - lastCablePreviewRequestMs >= 750L
                ))
            {
                // A retry for the same key keeps the line already drawn. Only a change of target
                // drops it.
                if (!string.Equals(key, lastCablePreviewKey, StringComparison.Ordinal))
                    ClearCableLinePreview();
                lastCablePreviewKey = key;
                lastCablePreviewRequestMs = now;
                // When obstacleWatch is null, the first comparison is already true, so the second
                // operand never dereferences it. The watch survives only if it covers exactly this
                // ordered pair.
                if (obstacleWatch?.FirstNodeId != firstNodeId ||
                    obstacleWatch.SecondNodeId != hovered.NodeId)
                    ClearObstaclePreview();
                // The sequence is shared with the obstacle refresh and with ClearObstaclePreview,
                // so lastSentPreviewRequest always holds the id of the newest request from either
                // path.
                lastSentPreviewRequest = ++previewRequestSequence;
                previewRequestInFlight = true;
                network.SendCablePreview(new CablePreviewRequestMessage
                {
                    RequestId = lastSentPreviewRequest,
                    FirstRouteId = firstRouteId,
                    FirstNodeId = firstNodeId,
                    SecondRouteId = hovered.RouteId,
                    SecondNodeId = hovered.NodeId,
                    ExpectedRevision = selection.Revision
                });
            }
        }
        // This check runs even after a request was sent. When there is no usable second node (a
        // blank first id, nothing hovered, or the first node hovered again), the line and key are
        // reset so the next valid hover re-requests.
        if (string.IsNullOrWhiteSpace(firstNodeId) ||
            hovered is null || string.Equals(firstNodeId, hovered.NodeId, StringComparison.Ordinal))
        {
            ClearCableLinePreview();
            lastCablePreviewKey = string.Empty;
            return;
        }

        if (cablePreview is null)
            return;
        DrawCablePreview(cablePreview);
    }

    /// <summary>
    /// Draws nothing if either node is missing locally, if the first node lies in a dimension other
    /// than the player's, or if the span is too long. In those cases a persistent preview also
    /// drops the whole selection. Color for a persistent preview comes from
    /// pinnedCablePreview.IsReady given pending changed blocks and an in-flight request (Valid or
    /// Pending). Otherwise it comes from the status carried in the message.
    /// </summary>
    private void DrawCablePreview(CablePreviewResultMessage preview, bool persistent = false)
    {
        var first = routes.FindNode(preview.FirstNodeId);
        var second = routes.FindNode(preview.SecondNodeId);
        if (first is null || second is null)
        {
            if (persistent)
            {
                ClearCableSelectionPreview();
            }
            return;
        }

        if (first.Value.Item2.Dimension != api.World.Player.Entity.Pos.Dimension ||
            GondolaUtil.ExceedsHorizontalSpan(
                first.Value.Item2,
                second.Value.Item2,
                config.MaxSpanBlocks
            ))
        {
            if (persistent)
            {
                ClearCableSelectionPreview();
            }
            return;
        }

        var lineColor = CablePreviewLineColor(
            persistent
                ? pinnedCablePreview.IsReady(
                    changedObstacleBlocks.Count > 0,
                    previewRequestInFlight
                )
                    ? CablePreviewStatus.Valid
                    : CablePreviewStatus.Pending
                : (CablePreviewStatus)preview.Status
        );
        DrawParabola(
            first.Value.Item2.AnchorPosition,
            second.Value.Item2.AnchorPosition,
            preview.Sag,
            lineColor
        );
    }

    /// <summary>
    /// Each known status gets its own color. Any other byte value cast to the enum falls through to
    /// the default color.
    /// </summary>
    internal static int CablePreviewLineColor(CablePreviewStatus status) => status switch
    {
        CablePreviewStatus.Valid => ColorUtil.ToRgba(255, 32, 255, 32),
        CablePreviewStatus.Pending => ColorUtil.ToRgba(255, 32, 210, 255),
        CablePreviewStatus.Blocked => ColorUtil.ToRgba(255, 24, 64, 255),
        _ => ColorUtil.ToRgba(255, 32, 96, 255)
    };

    /// <summary>
    /// The key is ordered, so "a|b" and "b|a" are different pairs.
    /// </summary>
    private static string PreviewPairKey(string firstNodeId, string secondNodeId) =>
        firstNodeId + "|" + secondNodeId;

    /// <summary>
    /// Compares by position and dimension in order. An identical list returns early without
    /// rebuilding the mesh or touching the refresh timer. Otherwise the entries are copied into new
    /// messages, so the stored list does not share instances with the caller's objects.
    /// </summary>
    private void SetObstaclePreview(IEnumerable<ObstacleBlockMessage> obstacles)
    {
        var updated = obstacles.ToList();
        if (obstaclePreviewBlocks.Count == updated.Count &&
            obstaclePreviewBlocks.Zip(updated).All(pair =>
                pair.First.X == pair.Second.X &&
                pair.First.Y == pair.Second.Y &&
                pair.First.Z == pair.Second.Z &&
                pair.First.Dimension == pair.Second.Dimension))
        {
            return;
        }

        obstaclePreviewBlocks.Clear();
        obstaclePreviewBlocks.AddRange(updated.Select(obstacle => new ObstacleBlockMessage
        {
            X = obstacle.X,
            Y = obstacle.Y,
            Z = obstacle.Z,
            Dimension = obstacle.Dimension
        }));
        // Restarting the refresh timer makes RefreshObstaclePreview wait 200 ms before it
        // re-checks the freshly received blocks.
        lastObstaclePreviewRefreshMs = api.World.ElapsedMilliseconds;
        RebuildObstaclePreviewMesh();
    }

    /// <summary>
    /// The old GPU mesh is disposed before anything else, so an empty list leaves
    /// obstaclePreviewMesh null and rendering skips it.
    /// </summary>
    private void RebuildObstaclePreviewMesh()
    {
        obstaclePreviewMesh?.Dispose();
        obstaclePreviewMesh = null;
        if (obstaclePreviewBlocks.Count == 0)
            return;

        var first = obstaclePreviewBlocks[0];
        // Vertices are stored relative to the first obstacle block, which keeps float coordinates
        // small. The model matrix in RenderObstaclePreview adds the origin back relative to the
        // camera.
        obstaclePreviewOrigin = new Vec3d(first.X, first.Y, first.Z);
        // Capacities come from AddOutlineBox: each block gets 12 bars, each a cuboid of 8 vertices
        // and 36 indices. That gives 96 (4 * 24) vertices and 432 (12 * 36) indices per block.
        var mesh = new MeshData(obstaclePreviewBlocks.Count * 4 * 24, obstaclePreviewBlocks.Count * 12 * 36, false, true, true, true);
        var color = ColorUtil.ToRgba(255, 255, 255, 255);
        foreach (var obstacle in obstaclePreviewBlocks)
        {
            var pos = new BlockPos(obstacle.X, obstacle.Y, obstacle.Z, obstacle.Dimension);
            AddBlockOutline(mesh, pos, obstaclePreviewOrigin, color);
        }
        if (mesh.VerticesCount > 0)
            obstaclePreviewMesh = api.Render.UploadMesh(mesh);
    }

    /// <summary>
    /// Drops only the received line result. Obstacle state and the pinned preview stay as they are.
    /// </summary>
    private void ClearCableLinePreview() => cablePreview = null;

    /// <summary>
    /// Resets the watch, the pinned preview, the pending flags and the outline together. Advancing
    /// the sequence means lastSentPreviewRequest no longer equals the id of any request already
    /// sent.
    /// </summary>
    private void ClearObstaclePreview()
    {
        pinnedCablePreview.Clear();
        obstacleWatch = null;
        obstacleScanPending = false;
        previewRequestInFlight = false;
        changedObstacleBlocks.Clear();
        lastSentPreviewRequest = ++previewRequestSequence;
        obstaclePreviewBlocks.Clear();
        obstaclePreviewMesh?.Dispose();
        obstaclePreviewMesh = null;
    }

    /// <summary>
    /// Rate-limited to one pass per 200 ms. Blocks that no longer obstruct are removed from the
    /// outline and queued as changed. A new watch request is sent only when a scan is pending or
    /// changes are queued. While a request is in flight it waits up to 5000 ms, and in any case at
    /// least 500 ms after the previous request.
    /// </summary>
    private void RefreshObstaclePreview()
    {
        if (obstacleWatch is null)
            return;
        var selection = GondolaUtil.ReadSpoolSelection(api.World.Player.Entity);
        // The watch belongs to one selection. Choosing another first node or clearing the
        // selection discards it.
        if (!selection.IsSet || selection.NodeId != obstacleWatch.FirstNodeId)
        {
            ClearObstaclePreview();
            return;
        }
        var now = api.World.ElapsedMilliseconds;
        if (now - lastObstaclePreviewRefreshMs < 200L)
            return;
        lastObstaclePreviewRefreshMs = now;

        var before = obstaclePreviewBlocks.Count;
        obstaclePreviewBlocks.RemoveAll(obstacle =>
        {
            if (IsStillObstacle(obstacle))
                return false;
            changedObstacleBlocks.Add(new BlockPos(
                obstacle.X,
                obstacle.Y,
                obstacle.Z,
                obstacle.Dimension
            ));
            return true;
        });
        if (obstaclePreviewBlocks.Count != before)
            RebuildObstaclePreviewMesh();

        var hasPendingScan = obstacleScanPending || changedObstacleBlocks.Count > 0;
        if (!hasPendingScan)
            return;
        // A request counts as in flight for at most 5 s. For example, one sent at t=1000 blocks
        // resends until t=6000 unless previewRequestInFlight is cleared earlier.
        if (previewRequestInFlight &&
            now - lastCablePreviewRequestMs < 5000L)
            return;
        if (now - lastCablePreviewRequestMs < 500L)
            return;
        var firstNode = routes.FindNode(obstacleWatch.FirstNodeId);
        var secondNode = routes.FindNode(obstacleWatch.SecondNodeId);
        // If either node has disappeared or the span now exceeds MaxSpanBlocks, the watch can no
        // longer be answered meaningfully, so it is dropped.
        if (firstNode is null || secondNode is null ||
            GondolaUtil.ExceedsHorizontalSpan(
                firstNode.Value.Item2,
                secondNode.Value.Item2,
                config.MaxSpanBlocks
            ))
        {
            ClearObstaclePreview();
            return;
        }
        obstacleWatch.FirstRouteId = firstNode.Value.Item1.RouteId;
        obstacleWatch.SecondRouteId = secondNode.Value.Item1.RouteId;
        // The expected revision is taken from the first node's route as it stands now, matching
        // what UpdateAndDrawCablePreview does for live requests.
        obstacleWatch.ExpectedRevision = firstNode.Value.Item1.Revision;
        obstacleWatch.ChangedBlocks.Clear();
        // At most 128 changed blocks go in one request. The rest wait for later rounds. The batch
        // is materialised with ToArray first, so removing entries from changedObstacleBlocks does
        // not change the sequence being enumerated.
        foreach (var pos in changedObstacleBlocks.Take(128).ToArray())
        {
            obstacleWatch.ChangedBlocks.Add(new ObstacleBlockMessage
            {
                X = pos.X,
                Y = pos.Y,
                Z = pos.Z,
                Dimension = pos.dimension
            });
            changedObstacleBlocks.Remove(pos);
        }
        obstacleWatch.RequestId = lastSentPreviewRequest = ++previewRequestSequence;
        lastCablePreviewRequestMs = now;
        previewRequestInFlight = true;
        network.SendCablePreview(obstacleWatch);
    }

    /// <summary>
    /// Forwards every block change to each placement and aim scan that exists. It then records the
    /// change only if it falls in the watched span's box, capped at 4096 queued blocks. X and Z
    /// cover the anchors' range widened by 2 + CabinClearanceMargin. Y runs from 1 above the higher
    /// anchor down past the lower one by MaxSagBlocks + 10 + that radius. For example, anchors at y
    /// 80 and 70 with MaxSagBlocks 8 and margin 1 (radius 3) accept y from 49 to 81.
    /// </summary>
    private void OnPreviewBlockChanged(BlockPos pos, Block oldBlock)
    {
        largePlacementScan?.Changed(pos);
        cabinPlacementScan?.Changed(pos);
        cabinGroundScan?.Changed(pos);
        largeCableAimScan?.Changed(pos);
        mediumAimScan?.Changed(pos);
        smallAimScan?.Changed(pos);
        mediumTurnScan?.Changed(pos);
        if (obstacleWatch is null || changedObstacleBlocks.Count >= 4096)
            return;
        var first = routes.FindNode(obstacleWatch.FirstNodeId);
        var second = routes.FindNode(obstacleWatch.SecondNodeId);
        if (first is null || second is null || pos.dimension != first.Value.Item2.Dimension)
            return;
        var a = first.Value.Item2.AnchorPosition;
        var b = second.Value.Item2.AnchorPosition;
        var footprintRadius = 2.0 + config.CabinClearanceMargin;
        if (
            pos.X >= Math.Min(a.X, b.X) - footprintRadius
            && pos.X <= Math.Max(a.X, b.X) + footprintRadius
            && pos.Z >= Math.Min(a.Z, b.Z) - footprintRadius
            && pos.Z <= Math.Max(a.Z, b.Z) + footprintRadius
            && pos.Y <= Math.Max(a.Y, b.Y) + 1.0
            && pos.Y >= Math.Min(a.Y, b.Y) - config.MaxSagBlocks - 10.0 - footprintRadius
        )
        {
            // Copying stores a position that does not share the instance passed to this handler.
            changedObstacleBlocks.Add(pos.Copy());
        }
    }

    /// <summary>
    /// A block whose chunk is not loaded is treated as still obstructing, so it stays outlined
    /// rather than being removed and queued for a rescan.
    /// </summary>
    private bool IsStillObstacle(ObstacleBlockMessage obstacle)
    {
        var pos = new BlockPos(obstacle.X, obstacle.Y, obstacle.Z, obstacle.Dimension);
        if (api.World.BlockAccessor.GetChunkAtBlockPos(pos) is null)
            return true;
        return CableTerrainObstacle.Blocks(api.World.BlockAccessor, pos);
    }

    /// <summary>
    /// The outline is drawn translucent with blending. Depth testing stays on while depth writes
    /// are off, so it never hides geometry drawn after it, and face culling is off so bars seen
    /// from inside still show. Each state change is undone after the draw.
    /// </summary>
    private void RenderObstaclePreview()
    {
        RefreshObstaclePreview();
        if (obstaclePreviewMesh is null)
            return;
        if (cableTextureId == 0)
            cableTextureId = api.Render.GetOrLoadTexture(new AssetLocation("game:textures/block/metal/sheet-plain/iron1.png"));
        var camera = api.World.Player.Entity.CameraPos;
        var prog = api.Render.PreparedStandardShader((int)obstaclePreviewOrigin.X, (int)obstaclePreviewOrigin.Y, (int)obstaclePreviewOrigin.Z);
        prog.Tex2D = cableTextureId;
        prog.AlphaTest = 0f;
        prog.NormalShaded = 0;
        prog.RgbaTint = new Vec4f(1f, 0.04f, 0.02f, 0.82f);
        prog.RgbaLightIn = new Vec4f(1f, 1f, 1f, 1f);
        prog.FogMinIn = api.Render.FogMin;
        prog.FogDensityIn = api.Render.FogDensity;
        prog.RgbaFogIn = api.Render.FogColor;
        prog.ModelMatrix = new Matrixf().Translate(
            (float)(obstaclePreviewOrigin.X - camera.X),
            (float)(obstaclePreviewOrigin.Y - camera.Y),
            (float)(obstaclePreviewOrigin.Z - camera.Z)
        ).Values;
        prog.ViewMatrix = api.Render.CameraMatrixOriginf;
        prog.ProjectionMatrix = api.Render.CurrentProjectionMatrix;
        api.Render.GLEnableDepthTest();
        api.Render.GLDepthMask(false);
        api.Render.GlDisableCullFace();
        api.Render.GlToggleBlend(true, EnumBlendMode.Standard);
        api.Render.RenderMesh(obstaclePreviewMesh);
        api.Render.GlToggleBlend(false, EnumBlendMode.Standard);
        api.Render.GlEnableCullFace();
        api.Render.GLDepthMask(true);
        prog.Stop();
    }

    /// <summary>
    /// The box extends ObstacleOutlinePadding beyond the unit block on every side, so the outline
    /// sits just outside the block's faces instead of fighting with them.
    /// </summary>
    internal static Cuboidf ObstacleOutlineBounds()
    {
        const float p = ObstacleOutlinePadding;
        return new Cuboidf(-p, -p, -p, 1f + p, 1f + p, 1f + p);
    }

    internal static void AddBlockOutline(MeshData mesh, BlockPos pos, Vec3d origin, int color)
    {
        AddOutlineBox(mesh, pos, origin, color, ObstacleOutlineBounds(), ObstacleOutlineThickness);
    }

    /// <summary>
    /// Builds a wireframe from 12 square bars of thickness t along the box edges. There are four
    /// along X (one per y/z corner pair), four along Y, and four along Z. The upper bars start at
    /// max - t so they stay inside the bounds.
    /// </summary>
    private static void AddOutlineBox(MeshData mesh, BlockPos pos, Vec3d origin, int color, Cuboidf b, float t)
    {
        float x1 = b.X1, x2 = b.X2, y1 = b.Y1, y2 = b.Y2, z1 = b.Z1, z2 = b.Z2;

        foreach (var y in new[] { y1, y2 - t })
        foreach (var z in new[] { z1, z2 - t })
            AddCuboid(mesh, pos, new Cuboidf(x1, y, z, x2, y + t, z + t), origin, color);

        foreach (var x in new[] { x1, x2 - t })
        foreach (var z in new[] { z1, z2 - t })
            AddCuboid(mesh, pos, new Cuboidf(x, y1, z, x + t, y2, z + t), origin, color);

        foreach (var x in new[] { x1, x2 - t })
        foreach (var y in new[] { y1, y2 - t })
            AddCuboid(mesh, pos, new Cuboidf(x, y, z1, x + t, y + t, z2), origin, color);
    }

    /// <summary>
    /// Writes the 8 corners relative to origin and closes them with 6 faces of two triangles each.
    /// The indices are offset by the current vertex count, so many cuboids can share one mesh. Each
    /// corner's UV is just 0 or 1.
    /// </summary>
    private static void AddCuboid(MeshData mesh, BlockPos pos, Cuboidf box, Vec3d origin, int color)
    {
        var v = mesh.VerticesCount;
        var x1 = pos.X + box.X1 - origin.X;
        var y1 = pos.Y + box.Y1 - origin.Y;
        var z1 = pos.Z + box.Z1 - origin.Z;
        var x2 = pos.X + box.X2 - origin.X;
        var y2 = pos.Y + box.Y2 - origin.Y;
        var z2 = pos.Z + box.Z2 - origin.Z;

        mesh.AddVertex((float)x1, (float)y1, (float)z1, 0, 0, color);
        mesh.AddVertex((float)x2, (float)y1, (float)z1, 1, 0, color);
        mesh.AddVertex((float)x2, (float)y2, (float)z1, 1, 1, color);
        mesh.AddVertex((float)x1, (float)y2, (float)z1, 0, 1, color);

        mesh.AddVertex((float)x1, (float)y1, (float)z2, 0, 0, color);
        mesh.AddVertex((float)x2, (float)y1, (float)z2, 1, 0, color);
        mesh.AddVertex((float)x2, (float)y2, (float)z2, 1, 1, color);
        mesh.AddVertex((float)x1, (float)y2, (float)z2, 0, 1, color);

        mesh.AddIndices(v, v + 2, v + 1, v, v + 3, v + 2);
        mesh.AddIndices(v + 4, v + 5, v + 6, v + 4, v + 6, v + 7);
        mesh.AddIndices(v, v + 1, v + 5, v, v + 5, v + 4);
        mesh.AddIndices(v + 1, v + 2, v + 6, v + 1, v + 6, v + 5);
        mesh.AddIndices(v + 2, v + 3, v + 7, v + 2, v + 7, v + 6);
        mesh.AddIndices(v + 3, v, v + 4, v + 3, v + 4, v + 7);
    }

    /// <summary>
    /// Only routes that no longer exist are disposed here. Changed routes are rebuilt lazily in
    /// RenderCableMeshes through the revision check. ToArray snapshots the keys before the
    /// dictionary is modified.
    /// </summary>
    private void OnRoutesChanged()
    {
        foreach (var routeId in cableMeshes.Keys.Where(routeId => !routes.Routes.ContainsKey(routeId)).ToArray())
        {
            cableMeshes[routeId].Dispose();
            cableMeshes.Remove(routeId);
        }
    }

    /// <summary>
    /// A route's mesh is rebuilt whenever it is missing or its cached revision differs. Each span
    /// part is skipped when the camera is farther than its VisibleRange from the span midpoint,
    /// compared as squared distances to avoid a square root.
    /// </summary>
    private void RenderCableMeshes()
    {
        if (cableTextureId == 0)
            cableTextureId = api.Render.GetOrLoadTexture(new AssetLocation("game:textures/block/metal/sheet-plain/iron1.png"));
        var camera = api.World.Player.Entity.CameraPos;
        foreach (var route in routes.Routes.Values)
        {
            if (!cableMeshes.TryGetValue(route.RouteId, out var cached) || cached.Revision != route.Revision)
            {
                cached?.Dispose();
                cached = BuildCableRoute(route);
                cableMeshes[route.RouteId] = cached;
            }

            foreach (var part in cached.Meshes)
            {
                if (part.Midpoint.SquareDistanceTo(camera) > part.VisibleRange * part.VisibleRange)
                    continue;
                var prog = api.Render.PreparedStandardShader((int)part.Origin.X, (int)part.Origin.Y, (int)part.Origin.Z);
                prog.Tex2D = cableTextureId;
                prog.AlphaTest = 0.05f;
                prog.NormalShaded = 0;
                prog.RgbaTint = new Vec4f(0.42f, 0.38f, 0.34f, 1f);
                prog.FogMinIn = api.Render.FogMin;
                prog.FogDensityIn = api.Render.FogDensity;
                prog.RgbaFogIn = api.Render.FogColor;
                prog.ModelMatrix = new Matrixf().Translate(
                    (float)(part.Origin.X - camera.X),
                    (float)(part.Origin.Y - camera.Y),
                    (float)(part.Origin.Z - camera.Z)
                ).Values;
                prog.ViewMatrix = api.Render.CameraMatrixOriginf;
                prog.ProjectionMatrix = api.Render.CurrentProjectionMatrix;
                api.Render.GLEnableDepthTest();
                api.Render.RenderMesh(part.Mesh);
                prog.Stop();
            }
        }
    }

    /// <summary>
    /// Builds one uploaded mesh per edge. Edges whose nodes are missing, or whose sampling yields
    /// fewer than two points, are skipped, which also keeps AppendCableTube from indexing past the
    /// list. Sample spacing is clamped to at least 0.45 blocks.
    /// </summary>
    private CachedCableRoute BuildCableRoute(RouteRecord route)
    {
        var cached = new CachedCableRoute(route.Revision);
        foreach (var edge in route.Edges)
        {
            var first = route.FindNode(edge.NodeAId);
            var second = route.FindNode(edge.NodeBId);
            if (first is null || second is null)
                continue;
            var samples = CableGeometry.SampleSpan(
                first.AnchorPosition,
                second.AnchorPosition,
                edge.Sag,
                Math.Max(0.45, config.CableSampleSpacing)
            ).ToList();
            if (samples.Count < 2)
                continue;

            // Flooring the first sample gives an integer origin for PreparedStandardShader, and
            // the tube vertices are stored relative to it.
            var origin = new Vec3d(Math.Floor(samples[0].X), Math.Floor(samples[0].Y), Math.Floor(samples[0].Z));
            var span = BuildCableTube(samples, origin, config.CableDiameterBlocks * 0.5);
            var mesh = api.Render.UploadMesh(span);
            var midpoint = first.AnchorPosition.AddCopy(second.AnchorPosition).Mul(0.5);
            cached.Meshes.Add(new CachedCableMesh(
                mesh,
                origin,
                midpoint,
                RenderRange + edge.HorizontalLength * 0.5
            ));
        }

        return cached;
    }

    /// <summary>
    /// Capacity: 6 vertices per sample ring and 6 ring quads of 6 indices between each pair of
    /// consecutive rings. For example, 10 samples give 60 vertices and 324 indices.
    /// </summary>
    private static MeshData BuildCableTube(IReadOnlyList<Vec3d> points, Vec3d origin, double radius)
    {
        var ringSegments = 6;
        var mesh = new MeshData(
            points.Count * ringSegments,
            Math.Max(0, points.Count - 1) * ringSegments * 6,
            false,
            true,
            true,
            true
        );
        AppendCableTube(mesh, points, origin, radius);
        return mesh;
    }

    /// <summary>
    /// Requires at least two points. Vertex indices start at the mesh's current count, so the tube
    /// can be appended after other geometry.
    /// </summary>
    private static void AppendCableTube(MeshData mesh, IReadOnlyList<Vec3d> points, Vec3d origin, double radius)
    {
        var ringSegments = 6;
        var start = mesh.VerticesCount;
        var color = ColorUtil.ToRgba(255, 92, 82, 72);

        for (var i = 0; i < points.Count; i++)
        {
            // The tangent uses a central difference at interior points and a one-sided difference
            // at the two ends.
            var tangent = i == 0
                ? points[1] - points[0]
                : i == points.Count - 1
                    ? points[^1] - points[^2]
                    : points[i + 1] - points[i - 1];
            tangent.Normalize();
            // The right vector is the tangent rotated horizontally. A vertical tangent makes it
            // zero, so the X axis is used instead. For example, tangent (1,0,0) gives right
            // (0,0,-1), and up = tangent × right = (0,1,0).
            var right = new Vec3d(tangent.Z, 0, -tangent.X);
            if (right.Length() < 0.001)
                right = new Vec3d(1, 0, 0);
            right.Normalize();
            var up = new Vec3d(
                tangent.Y * right.Z - tangent.Z * right.Y,
                tangent.Z * right.X - tangent.X * right.Z,
                tangent.X * right.Y - tangent.Y * right.X
            );
            up.Normalize();

            // Six vertices at 60° steps form each ring, with no duplicated seam vertex. U
            // therefore runs from 0 to 5/6, and V runs from 0 to 1 along the cable.
            for (var j = 0; j < ringSegments; j++)
            {
                var angle = j * Math.PI * 2 / ringSegments;
                var offset = right * (Math.Cos(angle) * radius) + up * (Math.Sin(angle) * radius);
                var p = points[i] + offset - origin;
                mesh.AddVertex(
                    (float)p.X,
                    (float)p.Y,
                    (float)p.Z,
                    j / (float)ringSegments,
                    i / (float)Math.Max(1, points.Count - 1),
                    color
                );
            }
        }

        for (var i = 0; i < points.Count - 1; i++)
        {
            var a = start + i * ringSegments;
            var b = start + (i + 1) * ringSegments;
            for (var j = 0; j < ringSegments; j++)
            {
                // The modulo joins the last segment back to the first, closing each ring of quads.
                var next = (j + 1) % ringSegments;
                mesh.AddIndices(a + j, b + j, b + next, a + j, b + next, a + next);
            }
        }
    }
}
