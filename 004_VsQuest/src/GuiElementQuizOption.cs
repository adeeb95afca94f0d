/*
 * Draws one clickable quiz answer as a rounded card with a round letter badge and a single line of
 * body text, cut short with "..." when it is too wide. The card is painted into an offscreen Cairo
 * surface and uploaded to a texture. That texture is reused until the hover state or the integer
 * outer size changes. Each frame, RenderInteractiveElements updates the hover flag, redraws if
 * needed, and blits the texture. A mouse-up inside the bounds runs the click handler.
 */
using System;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest
{
    /// <summary>
    /// Composite element for one radio option in a quiz question. Renders a
    /// letter badge plus body text plus subtle card background, and
    /// brightens the card on hover. Clicks dispatch to the supplied handler.
    /// </summary>
    internal class GuiElementQuizOption : GuiElement
    {
        private readonly string letter;
        private readonly string text;
        private readonly Func<bool> onClick;
        private bool hovered;
        /// <summary>
        /// Owned by this element and released in Dispose; a TextureId of zero or less forces a
        /// redraw.
        /// </summary>
        private LoadedTexture cachedTexture;
        /// <summary>
        /// The hover state and size the current texture was drawn for; null means the texture is
        /// stale.
        /// </summary>
        private string cacheKey;

        public GuiElementQuizOption(ICoreClientAPI capi, ElementBounds bounds,
            string letter, string text, Func<bool> onClick) : base(capi, bounds)
        {
            this.letter = letter ?? "?";
            this.text = text ?? "";
            this.onClick = onClick;
            cachedTexture = new LoadedTexture(capi);
        }

        public override void ComposeElements(Context ctxStatic, ImageSurface surfaceStatic)
        {
            // The texture is drawn in the per-frame interactive path so hover
            // changes show at once; redraws are gated behind the cacheKey check.
            RegenerateIfNeeded();
        }

        public override void RenderInteractiveElements(float deltaTime)
        {
            // Nothing is drawn until the bounds belong to a parent.
            if (Bounds?.ParentBounds == null) return;

            bool nextHover = false;
            try { nextHover = Bounds.PointInside(api.Input.MouseX, api.Input.MouseY); }
            catch (Exception ex) { QuestLog.Warning("system/errors", "[QuizGui] non-critical GUI operation failed: {0}", ex); }
            // The texture is rebuilt only when hover actually flips, not on every mouse move.
            if (nextHover != hovered)
            {
                hovered = nextHover;
                cacheKey = null;        // invalidate
            }

            RegenerateIfNeeded();
            api.Render.Render2DLoadedTexture(cachedTexture,
                (float)Bounds.absX, (float)Bounds.absY, 50f);
        }

        public override void OnMouseUpOnElement(ICoreClientAPI api, MouseEvent args)
        {
            // The event is ignored and left unhandled when the release falls outside this option.
            if (!Bounds.PointInside(args.X, args.Y)) return;
            try
            {
                // The press sound plays only when the handler returns true; a null handler or a
                // false result stays silent.
                if (onClick?.Invoke() == true)
                {
                    api.Gui.PlaySound("menubutton_press", false, 1f);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[Ashen] quiz option click handler threw: " + ex);
            }
            // Reached even when the handler throws, so the click is always consumed once it lands
            // inside.
            args.Handled = true;
        }

        private void RegenerateIfNeeded()
        {
            // The width and height are truncated to whole pixels, so sub-pixel resizes reuse the
            // old texture.
            string key = hovered.ToString() + "|" + (int)Bounds.OuterWidth + "|" + (int)Bounds.OuterHeight;
            if (string.Equals(cacheKey, key, StringComparison.Ordinal) && cachedTexture?.TextureId > 0)
            {
                return;
            }
            cacheKey = key;

            // Clamped to at least 1 so the surface is never created with a zero or negative size.
            int w = Math.Max(1, (int)Bounds.OuterWidth);
            int h = Math.Max(1, (int)Bounds.OuterHeight);
            using (ImageSurface surface = new ImageSurface(Format.Argb32, w, h))
            using (Context context = new Context(surface))
            {
                // Clears to fully transparent so the area outside the rounded corners stays
                // see-through.
                context.SetSourceRGBA(0, 0, 0, 0);
                context.Paint();

                double radius = scaled(8);

                // 1. Card background.
                RGBA fill = hovered ? ArcanumGuiTheme.SurfaceCardHover : ArcanumGuiTheme.SurfaceCard;
                ArcanumGuiTheme.FillRoundedRect(context, 0, 0, w, h, radius, fill);

                // 2. Card border.
                RGBA stroke = hovered
                    ? ArcanumGuiTheme.Accent.WithAlpha(0.85)
                    : ArcanumGuiTheme.BorderSilver.WithAlpha(0.45);
                // The half-pixel inset with the size reduced by 1 keeps a one-pixel stroke inside
                // the surface.
                ArcanumGuiTheme.StrokeRoundedRect(
                    context, 0.5, 0.5, w - 1, h - 1, radius, stroke, scaled(1));

                // 2b. Subtle inner highlight - reads as embossed glass / "card".
                ArcanumGuiTheme.StrokeRoundedRect(
                    context,
                    scaled(2),
                    scaled(2),
                    w - scaled(4),
                    h - scaled(4),
                    Math.Max(1, radius - scaled(2)),
                    ArcanumGuiTheme.BorderSilver.WithAlpha(hovered ? 0.6 : 0.35),
                    scaled(1));

                // 3. Letter badge circle.
                double badgeRadius = h / 2d - scaled(10);
                // Example with scaled returning its input and h = 60: badgeRadius = 30 - 10 = 20,
                // so the centre sits at (40, 30).
                double badgeCx = scaled(20) + badgeRadius;
                double badgeCy = h / 2d;
                RGBA initialFill = hovered ? ArcanumGuiTheme.Accent.WithAlpha(0.55) : ArcanumGuiTheme.AccentDim;
                ArcanumGuiTheme.FillCircle(context, badgeCx, badgeCy, badgeRadius, initialFill);
                ArcanumGuiTheme.StrokeCircle(
                    context, badgeCx, badgeCy, badgeRadius,
                    ArcanumGuiTheme.Accent.WithAlpha(hovered ? 0.95 : 0.7), scaled(1.2));

                // 4. Letter
                context.SetSourceRGBA(ArcanumGuiTheme.TextPrimary.R, ArcanumGuiTheme.TextPrimary.G, ArcanumGuiTheme.TextPrimary.B, 1);
                context.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
                context.SetFontSize(scaled(20));
                TextExtents letterExtents = context.TextExtents(letter);
                // Centres the glyph's ink box on the badge centre; subtracting the bearings
                // corrects for the offset between the pen position and the ink box.
                context.MoveTo(
                    badgeCx - letterExtents.Width / 2d - letterExtents.XBearing,
                    badgeCy - letterExtents.Height / 2d - letterExtents.YBearing);
                context.ShowText(letter);

                // 5. Body text
                context.SetSourceRGBA(ArcanumGuiTheme.TextPrimary.R, ArcanumGuiTheme.TextPrimary.G, ArcanumGuiTheme.TextPrimary.B, 1);
                context.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
                context.SetFontSize(scaled(14));
                // Continuing the h = 60 example, the text starts at x = 40 + 20 + 14 = 74, with
                // baseline y = 35.
                double textX = badgeCx + badgeRadius + scaled(14);
                double textY = h / 2d + scaled(5);
                // The space left is the width minus the text start minus a 16-unit right margin;
                // at w = 300 that is 300 - 74 - 16 = 210.
                string renderable = TruncateToWidth(context, text, w - textX - scaled(16));
                context.MoveTo(textX, textY);
                context.ShowText(renderable);

                generateTexture(surface, ref cachedTexture, true);
            }
        }

        private static string TruncateToWidth(Context ctx, string text, double maxWidth)
        {
            // Empty text, or a width with no room left, is returned unchanged and is not
            // shortened.
            if (string.IsNullOrEmpty(text) || maxWidth <= 0) return text;
            if (ctx.TextExtents(text).Width <= maxWidth) return text;
            string candidate = text;
            // Removes one character per pass and re-measures with the ellipsis, so the cost grows
            // with the text length.
            while (candidate.Length > 1)
            {
                candidate = candidate.Substring(0, candidate.Length - 1);
                if (ctx.TextExtents(candidate + "...").Width <= maxWidth)
                {
                    return candidate + "...";
                }
            }
            // Reached when no prefix of one or more characters fits together with the ellipsis.
            return "...";
        }

        public override void Dispose()
        {
            cachedTexture?.Dispose();
            // Set to null so that the null-conditional dispose does nothing if Dispose is called a
            // second time.
            cachedTexture = null;
            base.Dispose();
        }
    }
}
