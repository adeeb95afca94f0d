// Stand-in of ArcanumLib's type ArcanumLib.Gui.Controls.ArcanumDialogComposerHelpers: the maker's themed dialog background
// (dark gradient card with a brass border, a title bar strip, and corner ornaments), drawn on the composer's Cairo surface.
using ArcanumLib.Gui.Theme;
using Vintagestory.API.Client;

namespace ArcanumLib.Gui.Controls
{
    public static class ArcanumDialogComposerHelpers
    {
        public static GuiComposer AddArcanumDialogBackground(this GuiComposer composer, ElementBounds bounds, bool withTitleBar = true, bool withOrnaments = true, bool closeOnOutsideClick = false)
            => Background(composer, bounds, withTitleBar, true, withOrnaments);

        /// <summary>The background with or without its border (and corner ornaments) and its textured title strip.</summary>
        public static GuiComposer AddArcanumDialogBackground(this GuiComposer composer, ElementBounds bounds, bool withBorder, bool showTexture)
            => Background(composer, bounds, showTexture, withBorder, withBorder);

        private static GuiComposer Background(GuiComposer composer, ElementBounds bounds, bool withTitleBar, bool withBorder, bool withOrnaments)
            => composer.AddStaticCustomDraw(bounds, (ctx, surface, b) =>
            {
                b.CalcWorldBounds();
                double x = b.bgDrawX, y = b.bgDrawY, w = b.OuterWidth, h = b.OuterHeight, r = GuiElement.scaled(6);
                ArcanumGuiTheme.FillRoundedRectVerticalGradient(ctx, x, y, w, h, r, ArcanumGuiTheme.SurfaceBase, ArcanumGuiTheme.SurfaceDeepest);
                if (withTitleBar)
                    ArcanumGuiTheme.FillRoundedRect(ctx, x, y, w, GuiElement.scaled(31), r, ArcanumGuiTheme.SurfaceCard);
                if (withBorder)
                    ArcanumGuiTheme.StrokeRoundedRect(ctx, x, y, w, h, r, ArcanumGuiTheme.BorderDefault, GuiElement.scaled(1.5));
                if (withOrnaments)
                    foreach (var (cx, cy) in new[] { (x, y), (x + w, y), (x, y + h), (x + w, y + h) })
                        ArcanumGuiTheme.FillCircle(ctx, cx, cy, GuiElement.scaled(3), ArcanumGuiTheme.BorderSilver);
            });

        /// <summary>Rivets in the four corners of the bounds, inset by the given distance; with the border, a thin line joins them.</summary>
        public static GuiComposer AddRivetFrame(this GuiComposer composer, ElementBounds bounds, double inset, bool withBorder)
            => composer.AddStaticCustomDraw(bounds, (ctx, surface, b) =>
            {
                b.CalcWorldBounds();
                double i = GuiElement.scaled(inset), x = b.bgDrawX + i, y = b.bgDrawY + i, w = b.OuterWidth - 2 * i, h = b.OuterHeight - 2 * i;
                if (withBorder) ArcanumGuiTheme.StrokeRoundedRect(ctx, x, y, w, h, 0, ArcanumGuiTheme.BorderSubtle, GuiElement.scaled(1));
                foreach (var (cx, cy) in new[] { (x, y), (x + w, y), (x, y + h), (x + w, y + h) })
                    ArcanumGuiTheme.DrawRivet(ctx, cx, cy, GuiElement.scaled(2.5), ArcanumGuiTheme.BorderSilver);
            });
    }
}
