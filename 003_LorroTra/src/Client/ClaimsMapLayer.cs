using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using Cairo;
using LorroTra.Shared;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace LorroTra.Client;

/// <summary>
/// Draws claim borders and names on the world map, filtered by server policy, the local toggle and
/// explored fog.
/// </summary>
public class ClaimsMapLayer : MapLayer
{
    // One white texture for the whole layer: the tinted rects all share it.
    private readonly ICoreClientAPI capi;
    private LoadedTexture white;
    private static readonly MapPolicyPacket DefaultPolicy = new();
    public const string VisibleSetting = "lorrotra-mapborders"; // local "show in world map" choice
    public MapPolicyPacket Policy; // server-broadcast toggles; shared with the minimap layer
    // Policy that can arrive before the layer exists.
    public static MapPolicyPacket PendingPolicy;
    private ChunkMapLayer terrain;

    public ClaimsMapLayer(ICoreAPI api, IWorldMapManager mapSink) : base(api, mapSink)
    {
        capi = api as ICoreClientAPI;
        // Remembered across sessions.
        if (capi != null) Shown = !capi.Settings.Bool.Exists(VisibleSetting) || capi.Settings.Bool[VisibleSetting];
    }

    public static ClaimsMapLayer Find(ICoreClientAPI capi)
    {
        var maps = capi.ModLoader.GetModSystem<WorldMapManager>()?.MapLayers;
        if (maps == null) return null;
        foreach (var m in maps) if (m is ClaimsMapLayer l) return l;
        return null;
    }

    // The hotkey toggle; returns the new visibility.
    public static bool SetVisible(ICoreClientAPI capi, bool visible)
    {
        // The choice is saved even when no layer exists yet, so the constructor picks it up later.
        capi.Settings.Bool[VisibleSetting] = visible;
        var layer = Find(capi);
        if (layer != null) layer.Shown = visible;
        return visible;
    }

    // Policy is the server's word; the pending one is used only until that word arrives.
    private MapPolicyPacket Pol => Policy ?? PendingPolicy ?? DefaultPolicy;

    private bool Drawable(LandClaim claim)
    {
        if (claim.Areas.Count == 0) return false;
        string uid = capi.World.Player.PlayerUID;
        var pos = capi.World.Player.Entity?.Pos;
        // Positions map to 32-block chunks; Floor keeps negatives right, e.g. x = -1 gives chunk
        // -1, not 0.
        int pcx = pos == null ? 0 : (int)Math.Floor(pos.X / ChunkMath.Size);
        int pcz = pos == null ? 0 : (int)Math.Floor(pos.Z / ChunkMath.Size);
        return ClaimMapRules.Visible(claim, Pol, capi.World, uid,
            claim.PermittedPlayerUids.ContainsKey(uid), pcx, pcz);
    }

    // The "explored" fog: whether the client's own map has this chunk.
    private bool Explored(int cx, int cz)
    {
        // With SeesAll nothing is read from the terrain layer at all.
        if (Pol.SeesAll) return true; // fog hidden: nothing to read, skip the discovery bookkeeping
        if (mapPieces == null)
        {
            // The terrain layer and its dictionary are looked up lazily and cached once found.
            terrain ??= FindTerrain();
            mapPieces = terrain == null ? null : LoadedMapDataField?.GetValue(terrain)
                as System.Collections.Concurrent.ConcurrentDictionary<FastVec2i, MultiChunkMapComponent>;
            if (mapPieces == null) return true; // shape changed: fail open, fog is cosmetic
        }
        // Map pieces cover 3×3 chunks; e.g. chunk -4 falls in piece -2 at local index 2, since -4
        // - (-2*3) = 2.
        int rx = (int)Math.Floor(cx / 3.0);
        int rz = (int)Math.Floor(cz / 3.0);
        return mapPieces.TryGetValue(new FastVec2i(rx, rz), out var piece)
            && piece.IsChunkSet(cx - rx * 3, cz - rz * 3);
    }

    private bool ExploredAt(double x, double z)
        => Explored((int)Math.Floor(x / ChunkMath.Size), (int)Math.Floor(z / ChunkMath.Size));

    // The vanilla terrain layer; it holds the loaded-map dictionary.
    private ChunkMapLayer FindTerrain()
    {
        var maps = capi.ModLoader.GetModSystem<WorldMapManager>()?.MapLayers;
        if (maps == null) return null;
        foreach (var m in maps) if (m is ChunkMapLayer c) return c;
        return null;
    }

