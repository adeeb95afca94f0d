/*
 * Draws a display-only item slot on a themed background. The base slot is composed first, then a
 * vertical gradient fill, an outer shadow border, an inner accent border and four corner rivets
 * are painted over it. All sizes go through scaled() so they follow the GUI scale.
 */
using System;
using Cairo;
using ArcanumLib.Gui.Theme;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace zenvonix.Modules.Teleporter;

public class GuiElementEmberSlot(ICoreClientAPI capi, ElementBounds bounds, IInventory inventory, ItemSlot slot)
    : GuiElementPassiveItemSlot(capi, bounds, inventory, slot, false)
{
    public override void ComposeElements(Context ctx, ImageSurface surface)
    {
        base.ComposeElements(ctx, surface);

        Bounds.CalcWorldBounds();
        GuiThemePalette palette = ArcanumGuiTheme.Palette;
        double x = Bounds.bgDrawX;
        double y = Bounds.bgDrawY;
        double width = Bounds.OuterWidth;
        double height = Bounds.OuterHeight;
        double corner = scaled(4);

        ArcanumGuiTheme.FillRoundedRectVerticalGradient(ctx, x, y, width, height, corner, palette.SurfaceDeepest, palette.SurfaceBase);
        // The 0.5 offset and width minus 1 put the 1-pixel stroke on whole pixels inside the
        // bounds.
        ArcanumGuiTheme.StrokeRoundedRect(ctx, x + 0.5, y + 0.5, width - 1, height - 1, corner, palette.BorderShadow, scaled(1));
        // The inner border is inset 2.5 on each side. Its corner radius is reduced by 2 but never
        // below 1.
        ArcanumGuiTheme.StrokeRoundedRect(ctx, x + scaled(2.5), y + scaled(2.5), width - scaled(5), height - scaled(5), Math.Max(1, corner - scaled(2)), palette.AccentSoft.WithAlpha(0.55), scaled(1));

        // The rivets sit 5 scaled units in from each corner.
        double rivetSize = scaled(1.5);
        double inset = scaled(5);
        ArcanumGuiTheme.DrawRivet(ctx, x + inset, y + inset, rivetSize, palette.Accent);
        ArcanumGuiTheme.DrawRivet(ctx, x + width - inset, y + inset, rivetSize, palette.Accent);
        ArcanumGuiTheme.DrawRivet(ctx, x + inset, y + height - inset, rivetSize, palette.Accent);
        ArcanumGuiTheme.DrawRivet(ctx, x + width - inset, y + height - inset, rivetSize, palette.Accent);
    }
}
