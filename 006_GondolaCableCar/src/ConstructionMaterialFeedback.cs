/*
 * Turns the ingredient list of a construction stage into localized names and a missing-material
 * report. Shortages simulates spending the player's stacks one ingredient at a time. Send formats
 * the remainder as one line in the player's language, using the mod's own error channel and
 * falling back to an in-game error.
 */
namespace GondolaCableCar;

using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

internal static class ConstructionMaterialFeedback
{
    /// <summary>
    /// A null language uses Lang.Get, otherwise Lang.GetL. Roof blocks reuse the floor block name.
    /// Unlisted materials build a key from the lowercased enum name; for example, a Rod that is
    /// neither iron nor copper falls through to "gondolacablecar:construction-material-rod".
    /// </summary>
    internal static string Name(ConstructionIngredient ingredient, string language = null)
    {
        string T(string code) => language is null ? Lang.Get(code) : Lang.GetL(language, code);
        if (ingredient.Material == ConstructionMaterial.FloorBlock)
            return T("gondolacablecar:construction-material-planks") + " / " + T("blockmaterial-Stone");
        if (ingredient.Material == ConstructionMaterial.RoofBlock)
            return Name(new(ConstructionMaterial.FloorBlock, ingredient.Quantity, ConstructionMetals.Iron), language);
        if (ingredient.Material == ConstructionMaterial.Masonry) return T("blockmaterial-Stone");
        if (ingredient.Material == ConstructionMaterial.Slab)
            return T("gondolacablecar:construction-material-slab") + " / " + T("blockmaterial-Stone");
        if (ingredient.Material == ConstructionMaterial.LogOrStone)
            return T("gondolacablecar:construction-material-logs") + " / " + T("gondolacablecar:construction-material-cleanstone");
        if (ingredient.Material == ConstructionMaterial.Plate) return T("item-metalplate-iron");
        if (ingredient.Material == ConstructionMaterial.IronIngot) return T("item-ingot-iron");
        if (ingredient.Material == ConstructionMaterial.CabinLadder) return T("gondolacablecar:construction-material-ladder");
        if (ingredient.Material == ConstructionMaterial.HeavyWheel) return T("gondolacablecar:construction-material-wheel");
        string code = ingredient.Material == ConstructionMaterial.Rod &&
                      (ingredient.Metals == ConstructionMetals.Iron || ingredient.Metals == ConstructionMetals.Copper) ?
            "item-rod-" + (ingredient.Metals == ConstructionMetals.Copper ? "copper" : "iron") :
            ingredient.Material == ConstructionMaterial.Axle ? "gondolacablecar:construction-material-axle" :
            "gondolacablecar:construction-material-" + ingredient.Material.ToString().ToLowerInvariant();
        return language is null ? Lang.Get(code) : Lang.GetL(language, code);
    }

    /// <summary>
    /// Stack counts form one shared budget that each matching ingredient draws down, so an item
    /// counted for one ingredient is not counted again. For example, needing 8 with matching stacks
    /// of 5 and 2 uses both and reports (ingredient, 1). Distinct drops repeated slot references.
    /// </summary>
    internal static List<(ConstructionIngredient, int)> Shortages(IEnumerable<ItemSlot> inventory,
        ConstructionStage stage, ItemStack held)
    {
        ItemStack[] stacks = inventory.Distinct().Where(s => !s.Empty).Select(s => s.Itemstack).ToArray();
        int[] available = stacks.Select(s => s.StackSize).ToArray();
        // The main material variant is read from the held stack so that matching follows the
        // variant the player holds.
        string main = ConstructionMaterials.Variant(held, stage.MainMaterial);
        var missing = new List<(ConstructionIngredient, int)>();
        foreach (ConstructionIngredient ingredient in stage.Ingredients.OrderBy(i => i.Metals))
        {
            int needed = ingredient.Quantity;
            for (int i = 0; i < stacks.Length && needed > 0; i++)
            {
                if (!ConstructionMaterials.Matches(stacks[i], ingredient, main)) continue;
                int used = Math.Min(needed, available[i]);
                available[i] -= used; needed -= used;
            }
            if (needed > 0) missing.Add((ingredient, needed));
        }
        return missing;
    }

    internal static void Send(Vintagestory.API.Common.IPlayer player, ConstructionStage stage,
        ItemStack held)
    {
        // Only server players get feedback; any other player returns silently.
        if (player is not IServerPlayer server) return;
        var missing = Shortages(SmallSpoolPayment.PlayerSlots(player), stage, held);
        // Main-material shortages are shown under the held item's name; others use the localized
        // ingredient name.
        string parts = string.Join(", ", missing.Select(m => m.Item2 + " × " +
            (m.Item1.Material == stage.MainMaterial ? held.GetName() : Name(m.Item1, server.LanguageCode))));
        string text = Lang.GetL(server.LanguageCode, "gondolacablecar:construction-missing-materials") + " " + parts;
        // If the mod system is missing or SendConstructionError does not return true, the text
        // goes out as an in-game error instead.
        if (GondolaCableCarModSystem.For(player.Entity.Api)
                ?.SendConstructionError(server, text) != true)
            server.SendIngameError("construction-materials", text);
    }
}
