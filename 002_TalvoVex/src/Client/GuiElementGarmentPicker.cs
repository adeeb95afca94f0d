using System;
using System.Collections.Generic;
using ArcanumLib.Gui.Dialogs;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace TalvoVex.Client;

/// <summary>
/// The loom's slot-for-slot garment selector — the design's "inventory-style slot-for-slot
/// panel" / "Selected: <name>":
/// a wrapping row of recessed well tiles, each carrying one selectable garment — the
/// well paints the piece name beneath its item and rings itself in brass when it is
/// the current choice. The full catalogue is laid out at once (never a scrollbox).
/// </summary>
public class GuiElementGarmentPicker : GuiElement
{
    /// <summary>Outer well size of one slot-for-slot garment tile, in logical pixels — the
    /// design's r-dim.slot / r-dim.slot-tall well (62 x 72), preview ring centred.</summary>
    public const int TileW = 62;
    public const int TileH = 72;
    public const int Gap = 6;

    private static readonly int HoverTint = ColorUtil.ColorFromRgba(255, 255, 255, 45);

    private readonly List<GarmentChoice> _items;
    private readonly string _selected;
    private readonly Action<string> _onSelect;
    private readonly DummySlot[] _slots;
    private int _hover = -1;

    /// <summary>
    /// Wrap geometry for the slot-for-slot row — mirrors the design's CSS grid: as
    /// many well tiles as the row width holds (the width divided out in tile pitch),
    /// with the set then broken into the fewest near-even rows for that width, so a
    /// narrower loom wraps onto a second row rather than scrolling. The renderer, hit
    /// test and ComposeDialog's bounds sizing must agree, so all three read it here.
    /// </summary>
    public static int PerRow(int count, double width)
    {
        // Column count is how many tile pitches fit once a trailing gap is allowed for. For
        // example, width 200 gives (200 + 6) / 68 = 3 columns, and never fewer than one.
        int cols = Math.Max(1, (int)((width + Gap) / (TileW + Gap)));
        // Fewest rows that column count needs: 5 garments in 3 columns take 2 rows.
        int rows = Math.Max(1, (count + cols - 1) / cols);
        // Spread the set evenly over those rows. 5 garments in 2 rows gives 3 per row (3 + 2), and
        // 4 garments in 2 rows gives 2 + 2 rather than 3 + 1.
        return Math.Max(1, (count + rows - 1) / rows);
    }

    /// <summary>Laid-out height of the slot-for-slot garment row — the dialog sizes the
    /// tiles element from this so the dialog is exactly as tall as its content.</summary>
    public static int HeightFor(int count, double width)
    {
        // Uses the same per-row figure as the renderer and hit test, so the element bounds match
        // what is drawn.
        int perRow = PerRow(count, width);
        int rows = (count + perRow - 1) / perRow;
        // Gaps sit only between rows. For example, 2 rows give 2 * 72 + 6 = 150.
        return Math.Max(0, rows * TileH + (rows - 1) * Gap);
    }

    public GuiElementGarmentPicker(ICoreClientAPI capi, ElementBounds bounds,
        List<GarmentChoice> items, string selected, Action<string> onSelect) : base(capi, bounds)
    {
        _items = items;
        _selected = selected;
        _onSelect = onSelect;
        _slots = new DummySlot[items.Count];
        // One slot per garment, in the same order as _items; hover events and item rendering index
        // both arrays alike.
        for (int i = 0; i < items.Count; i++) _slots[i] = new DummySlot(items[i].Stack);
        // Worked out once from the fixed width at construction; TilePos depends on it for every
        // tile.
        _perRow = PerRow(items.Count, bounds.fixedWidth);
    }

    private readonly int _perRow;

    /// <summary>Local top-left of slot i in the content bounds (rows wrap to _perRow,
    /// each row centred).</summary>
    private (double x, double y) TilePos(int i)
    {
        int row = i / _perRow;
        // The last row may hold fewer tiles than _perRow; only its own count is used for centring.
        int inRow = Math.Min(_perRow, _items.Count - row * _perRow);
        double rowW = inRow * TileW + (inRow - 1) * Gap;
        // Centring uses each row's own width. With 5 garments at 3 per row, the 2-tile second row
        // is centred on its own.
        double x0 = (Bounds.fixedWidth - rowW) / 2.0 + (i % _perRow) * (TileW + Gap);
        // Positions are logical pixels; callers scale them and add the element origin.
        return (x0, row * (TileH + Gap));
    }