    public bool ServerAllows => Pol.WorldMapEnabled;

    // Before the layer exists, the saved setting answers.
    public static bool IsVisible(ICoreClientAPI capi)
    {
        var layer = Find(capi);
        return layer != null ? layer.Shown
            : !capi.Settings.Bool.Exists(VisibleSetting) || capi.Settings.Bool[VisibleSetting];
    }

    public override string Title => Lang.Get("lorrotra:map-layer");
    public override string LayerGroupCode => "terrain";
    public override EnumMapAppSide DataSide => EnumMapAppSide.Client; // ambient: no server data
    public override bool RequireChunkLoaded => false; // binary squares, not per-block pixels

    private static int Rgba(int r, int g, int b, int a) => ColorUtil.ToRgba(a, r, g, b);

    // Own claims green, claims we're permitted in yellow, all others red.
    private (int fill, int edge) Colors(LandClaim c)
    {
        string self = capi.World.Player.PlayerUID;
        return c.OwnedByPlayerUid == self ? (Rgba(111, 194, 78, 95), Rgba(111, 194, 78, 230))
            : c.PermittedPlayerUids.ContainsKey(self) ? (Rgba(230, 200, 74, 85), Rgba(230, 200, 74, 220))
            : (Rgba(208, 85, 69, 80), Rgba(208, 85, 69, 210));
    }

    public override void Render(GuiElementMap mapElem, float dt)
    {
        if (capi == null || !Shown || !Pol.WorldMapEnabled) return;
        var view = mapElem.CurrentBlockViewBounds;
        var rb = mapElem.Bounds;
        // Stroke width in scaled GUI pixels; the rim is the wider underlay.
        float thick = (float)Math.Max(3.0, GuiElement.scaled(4.0));
        float rim = thick + (float)Math.Max(2.0, GuiElement.scaled(2.0));

        // Edges are keyed by position, so a shared border is drawn once.
        segs.Clear();
        foreach (var claim in capi.World.Claims.All)
        {
            if (!Drawable(claim) || !Visible(claim, view)) continue;
            int edgeC = Colors(claim).edge;
            foreach (var (key, cx, cz) in shapes.GetValue(claim, BuildShape).Edges)
                if (Explored(cx, cz)) segs[key] = edgeC;
        }
        // Pass 0 draws the wide dark underlay at depth 50, pass 1 the coloured line at 51 on top.
        for (int pass = 0; pass < 2; pass++)
        {
            foreach (var (key, rimC) in segs)
            {
                var (x1, z1, x2, z2) = key;
                if (!ToView(mapElem, x1, z1, x2, z2, out float ex, out float ey, out float ew, out float eh)) continue;
                float stroke = pass == 0 ? rim : thick;
                // Edges are axis-aligned, so the longer screen side tells direction; the stroke is
                // padded by its width at both ends to close corners.
                bool horizontal = ew > eh; // east–west edge: long in x, thin in y
                // A dark underlay pass first keeps the rim legible over any ground.
                int lineC = pass == 0 ? Rgba(0, 0, 0, 150) : rimC;
                tint.Set(ColorUtil.ColorR(lineC) / 255f, ColorUtil.ColorG(lineC) / 255f,
                         ColorUtil.ColorB(lineC) / 255f, ColorUtil.ColorA(lineC) / 255f);
                capi.Render.Render2DTexture(White().TextureId,
                    (float)rb.renderX + ex - stroke / 2f, (float)rb.renderY + ey - stroke / 2f,
                    horizontal ? ew + stroke : stroke, horizontal ? stroke : eh + stroke, 50 + pass, tint);
            }
        }

        foreach (var claim in capi.World.Claims.All)
        {
            if (!Drawable(claim) || !Visible(claim, view)) continue;
            var center = claim.Center;
            if (!ExploredAt(center.X, center.Z)) continue;
            mapElem.TranslateWorldPosToViewPos(new Vec3d(center.X, 0, center.Z), ref v1);
            var (ex, ez, _, _) = Extent(claim);
            mapElem.TranslateWorldPosToViewPos(new Vec3d(ex, 0, ez), ref v2);
            // Distance from centre to the max corner, doubled, approximates the claim's on-screen
            // span.
            float spanPx = Math.Abs(v1.X - v2.X) * 2;
            if (spanPx < GuiElement.scaled(24)) continue; // too small on screen for a label
            // No name: at least the owner.
            var who = ChunkMath.CreatureOwnerName(capi.World, claim, Lang.CurrentLocale)
                ?? claim.LastKnownOwnerName ?? "?";
            // Strips a leading "Player " prefix from the shown name.
            if (who.StartsWith("Player ")) who = who.Substring(7);
            string label = string.IsNullOrWhiteSpace(claim.Description)
                ? who
                : Lang.Get("lorrotra:map-label", claim.Description, who);
            if (label.Length == 0) continue;
            var tex = Label(label);
            // A label is skipped when wider than the claim by more than a 0.6 ratio, so it never
            // spills far past the border.
            if (tex.TextureId == 0 || spanPx < tex.Width * 0.6f) continue;
            capi.Render.Render2DLoadedTexture(tex,
                (float)rb.renderX + v1.X - tex.Width / 2f,
                (float)rb.renderY + v1.Y - tex.Height / 2f, 52);
        }
    }

