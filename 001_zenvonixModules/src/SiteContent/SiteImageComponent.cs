/*
 * Renders a VTML siteimg tag as a block-level image in rich text. Register installs a converter
 * that builds a component from the tag's src attribute. CalcBounds and ComposeElements both query
 * SiteImageCache, so the first layout starts the download. Until a surface exists, the component
 * reserves a 320×120 (scaled) slot and fills it with a translucent dark rounded rectangle. Once
 * the image is loaded, it sizes to the image and paints it cover-fit.
 */
using Cairo;
using zenvonix.Modules;
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using ArcanumLib.Gui.Theme;

namespace zenvonix.Modules.SiteContent
{
    /// <summary>
    /// &lt;siteimg src="url"/&gt; — cover image for hub cards. Composing is
    /// non-blocking (download happens in SiteImageCache); a placeholder is
    /// drawn until the image is available.
    /// </summary>
    public class SiteImageComponent : RichTextComponentBase
    {
        public const string Tag = "siteimg";

        private readonly ICoreClientAPI capi;
        private readonly string url;
        private const double MaxHeightUnscaled = 360;

        public SiteImageComponent(ICoreClientAPI api, string url) : base(api)
        {
            capi = api;
            this.url = url;
        }

        public static void Register()
        {
            VtmlUtil.TagConverters[Tag] = (api, token, fontStack, didClick) =>
            {
                // A missing attribute list or src gives an empty URL, which SiteImageCache.Get
                // treats as no image, so the placeholder stays.
                var src = token.Attributes != null && token.Attributes.TryGetValue("src", out var s) ? s : "";
                return new SiteImageComponent(api, src);
            };
        }

        private (double w, double h) Size(double maxW)
        {
            var img = SiteImageCache.Get(capi, url);
            var maxH = GuiElement.scaled(MaxHeightUnscaled);
            // The placeholder size is fixed while loading, so the layout shifts once the image
            // arrives and bounds are recalculated.
            if (img == null) return (Math.Min(maxW, GuiElement.scaled(320)), GuiElement.scaled(120));
            var w = Math.Min(maxW, GuiElement.scaled(img.Width));
            var h = w * img.Height / img.Width;
            // Width is capped first, then height; e.g. a 480×720 image at scale 1 with maxW 600
            // gives 480×720, then is shrunk to 240×360.
            if (h > maxH) { w *= maxH / h; h = maxH; }
            return (w, h);
        }

        public override EnumCalcBoundsResult CalcBounds(TextFlowPath[] flowPath, double currentLineHeight, double offsetX, double lineY, out double nextOffsetX)
        {
            // The available width is the first flow path's span, or 600 scaled when no path is
            // given.
            var maxW = flowPath != null && flowPath.Length > 0 ? flowPath[0].X2 - flowPath[0].X1 : GuiElement.scaled(600);
            var (w, h) = Size(maxW);
            var pad = GuiElement.scaled(6);
            // If content already sits on the current line, the image starts below that line, plus
            // padding above.
            var y = lineY + (offsetX > 0 ? currentLineHeight : 0) + pad;
            // The rectangle's height includes bottom padding, which ComposeElements subtracts
            // again before drawing.
            BoundsPerLine = new[] { new LineRectangled(0, y, w, h + pad) };
            nextOffsetX = 0;   // block: paragraphs after it don't wrap beside it
            return EnumCalcBoundsResult.Nextline;
        }

        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            var b = BoundsPerLine[0];
            var r = GuiElement.scaled(4);
            var img = SiteImageCache.Get(capi, url);
            if (img != null)
            {
                SiteImageCache.DrawCover(ctx, img, b.X, b.Y, b.Width, b.Height - GuiElement.scaled(6), r);
                return;
            }
            ArcanumGuiTheme.RoundedRectPath(ctx, b.X, b.Y, b.Width, b.Height - GuiElement.scaled(6), r);
            ctx.SetSourceRGBA(0, 0, 0, 0.25);
            ctx.Fill();
        }

        /// <summary>
        /// Nothing is drawn per frame; the image is drawn once into the composed surface.
        /// </summary>
        public override void RenderInteractiveElements(float deltaTime, double renderX, double renderY, double renderZ) { }
    }
}
