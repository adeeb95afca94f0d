/*
 * Paints a scrollable Pets page into a Cairo context: an equipment card for the active pet, a
 * strip of skin swatches, a three-column grid of species tiles drawn by DrawSpeciesTile, and an
 * optional extra section. DrawContent is the entry point. It clears the hit regions, saves the
 * body origin, loads the pet state, lays out each section with a running y cursor, and recomputes
 * the scroll ceiling. Drawing code registers click rectangles through AddRegion while it paints,
 * so OnMouseDown can only hit regions from the latest draw. OnMouseWheel moves the shared scroll
 * offset and asks the GUI to redraw. All fields are static and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zenvonix.Modules.Pets.Data;
using zenvonix.Modules.Pets.Network;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace zenvonix.Modules.Pets.Gui;

/// <summary>
/// Draws the Pets page of the player profile GUI. On the own page the live
/// PetPlayerState is re-read on every draw; other players' pages read the
/// state shipped in the profile packet.
/// </summary>
public static partial class PetsTabDrawing
{
    /// <summary>
    /// Rebuilt on every DrawContent call and kept in draw order. OnMouseDown runs only the first
    /// region that contains the click, so where regions overlap, the one added earliest wins.
    /// </summary>
    private static readonly List<HitRegion> regions = new();
    // keyed by species, then the skin id
    private static readonly Dictionary<string, Dictionary<string, RGBA>> skinSwatchColors = new();

    /// <summary>
    /// GUI from the most recent DrawContent call. Hover and OnPetStateChanged go through it, and
    /// Hover reports false while it is null.
    /// </summary>
    private static VsQuest.Gui.PlayerProfile.PlayerProfileGui openGui;
    /// <summary>
    /// Absolute top-left of the body from the last draw. OnMouseDown adds it to body-local click
    /// positions because regions are stored in absolute coordinates.
    /// </summary>
    private static double originX, originY;
    /// <summary>
    /// Pixels the content is shifted upward. DrawContent and OnMouseWheel keep it within
    /// 0..maxScroll.
    /// </summary>
    private static double scrollOffset;
    /// <summary>
    /// Set at the end of each draw. Zero means the content fits, and wheel input is then ignored.
    /// </summary>
    private static double maxScroll;
    /// <summary>
    /// Pixels scrolled per wheel notch. DrawContent overwrites it with one tile row plus its gap,
    /// so 100 only applies before the first draw.
    /// </summary>
    private static double wheelStepPx = 100;
    // Scroll resets to the top when the viewed profile (own or other) changes.
    private static string lastViewedUid;

    /// <summary>
    /// Gold used for the unique-species star and label on the card.
    /// </summary>
    private static readonly RGBA UniqueGold = new(0.98, 0.78, 0.32, 1.0);

    /// <summary>
    /// Click target in absolute coordinates; the rectangle test in OnMouseDown includes its edges.
    /// </summary>
    private struct HitRegion
    {
        public double X;
        public double Y;
        public double W;
        public double H;
        public Action Action;
    }

    /// <summary>
    /// Regions added here last only until the next DrawContent clears the list, so callers must
    /// re-add them on every draw.
    /// </summary>
    public static void AddRegion(double x, double y, double w, double h, Action action)
        => regions.Add(new HitRegion { X = x, Y = y, W = w, H = h, Action = action });

    /// <summary>
    /// Hover also registers the bounds with the GUI as custom hover bounds, so calling this has
    /// that side effect.
    /// </summary>
    public static bool HoverAt(double x, double y, double w, double h) => Hover(x, y, w, h);

    /// <summary>
    /// A pet's state just changed and the open GUI has to redraw now.
    /// </summary>
    public static void OnPetStateChanged() => openGui?.RequestRecompose();

    /// <summary>
    /// Registers the bounds as custom hover bounds on the open GUI and reports
    /// whether the pointer is over them.
    /// </summary>
    private static bool Hover(double x, double y, double w, double h)
    {
        // Without a GUI there is nowhere to register bounds, so nothing counts as hovered.
        if (openGui == null) return false;
        openGui.AddCustomHoverBounds(x, y, w, h);
        return openGui.IsHovering(x, y, w, h);
    }

    /// <summary>
    /// Keys get the mod domain prefix; for example L("pets-unique") looks up
    /// "zenvonix:pets-unique".
    /// </summary>
    private static string L(string key) => Lang.Get("zenvonix:" + key);
    /// <summary>
    /// Species and skin names use the pet-species- and pet-variant- key families; a species id "x"
    /// looks up "zenvonix:pet-species-x".
    /// </summary>
    private static string SpeciesName(string species) => Lang.Get("zenvonix:pet-species-" + species);
    private static string SkinName(string skin) => Lang.Get("zenvonix:pet-variant-" + skin);

    // Paw icon at (cx, cy) with `size` px diameter, tinted with the given color
    // (RGBA) or the theme accent otherwise.
    public static void DrawIcon(Context ctx, double cx, double cy, double size, object color)
    {
        // Any argument that is not an RGBA, including null, falls back to the theme accent.
        RGBA tint = color is RGBA c ? c : ArcanumGuiTheme.Accent;
        // With silhouette glyphs on, the paw glyph is drawn at 92% of the size and the hand-drawn
        // outline below is skipped.
        if (VsQuest.Gui.Icons.Glyphs.ProfileGlyphs.SilhouetteEnabled)
        {
            tint.Apply(ctx);
            VsQuest.Gui.Icons.Glyphs.ProfileGlyphs.Draw(ctx, "paw", cx, cy, size * 0.92);
            return;
        }
        // Fallback without silhouette glyphs: four toe ellipses plus a main pad.
        double r = size / 2.0;
        // Toe radius is 30% of the icon radius; size 20 gives r 10 and toe 3.
        double toe = r * 0.30;
        tint.Apply(ctx);
        ctx.LineWidth = GuiElement.scaled(1.4);
        ctx.LineCap = LineCap.Round;
        ctx.LineJoin = LineJoin.Round;
        // four toes along the upper arc
        var toes = new[] {
            (dx: -0.58, dy: -0.30),
            (dx: 0.58, dy: -0.30),
            (dx: -0.24, dy: -0.62),
            (dx: 0.24, dy: -0.62),
        };
        // Offsets are fractions of r. With r 10, the outer-left toe is centred at (cx - 5.8, cy -
        // 3) and the inner-right toe at (cx + 2.4, cy - 6.2).
        foreach (var t in toes)
        {
            // Save and Restore wrap only the path construction, so the scale shapes the ellipse
            // while Stroke runs under the restored transform and the line width stays even.
            ctx.Save();
            ctx.Translate(cx + r * t.dx, cy + r * t.dy);
            ctx.Scale(1.0, 1.25); // taller than wide - reads as toes, not random dots
            ctx.Arc(0, 0, toe, 0, 2 * Math.PI);
            ctx.Restore();
            ctx.Stroke();
        }
        ctx.Save();
        // Main pad is centred 0.3r below the middle, has radius 0.55r, and is squashed to 72%
        // height.
        ctx.Translate(cx, cy + r * 0.30);
        ctx.Scale(1.0, 0.72);
        ctx.Arc(0, 0, r * 0.55, 0, 2 * Math.PI);
        ctx.Restore();
        ctx.Stroke();
    }
    /// <summary>
    /// Ten vertices alternate between outer radius r and inner radius 0.45r. They start at the top
    /// (-π/2) and step 36° (π/5), which gives five points.
    /// </summary>
    private static void DrawStar(Context ctx, double cx, double cy, double r, bool filled, RGBA color)
    {
        ctx.NewPath();
        for (int i = 0; i < 10; i++)
        {
            // Even indices are the tips and odd indices the inner notches between them.
            double rr = i % 2 == 0 ? r : r * 0.45;
            double a = -Math.PI / 2 + i * Math.PI / 5;
            double px = cx + Math.Cos(a) * rr;
            double py = cy + Math.Sin(a) * rr;
            if (i == 0) ctx.MoveTo(px, py); else ctx.LineTo(px, py);
        }
        ctx.ClosePath();
        color.Apply(ctx);
        // Filled stars get no outline; outlined stars are stroked at a scaled 1.2 line width.
        if (filled) ctx.Fill();
        else
        {
            ctx.LineWidth = GuiElement.scaled(1.2);
            ctx.Stroke();
        }
    }

    private static void DrawLock(Context ctx, double cx, double cy, double size, RGBA color)
    {
        // Body is 70% of size wide and 55% tall; the shackle radius is 42% of that width.
        double w = size * 0.7, bodyH = size * 0.55;
        double top = cy - bodyH * 0.1;
        double arcR = w * 0.42;
        color.Apply(ctx);
        ctx.LineWidth = GuiElement.scaled(1.6);
        ctx.NewPath();
        // Arc from π to 2π is the upper half of the circle in y-down coordinates, so the shackle
        // arches above the body.
        ctx.Arc(cx, top - arcR * 0.15, arcR, Math.PI, 2 * Math.PI);
        ctx.Stroke();
        RoundedRect(ctx, cx - w / 2, top, w, bodyH, GuiElement.scaled(2));
        ctx.Fill();
        // Keyhole dot is painted in the deepest surface color on top of the filled body.
        ArcanumGuiTheme.SurfaceDeepest.Apply(ctx);
        ctx.Arc(cx, top + bodyH * 0.45, size * 0.09, 0, 2 * Math.PI);
        ctx.Fill();
    }

    private static void DrawCheck(Context ctx, double cx, double cy, double size, RGBA color)
    {
        color.Apply(ctx);
        ctx.LineWidth = GuiElement.scaled(2.0);
        ctx.LineCap = LineCap.Round;
        // Short stroke down-right to just below the centre, then a long stroke up-right, both as
        // fractions of size around (cx, cy).
        ctx.MoveTo(cx - size * 0.4, cy + size * 0.05);
        ctx.LineTo(cx - size * 0.1, cy + size * 0.35);
        ctx.LineTo(cx + size * 0.45, cy - size * 0.35);
        ctx.Stroke();
    }

    /// <summary>
    /// A filled disc with a ring and the pet's initial; dimmed when muted.
    /// </summary>
    private static void DrawEmblem(Context ctx, double cx, double cy, double r, string letter, bool muted)
    {
        RGBA bg = ArcanumGuiTheme.AccentSoft;
        // Disc fill alpha is 0.55, or 0.25 when muted; the ring below uses 1.0 or 0.4 the same
        // way.
        bg = bg.WithAlpha(muted ? 0.25 : 0.55);
        bg.Apply(ctx);
        ctx.Arc(cx, cy, r, 0, 2 * Math.PI);
        ctx.Fill();
        RGBA ring = ArcanumGuiTheme.Accent;
        ring = ring.WithAlpha(muted ? 0.4 : 1.0);
        ring.Apply(ctx);
        ctx.LineWidth = GuiElement.scaled(1.4);
        ctx.Arc(cx, cy, r, 0, 2 * Math.PI);
        ctx.Stroke();
        ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
        // Font size equals the disc radius, so the letter grows with the emblem.
        ctx.SetFontSize(r * 1.0);
        RGBA inkC = muted ? ArcanumGuiTheme.TextMuted : ArcanumGuiTheme.TextPrimary;
        inkC.Apply(ctx);
        TextExtents te = ctx.TextExtents(letter);
        // Subtracting the bearings centres the glyph's ink box on (cx, cy) instead of placing the
        // baseline origin there.
        ctx.MoveTo(cx - te.Width / 2 - te.XBearing, cy - te.Height / 2 - te.YBearing);
        ctx.ShowText(letter);
    }

    /// <summary>
    /// Starts a new path, discarding any pending one, and traces four quarter arcs clockwise from
    /// the top-right corner. The caller fills or strokes the closed path.
    /// </summary>
    private static void RoundedRect(Context ctx, double x, double y, double w, double h, double r)
    {
        ctx.NewPath();
        ctx.Arc(x + w - r, y + r, r, -Math.PI / 2, 0);
        ctx.Arc(x + w - r, y + h - r, r, 0, Math.PI / 2);
        ctx.Arc(x + r, y + h - r, r, Math.PI / 2, Math.PI);
        ctx.Arc(x + r, y + r, r, Math.PI, 3 * Math.PI / 2);
        ctx.ClosePath();
    }

    private static void DrawText(Context ctx, double x, double y, string text, RGBA color, double size,
        FontWeight weight = FontWeight.Normal, FontSlant slant = FontSlant.Normal,
        PointD? centered = null)
    {
        // Size is in unscaled points and goes through GuiElement.scaled, as in the other text
        // helpers.
        ctx.SelectFontFace("sans-serif", slant, weight);
        ctx.SetFontSize(GuiElement.scaled(size));
        color.Apply(ctx);
        // When centered is given, both x and y are ignored. Text is centred horizontally on
        // centered.X with its baseline on centered.Y.
        if (centered is { } p)
        {
            var te = ctx.TextExtents(text);
            ctx.MoveTo(p.X - te.Width / 2 - te.XBearing, p.Y);
        }
        else ctx.MoveTo(x, y);
        ctx.ShowText(text);
    }

    // right-aligned counterpart to DrawText — right = the x the text's right
    // edge lands on.
    private static void DrawTextRight(Context ctx, double right, double y, string text,
        RGBA color, double size, FontWeight weight = FontWeight.Normal)
    {
        // Extents are measured with the same face and size that will be drawn, so the right edge
        // lands exactly on right.
        ctx.SelectFontFace("sans-serif", FontSlant.Normal, weight);
        ctx.SetFontSize(GuiElement.scaled(size));
        var te = ctx.TextExtents(text);
        color.Apply(ctx);
        ctx.MoveTo(right - te.Width - te.XBearing, y);
        ctx.ShowText(text);
    }

    // Label on the left, value on the right, dotted leader between them.
    private static void DrawStatLine(Context ctx, double x, double y, double w,
        string label, string value)
    {
        // Label gets at most 60% of the row; a longer label is cut with an ellipsis.
        DrawText(ctx, x, y, TruncateToWidth(ctx, label, w * 0.6, 8, FontWeight.Normal),
            ArcanumGuiTheme.TextMuted, 8, FontWeight.Normal, FontSlant.Normal);
        // Label is measured again with the same truncation to find where the leader starts;
        // TruncateToWidth leaves the 8 pt normal face selected, so the measurement matches the
        // drawn label.
        double lw = ctx.TextExtents(TruncateToWidth(ctx, label, w * 0.6, 8, FontWeight.Normal)).Width
            + GuiElement.scaled(3);
        // Bold 8 pt is selected before measuring the value so vw matches how DrawTextRight renders
        // it.
        ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
        ctx.SetFontSize(GuiElement.scaled(8));
        double vw = ctx.TextExtents(value).Width + GuiElement.scaled(3);
        // Leader runs from 3 px after the label to 3 px before the value. With w 100, a label 40
        // wide and a value 20 wide, it spans x+43 to x+77; if the two texts meet, no leader is
        // drawn.
        double leaderStart = x + lw, leaderEnd = x + w - vw;
        if (leaderEnd > leaderStart)
        {
            ArcanumGuiTheme.BorderSubtle.Apply(ctx);
            ctx.LineWidth = GuiElement.scaled(1);
            // Dash of 1 on and 2.5 off, scaled; the empty dash afterwards returns later strokes to
            // solid lines.
            ctx.SetDash([GuiElement.scaled(1), GuiElement.scaled(2.5)], 0);
            ctx.MoveTo(leaderStart, y - GuiElement.scaled(1));
            ctx.LineTo(leaderEnd, y - GuiElement.scaled(1));
            ctx.Stroke();
            ctx.SetDash([], 0);
        }
        DrawTextRight(ctx, x + w, y, value, ArcanumGuiTheme.TextPrimary, 8, FontWeight.Bold);
    }

    // a filled heart at (cx, cy) with radius r, built from two bezier lobes.
    private static void DrawHeart(Context ctx, double cx, double cy, double r, RGBA color)
    {
        ctx.NewPath();
        // Path starts at the bottom tip 0.9r below centre. Two cubic curves mirror each other and
        // meet at the cleft 0.45r above centre.
        ctx.MoveTo(cx, cy + r * 0.9);
        ctx.CurveTo(cx - r * 1.4, cy - r * 0.1, cx - r * 0.7, cy - r * 1.2, cx, cy - r * 0.45);
        ctx.CurveTo(cx + r * 0.7, cy - r * 1.2, cx + r * 1.4, cy - r * 0.1, cx, cy + r * 0.9);
        ctx.ClosePath();
        color.Apply(ctx);
        ctx.Fill();
    }

    /// <summary>
    /// Selects the given font, then returns the text unchanged if it fits. Otherwise it drops one
    /// trailing character at a time until the prefix plus "..." fits. If no prefix fits, it returns
    /// "..." alone even when that is wider than maxWidth. The measured face stays selected for the
    /// caller.
    /// </summary>
    private static string TruncateToWidth(Context ctx, string text, double maxWidth, double size,
        FontWeight weight = FontWeight.Normal)
    {
        ctx.SelectFontFace("sans-serif", FontSlant.Normal, weight);
        ctx.SetFontSize(GuiElement.scaled(size));
        if (ctx.TextExtents(text).Width <= maxWidth) return text;
        int len = text.Length;
        while (len > 0 && ctx.TextExtents(text[..len] + "...").Width > maxWidth) len--;
        return len <= 0 ? "..." : text[..len] + "...";
    }

    private static bool SkinUnlocked(PetPlayerState state, string species, string skin)
    {
        // The "default" skin is always unlocked. Beyond the unique case, the species needs an
        // entry whose UnlockedSkins lists the skin; a missing entry or null list counts as locked,
        // and a null catalog skips the unique check.
        if (skin == "default") return true;
        PetCatalog catalog = PetCatalog.Instance;
        // Every skin of a unique species counts as unlocked.
        if (catalog?.IsUnique(species) == true) return true;
        return state.Pets.TryGetValue(species, out var e) && e.UnlockedSkins != null && e.UnlockedSkins.Contains(skin);
    }

    // Falls back to the species' default skin if none is selected yet.
    private static string SelectedSkin(PetCatalog catalog, PetPlayerState state, string species)
    {
        // An empty string in Selected is treated the same as no entry.
        if (state.Selected.TryGetValue(species, out var sk) && !string.IsNullOrEmpty(sk)) return sk;
        return catalog.DefaultSkin(species);
    }

    /// <summary>
    /// Optional hook drawn after the tile grid. It receives the context, left x, top y, width,
    /// packet, GUI, own-view flag, clip top and clip height, and returns the height it used, which
    /// counts toward the scrollable content.
    /// </summary>
    public static System.Func<Context, double, double, double, object, VsQuest.Gui.PlayerProfile.PlayerProfileGui, bool, double, double, double> ExtraSection;

    public static void DrawContent(Context ctx, double x, double y, double w, double h, object packetObj, object guiObj)
    {
        // Regions from the previous frame are dropped first so clicks only reach what is drawn
        // now.
        regions.Clear();
        originX = x;
        originY = y;
        var packet = packetObj as VsQuest.Gui.PlayerProfile.PlayerProfilePacket;
        var gui = guiObj as VsQuest.Gui.PlayerProfile.PlayerProfileGui;
        openGui = gui;
        ICoreClientAPI capi = PetsProfileTab.Capi;
        // The GUI's own flag wins. Without a GUI, the packet's IsOwnProfile decides, and a missing
        // packet counts as another player's page.
        bool ownView = gui != null ? !gui.IsViewingOtherProfile : (packet?.IsOwnProfile ?? false);
        // Produces keys such as "self:Name" or "other:Name"; switching between own and other views
        // of the same name still resets the scroll.
        string viewUid = (ownView ? "self:" : "other:") + packet?.PlayerName;
        if (viewUid != lastViewedUid) { lastViewedUid = viewUid; scrollOffset = 0; }

        PetCatalog catalog = PetCatalog.Instance;
        PetPlayerState state;
        if (ownView && capi != null)
        {
            // Own page reads the local player's stored state, resolving species ids through the
            // catalog. It is round-tripped through ToJson and FromJson with the current total
            // hours and the configured happiness decay rate, so it follows the same FromJson path
            // as other players' pages.
            state = PetStateStore.FromJson(PetStateStore.ToJson(
                PetStateStore.Read(capi.World.Player, s => catalog?.ResolveSpeciesId(s)),
                capi.World.Calendar.TotalHours, ZenvoNix.Config.Pets.HappinessDecayPerHour));
        }
        else
        {
            // A missing packet or custom-data map leaves cd as "". A missing "pets" key sets it to
            // null through TryGetValue, which the ?? "" covers.
            string cd = "";
            packet?.CustomData?.TryGetValue("pets", out cd);
            state = PetStateStore.FromJson(cd ?? "");
        }

        // Layout metrics in scaled pixels; the tile height plus gap also sets the wheel step.
        double pad = GuiElement.scaled(14);
        double previewH = GuiElement.scaled(108);
        double skinBarH = GuiElement.scaled(22);
        double tileH = GuiElement.scaled(100);
        double gapPx = GuiElement.scaled(8);
        int cols = 3;
        // Three equal columns share the width left after two paddings and two gaps; for example
        // 400 wide with pad 14 and gap 8 gives (400 - 28 - 16) / 3 ≈ 118.7 per tile.
        double tileW = (w - pad * 2 - gapPx * (cols - 1)) / cols;
        wheelStepPx = tileH + gapPx;

        // Everything until Restore is clipped to the body rectangle; the empty-catalog branch
        // restores before returning.
        ctx.Save();
        ctx.Rectangle(x, y, w, h);
        ctx.Clip();
        // Running content cursor. Starting it scrollOffset above the top shifts every section when
        // the page scrolls.
        double cy = y + pad - scrollOffset;

        if (catalog == null || catalog.All.Count == 0)
        {
            DrawText(ctx, x + pad, cy, L("pets-empty"), ArcanumGuiTheme.TextMuted, 11, FontWeight.Normal, FontSlant.Normal);
            ctx.Restore();
            return;
        }

        // An empty Active string counts as no pet equipped.
        string active = string.IsNullOrEmpty(state.Active) ? null : state.Active;
        string activeSkin = active != null ? SelectedSkin(catalog, state, active) : "";
        // The card and swatch strip need a definition as well as a species; without one, the card
        // shows the empty-slot look.
        PetDefinition activeDef = active != null ? catalog.VariantDef(active, activeSkin) : null;

        // Clip top and height are passed along so the card can withhold its buttons when it is not
        // fully on screen.
        DrawEquipmentPanel(ctx, x + pad, cy, w - pad * 2, previewH, active, activeDef, activeSkin, state, ownView, gui, capi,
            y, h);
        cy += previewH + GuiElement.scaled(6);

        // The swatch strip appears only with an active pet that has a definition; otherwise only
        // an 8 px gap is left.
        if (active != null && activeDef != null)
        {
            DrawSkinSwatches(ctx, x + pad, cy, w - pad * 2, skinBarH, active, activeDef, activeSkin,
                ownView, gui, capi, catalog, state, y, h);
            cy += skinBarH + GuiElement.scaled(8);
        }
        else cy += GuiElement.scaled(8);
        // Species with any unique definition stay hidden until unlocked. Unlocked species sort
        // first, then species having a unique or legend definition; LINQ ordering is stable, so
        // ties keep catalog order.
        var roster = catalog.BySpecies().Where(g =>
                !g.Any(d => d.Unique) || state.Unlocked.Contains(g.Key))
            .OrderByDescending(g => state.Unlocked.Contains(g.Key))
            .ThenByDescending(g => g.Any(d => d.Unique || d.Legend)).ToList();
        int unlockedCount = roster.Count(g => state.Unlocked.Contains(g.Key));
        // Hidden unique species are left out of both numbers, so the header counts only species
        // shown in the grid.
        string header = Lang.Get("zenvonix:pets-collection", unlockedCount, roster.Count);
        DrawText(ctx, x + pad, cy + GuiElement.scaled(10), header, ArcanumGuiTheme.TextSecondary, 12,
            FontWeight.Bold, FontSlant.Normal);
        cy += GuiElement.scaled(22);
        for (int i = 0; i < roster.Count; i++)
        {
            // Tiles are placed row-major; index 4 lands at column 1, row 1.
            int col = i % cols, row = i / cols;
            double tx = x + pad + col * (tileW + gapPx);
            double ty = cy + row * (tileH + gapPx);
            DrawSpeciesTile(ctx, tx, ty, tileW, tileH, roster[i], state, ownView, gui, catalog, y, h);
        }
        // Ceiling counts a partial last row; 7 species make 3 rows.
        int rows = (int)Math.Ceiling(roster.Count / (double)cols);
        cy += rows * (tileH + gapPx);
        if (ExtraSection != null)
            cy += GuiElement.scaled(6) + ExtraSection(ctx, x + pad, cy + GuiElement.scaled(6), w - pad * 2, packetObj, gui, ownView, y, h);
        ctx.Restore();

        // Derive the painted height and refresh the scroll ceiling.
        double totalH = cy - (y + pad - scrollOffset);
        // Example: content 900 tall, pad 14, body 600 gives maxScroll 314. The clamp pulls the
        // offset back when the content has become shorter since the last frame.
        maxScroll = Math.Max(0, totalH + pad - h);
        scrollOffset = Math.Clamp(scrollOffset, 0, maxScroll);
        if (maxScroll > 0)
        {
            double barW = GuiElement.scaled(5);
            // Drawn after Restore, outside the clip, on the right edge and inset 2 px top and
            // bottom. The content length passed is h + maxScroll and the viewport is h.
            VsQuest.Gui.PlayerProfile.PlayerProfileDrawing.DrawVerticalScrollbar(ctx, x + w - barW,
                y + GuiElement.scaled(2), barW, h - GuiElement.scaled(4),
                scrollOffset, h + maxScroll, h, altStyle: false);
        }
    }

    /// <summary>Wheel over the Pets body scrolls the page by one tile row per step.</summary>
    public static void OnMouseWheel(float delta, object packetObj, object guiObj)
    {
        // Nothing scrolls when the content already fits.
        if (maxScroll <= 0) return;
        // Delta is subtracted, so a positive delta scrolls toward the top; delta 1 with a 108 px
        // step at offset 200 gives 92.
        scrollOffset = Math.Clamp(scrollOffset - delta * wheelStepPx, 0, maxScroll);
        (guiObj as VsQuest.Gui.PlayerProfile.PlayerProfileGui)?.RequestContentRedraw();
    }

    /// <summary>
    /// Top card: the active pet's portrait, name, happiness, friendship, stats
    /// and diet; on the own page also the unequip and rename buttons.
    /// </summary>
    private static void DrawEquipmentPanel(Context ctx, double x, double y, double w, double h,
        string species, PetDefinition def, string skin,
        PetPlayerState state, bool own, VsQuest.Gui.PlayerProfile.PlayerProfileGui gui, ICoreClientAPI capi,
        double clipY, double clipH)
    {
        // Card border is accented only when there is a pet definition to show.
        VsQuest.Gui.PlayerProfile.PlayerProfileDrawing.DrawCardBackground(ctx, x, y, w, h,
            GuiElement.scaled(6), ArcanumGuiTheme.SurfaceCard, ArcanumGuiTheme.BorderSubtle,
            borderAccent: def != null, altStyle: false);

        double artS = GuiElement.scaled(76);
        double artX = x + GuiElement.scaled(10);
        // Portrait square is 76 px, inset 10 px from the left edge and centred vertically in the
        // card.
        double artY = y + (h - artS) / 2;
        double artCx = artX + artS / 2;
        double artCy = artY + artS / 2;

        if (species != null && def != null)
        {
            VsQuest.Gui.PlayerProfile.PlayerProfileDrawing.DrawCardBackground(ctx, artX, artY, artS, artS,
                GuiElement.scaled(5), ArcanumGuiTheme.SurfaceDeepest, ArcanumGuiTheme.Accent,
                borderAccent: true, altStyle: false);
            // If no portrait can be drawn, the first letter of the species name is shown in an
            // emblem; an empty name gives "?".
            if (!PetIcons.TryDrawPortrait(ctx, species, skin, artCx, artCy, artS * 0.4, 1.0))
            {
                string emblem = SpeciesName(species).Length > 0
                    ? SpeciesName(species)[..1].ToUpperInvariant() : "?";
                DrawEmblem(ctx, artCx, artCy, artS * 0.32, emblem, muted: false);
            }
        }
        else
        {
            // empty slot: dashed outline with a faint paw
            ArcanumGuiTheme.BorderDefault.Apply(ctx);
            ctx.LineWidth = GuiElement.scaled(1.2);
            ctx.SetDash([GuiElement.scaled(4), GuiElement.scaled(3)], 0);
            RoundedRect(ctx, artX, artY, artS, artS, GuiElement.scaled(5));
            ctx.Stroke();
            ctx.SetDash([], 0);
            DrawIcon(ctx, artCx, artCy, artS * 0.45, ArcanumGuiTheme.TextMuted.WithAlpha(0.5));
        }

        double rightX = artX + artS + GuiElement.scaled(14);
        // Text column spans from 14 px right of the portrait to 10 px before the card's right
        // edge.
        double rightW = w - (rightX - x) - GuiElement.scaled(10);
        if (species == null || def == null)
        {
            DrawText(ctx, rightX, artCy + GuiElement.scaled(4), TruncateToWidth(ctx, L("pets-no-pet"), rightW, 11),
                ArcanumGuiTheme.TextMuted, 10);
        }
        else
        {
            state.Pets.TryGetValue(species, out PetEntry entry);
            // A custom pet name takes precedence over the localized species name.
            string name = !string.IsNullOrEmpty(entry?.Name) ? entry.Name : SpeciesName(species);
            DrawText(ctx, rightX, y + GuiElement.scaled(18), TruncateToWidth(ctx, name, rightW, 13, FontWeight.Bold),
                ArcanumGuiTheme.TextPrimary, 13, FontWeight.Bold, FontSlant.Normal);
            DrawText(ctx, rightX, y + GuiElement.scaled(33),
                TruncateToWidth(ctx, SpeciesName(species) + " - " + SkinName(skin), rightW, 9,
                    FontWeight.Normal), ArcanumGuiTheme.TextMuted, 9, FontWeight.Normal, FontSlant.Normal);

            double barW = rightW * 0.58;
            float happiness = entry != null ? entry.Happiness : 0f;
            // Happiness of 60 or more uses the complete color, 25 or more the accent, and anything
            // lower the failed color; 40 gives the accent.
            RGBA happyColor = happiness >= 60f ? ArcanumGuiTheme.StatusComplete
                : happiness >= 25f ? ArcanumGuiTheme.Accent : ArcanumGuiTheme.StatusFailed;
            double happyY = y + GuiElement.scaled(47);
            DrawHeart(ctx, rightX + GuiElement.scaled(4), happyY - GuiElement.scaled(3.5), GuiElement.scaled(4), happyColor);
            DrawText(ctx, rightX + GuiElement.scaled(11), happyY, L("pets-happiness"), ArcanumGuiTheme.TextSecondary, 8.5,
                FontWeight.Bold, FontSlant.Normal);
            // F0 rounds to a whole percent, so 72.6 shows as "73%". The bar below fills to
            // happiness / 100.
            DrawTextRight(ctx, rightX + barW, happyY, $"{happiness:F0}%", happyColor, 8.5, FontWeight.Bold);
            VsQuest.Gui.PlayerProfile.PlayerProfileDrawing.DrawProgressBar(ctx, rightX, happyY + GuiElement.scaled(4), barW,
                GuiElement.scaled(6), GuiElement.scaled(3), happiness / 100.0, happyColor, ArcanumGuiTheme.SurfaceDeepest, "");

            bool unique = PetCatalog.Instance?.IsUnique(species) ?? false;
            // Unique species show a gold star, label and hint on the row where friendship stars
            // would go, and the friendship loop below runs zero times for them.
            if (unique)
            {
                double uniqueY = y + GuiElement.scaled(69);
                DrawStar(ctx, rightX + GuiElement.scaled(4.5), uniqueY, GuiElement.scaled(4.5), true, UniqueGold);
                DrawText(ctx, rightX + GuiElement.scaled(13), uniqueY + GuiElement.scaled(3.5), L("pets-unique"), UniqueGold, 8.5,
                    FontWeight.Bold, FontSlant.Normal);
                DrawText(ctx, rightX, uniqueY + GuiElement.scaled(15), L("pets-unique-hint"), ArcanumGuiTheme.TextMuted, 7.5,
                    FontWeight.Normal, FontSlant.Normal);
            }

            int[] thresholds = ZenvoNix.Config.Pets.FriendshipThresholds;
            int friendship = entry != null ? entry.Friendship : 0;
            int level = PetFriendship.Level(friendship, thresholds);
            int maxLevel = PetFriendship.MaxLevel(thresholds);
            double starY = y + GuiElement.scaled(69);
            double starR = GuiElement.scaled(4.5);
            // Stars are spaced 2.5 radii apart, so with r 4.5 their centres sit at 4.5, 15.75 and
            // 27 px from rightX. The first level stars are filled, and the level label follows the
            // last star.
            for (int i = 0; i < (unique ? 0 : maxLevel); i++)
                DrawStar(ctx, rightX + starR + i * starR * 2.5, starY, starR, i < level,
                    i < level ? ArcanumGuiTheme.Accent : ArcanumGuiTheme.TextMuted.WithAlpha(0.6));
            if (!unique)
                DrawText(ctx, rightX + starR * 2.5 * maxLevel + GuiElement.scaled(3), starY + GuiElement.scaled(3.5),
                    Lang.Get("zenvonix:pets-level", level), ArcanumGuiTheme.TextSecondary, 8.5,
                    FontWeight.Bold, FontSlant.Normal);
            long nextThreshold = PetFriendship.NextThreshold(level, thresholds);
            // A next threshold of long.MaxValue is treated as none, so the XP text and progress
            // bar are hidden.
            if (!unique && nextThreshold != long.MaxValue)
            {
                DrawTextRight(ctx, rightX + barW, starY + GuiElement.scaled(3.5),
                    Lang.Get("zenvonix:pets-friendship-xp", friendship, nextThreshold),
                    ArcanumGuiTheme.TextMuted, 7.5, FontWeight.Normal);
                VsQuest.Gui.PlayerProfile.PlayerProfileDrawing.DrawProgressBar(ctx, rightX, starY + GuiElement.scaled(8), barW,
                    GuiElement.scaled(4), GuiElement.scaled(2), PetFriendship.Progress(friendship, thresholds),
                    ArcanumGuiTheme.Accent.WithAlpha(0.85), ArcanumGuiTheme.SurfaceDeepest, "");
            }

            // Stats take the right 36% of the text column, starting at 64%, beyond the 58%-wide
            // bars on the left.
            double statX = rightX + rightW * 0.64;
            double statW = rightW * 0.36;
            double minutes = entry != null ? entry.MinutesTogether : 0;
            // 135 minutes gives the hours-minutes form with 2 and 15; 45 minutes gives the
            // minutes-only form with 45.
            string together = minutes >= 60
                ? Lang.Get("zenvonix:pets-together-hm", (int)(minutes / 60), (int)(minutes % 60))
                : Lang.Get("zenvonix:pets-together-m", (int)minutes);
            DrawStatLine(ctx, statX, y + GuiElement.scaled(47), statW, L("pets-fed"), (entry != null ? entry.Fed : 0).ToString());
            DrawStatLine(ctx, statX, y + GuiElement.scaled(59), statW, L("pets-petted"), (entry != null ? entry.Petted : 0).ToString());
            DrawStatLine(ctx, statX, y + GuiElement.scaled(71), statW, L("pets-together"), together);

            // Falls back to the tab's client API when none was passed in.
            ICoreClientAPI dietApi = capi ?? PetsProfileTab.Capi;
            string diet = PetDiet.ShortLine(dietApi, def);
            // An empty diet line draws nothing and registers no tooltip.
            if (diet.Length > 0)
            {
                // leave room for the buttons on the own page
                double dietW = rightW - (own ? GuiElement.scaled(124) : 0);
                double dietY = y + GuiElement.scaled(95);
                string prefix = L("pets-food-short") + " ";
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(GuiElement.scaled(8.5));
                // XAdvance of the prefix, trailing space included and measured in the same bold
                // 8.5 pt face, places the diet text just after it.
                double prefixW = ctx.TextExtents(prefix).XAdvance;
                DrawText(ctx, rightX, dietY, prefix, ArcanumGuiTheme.TextSecondary, 8.5, FontWeight.Bold, FontSlant.Normal);
                DrawText(ctx, rightX + prefixW, dietY, TruncateToWidth(ctx, diet, dietW - prefixW, 8.5, FontWeight.Normal),
                    ArcanumGuiTheme.TextMuted, 8.5, FontWeight.Normal, FontSlant.Normal);
                // Tooltip area covers the diet line, from 10 px above its baseline, 13 px tall,
                // across the available width.
                gui?.AddCustomTooltipBounds(rightX, dietY - GuiElement.scaled(10), dietW, GuiElement.scaled(13),
                    PetDiet.Tooltip(dietApi, def));
            }
        }

        // Only a card lying wholly inside the clip counts as visible. A partly scrolled-out card
        // gets no button hover or click region, so clicks in the hidden area cannot fire.
        bool visible = y >= clipY && y + h <= clipY + clipH;
        // Buttons need a species but not a definition.
        if (own && species != null && visible)
        {
            double btnH = GuiElement.scaled(16);
            double btnY = y + h - btnH - GuiElement.scaled(8);
            double unequipW = GuiElement.scaled(56);
            double unequipX = x + w - GuiElement.scaled(10) - unequipW;
            VsQuest.Gui.PlayerProfile.PlayerProfileDrawing.DrawPillButton(ctx, unequipX, btnY, unequipW, btnH,
                L("pets-unequip"), Hover(unequipX, btnY, unequipW, btnH), false, ArcanumGuiTheme.StatusFailed);
            AddRegion(unequipX, btnY, unequipW, btnH, () =>
            {
                // Unequipping sends an empty species id, then asks the GUI to recompose.
                PetNetwork.ClientInstance?.SendEquip("");
                gui?.RequestRecompose();
            });

            double renameW = GuiElement.scaled(48);
            double renameX = unequipX - GuiElement.scaled(6) - renameW;
            VsQuest.Gui.PlayerProfile.PlayerProfileDrawing.DrawPillButton(ctx, renameX, btnY, renameW, btnH,
                L("pets-rename"), Hover(renameX, btnY, renameW, btnH), false, ArcanumGuiTheme.BorderDefault);
            // Species and current name are copied when the card is drawn; the click uses these
            // values, and a missing entry or null name gives "".
            string sp = species;
            string curName = state.Pets.TryGetValue(sp, out var named) ? named.Name ?? "" : "";
            AddRegion(renameX, btnY, renameW, btnH, () =>
            {
                // API is resolved when the click happens; without one the click is logged and
                // ignored.
                ICoreClientAPI api = capi ?? PetsProfileTab.Capi;
                if (api == null)
                {
                    VsQuest.QuestLog.Warning("system/errors", "[Pets] Rename click ignored - client api unavailable");
                    return;
                }
                // Dialog opens on the main thread. The check inside the queued task keeps a second
                // rename dialog from opening while one is loaded.
                api.Event.EnqueueMainThreadTask(() =>
                {
                    if (api.Gui.LoadedGuis.Any(g => g is GuiDialogPetRename)) return;
                    new GuiDialogPetRename(api, sp, curName, null, "pets-rename-title").TryOpen();
                }, "zenvonix-petrename-open");
            });
        }
    }


    private static RGBA SwatchColor(ICoreClientAPI capi, PetCatalog catalog,
        string species, string skin)
    {
        // Cache per species and then per skin, never cleared. Colors come first from a configured
        // hex, then from the averaged texture, then the muted text color. Fallbacks are cached
        // too, so a failed texture lookup is not retried.
        if (!skinSwatchColors.TryGetValue(species, out var perSkin))
            skinSwatchColors[species] = perSkin = new Dictionary<string, RGBA>();

        if (perSkin.TryGetValue(skin, out var cached)) return cached;

        RGBA computed = TryConfiguredSwatchColor(catalog, species, skin)
                     ?? TryResolveSwatchColor(capi, catalog, species, skin)
                     ?? ArcanumGuiTheme.TextMuted;
        perSkin[skin] = computed;
        return computed;
    }

    // a definition's optional "#RRGGBB" entry overrides the sampled texture color.
    private static RGBA? TryConfiguredSwatchColor(PetCatalog catalog, string species, string skin)
    {
        // The first definition that has a well-formed hex entry for the skin wins. If parsing
        // fails, the method returns null at once without checking later definitions, and texture
        // sampling is used instead.
        foreach (var def in catalog.SpeciesDefs(species))
        {
            if (def.VariantColors.TryGetValue(skin, out string hex) && hex.Length == 7 && hex[0] == '#')
            {
                try
                {
                    int v = Convert.ToInt32(hex[1..], 16);
                    // "#FF8000" parses to 0xFF8000 and becomes red 255, green 128, blue 0.
                    return RGBA.From((v >> 16) & 255, (v >> 8) & 255, v & 255, 1.0);
                }
                catch { return null; }
            }
        }
        return null;
    }

    private static RGBA? TryResolveSwatchColor(ICoreClientAPI capi, PetCatalog catalog,
        string species, string skin)
    {
        try
        {
            // Any missing API, entity code, entity type, texture or asset gives null, and any
            // exception is also caught as null.
            if (capi == null) return null;
            AssetLocation entityCode = catalog.EntityCodeFor(species, skin);
            if (entityCode == null) return null;
            AssetLocation texBase = capi.World.GetEntityType(entityCode)?.Client?.FirstTexture?.Base;
            if (texBase == null) return null;

            IAsset asset = capi.Assets.TryGet(
                texBase.Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png"), loadAsset: true);
            if (asset == null) return null;

            using var bmp = asset.ToBitmap(capi);
            int[] px = bmp.Pixels;
            long rS = 0, gS = 0, bS = 0, count = 0;
            for (int i = 0; i < px.Length; i++)
            {
                int c = px[i];
                int a = (c >> 24) & 0xff;
                // Pixels are read as ARGB; pixels with alpha at or below 128 are left out of the
                // average.
                if (a <= 128) continue;
                rS += (c >> 16) & 0xff;
                gS += (c >> 8) & 0xff;
                bS += c & 0xff;
                count++;
            }
            // A texture with no opaque pixels gives null rather than dividing by zero.
            if (count == 0) return null;
            return RGBA.From((int)(rS / count), (int)(gS / count), (int)(bS / count), 1.0);
        }
        catch { return null; }
    }

    // Strip under the card: one row of variant swatches (locked ones darkened on
    // the own page) followed by the active skin's name. Only unlocked, non-active
    // swatches on the own page are registered as click targets.
    private static void DrawSkinSwatches(Context ctx, double x, double y, double w, double h,
        string species, PetDefinition def, string activeSkin,
        bool own, VsQuest.Gui.PlayerProfile.PlayerProfileGui gui, ICoreClientAPI capi, PetCatalog catalog,
        PetPlayerState state, double clipY, double clipH)
    {
        // Falls back to the definition's single Variant when the Variants list is empty.
        string[] variants = def.Variants.Length > 0 ? def.Variants : [def.Variant];
        double swatch = GuiElement.scaled(12);
        double gap = GuiElement.scaled(4);
        double startY = y + (h - swatch) / 2;
        bool visible = y >= clipY && y + h <= clipY + clipH;
        double cx = x;
        foreach (string skin in variants)
        {
            // Swatches that would pass the right edge are dropped, and the strip does not wrap.
            if (cx + swatch > x + w) break;
            bool isActive = skin == activeSkin;
            bool pending = PetRevealStore.IsPending(species, skin);
            // On another player's page every swatch shows as unlocked. A skin with a pending
            // reveal shows as locked on both pages.
            bool unlocked = (!own || SkinUnlocked(state, species, skin)) && !pending;
            RGBA tint = SwatchColor(capi, catalog, species, skin);

            if (isActive)
            {
                RGBA halo = ArcanumGuiTheme.AccentSoft;
                halo = halo.WithAlpha(0.3);
                halo.Apply(ctx);
                RoundedRect(ctx, cx - GuiElement.scaled(2), startY - GuiElement.scaled(2),
                    swatch + GuiElement.scaled(4), swatch + GuiElement.scaled(4), GuiElement.scaled(3));
                ctx.Fill();
            }

            if (unlocked)
            {
                tint.Apply(ctx);
                RoundedRect(ctx, cx, startY, swatch, swatch, GuiElement.scaled(2));
                ctx.Fill();
            }
            else
            {
                // locked: the swatch color at half brightness
                RGBA locked = new(tint.R * 0.5, tint.G * 0.5, tint.B * 0.5, 1.0);
                locked.Apply(ctx);
                RoundedRect(ctx, cx, startY, swatch, swatch, GuiElement.scaled(2));
                ctx.Fill();
            }

            // Short-circuiting means Hover, and its bounds registration, runs only for swatches
            // that can be clicked: own page, fully visible, unlocked and not active.
            bool hover = own && visible && (unlocked && !isActive) && Hover(cx, startY, swatch, swatch);
            if (isActive)
            {
                RGBA ring = ArcanumGuiTheme.Accent;
                ring.Apply(ctx);
                ctx.LineWidth = GuiElement.scaled(2);
            }
            else if (hover)
            {
                RGBA ring = ArcanumGuiTheme.Accent;
                ring = ring.WithAlpha(0.7);
                ring.Apply(ctx);
                ctx.LineWidth = GuiElement.scaled(2);
            }
            else
            {
                RGBA ring = ArcanumGuiTheme.BorderSubtle;
                ring.Apply(ctx);
                ctx.LineWidth = 1;
            }
            RoundedRect(ctx, cx, startY, swatch, swatch, GuiElement.scaled(2));
            ctx.Stroke();

            if (own && visible)
            {
                // Species and skin are captured per swatch for the click callback, which sends the
                // skin choice and recomposes the GUI.
                string sp = species, sk = skin;
                if (unlocked && !isActive)
                {
                    AddRegion(cx, startY, swatch, swatch, () =>
                    {
                        PetNetwork.ClientInstance?.SendSkin(sp, sk);
                        gui?.RequestRecompose();
                    });
                }
            }

            cx += swatch + gap;
        }

        // skin name after the swatches, trimmed to the remaining width
        double labelStart = cx + GuiElement.scaled(6);
        if (labelStart < x + w)
        {
            DrawText(ctx, labelStart, startY + swatch - GuiElement.scaled(3),
                TruncateToWidth(ctx, SkinName(activeSkin), (x + w) - labelStart, 8),
                ArcanumGuiTheme.TextMuted, 8, FontWeight.Normal, FontSlant.Normal);
        }
    }

    public static void OnMouseDown(double localX, double localY, object packetObj, object guiObj)
    {
        // incoming localX/localY are relative to this body's top-left; regions
        // are stored in absolute coordinates.
        double ax = localX + originX;
        double ay = localY + originY;
        foreach (HitRegion region in regions)
        {
            // Edges count as inside. The first matching region in draw order runs and the scan
            // stops, so a click fires at most one action.
            if (ax >= region.X && ax <= region.X + region.W && ay >= region.Y && ay <= region.Y + region.H)
            {
                region.Action?.Invoke();
                return;
            }
        }
    }
}
