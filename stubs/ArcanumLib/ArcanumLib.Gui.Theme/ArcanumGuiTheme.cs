// Stand-in of ArcanumLib's type ArcanumLib.Gui.Theme.ArcanumGuiTheme: the library's theme: dialog bounds, palette and
// Cairo drawing helpers.
using System;
using Cairo;
using Vintagestory.API.Client;

namespace ArcanumLib.Gui.Theme
{
    public static class ArcanumGuiTheme
    {
        public static GuiThemePalette Palette { get; set; } = new GuiThemePalette();

        /// <summary>Bounds of a settings-size dialog (600 x 640, padded by 10).</summary>
        public static ElementBounds ArcanumConfigDialogBounds() => ElementBounds.Fixed(0, 0, 600, 640).WithFixedPadding(10);
        /// <summary>Background bounds of a config dialog: fills its parent, padded.</summary>
        public static ElementBounds ArcanumConfigBackgroundBounds() => ElementBounds.Fill.WithFixedPadding(10);

        // Theme colours: those the palette holds follow it, the rest are the library's fixed tones.
        public static RGBA Accent => Palette.Accent;
        public static RGBA AccentBright => Palette.AccentBright;
        public static RGBA AccentSoft => Palette.AccentSoft;
        public static RGBA TextPrimary => Palette.TextPrimary;
        public static RGBA TextSecondary => Palette.TextSecondary;
        public static RGBA TextMuted => RGBA.From(140, 128, 108);
        public static RGBA SurfaceDeepest => Palette.SurfaceDeepest;
        public static RGBA SurfaceBase => Palette.SurfaceBase;
        public static RGBA SurfaceElevated => new RGBA(0.18, 0.14, 0.11, 0.96);
        public static RGBA SurfaceCard => new RGBA(0.21, 0.16, 0.12, 0.95);
        public static RGBA SurfaceCardHover => new RGBA(0.26, 0.2, 0.15, 0.95);
        public static RGBA BorderSubtle => new RGBA(0.45, 0.36, 0.24, 0.5);
        public static RGBA BorderDefault => new RGBA(0.55, 0.44, 0.28, 0.8);
        public static RGBA BorderStrong => new RGBA(0.7, 0.56, 0.34, 1);
        public static RGBA BorderSilver => RGBA.From(170, 170, 178);
        public static RGBA BorderSilverBright => RGBA.From(215, 215, 224);
        public static RGBA StatusActive => RGBA.From(214, 178, 92);
        public static RGBA StatusComplete => RGBA.From(159, 203, 110);
        public static RGBA StatusFailed => RGBA.From(205, 102, 92);
        public static RGBA StatusLocked => RGBA.From(110, 104, 96);
        public static RGBA StatusAvailable => RGBA.From(214, 178, 98);
        public static RGBA TextDisabled => RGBA.From(110, 102, 90);
        public static RGBA BorderShadow => new RGBA(0, 0, 0, 0.6);
        public static RGBA SurfaceCardActive => new RGBA(0.3, 0.23, 0.16, 0.97);
        public static RGBA AccentDim => Palette.Accent.WithAlpha(0.35);
        public static RGBA Highlight => RGBA.From(232, 220, 196);

        /// <summary>Card with a vertical gradient from top to bottom colour and a border.</summary>
        public static void DrawCardBackground(Context ctx, double x, double y, double w, double h, double r, RGBA top, RGBA bottom, RGBA border, double lineWidth)
            => ArcanumLib.Gui.Primitives.CairoPrimitives.DrawCardBackground(ctx, x, y, w, h, r, top, bottom, border, lineWidth);

        /// <summary>As the other form, then a second border (when its width is above 0) just inside the first.</summary>
        public static void DrawCardBackground(Context ctx, double x, double y, double w, double h, double r, RGBA fill, RGBA gradientFill, RGBA stroke, double strokeW, RGBA innerStroke = default, double innerStrokeW = 0)
        {
            DrawCardBackground(ctx, x, y, w, h, r, fill, gradientFill, stroke, strokeW);
            if (innerStrokeW > 0)
                StrokeRoundedRect(ctx, x + strokeW + innerStrokeW / 2, y + strokeW + innerStrokeW / 2, w - 2 * strokeW - innerStrokeW, h - 2 * strokeW - innerStrokeW, Math.Max(0, r - strokeW), innerStroke, innerStrokeW);
        }

        public static void FillRoundedRectHorizontalGradient(Context ctx, double x, double y, double w, double h, double r, RGBA left, RGBA right)
        {
            RoundedRectPath(ctx, x, y, w, h, r);
            using (var grad = new LinearGradient(x, y, x + w, y))
            {
                grad.AddColorStop(0, new Color(left.R, left.G, left.B, left.A));
                grad.AddColorStop(1, new Color(right.R, right.G, right.B, right.A));
                ctx.SetSource(grad);
                ctx.Fill();
            }
        }

        public static void FillRoundedRectVerticalGradient(Context ctx, double x, double y, double w, double h, double r, RGBA top, RGBA bottom)
        {
            RoundedRectPath(ctx, x, y, w, h, r);
            using (var grad = new LinearGradient(x, y, x, y + h))
            {
                grad.AddColorStop(0, new Color(top.R, top.G, top.B, top.A));
                grad.AddColorStop(1, new Color(bottom.R, bottom.G, bottom.B, bottom.A));
                ctx.SetSource(grad);
                ctx.Fill();
            }
        }

