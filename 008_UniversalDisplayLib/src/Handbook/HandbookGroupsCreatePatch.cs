using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace UniversalDisplayLib.Handbook;

/// <summary>
/// Runs after the handbook has created its pages: adds the pages for the rules' extra stacks,
/// then merges every page that shares a collectible and group key into one <see cref="HandbookGroupPage"/>.
/// </summary>
public static class HandbookGroupsCreatePatch
{
    public static void Postfix(ICoreClientAPI ___capi, ref List<GuiHandbookPage> __result)
    {
        if (__result == null) return;

        // Page codes already in the list, so an extra stack never shadows an existing page.
        var seen = new HashSet<string>(__result.Select(p => p.PageCode));
        // Stops one collectible's extras being added again for each of its variant pages.
        var drained = new HashSet<CollectibleObject>();

        // Pages for the extra stacks of each collectible's rule, appended once per collectible.
        var injected = new List<GuiHandbookPage>();
        foreach (GuiHandbookItemStackPage page in __result.OfType<GuiHandbookItemStackPage>())
        {
            CollectibleObject? collectible = page.Stack?.Collectible;
            if (collectible == null || !drained.Add(collectible)) continue;
            foreach (ItemStack extra in HandbookGroups.RuleFor(page.Stack)?.ExtraStacks ?? Array.Empty<ItemStack>())
            {
                if (extra?.Collectible == null) continue;
                var inject = new GuiHandbookItemStackPage(___capi, extra);
                if (seen.Add(inject.PageCode)) injected.Add(inject);
                else inject.Dispose();  // a page with this code already exists; never shadow it
            }
        }
        // Added before grouping, so extra stacks are merged into their collectible's groups too.
        __result.AddRange(injected);
        var pagesByKey = new Dictionary<(CollectibleObject item, string key), (HandbookGroups.Rule rule, List<GuiHandbookItemStackPage> pages)>();
        foreach (GuiHandbookItemStackPage page in __result.OfType<GuiHandbookItemStackPage>())
        {
            HandbookGroups.Rule? rule = HandbookGroups.RuleFor(page.Stack);
            if (rule == null) continue;
            (CollectibleObject item, string key) = (page.Stack.Collectible, HandbookGroups.KeyOf(page.Stack, rule));
            if (!pagesByKey.TryGetValue((item, key), out var group))
                pagesByKey[(item, key)] = group = (rule, new List<GuiHandbookItemStackPage>());
            group.pages.Add(page);
        }
        // Returns before replacing indexes, so the previous index for this client stays active.
        if (pagesByKey.Count == 0) return;  // nothing to merge, and nobody to index for

        var index = new GroupIndex();
        var merges = new Dictionary<GuiHandbookItemStackPage, HandbookGroupPage>();
        foreach ((var (item, key), (HandbookGroups.Rule rule, List<GuiHandbookItemStackPage> group)) in pagesByKey)
        {
            var stacks = group.Select(p => p.Stack).ToList();
            // The first page in document order supplies the group's title and starting variant.
            var merged = new HandbookGroupPage(___capi, stacks, key, HandbookGroups.TitleOf(stacks[0], rule));
            foreach (GuiHandbookItemStackPage page in group)
            {
                merges[page] = merged;
                // Each old variant code points to the group page and its own stack, so old links
                // still open that variant.
                index.Aliases[page.PageCode] = (merged, page.Stack);
            }
        }

        // Keep the original document order; each group takes the place of its first page.
        var kept = new List<GuiHandbookPage>();
        var appended = new HashSet<HandbookGroupPage>();
        // Each group takes the place of its first page. Its other pages are dropped, and every
        // replaced page is disposed.
        foreach (GuiHandbookPage page in __result)
        {
            if (page is GuiHandbookItemStackPage s && merges.TryGetValue(s, out var merged))
            {   // dispose what we drop
                if (appended.Add(merged)) kept.Add(merged);
                page.Dispose();
            }
            else kept.Add(page);
        }
        indexes.Remove(___capi);  // Add throws on a key that is already there
        indexes.Add(___capi, index);
        __result = kept;
    }

    /// <summary>Keyed weakly on the client API, so an index never outlives its client.</summary>
    private static readonly ConditionalWeakTable<ICoreClientAPI, GroupIndex> indexes = new();

    private sealed class GroupIndex
    {
        public Dictionary<string, (HandbookGroupPage page, ItemStack stack)> Aliases = new();
    }

    /// <summary>
    /// Rewrites pageCode to the group page and selects the variant. It returns false and leaves
    /// pageCode alone when the code is not an alias.
    /// </summary>
    public static bool Redirect(ICoreClientAPI api, ref string pageCode)
    {
        if (api != null && pageCode != null
            && indexes.TryGetValue(api, out GroupIndex index)
            && index.Aliases.TryGetValue(pageCode, out var target))
        {
            target.page.Select(target.stack);
            pageCode = target.page.PageCode;
            return true;
        }
        return false;
    }
}

/// <summary>Opens the group page for the code of a merged variant page, showing that variant.</summary>
public static class HandbookGroupsOpenPatch
{
    public static void Prefix(GuiDialogHandbook __instance, ICoreClientAPI ___capi,
        System.Collections.Generic.Stack<BrowseHistoryElement> ___browseHistory, ref string pageCode)
    {
        // The redirected code is compared with the page currently at the top of the history.
        if (HandbookGroupsCreatePatch.Redirect(___capi, ref pageCode)
            && ___browseHistory.Count > 0 && ___browseHistory.Peek().Page?.PageCode == pageCode)
            // Same page as before: reload it so the newly selected variant is shown.
            __instance.ReloadPage();
    }
}


/// <summary>
/// Adds the registered extra sections to a handbook page before the game writes its
/// "created by" info.
/// </summary>
public static class HandbookSectionsPatch
{
    public static void Prefix(CollectibleBehaviorHandbookTextAndExtraInfo __instance, ICoreClientAPI capi, ItemStack stack)
    {
        // An exception here would stop the game's created-by info from being written, so it is
        // swallowed.
        try { HandbookGroups.AddSections(capi, __instance, stack); }
        catch { }
    }
}
