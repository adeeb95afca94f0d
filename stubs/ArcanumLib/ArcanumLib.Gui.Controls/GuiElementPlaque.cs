// Stand-in of ArcanumLib's type ArcanumLib.Gui.Controls.GuiElementPlaque: a brass plaque behind a heading.
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace ArcanumLib.Gui.Controls
{
    public class GuiElementPlaque : GuiElement
    {
        public GuiElementPlaque(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }

        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            Bounds.CalcWorldBounds();
            var p = ArcanumGuiTheme.Palette;
            ArcanumGuiTheme.FillRoundedRect(ctx, Bounds.bgDrawX, Bounds.bgDrawY, Bounds.OuterWidth, Bounds.OuterHeight, scaled(5), p.SurfaceBase);
            ArcanumGuiTheme.StrokeRoundedRect(ctx, Bounds.bgDrawX, Bounds.bgDrawY, Bounds.OuterWidth, Bounds.OuterHeight, scaled(5), p.Accent, scaled(1.5));
        }
    }
}