        /// <summary>A dark shadow around a rectangle: rings out to spread, fading from maxAlpha.</summary>
        public static void DrawSoftShadow(Context ctx, double x, double y, double w, double h, double radius, double spread, double maxAlpha)
        {
            const int steps = 6;
            for (int i = 1; i <= steps; i++)
            {
                double d = spread * i / steps;
                StrokeRoundedRect(ctx, x - d, y - d, w + 2 * d, h + 2 * d, radius + d, new RGBA(0, 0, 0, maxAlpha * (1 - (i - 1) / (double)steps)), spread / steps + 0.5);
            }
        }

        /// <summary>A thin light line along the inside of a rounded rectangle.</summary>
        public static void DrawInnerHighlight(Context ctx, double x, double y, double w, double h, double radius, double alpha = 0.08)
            => StrokeRoundedRect(ctx, x + 1, y + 1, w - 2, h - 2, Math.Max(0, radius - 1), new RGBA(1, 1, 1, alpha), 1);

        public static void RoundedRectPath(Context ctx, double x, double y, double w, double h, double r)
        {
            r = Math.Max(0, Math.Min(r, Math.Min(w, h) / 2));
            ctx.NewPath();
            ctx.Arc(x + w - r, y + r, r, -Math.PI / 2, 0);
            ctx.Arc(x + w - r, y + h - r, r, 0, Math.PI / 2);
            ctx.Arc(x + r, y + h - r, r, Math.PI / 2, Math.PI);
            ctx.Arc(x + r, y + r, r, Math.PI, 3 * Math.PI / 2);
            ctx.ClosePath();
        }

        public static void FillRoundedRect(Context ctx, double x, double y, double w, double h, double r, RGBA color)
        {
            RoundedRectPath(ctx, x, y, w, h, r);
            color.Apply(ctx);
            ctx.Fill();
        }

        public static void FillCircle(Context ctx, double cx, double cy, double r, RGBA color)
        {
            ctx.NewPath();
            ctx.Arc(cx, cy, r, 0, 2 * System.Math.PI);
            color.Apply(ctx);
            ctx.Fill();
        }

        public static void StrokeCircle(Context ctx, double cx, double cy, double r, RGBA color, double lineWidth)
        {
            ctx.NewPath();
            ctx.Arc(cx, cy, r, 0, 2 * System.Math.PI);
            color.Apply(ctx);
            ctx.LineWidth = lineWidth;
            ctx.Stroke();
        }

        /// <summary>L-shaped brackets of the given arm length in the four corners of a rectangle.</summary>
        public static void DrawCornerOrnament(Context ctx, double x, double y, double w, double h, double size, RGBA color)
        {
            color.Apply(ctx);
            ctx.LineWidth = 1.5;
            foreach (var (cx, cy, dx, dy) in new[] { (x, y, 1, 1), (x + w, y, -1, 1), (x, y + h, 1, -1), (x + w, y + h, -1, -1) })
            {
                ctx.MoveTo(cx + dx * size, cy);
                ctx.LineTo(cx, cy);
                ctx.LineTo(cx, cy + dy * size);
                ctx.Stroke();
            }
        }

        /// <summary>A thin horizontal rule with a small diamond at its middle.</summary>
        public static void DrawSilverDivider(Context ctx, double x, double y, double width, RGBA color)
        {
            color.Apply(ctx);
            ctx.LineWidth = 1;
            ctx.MoveTo(x, y + 0.5);
            ctx.LineTo(x + width, y + 0.5);
            ctx.Stroke();
            double mid = x + width / 2;
            ctx.MoveTo(mid, y - 3);
            ctx.LineTo(mid + 3, y + 0.5);
            ctx.LineTo(mid, y + 4);
            ctx.LineTo(mid - 3, y + 0.5);
            ctx.ClosePath();
            ctx.Fill();
        }

        /// <summary>A round rivet head with a light spot on its upper left.</summary>
        public static void DrawRivet(Context ctx, double x, double y, double size, RGBA color)
        {
            FillCircle(ctx, x, y, size, color);
            FillCircle(ctx, x - size * 0.3, y - size * 0.3, size * 0.35, new RGBA(1, 1, 1, 0.35));
        }

        /// <summary>A rounded card filling the element's drawn bounds: fill, then border.</summary>
        public static void DrawCardBounds(Context ctx, ElementBounds b, RGBA fill, RGBA border, double lineWidth)
        {
            double r = GuiElement.scaled(8.0);
            FillRoundedRect(ctx, b.drawX, b.drawY, b.OuterWidth, b.OuterHeight, r, fill);
            StrokeRoundedRect(ctx, b.drawX + lineWidth / 2, b.drawY + lineWidth / 2, b.OuterWidth - lineWidth, b.OuterHeight - lineWidth, r, border, lineWidth);
        }

        public static void StrokeRoundedRect(Context ctx, double x, double y, double w, double h, double r, RGBA color, double lineWidth)
        {
            RoundedRectPath(ctx, x, y, w, h, r);
            color.Apply(ctx);
            ctx.LineWidth = lineWidth;
            ctx.Stroke();
        }

        /// <summary>A soft glow around a rectangle: rings growing out to glowSize, fading out.</summary>
        public static void DrawGlow(Context ctx, double x, double y, double w, double h, double glowSize, double radius, RGBA color)
        {
            const int steps = 6;
            for (int i = 1; i <= steps; i++)
            {
                double d = glowSize * i / steps;
                StrokeRoundedRect(ctx, x - d, y - d, w + 2 * d, h + 2 * d, radius + d, color.WithAlpha(color.A * (1 - (i - 1) / (double)steps)), glowSize / steps + 0.5);
            }
        }
    }
}
