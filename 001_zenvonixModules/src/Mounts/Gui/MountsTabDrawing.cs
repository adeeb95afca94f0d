/*
 * Draws the Mounts section of a player profile with Cairo: a heading that counts owned mounts, an
 * active-slot panel, and a three-column grid of mount tiles. The mount state comes from the local
 * player's own store on their own tab, or from the "mounts" JSON in the profile packet when
 * viewing someone else. DrawSection stores the profile GUI in a static field, which OnStateChanged
 * and every click handler later use to request a recompose. Clicks are not handled here directly:
 * Click registers hit regions through PetsTabDrawing, and each region plays a sound and triggers a
 * recompose after its action runs.
 */
using System;
using System.Linq;
using System.Text.Json;
using Cairo;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using VsQuest.Gui.PlayerProfile;
using zenvonix.Modules.Mounts.Data;
using zenvonix.Modules.Mounts.Entity;
using zenvonix.Modules.Mounts.Network;
using zenvonix.Modules.Pets.Gui;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace zenvonix.Modules.Mounts.Gui;

/// <summary>Profile Mounts tab drawing.</summary>
public static partial class MountsTabDrawing
{
    /// <summary>
    /// Overwritten on every DrawSection call, so it always points at the most recently drawn
    /// profile; it stays null until the first draw, and the null-conditional calls below then do
    /// nothing.
    /// </summary>
    private static PlayerProfileGui? openGui;

    public static ICoreClientAPI? Capi { get; set; }

    /// <summary>
    /// Every localisation key is looked up under the "zenvonix:" domain, so callers pass the bare
    /// key.
    /// </summary>
    private static string L(string key, params object[] args) => Lang.Get("zenvonix:" + key, args);

    public static void OnStateChanged() => openGui?.RequestRecompose();

    public static string PortraitAsset(string id, string skin)
        => $"zenvonix:textures/gui/mountportraits/{id}-{skin}.webp";

    /// <summary>
    /// Only the own tab with a live client player reads the local store. Everything else parses the
    /// packet's custom data. If CustomData is null, json keeps its initial value; if the key is
    /// missing, TryGetValue sets json to null. FromJson can therefore receive either value.
    /// </summary>
    private static MountPlayerState StateFor(object? packetObj, bool own)
    {
        if (own && Capi?.World?.Player is not null) return MountStateStore.Read(Capi.World.Player);
        string json = "";
        (packetObj as PlayerProfilePacket)?.CustomData?.TryGetValue("mounts", out json);
        return MountStateStore.FromJson(json);
    }

    // ---------- Icons ----------

    public static void DrawIcon(Context ctx, double cx, double cy, double size, object? color)
    {
        // The colour is applied only when it is an RGBA; for any other value, the context's
        // current source is used.
        if (color is ArcanumLib.Gui.Theme.RGBA c) c.Apply(ctx);
        double r = size * 0.38;
        ctx.LineWidth = size * 0.16;
        ctx.LineCap = LineCap.Round;
        ctx.NewPath();
        // The arc runs from 0.82π to 2.18π, a 1.36π sweep. With Cairo's y-down angles, this leaves
        // the gap centred at the bottom (0.5π).
        ctx.Arc(cx, cy - size * 0.02, r, Math.PI * 0.82, Math.PI * 2.18);
        ctx.Stroke();
    }

