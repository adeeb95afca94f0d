/*
 * Draws the mount profile tab's active-mount card: a bordered card with a portrait, a name and a
 * distance line. On the player's own page it also draws a centred button that registers a click
 * region, and that region sends a toggle for the shown mount id. The button and its region only
 * appear when the card's vertical centre lies inside the visible clip band.
 */
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using VsQuest.Gui.PlayerProfile;
using zenvonix.Modules.Pets.Gui;
using zenvonix.Modules.Mounts.Data;
using zenvonix.Modules.Mounts.Network;

namespace zenvonix.Modules.Mounts.Gui;

public static partial class MountsTabDrawing
{
    /// <summary>
    /// The active mount's slot: its portrait, name and ridden distance; on the own page a button
    /// summons or sends it back. Without an active mount the slot says how to get one.
    /// </summary>
    private static void DrawSlotPanel(Context ctx, double x, double y, double w, double h,
        MountDefinition? active, MountEntry? entry, bool own, double clipY, double clipH)
    {
        // The border is accented only when a mount is active.
        PlayerProfileDrawing.DrawCardBackground(ctx, x, y, w, h, GuiElement.scaled(6), ArcanumGuiTheme.SurfaceCard,
            active != null ? ArcanumGuiTheme.Accent : ArcanumGuiTheme.BorderSubtle);
        double pr = GuiElement.scaled(34);
        // The portrait's centre is one radius in from the padding, so its left edge sits 14 scaled
        // units inside the card, and it is centred vertically.
        double px = x + GuiElement.scaled(14) + pr, py = y + h / 2;
        // Both the definition and the player's entry are needed, so either one missing shows the
        // hint instead.
        if (active == null || entry == null)
        {
            Text(ctx, x + GuiElement.scaled(14), py, Trunc(ctx, L("mounts-no-active"), w - GuiElement.scaled(28), 11), ArcanumGuiTheme.TextMuted, 11);
            return;
        }

        Portrait(ctx, active.MountId, entry.Skin, px, py, pr, false);
        double tx = px + pr + GuiElement.scaled(14), tw = x + w - tx - GuiElement.scaled(14);
        // An empty custom name falls back to the mount's lang name.
        string name = string.IsNullOrEmpty(entry.Name) ? L("mount-name-" + active.MountId) : entry.Name;
        Text(ctx, tx, y + GuiElement.scaled(30), Trunc(ctx, name, tw, 13, FontWeight.Bold), ArcanumGuiTheme.TextPrimary, 13, FontWeight.Bold);
        // The distance is cast to int, which drops the fraction: 12.9 is shown as 12.
        Text(ctx, tx, y + GuiElement.scaled(50), Trunc(ctx, L("mounts-distance", (int)entry.Distance), tw, 9.5), ArcanumGuiTheme.TextSecondary, 9.5);

        // Only the card's centre is tested, so a card that is half scrolled out still gets its
        // button.
        bool onScreen = y + h / 2 >= clipY && y + h / 2 <= clipY + clipH;
        if (!own || !onScreen) return;
        double bw = GuiElement.scaled(110), bh = GuiElement.scaled(24);
        double bx = x + w - bw - GuiElement.scaled(14), by = y + h - bh - GuiElement.scaled(12);
        // HoverAt is passed the button rectangle, which only changes the look of the button
        // background.
        bool hover = PetsTabDrawing.HoverAt(bx, by, bw, bh);
        PlayerProfileDrawing.DrawCardBackground(ctx, bx, by, bw, bh, GuiElement.scaled(4), ArcanumGuiTheme.SurfaceElevated, ArcanumGuiTheme.Accent, hover);
        string label = Trunc(ctx, L("mounts-toggle"), bw - GuiElement.scaled(8), 9.5, FontWeight.Bold);
        // The label is centred by its measured width, and its baseline is placed at 68% of the
        // button height.
        Text(ctx, bx + (bw - TextW(ctx, label, 9.5, FontWeight.Bold)) / 2, by + bh * 0.68, label, ArcanumGuiTheme.TextPrimary, 9.5, FontWeight.Bold);
        // The id is copied into a local so that the click lambda keeps this mount's id.
        string id = active.MountId;
        Click(bx, by, bw, bh, () => MountNetwork.ClientInstance?.Toggle(id));
    }
}
