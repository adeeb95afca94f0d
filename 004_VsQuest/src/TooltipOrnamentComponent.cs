/*
 * Adds a custom VTML tag that draws a horizontal ornament line in rich-text tooltips: a single
 * bar, or a centered label flanked by two glyphs and a bar on each side. Register installs a
 * converter that reads the tag's kind, color and text attributes and builds a component, and Vtml
 * emits matching markup. CalcBounds stores a full-width line rectangle that ComposeElements then
 * draws into, so bounds must be computed first. The mod system registers the tag on the client
 * only.
 */
using System;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VsQuest
{
    /// <summary>
    /// Glyph + rules drawn into text tooltips. Wire format:
    /// <c>&lt;alorn kind="up" color="#6ec49a" text="Cost"/&gt;</c>
    /// kind: up | down | sep. text (optional): drawn between two glyphs &amp; rules.
    /// </summary>
    public class TooltipOrnamentComponent : RichTextComponentBase
    {
        public const string Tag = "alorn";

        private readonly string kind;
        private readonly string text;
        private readonly double[] color;
        private readonly CairoFont font;

        /// <summary>Register during ModSystem.StartClientSide.</summary>
        public static void Register()
        {
            VtmlUtil.TagConverters[Tag] = (api, token, fontStack, _) =>
            {
                token.Attributes.TryGetValue("kind", out string kind);
                token.Attributes.TryGetValue("color", out string hex);
                token.Attributes.TryGetValue("text", out string txt);
                // A missing kind falls back to sep and missing text to empty; the font is read
                // from the top of the stack without popping it.
                return new TooltipOrnamentComponent(api, kind ?? "sep", txt ?? "", hex, fontStack.Peek());
            };
        }

        /// <summary>VTML fragment for one ornament.</summary>
        public static string Vtml(string kind, string color, string text = "") =>
            $"<{Tag} kind=\"{kind}\" color=\"{color}\" text=\"{(text ?? "").Replace("\"", "'").Replace("<", "").Replace(">", "")}\"></{Tag}>";

        public TooltipOrnamentComponent(ICoreClientAPI api, string kind, string text, string hex, CairoFont baseFont) : base(api)
        {
            this.kind = kind;
            this.text = text;
            // Color falls back from the parsed attribute to the inherited font color, then to
            // light grey.
            this.color = ParseHex(hex) ?? baseFont.Color ?? new double[] { 0.8, 0.8, 0.8, 1d };
            // The font is cloned so recoloring it leaves the caller's font unchanged.
            this.font = baseFont.Clone();
            font.Color = color;
        }

        private static double[] ParseHex(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return null;
            // Malformed hex yields null instead of throwing, so the constructor's fallback
            // applies.
            try { return ColorUtil.Hex2Doubles(hex); } catch { return null; }
        }

        public override EnumCalcBoundsResult CalcBounds(TextFlowPath[] flowPath, double currentLineHeight, double offsetX, double lineY, out double nextOffsetX)
        {
            // Width comes from the first flow path, or a scaled 300 when there is none.
            double avail = flowPath != null && flowPath.Length > 0 ? flowPath[0].X2 - flowPath[0].X1 : GuiElement.scaled(300);
            double h = text.Length > 0 ? font.GetFontExtents().Height : GuiElement.scaled(12);
            // When content already sits on this line, the ornament drops below it by the current
            // line height.
            double y = lineY + (offsetX > 0 ? currentLineHeight : 0d);
            BoundsPerLine = new[] { new LineRectangled(0, y, Math.Max(10, avail - 2), h) };
            nextOffsetX = 0;
            // Returning Nextline with a zero offset makes the following content start on a fresh
            // line.
            return EnumCalcBoundsResult.Nextline;
        }

        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            LineRectangled b = BoundsPerLine[0];
            // Rounding then adding 0.5 keeps the center line on the pixel grid.
            double cy = Math.Round(b.Y + b.Height / 2) + 0.5;
            double r = GuiElement.scaled(5), gap = GuiElement.scaled(6);

            if (kind == "sep" || text.Length == 0)
            {
                Bar(ctx, b.X, b.X + b.Width, cy, 0.55);
                return;
            }

            font.SetupContext(ctx);
            TextExtents te = ctx.TextExtents(text);
            int glyphs = 2;
            // Unscaled, r = 5 gives 2 × 10 + 2 = 22 for the glyph pair.
            double glyphW = glyphs * (r * 2) + (glyphs - 1) * GuiElement.scaled(2);
            // With gap 6 and a 50-wide label: 50 + 2 × (6 + 22 + 6) = 118. x0 centers this,
            // clamped to the left edge when it overflows.
            double total = te.XAdvance + 2 * (gap + glyphW + gap);
            double x0 = b.X + Math.Max(0, (b.Width - total) / 2);
            Bar(ctx, b.X, x0 - gap * 0.5, cy, 0.9);

            double x = x0 + gap;
            for (int i = 0; i < glyphs; i++) { Glyph(ctx, x + r, cy, r); x += r * 2 + GuiElement.scaled(2); }
            double tx = x0 + gap + glyphW + gap;
            // Glyph changed the source color, so the font setup is reapplied before drawing the
            // label.
            font.SetupContext(ctx);
            var fe = font.GetFontExtents();
            ctx.MoveTo(tx, b.Y + fe.Ascent);
            ctx.ShowText(text);
            x = tx + te.XAdvance + gap;
            for (int i = 0; i < glyphs; i++) { Glyph(ctx, x + r, cy, r); x += r * 2 + GuiElement.scaled(2); }
            Bar(ctx, x + gap * 0.5, b.X + b.Width, cy, 0.9);
        }

        private void Bar(Context ctx, double x1, double x2, double y, double alpha)
        {
            // Bars under 2 units are skipped, as when the label fills the width.
            if (x2 - x1 < 2) return;
            // Separators use a thin 1-unit bar; label rows use 2.5, never below 1 pixel.
            double th = GuiElement.scaled(kind == "sep" ? 1 : 2.5);
            ctx.SetSourceRGBA(color[0], color[1], color[2], color[3] * alpha);
            ctx.Rectangle(x1, Math.Round(y - th / 2), x2 - x1, Math.Max(1, Math.Round(th)));
            ctx.Fill();
        }

        private void Glyph(Context ctx, double cx, double cy, double r)
        {
            ctx.SetSourceRGBA(color[0], color[1], color[2], color[3]);
            ctx.NewPath();
            switch (kind)
            {
                case "up": ctx.MoveTo(cx, cy - r); ctx.LineTo(cx + r, cy + r * 0.8); ctx.LineTo(cx - r, cy + r * 0.8); break;
                case "down": ctx.MoveTo(cx, cy + r); ctx.LineTo(cx + r, cy - r * 0.8); ctx.LineTo(cx - r, cy - r * 0.8); break;
                // Any other kind draws a diamond 0.75 r wide.
                default: ctx.MoveTo(cx, cy - r); ctx.LineTo(cx + r * 0.75, cy); ctx.LineTo(cx, cy + r); ctx.LineTo(cx - r * 0.75, cy); break;
            }
            ctx.ClosePath();
            ctx.Fill();
        }

        public override void RenderInteractiveElements(float deltaTime, double renderX, double renderY, double renderZ) { }
    }

    /// <summary>Client-side registration hook.</summary>
    public class TooltipOrnamentSystem : ModSystem
    {
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;
        public override void StartClientSide(ICoreClientAPI api) => TooltipOrnamentComponent.Register();
    }
}
