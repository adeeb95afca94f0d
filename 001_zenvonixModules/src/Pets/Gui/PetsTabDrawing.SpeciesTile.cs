/*
 * Draws one tile of the pet collection grid, one tile per species group. Lock and active state
 * come from the player's PetPlayerState. They choose the card colours, the portrait's opacity and
 * skin, and the overlay marks (lock, check, star). When the tile is the player's own, fully
 * visible, unlocked and not already out, a click region sends an equip request for the species and
 * asks the profile GUI to recompose.
 */
using System.Linq;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using zenvonix.Modules.Pets.Data;
using zenvonix.Modules.Pets.Network;

namespace zenvonix.Modules.Pets.Gui;

public static partial class PetsTabDrawing
{
    /// <summary>
    /// One species of the collection: its portrait (or its initial), its name, a lock when not
    /// unlocked and a check when it is the pet out; on the own page a click on an unlocked species
    /// that is not out equips it.
    /// </summary>
    private static void DrawSpeciesTile(Context ctx, double x, double y, double w, double h,
        IGrouping<string, PetDefinition> group, PetPlayerState state, bool ownView,
        VsQuest.Gui.PlayerProfile.PlayerProfileGui gui, PetCatalog catalog, double clipY, double clipH)
    {
        string species = group.Key;
        bool unlocked = state.Unlocked.Contains(species);
        bool active = state.Active == species;
        // Unlike the hover test below, this requires the whole tile to be inside the clip band, so
        // tiles that are partly scrolled out get neither hover nor click.
        bool visible = y >= clipY && y + h <= clipY + clipH;
        // Hover highlighting follows exactly the same conditions as the click region below.
        bool hover = ownView && visible && unlocked && !active && Hover(x, y, w, h);

        VsQuest.Gui.PlayerProfile.PlayerProfileDrawing.DrawCardBackground(ctx, x, y, w, h, GuiElement.scaled(6),
            active ? ArcanumGuiTheme.SurfaceCardActive : ArcanumGuiTheme.SurfaceCard,
            active ? ArcanumGuiTheme.Accent : ArcanumGuiTheme.BorderSubtle, hover);

        double r = GuiElement.scaled(26);
        double cx = x + w / 2, cy = y + GuiElement.scaled(8) + r;
        // A locked species shows the variant of its first definition, and an unlocked one shows
        // the skin selected for it.
        string skin = unlocked ? SelectedSkin(catalog, state, species) : group.First().Variant;
        // A locked portrait is drawn at 35% opacity.
        if (!PetIcons.TryDrawPortrait(ctx, species, skin, cx, cy, r, unlocked ? 1.0 : 0.35))
        {
            string name0 = SpeciesName(species);
            // Without a portrait the tile shows the species name's first letter in upper case, or
            // "?" when the name is empty.
            DrawEmblem(ctx, cx, cy, r * 0.8, string.IsNullOrEmpty(name0) ? "?" : name0.Substring(0, 1).ToUpperInvariant(), !unlocked);
        }
        if (!unlocked) DrawLock(ctx, cx, cy, r * 0.6, ArcanumGuiTheme.TextMuted);
        if (active) DrawCheck(ctx, x + w - GuiElement.scaled(12), y + GuiElement.scaled(12), GuiElement.scaled(10), ArcanumGuiTheme.Accent);
        // The star shows if any variant of the species is unique or legendary, and the unlocked
        // flag changes how it is drawn.
        if (group.Any(d => d.Unique || d.Legend)) DrawStar(ctx, x + GuiElement.scaled(12), y + GuiElement.scaled(12), GuiElement.scaled(5), unlocked, UniqueGold);

        DrawText(ctx, x + GuiElement.scaled(6), y + h - GuiElement.scaled(12),
            TruncateToWidth(ctx, SpeciesName(species), w - GuiElement.scaled(12), 10, FontWeight.Bold),
            unlocked ? ArcanumGuiTheme.TextPrimary : ArcanumGuiTheme.TextMuted, 10, FontWeight.Bold, FontSlant.Normal);

        if (ownView && visible && unlocked && !active)
        {
            // The species is copied into a local so that the lambda captures this tile's value.
            string sp = species;
            AddRegion(x, y, w, h, () =>
            {
                PetNetwork.ClientInstance?.SendEquip(sp);
                gui?.RequestRecompose();
            });
        }
    }
}
