/*
 * Paints one mode card onto a Cairo context. It picks the background, border, emblem and text
 * colours from the selected and hovered flags, then dims them for a mode on cooldown. It fills and
 * strokes a rounded rectangle, hands the emblem to DrawEmblem and centres the name beneath it.
 */
using System;
using Cairo;
using Vintagestory.API.Client;
using ArcanumLib.Gui.Theme; // RGBA

namespace VsQuest.Gui.Theme
{
    public partial class GuiElementModeSelector
    {
        /// <summary>
        /// One mode card: rounded background and border by state (selected, hovered, idle), the
        /// mode's emblem in the upper part and its name below. A mode on cooldown is dimmed.
        /// </summary>
        private void DrawCard(Context ctx, double x, double y, double w, double h, ModeOption opt, bool selected, bool hovered)
        {
            double radius = GuiElement.scaled(8);
            // Selected wins over hovered in every colour choice, so a card that is both is drawn
            // as selected.
            RGBA bg = selected ? ArcanumGuiTheme.SurfaceCardActive : hovered ? ArcanumGuiTheme.SurfaceCardHover : ArcanumGuiTheme.SurfaceCard;
            RGBA border = selected ? ArcanumGuiTheme.Accent.WithAlpha(0.95) : hovered ? ArcanumGuiTheme.BorderStrong : ArcanumGuiTheme.BorderDefault;
            RGBA symbolColor = selected ? ArcanumGuiTheme.AccentBright : ArcanumGuiTheme.Accent.WithAlpha(hovered ? 0.9 : 0.7);
            RGBA textColor = selected || hovered ? ArcanumGuiTheme.TextPrimary : ArcanumGuiTheme.TextSecondary;
            // The cooldown check runs after the state colours, so it dims even a selected card's
            // emblem to 0.35 alpha and greys its name.
            if (opt?.isOnCooldown == true)
            {
                symbolColor = symbolColor.WithAlpha(0.35);
                textColor = ArcanumGuiTheme.TextDisabled;
            }

            ArcanumGuiTheme.FillRoundedRect(ctx, x, y, w, h, radius, bg);
            ArcanumGuiTheme.StrokeRoundedRect(ctx, x + 0.5, y + 0.5, w - 1, h - 1, radius, border, GuiElement.scaled(1.5));

            // Example: a 120 by 90 card gives an emblem radius of 90 × 0.22 = 19.8, centred
            // horizontally and at 38% of the card's height.
            double emblemR = Math.Min(w, h) * 0.22;
            DrawEmblem(ctx, opt?.symbol ?? default, x + w / 2, y + h * 0.38, emblemR, symbolColor, selected);

            string name = opt?.displayName ?? opt?.id ?? "";
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(13));
            var ext = ctx.TextExtents(name);
            ctx.SetSourceRGBA(textColor.R, textColor.G, textColor.B, textColor.A);
            ctx.MoveTo(x + (w - ext.Width) / 2, y + h * 0.78);
            ctx.ShowText(name);
        }
    }
}