    // One claim's border edges, derived once per claim object.
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<LandClaim, Shape> shapes = new();
    private sealed class Shape
    {
        public readonly List<((int, int, int, int) key, int cx, int cz)> Edges = new();
    }
    /// <summary>
    /// The chunk coordinates are kept with each edge so fog can hide an edge per chunk.
    /// </summary>
    private Shape BuildShape(LandClaim claim)
    {
        var shape = new Shape();
        if (ChunkMath.TryGetChunks(claim, capi.World.BlockAccessor.MapSizeY, out var cells))
        {
            foreach (long k in cells) // an edge only where the neighbouring chunk is outside the claim
            {
                int cx = ChunkMath.X(k), cz = ChunkMath.Z(k);
                int x = cx * ChunkMath.Size, z = cz * ChunkMath.Size;
                // Each test adds one side of a 32-block square only where the neighbour chunk is
                // not in the set, giving the outline.
                if (!cells.Contains(ChunkMath.Key(cx, cz - 1))) shape.Edges.Add(((x, z, x + ChunkMath.Size, z), cx, cz));
                if (!cells.Contains(ChunkMath.Key(cx, cz + 1))) shape.Edges.Add(((x, z + ChunkMath.Size, x + ChunkMath.Size, z + ChunkMath.Size), cx, cz));
                if (!cells.Contains(ChunkMath.Key(cx - 1, cz))) shape.Edges.Add(((x, z, x, z + ChunkMath.Size), cx, cz));
                if (!cells.Contains(ChunkMath.Key(cx + 1, cz))) shape.Edges.Add(((x + ChunkMath.Size, z, x + ChunkMath.Size, z + ChunkMath.Size), cx, cz));
            }
        }
        else
        {
            // No chunk set: outline the raw areas.
            foreach (var a in claim.Areas)
            {
                // Fallback edges take the fog chunk of the area's centre; e.g. MinX 0, MaxX 64
                // gives chunk 1.
                int cx = (int)Math.Floor((a.MinX + a.MaxX) / 64.0), cz = (int)Math.Floor((a.MinZ + a.MaxZ) / 64.0);
                shape.Edges.Add(((a.MinX, a.MinZ, a.MaxX, a.MinZ), cx, cz));
                shape.Edges.Add(((a.MinX, a.MaxZ, a.MaxX, a.MaxZ), cx, cz));
                shape.Edges.Add(((a.MinX, a.MinZ, a.MinX, a.MaxZ), cx, cz));
                shape.Edges.Add(((a.MaxX, a.MinZ, a.MaxX, a.MaxZ), cx, cz));
            }
        }
        return shape;
    }

    // Hover names the claim and its owner.
    public override void OnMouseMoveClient(MouseEvent args, GuiElementMap mapElem, StringBuilder hoverText)
    {
        if (capi == null || !Shown || !Pol.WorldMapEnabled) return;
        var rb = mapElem.Bounds;
        var world = new Vec3d();
        mapElem.TranslateViewPosToWorldPos(new Vec2f((float)(args.X - rb.renderX), (float)(args.Y - rb.renderY)), ref world);
        if (!ExploredAt(world.X, world.Z)) return; // unexplored ground names no one
        foreach (var claim in capi.World.Claims.All)
        {
            if (!Drawable(claim)) continue;
            bool hit = false;
            // Coordinates are floored to block units before the test so negative positions land in
            // the right block.
            foreach (var a in claim.Areas) if (a.Contains((int)Math.Floor(world.X), (int)Math.Floor(world.Z))) { hit = true; break; }
            if (!hit) continue;
            var who = ChunkMath.CreatureOwnerName(capi.World, claim, Lang.CurrentLocale) ?? claim.LastKnownOwnerName ?? "?";
            if (who.StartsWith("Player ")) who = who.Substring(7);
            string identity = string.IsNullOrWhiteSpace(claim.Description)
                ? who
                : claim.Description;
            hoverText.AppendLine(identity == who
                ? Lang.Get("lorrotra:map-hover-owner", who)
                : Lang.Get("lorrotra:map-hover", identity, who));
            // Only the first matching claim is named even when several overlap here.
            return; // one claim only — areas can interleave, and hover text wants one line
        }
    }

