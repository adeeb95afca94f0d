/*
 * Returns the six tool-mode skill items of a held stack whose collectible is exactly ItemHammer,
 * not a subclass, or null when the stack is empty, the mode array is absent or not six long, or
 * any entry is null.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal static class LargeAnvilHammerModes
{
    internal const int Count = 6;
    private static readonly AccessTools.FieldRef<ItemHammer, SkillItem?[]?> Modes
        = AccessTools.FieldRefAccess<ItemHammer, SkillItem?[]?>("toolModes");
    internal static SkillItem?[]? Read(ItemSlot? held)
        => held?.Itemstack?.Collectible is ItemHammer hammer && hammer.GetType() == typeof(ItemHammer) && Modes(hammer) is { } modes && modes.Length == Count && Array.TrueForAll(modes, m => m is not null)
            ? modes
            : null;
}
