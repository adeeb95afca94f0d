/*
 * Draws small pet GUI icons onto a Cairo context: a species portrait image looked up by asset
 * path, and a vector chest drawn open or closed. The portrait path joins species and skin with a
 * hyphen. TryDrawPortrait returns the icon cache's success flag, fitting the image inside radius r
 * with the given alpha. The chest is built from the theme's rounded rectangles, with all
 * proportions derived from the single size s.
 */
using Cairo;
using Vintagestory.API.Client;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;

namespace zenvonix.Modules.Pets.Gui
{
    public static class PetIcons
    {
        public static string PortraitAsset(string species, string skin)
            => "zenvonix:textures/gui/petportraits/" + species + "-" + skin + ".webp";

        public static bool TryDrawPortrait(Context ctx, string species, string skin,
            double cx, double cy, double r, double alpha = 1.0)
            => ImageIconCache.TryDrawIcon(ctx, PortraitAsset(species, skin), cx, cy, r,
                new RGBA(1, 1, 1, alpha), IconFit.Contain, false);

        public static void DrawChest(Context ctx, double cx, double cy, double s, bool open)
        {
            // Lid and base together are 0.92 s tall and centred on cy; for s = 40 the lid is 16,
            // the base is 20.8 and the top sits 18.4 above cy.
            double lidH = s * 0.4, baseH = s * 0.52, w = s;
            double bx = cx - w / 2, by = cy - (lidH + baseH) / 2;
            var dark = new RGBA(0.46, 0.33, 0.13, 1);
            var gold = new RGBA(0.72, 0.55, 0.22, 1);
            var trim = new RGBA(0.95, 0.82, 0.45, 0.95);
            var opening = new RGBA(0.20, 0.14, 0.05, 1);
            double r = GuiElement.scaled(2);

            ArcanumGuiTheme.FillRoundedRect(ctx, bx, by + lidH, w, baseH, r, dark);

            if (open)
            {
                // The open chest shows a dark interior band across the top half of the base.
                ArcanumGuiTheme.FillRoundedRect(ctx, bx + s * 0.06, by + lidH + s * 0.03,
                    w - s * 0.12, baseH * 0.5, r, opening);
                ctx.Save();
                // Rotates the lid -0.9 radians about the base's top-left corner so it swings up
                // and back; Save and Restore keep the rotation off later drawing.
                ctx.Translate(bx, by + lidH);
                ctx.Rotate(-0.9);
                ArcanumGuiTheme.FillRoundedRect(ctx, 0, -lidH * 0.85, w, lidH * 0.85, r, gold);
                ArcanumGuiTheme.StrokeRoundedRect(ctx, 0.5, -lidH * 0.85 + 0.5,
                    w - 1, lidH * 0.85 - 1, r, trim, GuiElement.scaled(1));
                ctx.Restore();
            }
            else
            {
                // The closed lid reaches s * 0.1 down over the base, and a dark seam line is drawn
                // halfway into that overlap.
                ArcanumGuiTheme.FillRoundedRect(ctx, bx, by, w, lidH + s * 0.1, r, gold);
                opening.Apply(ctx);
                ctx.LineWidth = GuiElement.scaled(1);
                ctx.MoveTo(bx + GuiElement.scaled(1), by + lidH + s * 0.05);
                ctx.LineTo(bx + w - GuiElement.scaled(1), by + lidH + s * 0.05);
                ctx.Stroke();

                // The keyhole plate straddles the lid edge, with a dark dot at its centre.
                double kw = s * 0.2, kh = s * 0.3;
                ArcanumGuiTheme.FillRoundedRect(ctx, cx - kw / 2, by + lidH - kh * 0.35, kw, kh, kw * 0.25, trim);
                opening.Apply(ctx);
                ctx.Arc(cx, by + lidH - kh * 0.35 + kh * 0.5, GuiElement.scaled(1), 0, System.Math.PI * 2);
                ctx.Fill();
            }

            // Outlines only the base when open, because the lid was stroked separately, and the
            // whole chest when closed.
            ArcanumGuiTheme.StrokeRoundedRect(ctx, bx + 0.5, by + (open ? lidH : 0) + 0.5,
                w - 1, (open ? baseH : lidH + baseH) - 1, r, trim, GuiElement.scaled(1));
        }
    }
}