    private static bool Visible(LandClaim c, Cuboidd view)
    {
        // Overlap test on the XZ plane only; touching edges count as visible.
        foreach (var a in c.Areas) if (a.MaxX >= view.X1 && a.MinX <= view.X2 && a.MaxZ >= view.Z1 && a.MinZ <= view.Z2) return true;
        return false;
    }

    // Scratch vectors reused across calls.
    private Vec2f v1 = new(), v2 = new();
    private readonly Vec4f tint = new();
    private readonly Dictionary<(int, int, int, int), int> segs = new();
    public bool Shown = true; // local toggle; server policy is checked separately
    // MultiChunkMapComponent.IsChunkSet is the "explored" fog's per-chunk truth.
    private ConcurrentDictionary<FastVec2i, MultiChunkMapComponent> mapPieces;
    // Private field of the vanilla layer; resolved once.
    private static readonly FieldInfo LoadedMapDataField = typeof(ChunkMapLayer)
        .GetField("loadedMapData", BindingFlags.Instance | BindingFlags.NonPublic);

    private bool ToView(GuiElementMap m, int x1, int z1, int x2, int z2, out float x, out float y, out float w, out float h)
    {
        m.TranslateWorldPosToViewPos(new Vec3d(x1, 0, z1), ref v1);
        m.TranslateWorldPosToViewPos(new Vec3d(x2, 0, z2), ref v2);
        x = Math.Min(v1.X, v2.X); y = Math.Min(v1.Y, v2.Y);
        w = Math.Abs(v2.X - v1.X); h = Math.Abs(v2.Y - v1.Y);
        var eb = m.Bounds;
        // True when the edge rectangle reaches into the map element at all; edges wholly
        // off-screen are skipped.
        return x + w >= 0 && y + h >= 0 && x <= eb.InnerWidth && y <= eb.InnerHeight;
    }

    private static (int, int, int, int) Extent(LandClaim c)
    {
        // With no areas this returns the sentinel extremes; Drawable rejects empty claims before
        // this is reached.
        int x1 = int.MaxValue, z1 = int.MaxValue, x2 = int.MinValue, z2 = int.MinValue;
        foreach (var a in c.Areas)
        {
            x1 = Math.Min(x1, a.MinX); z1 = Math.Min(z1, a.MinZ);
            x2 = Math.Max(x2, a.MaxX); z2 = Math.Max(z2, a.MaxZ);
        }
        return (x1, z1, x2, z2);
    }

    private LoadedTexture White()
    {
        if (white != null) return white;
        // A 4×4 opaque white surface; tint supplies all colour when it is stretched.
        using var surface = new ImageSurface(Format.Argb32, 4, 4);
        using (var cr = new Context(surface)) { cr.SetSourceRGBA(1, 1, 1, 1); cr.Paint(); }
        white = new LoadedTexture(capi);
        capi.Gui.LoadOrUpdateCairoTexture(surface, false, ref white);
        return white;
    }

    private readonly Dictionary<string, LoadedTexture> labels = new();

    private LoadedTexture Label(string text)
    {
        if (labels.TryGetValue(text, out var t)) return t;
        var font = CairoFont.WhiteSmallText().WithWeight(FontWeight.Bold);
        t = capi.Gui.TextTexture.GenTextTexture(text, font,
            new TextBackground { FillColor = new[] { 0, 0, 0, 0.55 }, Padding = (int)GuiElement.scaled(4), Radius = GuiElement.scaled(3) });
        // Once past 400 entries the whole cache is disposed and cleared, then refilled on demand.
        if (labels.Count > 400) // bounded: labels for ever more claims would grow this until logout
        {
            foreach (var x in labels.Values) x.Dispose();
            labels.Clear();
        }
        labels[text] = t;
        return t;
    }

    public override void Dispose()
    {
        // Label and white textures hold GPU resources and must be released here.
        foreach (var t in labels.Values) t.Dispose();
        labels.Clear();
        if (white != null) { white.Dispose(); white = null; }
        base.Dispose();
    }
}