    /// Chariot glyph (platform, 2 horses, driver) in one color with no shading.
    public static void DrawRadialIcon(Context ctx, double cx, double cy, double size,
        bool dismiss = false)
    {
        // Glyph coordinates are written in a 52-unit design space around the centre. For example,
        // size 26 gives u = 0.5, so Cx(8.5) is cx + 4.25.
        double u = size / 52.0;
        double Cx(double v) => cx + v * u;
        double Cy(double v) => cy + v * u;

        if (dismiss)
        {
            // Same chariot, punched clean so the cross reads and the token sky shows through
            double ccx = Cx(8.5), ccy = Cy(9.5), pr = 5.2 * u;
            // The caller's source is kept so the dimmed chariot and the badge strokes both use the
            // same colour.
            Pattern shape = ctx.GetSource();
            // The chariot is drawn into a group so the Clear operator can punch a hole through it
            // alone, without erasing what is already on the target.
            ctx.PushGroup();
            ctx.SetSource(shape);
            DrawRadialIcon(ctx, cx, cy, size);
            ctx.Operator = Operator.Clear;
            // The cleared disc is 1.6 units wider than the badge ring, which leaves a transparent
            // margin around it.
            ctx.NewPath(); ctx.Arc(ccx, ccy, pr + 1.6 * u, 0, Math.PI * 2); ctx.Fill();
            ctx.Operator = Operator.Over;
            ctx.PopGroupToSource();
            // The punched chariot is composited at 45% opacity; the ring and cross drawn
            // afterwards are at full strength.
            ctx.PaintWithAlpha(0.45);
            ctx.SetSource(shape);
            ctx.LineCap = LineCap.Round;
            ctx.LineWidth = 2.2 * u;
            double rr = pr * 0.62;
            ctx.NewPath(); ctx.Arc(ccx, ccy, pr, 0, Math.PI * 2); ctx.Stroke();
            ctx.NewPath(); ctx.MoveTo(ccx - rr, ccy - rr); ctx.LineTo(ccx + rr, ccy + rr);
            ctx.MoveTo(ccx + rr, ccy - rr); ctx.LineTo(ccx - rr, ccy + rr); ctx.Stroke();
            // The pattern returned by GetSource is disposed only after its last use in SetSource.
            shape.Dispose();
            return;
        }

        // Save/Restore keeps the caps, joins and line widths set below from leaking into the
        // caller's context.
        ctx.Save();
        ctx.LineCap = LineCap.Round; ctx.LineJoin = LineJoin.Round;
        // platform
        ctx.NewPath();
        // The ellipse is a unit circle under a non-uniform scale, built inside its own
        // Save/Restore so the scale does not distort later strokes.
        ctx.Save(); ctx.Translate(Cx(0), Cy(3)); ctx.Scale(5.2 * u, 7.5 * u); ctx.Arc(0, 0, 1, 0, Math.PI * 2); ctx.Restore();
        ctx.Fill();
        double[][] wheel = { new[] { 0, 10.5, 2.6 }, new[] { 0.6, 13.6, 2.3 }, new[] { 2.4, 15.6, 2.1 }, new[] { 5, 15.4, 2.0 }, new[] { 7.0, 13.2, 1.9 } };
        foreach (var s in wheel) { ctx.NewPath(); ctx.Arc(Cx(s[0]), Cy(s[1]), s[2] * u, 0, Math.PI * 2); ctx.Fill(); }
        ctx.NewPath();
        ctx.MoveTo(Cx(8.6), Cy(12.4)); ctx.LineTo(Cx(8.0), Cy(9.0)); ctx.LineTo(Cx(6.2), Cy(11.6)); ctx.ClosePath();
        ctx.Fill();
        // tails + manes
        ctx.LineWidth = 1.7 * u;
        // Four stroke pairs are drawn, each mirrored on both sides by s = -1 and s = 1. The offset
        // a steps by 2.6 units and the skew b by 1.6 units per pair.
        for (int i = 0; i < 4; i++)
        {
            double a = -0.5 + i * 2.6, b = -1.6 + i * 1.6;
            foreach (int s in new[] { -1, 1 })
            {
                ctx.NewPath(); ctx.MoveTo(Cx(s * 4), Cy(a)); ctx.LineTo(Cx(s * 8.6), Cy(a - 1.6 + b * 0.3)); ctx.LineTo(Cx(s * 10.6), Cy(a + 1.4 + b)); ctx.Stroke();
            }
        }
        // horses + driver
        foreach (int s in new[] { -1, 1 })
        {
            ctx.LineWidth = 2.4 * u;
            ctx.NewPath(); ctx.MoveTo(Cx(s * 2.6), Cy(-3.5)); ctx.LineTo(Cx(s * 7), Cy(-7)); ctx.LineTo(Cx(s * 6.8), Cy(-10)); ctx.Stroke();
            ctx.NewPath(); ctx.Save(); ctx.Translate(Cx(s * 6.6), Cy(-12)); ctx.Scale(2.6 * u, 3.2 * u); ctx.Arc(0, 0, 1, 0, Math.PI * 2); ctx.Restore(); ctx.Fill();
            ctx.LineWidth = 1.6 * u;
            ctx.NewPath(); ctx.MoveTo(Cx(s * 5.4), Cy(-14)); ctx.LineTo(Cx(s * 4.4), Cy(-17)); ctx.Stroke();
            ctx.NewPath(); ctx.MoveTo(Cx(s * 7.6), Cy(-14.4)); ctx.LineTo(Cx(s * 8.0), Cy(-17.2)); ctx.Stroke();
        }
        ctx.Restore();
    }

