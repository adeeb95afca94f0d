/*
 * Fills a faint accent-coloured disc, then a five-pointed star in the given colour on top of it.
 */
using System;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Ui;

[ArcanumLib.Gui.Icons.IconKey("vsquest:star")]
internal sealed class StarIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // The drawing is centred at the given centre, cx, cy.
        double r = sz / 2;
        // r is sz / 2, so sz acts as a diameter here: the disc has radius sz / 2 and the star's
        // points reach 0.3sz and 0.125sz.
        ctx.Arc(cx, cy, r, 0, Math.PI * 2);
        // The disc's alpha is 0.2 times color.A, so a fading colour fades the backdrop too.
        ctx.SetSourceRGBA(ArcanumGuiTheme.Accent.R, ArcanumGuiTheme.Accent.G, ArcanumGuiTheme.Accent.B, 0.2 * color.A);
        ctx.Fill();
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineWidth = 2.5;
        ctx.LineCap = LineCap.Round;
        double ox = cx, outer = r * 0.6, inner = r * 0.25;
        int points = 5;
        for (int i = 0; i < points * 2; i++)
        {
            double rr = i % 2 == 0 ? outer : inner;
            // Starting at +π/2, straight down with y down, puts one outer point at the bottom and
            // none at the top.
            double angle = Math.PI / 2 + i * Math.PI / points;
            double x = ox + Math.Cos(angle) * rr, y = cy + Math.Sin(angle) * rr;
            if (i == 0) ctx.MoveTo(x, y); else ctx.LineTo(x, y);
        }
        ctx.ClosePath();
        ctx.Fill();
    }
}
