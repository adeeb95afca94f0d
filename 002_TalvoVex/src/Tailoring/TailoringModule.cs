using System;
using System.Text;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace TalvoVex.Tailoring;

/// <summary>
/// Harmony patches for crafted garments: a wear multiplier on condition loss and a
/// "Sewn by" line in the item tooltip.
/// </summary>
public static class TailoringModule
{
    private static bool _patched;

    /// <summary>
    /// Applies the tooltip postfix and the condition-change prefix once.
    /// </summary>
    public static void Patch(Harmony harmony)
    {
        // Guard so repeated calls do not stack a second prefix and postfix on the same methods.
        if (_patched && Harmony.HasAnyPatches(harmony.Id)) return;
        _patched = true;
        harmony.Patch(
            AccessTools.Method(typeof(CollectibleObject), nameof(CollectibleObject.GetHeldItemInfo)),
            postfix: new HarmonyMethod(typeof(TailoringModule), nameof(InfoPostfix)));
        harmony.Patch(
            AccessTools.Method(typeof(CollectibleBehaviorWearable), nameof(CollectibleBehaviorWearable.ChangeCondition)),
            prefix: new HarmonyMethod(typeof(TailoringModule), nameof(WearPrefix)));
    }

    /// <summary>
    /// Scales a condition loss by the garment's stored wear multiplier, clamped to 0.1..1.
    /// Garments without the attribute and every positive change are untouched.
    /// </summary>
    public static void WearPrefix(ItemSlot slot, ref float changeVal)
    {
        // Only losses are scaled; repairs and zero changes pass through unchanged.
        if (changeVal >= 0f) return;
        var attrs = slot?.Itemstack?.Attributes;
        if (attrs == null || !attrs.HasAttribute("cyterex:wearMult")) return;
        // Example: a stored multiplier of 0.5 turns a loss of -0.02 into -0.01; values below 0.1
        // act as 0.1 and above 1 as 1.
        changeVal *= Math.Clamp(attrs.GetFloat("cyterex:wearMult", 1f), 0.1f, 1f);
    }

    /// <summary>
    /// "Sewn by {name} · Day {n}" on a crafted (and, when rolled, Masterwork) garment. Reads
    /// only the artisan attributes, so pieces without them show nothing.
    /// </summary>
    public static void InfoPostfix(ItemSlot inSlot, StringBuilder dsc)
    {
        var attrs = inSlot?.Itemstack?.Attributes;
        // Without the maker attribute the tooltip is left untouched, even if a masterwork flag is
        // present.
        if (attrs == null || !attrs.HasAttribute("cyterex:craftedBy")) return;
        if (attrs.GetBool("cyterex:masterwork", false))
            dsc.AppendLine(Lang.Get("talvovex:tailoring-masterwork"));
        dsc.AppendLine(Lang.Get("talvovex:tailoring-sewnby",
            attrs.GetString("cyterex:craftedBy", "?"),
            attrs.GetInt("cyterex:craftedDay", 0)));
        // Masterwork pieces also note their slower wear.
        if (attrs.GetBool("cyterex:masterwork", false))
            dsc.AppendLine(Lang.Get("talvovex:tailoring-wearslow"));
    }
}

/// <summary>
/// One required component of a tailoring recipe, with its grid position.
/// </summary>
public class AssemblyComponent
{
    public JsonItemStack Ingredient = new JsonItemStack();
    public int Quantity => Ingredient.Quantity;
    public int X;
    public int Y;
}

public class TailoringRecipe
{
    public string Code = "";
    public JsonItemStack Output = new JsonItemStack();
    public string Collection = "";
    public float Seconds = 20f;
    public AssemblyComponent[] Components = Array.Empty<AssemblyComponent>();

    /// <summary>The crafted item.</summary>
    public ItemStack OutputStack => Output.ResolvedItemStack;

    /// <summary>
    /// Required components in component-array order, each matched against the slot of the
    /// same index with at least the required count.
    /// </summary>
    public bool ComponentsFilled(IWorldAccessor world, System.Collections.Generic.IReadOnlyList<ItemSlot> slots)
    {
        // Only as many slots as the recipe asks for are checked; further slots are free.
        if (Components.Length > slots.Count) return false;
        for (int i = 0; i < Components.Length; i++)
        {
            var st = slots[i]?.Itemstack;
            if (st == null || st.StackSize < Components[i].Quantity) return false;
            if (!Components[i].Ingredient.Matches(world, st)) return false;
        }
        return true;
    }

    /// <summary>
    /// Whether the slot at the given index may receive the stack: it must match that
    /// slot's component.
    /// </summary>
    public bool SlotAccepts(IWorldAccessor world, int index, ItemStack stack)
    {
        // Indexes past the last component accept nothing, so extra slots stay empty.
        if (stack == null || index < 0 || index >= Components.Length) return false;
        return Components[index].Ingredient.Matches(world, stack);
    }

    public bool Resolve(IWorldAccessor world)
    {
        bool ok = Output.Resolve(world, "tailoring recipe " + Code);
        // Every ingredient is resolved even after one fails, so each unresolved code gets
        // reported; the result is true only if all resolved.
        foreach (var c in Components) ok &= c.Ingredient.Resolve(world, "tailoring recipe " + Code);
        return ok;
    }
}
