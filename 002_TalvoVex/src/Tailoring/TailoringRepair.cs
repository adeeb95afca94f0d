using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace TalvoVex.Tailoring;

/// <summary>
/// Repair is a tailoring recipe generated on the fly from the garment's own pattern: its fabric
/// components, with quantities and sewing time scaled by the garment's damage.
/// </summary>
public static class TailoringRepair
{
    /// <summary>Garment attribute; 1 = brand new, 0 = worn through.</summary>
    public const string AttrCondition = "condition";
    /// <summary>Below this damage there is nothing to repair.</summary>
    public const float MinDamage = 0.03f;
    /// <summary>Fraction of a full recipe's fabric a fully worn garment costs.</summary>
    public static float CostShare => AttireConfigService.Tailoring.RepairCostShare;

    /// <summary>
    /// Missing condition reads as 1, so an unmarked garment has zero damage; out-of-range values
    /// are clamped.
    /// </summary>
    public static float Damage(ItemStack garment) =>
        garment == null ? 0f : 1f - Math.Clamp(garment.Attributes.GetFloat(AttrCondition, 1f), 0f, 1f);

    /// <summary>
    /// Always at least 1 and at most the configured per-material cap (itself at least 1). Example:
    /// 10 full units, damage 0.5, share 0.5 gives ceil(2.5) = 3.
    /// </summary>
    public static int Cost(int fullQty, float damage) =>
        Math.Clamp((int)Math.Ceiling(fullQty * damage * CostShare), 1, Math.Max(1, AttireConfigService.Tailoring.RepairMaxPerMaterial));

    /// <summary>Repair time: a share of the pattern's sewing time scaled by damage, at least five seconds.</summary>
    public static float Seconds(float sewSeconds, float damage) => Math.Max(5f, sewSeconds * 0.3f * damage);

    public static bool IsGarment(ItemStack st) => st?.Collectible?.Attributes?["clothescategory"].Exists == true;

    /// <summary>The repair recipe for a damaged garment from a known pattern, or null.</summary>
    public static TailoringRecipe Build(ICoreAPI api, ItemStack garment)
    {
        if (!IsGarment(garment)) return null;
        float damage = Damage(garment);
        // Garments under three percent damage get no repair recipe.
        if (damage < MinDamage) return null;

        TailoringRecipe pattern = null;
        // The first recipe whose output code matches the garment's is taken as its pattern.
        foreach (var r in TailoringRecipes.All(api))
            if (r.OutputStack != null && r.OutputStack.Collectible != null &&
                r.OutputStack.Collectible.Code?.Equals(garment.Collectible.Code) == true) { pattern = r; break; }

        // Fabric only, at most three materials: metal and gem components are skipped.
        var comps = new List<AssemblyComponent>();
        foreach (var c in pattern != null ? pattern.Components : Array.Empty<AssemblyComponent>())
        {
            string path = c.Ingredient.Code?.Path ?? "";
            // The path prefix is the only test for metal and gem materials.
            if (path.StartsWith("ingot-", StringComparison.Ordinal) || path.StartsWith("gem", StringComparison.Ordinal)) continue;
            // Materials past the third fabric are not charged.
            if (comps.Count >= 3) break;
            comps.Add(Make(path, Cost(c.Quantity, damage), c.Ingredient.Code?.Domain));
        }
        // With no matching pattern, or only metal or gem parts, plain cloth and twine are charged
        // as if the full recipe took 6 and 3.
        if (comps.Count == 0)
        {
            comps.Add(Make("cloth-plain", Cost(6, damage)));
            comps.Add(Make("flaxtwine", Cost(3, damage)));
        }

        var repair = new TailoringRecipe
        {
            Code = "repair:" + garment.Collectible.Code.Path,
            Seconds = Seconds(pattern?.Seconds ?? 30f, damage),
            Components = comps.ToArray()
        };
        // Ingredients must be resolved before use because they are built only from codes.
        foreach (var c in repair.Components) c.Ingredient.Resolve(api.World, "tailoring repair");
        return repair;
    }

    private static AssemblyComponent Make(string path, int qty, string domain = "game") => new()
    {
        Ingredient = new JsonItemStack { Type = EnumItemClass.Item, Code = new AssetLocation(domain, path), Quantity = qty }
    };
}