    // ---------- Drawing helpers ----------

    private static void Text(Context ctx, double x, double y, string text, RGBA color, double size, FontWeight weight = FontWeight.Normal)
    {
        ctx.SelectFontFace("sans-serif", FontSlant.Normal, weight);
        ctx.SetFontSize(GuiElement.scaled(size));
        color.Apply(ctx);
        ctx.MoveTo(x, y);
        ctx.ShowText(text);
    }
    private static double TextW(Context ctx, string text, double size, FontWeight weight = FontWeight.Normal)
    {
        ctx.SelectFontFace("sans-serif", FontSlant.Normal, weight);
        ctx.SetFontSize(GuiElement.scaled(size));
        return ctx.TextExtents(text).Width;
    }
    /// <summary>
    /// Characters are dropped one at a time until the prefix plus "..." fits within maxW. If not
    /// even one character fits, "..." alone is returned.
    /// </summary>
    private static string Trunc(Context ctx, string text, double maxW, double size, FontWeight weight = FontWeight.Normal)
    {
        if (TextW(ctx, text, size, weight) <= maxW) return text;
        int len = text.Length;
        while (len > 0 && TextW(ctx, text.Substring(0, len) + "...", size, weight) > maxW) len--;
        return (len <= 0 ? "..." : text.Substring(0, len) + "...");
    }
    private static void RoundedRect(Context ctx, double x, double y, double w, double h, double r)
    {
        ctx.NewPath();
        ctx.Arc(x + w - r, y + r, r, -Math.PI / 2, 0);
        ctx.Arc(x + w - r, y + h - r, r, 0, Math.PI / 2);
        ctx.Arc(x + r, y + h - r, r, Math.PI / 2, Math.PI);
        ctx.Arc(x + r, y + r, r, Math.PI, Math.PI * 1.5);
        ctx.ClosePath();
    }
    private static RGBA Hex(string? hex, RGBA fallback)
    {
        // Only the "#RRGGBB" form is accepted. For example, "#FF8000" yields red 1.0, green
        // 128/255 ≈ 0.502 and blue 0. Any other length, a missing '#', or a parse exception
        // returns the fallback.
        if (string.IsNullOrEmpty(hex) || hex!.Length != 7 || hex[0] != '#') return fallback;
        try
        {
            int v = Convert.ToInt32(hex.Substring(1), 16);
            return new RGBA(((v >> 16) & 0xFF) / 255.0, ((v >> 8) & 0xFF) / 255.0, (v & 0xFF) / 255.0, 1);
        }
        catch { return fallback; }
    }
    private static readonly RGBA UniqueViolet = new(0.69, 0.36, 1.0, 1.0);

    /// <summary>
    /// This checks the loaded entities for a living one whose mount behaviour names this player's
    /// UID as owner. Without a player, the UID is an empty string, so it then matches entities
    /// whose owner UID is also empty.
    /// </summary>
    private static bool Summoned(ICoreClientAPI capi)
    {
        string me = capi.World.Player?.PlayerUID ?? "";
        return capi.World.LoadedEntities.Values.Any(e => e.Alive && e.GetBehavior<EntityBehaviorCyterexMount>()?.OwnerUid == me);
    }

    // ---------- Clicks ----------

    private static void Click(double x, double y, double w, double h, Action action)
        => PetsTabDrawing.AddRegion(x, y, w, h, () => { action(); Capi?.Gui.PlaySound("menubutton_press"); openGui?.RequestRecompose(); });

    private static void Button(Context ctx, double x, double y, double w, double h, string label, bool primary, Action action)
    {
        // The hover test runs before drawing so the pill can be highlighted in the same pass;
        // primary buttons get the accent border.
        bool hover = PetsTabDrawing.HoverAt(x, y, w, h);
        PlayerProfileDrawing.DrawPillButton(ctx, x, y, w, h, label, hover, false,
            primary ? ArcanumGuiTheme.Accent : ArcanumGuiTheme.BorderDefault);
        Click(x, y, w, h, action);
    }

