using Cairo;
using Vintagestory.API.Client;
using zenvonix.Modules.SiteContent;

namespace zenvonix.Modules.DiscordImages
{
    /// <summary>
    /// An image from a chat link, shown inline in the chat text. It keeps the image address and is laid
    /// out and drawn as the site reader's images are: fetched once through SiteImageCache, a
    /// placeholder until it has arrived.
    /// </summary>
    public class RichTextComponentImage : RichTextComponent
    {
        private readonly SiteImageComponent image;

        public string Src { get; }

        public RichTextComponentImage(ICoreClientAPI api, string src, CairoFont font)
            : base(api, "", font)
        {
            Src = src;
            image = new SiteImageComponent(api, src);
        }

        public override EnumCalcBoundsResult CalcBounds(TextFlowPath[] flowPath, double currentLineHeight, double offsetX, double lineY, out double nextOffsetX)
        {
            var result = image.CalcBounds(flowPath, currentLineHeight, offsetX, lineY, out nextOffsetX);
            BoundsPerLine = image.BoundsPerLine;
            return result;
        }

        public override void ComposeElements(Context ctx, ImageSurface surface) => image.ComposeElements(ctx, surface);
    }
}
