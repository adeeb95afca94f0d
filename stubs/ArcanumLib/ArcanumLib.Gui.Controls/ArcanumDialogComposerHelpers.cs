// Stand-in of ArcanumLib's type ArcanumLib.Gui.Controls.ArcanumDialogComposerHelpers: the maker's themed dialog background
// (dark gradient card with a brass border, a title bar strip, and corner ornaments), drawn on the composer's Cairo surface.
using ArcanumLib.Gui.Theme;
using Vintagestory.API.Client;

namespace ArcanumLib.Gui.Controls
{
    public static class ArcanumDialogComposerHelpers
    {
        public static GuiComposer AddArcanumDialogBackground(this GuiComposer composer, ElementBounds bounds, bool withTitleBar = true, bool withOrnaments = true)
            => composer.AddStaticCustomDraw(bounds, (ctx, surface, b) =>
            {
                b.CalcWorldBounds();
                double x = b.bgDrawX, y = b.bgDrawY, w = b.OuterWidth, h = b.OuterHeight, r = GuiElement.scaled(6);
                ArcanumGuiTheme.FillRoundedRectVerticalGradient(ctx, x, y, w, h, r, ArcanumGuiTheme.SurfaceBase, ArcanumGuiTheme.SurfaceDeepest);
                if (withTitleBar)
                    ArcanumGuiTheme.FillRoundedRect(ctx, x, y, w, GuiElement.scaled(31), r, ArcanumGuiTheme.SurfaceCard);
                ArcanumGuiTheme.StrokeRoundedRect(ctx, x, y, w, h, r, ArcanumGuiTheme.BorderDefault, GuiElement.scaled(1.5));
                if (withOrnaments)
                    foreach (var (cx, cy) in new[] { (x, y), (x + w, y), (x, y + h), (x + w, y + h) })
                        ArcanumGuiTheme.FillCircle(ctx, cx, cy, GuiElement.scaled(3), ArcanumGuiTheme.BorderSilver);
            });
    }
}