    private static void DrawLock(Context ctx, double cx, double cy, double size, RGBA color)
    {
        double w = size * 0.7, bodyH = size * 0.55, top = cy - bodyH * 0.1, arcR = w * 0.42;
        color.Apply(ctx);
        ctx.LineWidth = GuiElement.scaled(1.6);
        ctx.NewPath();
        // The shackle is the upper half-circle, from π to 2π in y-down coordinates, and is
        // stroked. The rounded body below it is filled.
        ctx.Arc(cx, top - arcR * 0.15, arcR, Math.PI, Math.PI * 2);
        ctx.Stroke();
        RoundedRect(ctx, cx - w / 2, top, w, bodyH, GuiElement.scaled(2.0));
        ctx.Fill();
    }

    private static void Portrait(Context ctx, string id, string skin, double cx, double cy, double r, bool locked)
    {
        if (!locked)
        {
            ImageIconCache.TryDrawIcon(ctx, PortraitAsset(id, skin), cx, cy, r, new RGBA(1, 1, 1, 1), IconFit.Contain, false);
            return;
        }
        // A locked portrait is rendered into a group and painted at 30% alpha, so the whole image
        // dims uniformly.
        ctx.PushGroup();
        ImageIconCache.TryDrawIcon(ctx, PortraitAsset(id, skin), cx, cy, r, new RGBA(1, 1, 1, 1), IconFit.Contain, false);
        ctx.PopGroupToSource();
        ctx.PaintWithAlpha(0.30);
    }

    // ---------- Section ----------

    /// Returns the section HEIGHT. Own tab = live, other player's tab = layout-only (no actions).
    public static double DrawSection(Context ctx, double x, double y, double w,
        object? packetObj, PlayerProfileGui gui, bool own, double clipY, double clipH)
    {
        openGui = gui;
        MountCatalog cat = MountCatalog.Instance;
        // A missing or empty catalog returns height 0, and nothing is drawn.
        if (cat is null || cat.All.Count == 0) return 0;
        // Because of the OrderByDescending on a boolean, owned mounts (true) sort before unowned
        // ones. The ThenBy then orders each group by SortOrder.
        MountPlayerState state = StateFor(packetObj, own);

        // Owned mounts first, then catalog order
        var all = cat.All
            .OrderByDescending(d => state.Mounts.ContainsKey(d.MountId))
            .ThenBy(d => d.SortOrder)
            .ToList();

        double cy = y;
        int owned = 0;
        foreach (var d in all) if (state.Mounts.ContainsKey(d.MountId)) owned++;
        Text(ctx, x, cy + GuiElement.scaled(10), L("mounts-collection", owned, all.Count), ArcanumGuiTheme.TextSecondary, 12, FontWeight.Bold);
        cy += GuiElement.scaled(22);

        // Active slot + return button
        MountDefinition? active = state.Owns(state.Active) ? cat.Get(state.Active) : null;
        double slotH = GuiElement.scaled(108);
        DrawSlotPanel(ctx, x, cy, w, slotH, active, active != null ? state.Mounts[active.MountId] : null, own, clipY, clipH);
        cy += slotH + GuiElement.scaled(10);

        // Cards, 3 per row
        int cols = 3;
        double gap = GuiElement.scaled(8), tileH = GuiElement.scaled(100);
        // With three columns, the two gaps are subtracted first. For example, w = 300 and gap = 8
        // give tileW = (300 − 16) / 3 ≈ 94.67.
        double tileW = (w - gap * (cols - 1)) / cols;
        for (int i = 0; i < all.Count; i++)
        {
            int col = i % cols, row = i / cols;
            double tx = x + col * (tileW + gap), ty = cy + row * (tileH + gap);
            var def = all[i];
            state.Mounts.TryGetValue(def.MountId, out var entry);
            DrawTile(ctx, tx, ty, tileW, tileH, def, entry, state.Active == def.MountId, own, clipY, clipH);
        }
        // The row count rounds up, so seven mounts take ceil(7/3) = 3 rows. The trailing gap after
        // the last row is included in the returned height.
        cy += (int)Math.Ceiling(all.Count / (double)cols) * (tileH + gap);
        return cy - y;
    }

