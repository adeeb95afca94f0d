/*
 * Loads tailoring recipes from the "config/tailoring" assets of each app side and caches them,
 * then answers lookups by pattern collection. A pattern's collection comes from its authored
 * "tailoringCollection" attribute, else from its path after "pattern-". ForPattern picks the
 * selected recipe of that collection. UsesLeft and UseOne track how often a pattern can still be
 * used through a "durability" counter on the stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace TalvoVex.Tailoring;

public static class TailoringRecipes
{
    /// <summary>
    /// One cache entry per side, so client and server keep separately resolved lists; the long is
    /// the elapsed milliseconds at load time.
    /// </summary>
    private static readonly Dictionary<EnumAppSide, (List<TailoringRecipe> list, long at)> _bySide = new();

    public static IReadOnlyList<TailoringRecipe> All(ICoreAPI api)
    {
        long now = api.World.ElapsedMilliseconds;
        // A non-empty list is kept for good; an empty one is retried once more than 5000 ms have
        // passed, e.g. loaded at 1000 ms, it reloads on the first call after 6000 ms.
        if (!_bySide.TryGetValue(api.Side, out var entry) || (entry.list.Count == 0 && now - entry.at > 5000))
        {
            entry = (Load(api), now);
            _bySide[api.Side] = entry;
        }
        return entry.list;
    }

    /// <summary>
    /// Replaces the cached entry whether or not it was empty.
    /// </summary>
    public static void Reload(ICoreAPI api) => _bySide[api.Side] = (Load(api), api.World.ElapsedMilliseconds);

    private static List<TailoringRecipe> Load(ICoreAPI api)
    {
        var list = new List<TailoringRecipe>();
        var assets = api.Assets.GetMany<Dictionary<string, TailoringRecipe>>(api.Logger, "config/tailoring", "talvovex");
        int skipped = 0;
        foreach (var pair in assets.Values)
        {
            foreach (var (code, def) in pair)
            {
                // The dictionary key becomes the recipe code before Resolve runs.
                def.Code = code;
                if (def.Resolve(api.World)) list.Add(def);
                else skipped++;
            }
        }
        api.Logger.Notification("[tailoring] {0} recipe(s) loaded, {1} skipped (item missing — is TalvoVex installed?)", list.Count, skipped);
        return list;
    }

    /// <summary>Collection id: the part of an item path after the "pattern-" prefix.</summary>
    public static string CollectionFromPath(string path) =>
        path != null && path.StartsWith("pattern-", StringComparison.Ordinal) && path.Length > "pattern-".Length
            ? path.Substring("pattern-".Length) : null;

    /// <summary>Collection a stack belongs to: the authored attribute on the item, else its path.</summary>
    public static string CollectionFromPattern(ItemStack pattern) =>
        pattern?.Collectible?.Attributes?["tailoringCollection"].AsString(null)
        ?? CollectionFromPath(pattern?.Collectible?.Code?.Path);

    public static List<TailoringRecipe> ForCollection(ICoreAPI api, string collection)
    {
        var list = new List<TailoringRecipe>();
        // A null or empty collection yields an empty list, so ForPattern returns null.
        if (string.IsNullOrEmpty(collection)) return list;
        foreach (var r in All(api))
            if (r.Collection == collection) list.Add(r);
        return list;
    }

    /// <summary>The chosen recipe of the pattern's collection, or the first one of that collection.</summary>
    public static TailoringRecipe ForPattern(ICoreAPI api, ItemStack pattern, string selected = null)
    {
        var recipes = ForCollection(api, CollectionFromPattern(pattern));
        if (recipes.Count == 0) return null;
        // When no code matches, including when selected is null, the first recipe of the
        // collection in asset load order is used.
        foreach (var r in recipes) if (r.Code == selected) return r;
        return recipes[0];
    }

    /// <summary>Uses left on a pattern: its own counter, else the tier's configured maximum, else its durability.</summary>
    public static int UsesLeft(ItemStack pattern)
    {
        if (pattern == null) return 0;
        // The default of -1 marks a stack with no counter yet; a stored 0 means no uses are left.
        int own = pattern.Attributes.GetInt("durability", -1);
        if (own >= 0) return own;
        string tier = pattern.Collectible?.Attributes?["tailoringTier"].AsString(null) ?? "simple";
        // An unknown tier falls back to the item's remaining durability, floored at 0.
        return AttireConfigService.Tailoring.PatternUses.TryGetValue(tier, out int cap) ? cap : System.Math.Max(0, pattern.Collectible.GetRemainingDurability(pattern));
    }

    public static void UseOne(ItemSlot slot)
    {
        var st = slot.Itemstack;
        if (st == null) return;
        // Example: with a tier cap of 3, a fresh pattern stores 2; a stored 1 drops to 0 and the
        // whole stack is removed.
        int left = UsesLeft(st) - 1;
        if (left <= 0) slot.TakeOutWhole();
        else st.Attributes.SetInt("durability", left);
        // Runs in both branches so the slot change is synced.
        slot.MarkDirty();
    }

    /// <summary>Hand-ins count per collection when the recipe has one, else per recipe.</summary>
    public static string CountKey(TailoringRecipe r) =>
        string.IsNullOrEmpty(r.Collection) ? r.Code : "col:" + r.Collection;
}
