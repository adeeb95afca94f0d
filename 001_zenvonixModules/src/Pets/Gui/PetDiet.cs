using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Helpers;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using zenvonix.Modules.Pets.Data;

namespace zenvonix.Modules.Pets.Gui;

/// <summary>
/// What a pet eats, for its card: the names of the collectibles its food patterns match (a pattern
/// that matches nothing shows as its code), short on one line and in full in the tooltip.
/// </summary>
public static class PetDiet
{
    private const int ShortCount = 3;

    public static string ShortLine(ICoreClientAPI? capi, PetDefinition? def)
    {
        var names = FoodNames(capi, def);
        if (names.Count <= ShortCount) return string.Join(", ", names);
        return string.Join(", ", names.Take(ShortCount)) + ", …";
    }

    public static string Tooltip(ICoreClientAPI? capi, PetDefinition? def) => string.Join("\n", FoodNames(capi, def));

    private static List<string> FoodNames(ICoreClientAPI? capi, PetDefinition? def)
    {
        var names = new List<string>();
        if (def == null) return names;
        foreach (string pattern in def.Food)
        {
            string? name = null;
            if (capi?.World != null)
            {
                var loc = new AssetLocation(pattern);
                CollectibleObject? match = capi.World.Items.Cast<CollectibleObject>().Concat(capi.World.Blocks)
                    .FirstOrDefault(c => c?.Code != null && Vintagestory.API.Util.WildcardUtil.Match(loc, c.Code));
                if (match != null) name = match.GetCollectibleDisplayName(true, capi);
            }
            name ??= ArcanumLib.Text.Pretty.TargetCode(pattern) ?? pattern;
            if (!names.Contains(name)) names.Add(name);
        }
        return names;
    }
}
