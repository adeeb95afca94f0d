/*
 * Defines the sitehr VTML tag, which Register maps to this component. The component always takes a
 * full line of its own and draws a 1-pixel, semi-transparent horizontal line through the middle of
 * a 16-unit band.
 */
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Common;

namespace zenvonix.Modules.SiteContent
{
    /// <summary>VTML horizontal rule component (tag "sitehr"). Takes a line of its own
    /// and draws a thin tan line across the available width.</summary>
    public class SiteHrComponent : RichTextComponentBase
    {
        public const string Tag = "sitehr";

        public static void Register()
        {
            VtmlUtil.TagConverters[Tag] = (api, token, fontStack, didClickLink) => new SiteHrComponent(api);
        }

        public SiteHrComponent(ICoreClientAPI api) : base(api) { }

        public override EnumCalcBoundsResult CalcBounds(TextFlowPath[] flowPath, double currentLineHeight, double offsetX, double lineY, out double nextOffsetX)
        {
            // Uses the width of the first flow path, or a scaled 600 when there is no flow path.
            double width = (flowPath != null && flowPath.Length > 0) ? flowPath[0].X2 - flowPath[0].X1 : GuiElement.scaled(600);
            double lh = GuiElement.scaled(16);
            // If content already sits on the current line (offsetX > 0), the rule starts below
            // that line.
            double y = lineY + (offsetX > 0 ? currentLineHeight : 0);
            BoundsPerLine = new[] { new LineRectangled(0, y, width - 2, lh) };
            nextOffsetX = 0;
            return EnumCalcBoundsResult.Nextline;
        }

        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            var b = BoundsPerLine[0];
            // Rounding and then adding 0.5 puts the 1-pixel line on a pixel center, so Cairo draws
            // it sharp and not blurred across two rows.
            double cy = System.Math.Round(b.Y + b.Height / 2) + 0.5;
            ctx.SetSourceRGBA(0.42, 0.36, 0.31, 0.55);
            ctx.LineWidth = 1;
            ctx.MoveTo(b.X, cy);
            ctx.LineTo(b.X + b.Width, cy);
            ctx.Stroke();
        }

        public override void RenderInteractiveElements(float deltaTime, double renderX, double renderY, double renderZ) { }
    }
}
