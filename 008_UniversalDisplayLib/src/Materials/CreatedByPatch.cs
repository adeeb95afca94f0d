using System;
using System.Linq;
using UniversalDisplayLib.Materials;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace UniversalDisplayLib.Materials;

/// <summary>
/// Remembers which page the handbook is rendering (so the body and output patches know what ingredients really are),
/// and lets the materials system add its section to the page.
/// </summary>
public static class CreatedByPagePatch
{
    // [ThreadStatic] so a handbook page building on another thread can't see this one's page.
    [ThreadStatic]
    public static ItemStack Page;

    public static void Prefix(
        CollectibleBehaviorHandbookTextAndExtraInfo __instance,
        ICoreClientAPI capi,
        ItemStack stack
    )
    {
        // Set before the section is added so the recipe patches run during this page's build can
        // read it.
        Page = stack;

        try
        {
            MaterialsSystem.Instance?.AddModsSection(capi, __instance, stack?.Collectible);
        }
        catch
        {
            // Handbook improvements are cosmetic: never break the handbook over them.
        }
    }

    // Finally no matter how it fails, do not let one result mark all calls as being part of the same page.
    public static Exception Finalizer(
        System.Exception __exception
    )
    {
        // Cleared whatever the outcome, so the next page on this thread doesn't inherit this one's
        // stack.
        Page = null;

        // Returning the exception unchanged lets the handbook see the original failure.
        return __exception;
    }
}

/// <summary>
/// A copied recipe body compares its ingredient stacks against the journal entry's items, whose material attributes are
/// the page's preferences rather than the crafter's, so the loose comparison would ignore the material.
/// A stack of the same item whose material types all match the entry's, and whose other attributes are a subset
/// of the output's, counts as a known recipe output.
/// </summary>
public static class MaterialsHandbookOutputPatch
{
    public static void Postfix
        (
            CollectibleObject __instance, // The target block.
            ItemStack thisStack, // The journal entry's stack.
            ItemStack otherStack, // The recipe's output stack.
            ref bool __result // Default Vintage Story result.
        )
    {
        // Only widens the match; a stack the game already accepts is left alone.
        if (__result) return;
        // Applies only while this exact stack is the page being rendered; another page's
        // comparison keeps the default result.
        if (CreatedByPagePatch.Page != otherStack) return;
        if (__instance != otherStack?.Collectible) return;
        if (thisStack?.Class != otherStack.Class ||
            thisStack.Id != otherStack.Id) return;

        switch (__instance)
        {
            case Block block:
                if (block.GetBehavior<BlockBehaviorMaterials>() == null)
                {
                    return;
                }

                break;

            // Non-block collectibles need the collectible variant of the materials behaviour
            // instead.
            case CollectibleObject collectible:
                if (collectible.CollectibleBehaviors is null ||
                    !collectible.CollectibleBehaviors
                        .Any(b => b is CollectibleBehaviorMaterials))
                {
                    return;
                }

                break;
        }

        var wanted = BlockBehaviorMaterials.TypesOf(thisStack.Attributes);

        var actual = BlockBehaviorMaterials.TypesOf(otherStack.Attributes);

        // An entry with no material types isn't a material stack, so the default answer stands.
        if (wanted.Count == 0 || !wanted.All(
                t => actual.TryGetValue(t.Key, out string id) &&
                     id == t.Value)
            )
        {
            return;
        }

        ITreeAttribute rest = thisStack.Attributes.Clone();

        // Material types are already compared above; only the remaining attributes must be a
        // subset of the output's.
        rest.RemoveAttribute("types");

        __result = rest.IsSubSetOf(null, otherStack.Attributes);
    }
}
