using System;
using System.Linq;
using ArcanumLib.Gui.Map;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using LorroTra.Shared;

namespace LorroTra.Client;

/// <summary>
/// The painting of the claims window: claims, plots and keep-away rings on the chunk grid, and the
/// colour legend under the tabs.
/// </summary>
public partial class GuiDialogClaims
{
    /// Claims in view, coloured by the viewer's relation; plots in their own colour.
    void PaintClaims(Context ctx, ChunkGridGeometry g)
    {
        if (view == null) return;
        double cell = g.CellPx;

        // Keep-away rings first, faint, so claims paint over them; the hovered blocker's ring is
        // stronger.
        foreach (var (k, c) in keepAway)
        {
            ctx.SetSourceRGBA(ColForeign.R, ColForeign.G, ColForeign.B, c.Id == hoverBlockerId ? .35 : .12);
            ctx.Rectangle(g.X(ChunkMath.X(k)), g.Y(ChunkMath.Z(k)), cell, cell);
            ctx.Fill();
        }

        foreach (var c in view.Claims)
        {
            RGBA col = c.ParentId != null ? ColPlot : ColorOf(c);
            // Whole chunks are filled; chunks the claim covers only in part get a lighter fill.
            ctx.SetSourceRGBA(col.R, col.G, col.B, .45);
            foreach (long k in c.Chunks) ctx.Rectangle(g.X(ChunkMath.X(k)), g.Y(ChunkMath.Z(k)), cell, cell);
            ctx.Fill();
            ctx.SetSourceRGBA(col.R, col.G, col.B, .2);
            foreach (long k in c.Partial) ctx.Rectangle(g.X(ChunkMath.X(k)), g.Y(ChunkMath.Z(k)), cell, cell);
            ctx.Fill();

            // The active claim, and the one that stopped the last action, get an outline.
            if (c.Id != activeId && c.Id != resultBlockerId) continue;
            var edge = c.Id == resultBlockerId ? ColForeign : ColLimit;
            ctx.SetSourceRGBA(edge.R, edge.G, edge.B, .9);
            ctx.LineWidth = GuiElement.scaled(2);
            foreach (long k in c.Chunks.Concat(c.Partial))
                ctx.Rectangle(g.X(ChunkMath.X(k)) + 1, g.Y(ChunkMath.Z(k)) + 1, cell - 2, cell - 2);
            ctx.Stroke();
        }
    }

    /// One swatch and name per colour the map uses.
    void DrawLegend(Context ctx, ImageSurface surface, ElementBounds bounds)
    {
        var entries = new (RGBA col, string key)[]
        {
            (ColOwn, "legend-own"), (ColManaged, "legend-managed"), (ColMember, "legend-member"),
            (ColForeign, "legend-foreign"), (ColPlot, "legend-plot"), (ColLimit, "legend-limit"),
        };
        double sw = GuiElement.scaled(12), colW = bounds.InnerWidth / 2, rowH = bounds.InnerHeight / 3;
        ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
        ctx.SetFontSize(GuiElement.scaled(11));
        for (int i = 0; i < entries.Length; i++)
        {
            var (col, key) = entries[i];
            double x = bounds.drawX + i % 2 * colW, y = bounds.drawY + i / 2 * rowH;
            ctx.SetSourceRGBA(col.R, col.G, col.B, .8);
            ctx.Rectangle(x, y + (rowH - sw) / 2, sw, sw);
            ctx.Fill();
            BrassTheme.Palette.TextSecondary.Apply(ctx);
            ctx.MoveTo(x + sw + GuiElement.scaled(6), y + rowH / 2 + GlyphText.Extents(ctx, "Ag").Height / 2);
            GlyphText.Show(ctx, T(key));
        }
    }
}
