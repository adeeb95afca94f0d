using System;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace zenvonix.Modules.Teleporter;

public partial class GuiElementEmberGauge
{
    /// <summary>
    /// Draws the gauge for the current frame: a half-ring dial with an ember needle that sways
    /// with time, its glow, and the caption below, then uploads it into the element's texture.
    /// </summary>
    private void RegenerateTexture()
    {
        int width = Math.Max(1, (int)Bounds.OuterWidth);
        int height = Math.Max(1, (int)Bounds.OuterHeight);
        using var surface = new ImageSurface(Format.Argb32, width, height);
        using var ctx = new Context(surface);

        double captionHeight = scaled(18);
        double cx = width / 2.0;
        double cy = height - captionHeight - scaled(4);
        double r = Math.Max(1, Math.Min(width / 2.0, cy) - scaled(6));

        // Dial: a half ring from left (π) to right (2π).
        ctx.LineWidth = scaled(6);
        ArcanumGuiTheme.BorderDefault.Apply(ctx);
        ctx.Arc(cx, cy, r, Math.PI, 2 * Math.PI);
        ctx.Stroke();

        // The needle swings over the middle of the dial with a period of about 3 s.
        double t = api.World.ElapsedMilliseconds / 1000.0;
        double angle = Math.PI * 1.5 + Math.Sin(t * 2.1) * 0.6;
        double nx = cx + Math.Cos(angle) * (r - scaled(4));
        double ny = cy + Math.Sin(angle) * (r - scaled(4));

        ctx.LineCap = LineCap.Round;
        ctx.LineWidth = scaled(7);
        EmberGlow.Apply(ctx);
        ctx.MoveTo(cx, cy);
        ctx.LineTo(nx, ny);
        ctx.Stroke();
        ctx.LineWidth = scaled(2.5);
        EmberNeedle.Apply(ctx);
        ctx.MoveTo(cx, cy);
        ctx.LineTo(nx, ny);
        ctx.Stroke();
        ArcanumGuiTheme.FillCircle(ctx, cx, cy, scaled(4), EmberNeedle);

        if (!string.IsNullOrEmpty(caption))
        {
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(scaled(12));
            var extents = ctx.TextExtents(caption);
            ArcanumGuiTheme.TextSecondary.Apply(ctx);
            ctx.MoveTo(cx - extents.Width / 2 - extents.XBearing, height - scaled(4));
            ctx.ShowText(caption);
        }

        api.Gui.LoadOrUpdateCairoTexture(surface, true, ref tex);
    }
}