    private static void DrawTile(Context ctx, double x, double y, double w, double h,
        MountDefinition def, MountEntry? entry, bool isActive, bool own, double clipY, double clipH)
    {
        string id = def.MountId;
        bool owned = entry != null;
        // A tile counts as visible when its vertical centre lies inside the clip band; partly
        // visible tiles whose centre is outside get no click region.
        bool onScreen = y + h / 2 >= clipY && y + h / 2 <= clipY + clipH;
        // Clicks are offered only on the own tab, for owned mounts that are not already active and
        // are visible; hover highlighting follows the same rule.
        bool actionable = own && owned && !isActive && onScreen;
        bool hover = actionable && PetsTabDrawing.HoverAt(x, y, w, h);

        RGBA accent = isActive ? ArcanumGuiTheme.Accent : (hover ? ArcanumGuiTheme.Accent.WithAlpha(0.55) : ArcanumGuiTheme.BorderSubtle);
        PlayerProfileDrawing.DrawCardBackground(ctx, x, y, w, h, GuiElement.scaled(4.0),
            owned ? ArcanumGuiTheme.SurfaceCard : ArcanumGuiTheme.SurfaceCard.WithAlpha(0.35), accent, isActive || hover);

        double cx = x + w / 2, pr = GuiElement.scaled(28);
        double py = y + GuiElement.scaled(34);
        // Owned tiles show the player's chosen skin; unowned tiles show the catalog default skin,
        // dimmed, plus a lock.
        Portrait(ctx, id, owned ? entry!.Skin : def.DefaultSkin, cx, py, pr, !owned);
        if (!owned) DrawLock(ctx, x + w - GuiElement.scaled(16), y + GuiElement.scaled(14), GuiElement.scaled(10), ArcanumGuiTheme.TextMuted);

        if (isActive)
        {
            double cs = GuiElement.scaled(14);
            double ccx = x + w - cs - GuiElement.scaled(4), ccy = y + GuiElement.scaled(4);
            ArcanumGuiTheme.Accent.Apply(ctx);
            ctx.NewPath(); ctx.Arc(ccx + cs / 2, ccy + cs / 2, cs / 2, 0, Math.PI * 2); ctx.Fill();
            ArcanumGuiTheme.SurfaceDeepest.Apply(ctx);
            ctx.LineWidth = GuiElement.scaled(2.0);
            // The check mark is drawn with the dark surface colour over the accent disc, using
            // proportions of the badge size.
            ctx.MoveTo(ccx + cs * 0.28, ccy + cs * 0.52); ctx.LineTo(ccx + cs * 0.44, ccy + cs * 0.68); ctx.LineTo(ccx + cs * 0.74, ccy + cs * 0.34); ctx.Stroke();
        }

        string name = Trunc(ctx, L("mount-name-" + id), w - GuiElement.scaled(10), 10, FontWeight.Bold);
        Text(ctx, cx - TextW(ctx, name, 10, FontWeight.Bold) / 2, y + GuiElement.scaled(70), name,
            owned ? ArcanumGuiTheme.TextPrimary : ArcanumGuiTheme.TextMuted, 10, FontWeight.Bold);
        // The denominator leaves out unique skins the player does not own. For example, five
        // catalog skins with one unowned unique skin give "owned / 4".
        string sub = owned
            ? L("mounts-skins-count", entry!.Skins.Count, def.Skins.Count(s => !def.IsUniqueSkin(s) || entry.Skins.Contains(s)))
            : L("mount-howto-short-" + id);
        sub = Trunc(ctx, sub, w - GuiElement.scaled(10), 7.5);
        Text(ctx, cx - TextW(ctx, sub, 7.5) / 2, y + h - GuiElement.scaled(9), sub, ArcanumGuiTheme.TextMuted, 7.5);

        // Equipping is sent through the client network instance and does nothing if that instance
        // is null; the redraw is triggered by Click, not by the equip call.
        if (actionable) Click(x, y, w, h, () => MountNetwork.ClientInstance?.Equip(id));
    }
}