    public override void ComposeElements(Context ctx, ImageSurface surface)
    {
        Bounds.CalcWorldBounds();
        var p = ArcanumGuiTheme.Palette;
        double pxs = scaled(1.0);

        var nameFont = CairoFont.WhiteDetailText().WithFontSize(7.5f);
        for (int i = 0; i < _items.Count; i++)
        {
            var (tx, ty) = TilePos(i);
            // The compose pass draws into the background surface, so it offsets by bgDrawX/Y
            // rather than the absolute screen position used when rendering and hit testing.
            double X = Bounds.bgDrawX + scaled(tx);
            double Y = Bounds.bgDrawY + scaled(ty);
            double W = scaled(TileW), H = scaled(TileH);
            // Selection is matched by garment code, so every tile whose code equals the current
            // choice is ringed.
            bool picked = _items[i].Code == _selected;

            BrassTheme.DrawRecessedWell(ctx, X, Y, W, H, p);
            if (picked)
            {
                ArcanumGuiTheme.DrawGlow(ctx, X, Y, W, H, pxs * 6, pxs * 7, p.Accent.WithAlpha(0.35));
                ArcanumGuiTheme.StrokeRoundedRect(ctx, X + pxs, Y + pxs, W - pxs*2, H - pxs*2, pxs*6, p.AccentBright, pxs*2.2);
            }
            // Name strip — a translucent band at the well foot, the readable label over
            // the preview, as the design's prethread-room spot backing.
            ctx.SetSourceRGBA(0, 0, 0, picked ? 0.30 : 0.45);
            ctx.Rectangle(X + pxs*4, Y + H - pxs*17, W - pxs*8, pxs*13);
            ctx.Fill();

            nameFont.SetupContext(ctx);
            var c = picked ? p.AccentBright : p.TextSecondary;
            ctx.SetSourceRGBA(c.R, c.G, c.B, c.A);
            string label = _items[i].Label;
            var te = ctx.TextExtents(label);
            // Subtracting XBearing centres the drawn glyphs themselves rather than the pen origin.
            ctx.MoveTo(X + (W - te.Width) / 2.0 - te.XBearing, Y + H - pxs*7);
            ctx.ShowText(label);
        }
    }

    public override void RenderInteractiveElements(float deltaTime)
    {
        Bounds.CalcWorldBounds();
        for (int i = 0; i < _items.Count; i++)
        {
            var (tx, ty) = TilePos(i);
            double X = Bounds.absX + scaled(tx), Y = Bounds.absY + scaled(ty);
            double W = scaled(TileW), H = scaled(TileH);

            // The hover tint is drawn at depth 50, below the item art at 90, so it shades the well
            // without covering the garment.
            if (i == _hover) api.Render.RenderRectangle((float)X, (float)Y, 50, (float)W, (float)H, HoverTint);

            // The garment standing in its tile — the design's spot_piece, item art
            // sized well inside the well above the name strip.
            var stack = _items[i].Stack;
            var scale = stack.Collectible?.GuiTransform?.ScaleXYZ;
            // Item models carry their own GUI scale; the larger axis is divided out so every
            // garment fills about the same share of the well.
            float gs = Math.Max(scale?.X ?? 1f, scale?.Y ?? 1f);
            // The art is sized to 78% of the tile width.
            double art = W * 0.78;
            // The art is centred in the part of the tile above the 14-pixel name strip.
            api.Render.RenderItemstackToGui(_slots[i],
                X + W / 2.0, Y + (H - scaled(14)) / 2.0, 90,
                (float)(art / Math.Max(0.01f, gs)),
                ColorUtil.WhiteArgb, deltaTime, true, false, true);
        }
    }

    private int IndexAt(int mx, int my)
    {
        // Points outside the element never count as a tile, even if the tile loops below would
        // match.
        if (!Bounds.PointInside(mx, my)) return -1;
        for (int i = 0; i < _items.Count; i++)
        {
            var (tx, ty) = TilePos(i);
            double X = Bounds.absX + scaled(tx), Y = Bounds.absY + scaled(ty);
            if (mx >= X && mx < X + scaled(TileW) && my >= Y && my < Y + scaled(TileH)) return i;
        }
        return -1;
    }

    public override void OnMouseMove(ICoreClientAPI api, MouseEvent args)
    {
        int i = IndexAt(args.X, args.Y);
        // The enter and leave slot events fire only when the hovered tile actually changes, not on
        // every move.
        if (i == _hover) return;
        // The old slot is left before the new one is entered, so only one slot is ever marked as
        // hovered.
        if (_hover >= 0) api.Input.TriggerOnMouseLeaveSlot(_slots[_hover]);
        _hover = i;
        if (i >= 0) api.Input.TriggerOnMouseEnterSlot(_slots[i]);
    }

    public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
    {
        int i = IndexAt(args.X, args.Y);
        if (i < 0) return;
        // Only clicks that land on a tile are consumed; clicks in the gaps fall through.
        args.Handled = true;
        api.Gui.PlaySound("menubutton_press");
        _onSelect(_items[i].Code);
    }

    public override void Dispose()
    {
        // A tile still hovered when the element goes away gets its leave event, so the hover does
        // not stay on a discarded slot.
        if (_hover >= 0) api.Input.TriggerOnMouseLeaveSlot(_slots[_hover]);
        base.Dispose();
    }
}
