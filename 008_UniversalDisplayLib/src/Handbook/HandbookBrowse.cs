using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace UniversalDisplayLib.Handbook;

/// <summary>
/// Groups an item's variant pages into one handbook page and adds extra text sections. Rules come
/// from Register or from a "handbookGroup" JSON attribute in declared domains. State sits in weak
/// tables, so nothing here keeps a collectible alive.
/// </summary>
public static class HandbookGroups
{
    /// <summary>
    /// A null Key puts every stack of the collectible under the empty key, so all of its pages
    /// become one group. Title falls back through TitleOf.
    /// </summary>
    internal sealed class Rule
    {
        public Func<ItemStack, string>? Key;
        public Func<ItemStack, string>? Title;
        public ItemStack[]? ExtraStacks;
    }

    internal sealed class Section
    {
        public string? Title;
        public Func<ICoreClientAPI, ItemStack, string?>? Text;
    }

    private static Harmony? harmony;
    /// <summary>
    /// Holds both C#-registered rules and JSON rules resolved by RuleFor. A C# rule registered
    /// first wins, because RuleFor checks this table before the JSON.
    /// </summary>
    private static readonly ConditionalWeakTable<CollectibleObject, Rule> rules = new();
    /// <summary>
    /// Remembers collectibles already found to have no JSON rule. A domain added to Apply later
    /// does not clear these entries.
    /// </summary>
    private static readonly ConditionalWeakTable<CollectibleObject, object> noJsonRule = new();
    private static readonly object gate = new();
    /// <summary>
    /// Replaced as a whole under the lock, never changed in place, so a reader can take the
    /// reference and use it without holding the lock.
    /// </summary>
    private static string[] jsonDomains = Array.Empty<string>();
    private static readonly ConditionalWeakTable<CollectibleObject, List<Section>> sections = new();
    private static readonly ConditionalWeakTable<CollectibleObject, ExtraHandbookSection[]> shown = new();

    public static void Register(CollectibleObject collectible, Func<ItemStack, string>? groupKey = null, Func<ItemStack, string>? title = null, IEnumerable<ItemStack>? extraStacks = null)
    {
        if (collectible == null) return;
        // AddOrUpdate, not Add: registering the same collectible again replaces its rule.
        rules.AddOrUpdate(collectible, new Rule
        {
            Key = groupKey,
            Title = title,
            ExtraStacks = extraStacks == null ? null : extraStacks.ToArray()
        });
    }

    /// <summary>
    /// Can be called by several mods. Each call adds its JSON domain, but only the first call
    /// patches, under the first caller's harmony id.
    /// </summary>
    public static void Apply(ICoreClientAPI capi, string harmonyId, string? jsonDomain = null)
    {
        lock (gate)
        {
            // Duplicates are skipped, so calling Apply twice with the same domain keeps one entry.
            if (jsonDomain != null && !jsonDomains.Contains(jsonDomain)) jsonDomains = jsonDomains.Append(jsonDomain).ToArray();
            // Patching twice would run every postfix and prefix twice, so later calls stop once
            // the domains are recorded.
            if (harmony != null) return;

            harmony = new Harmony(harmonyId);
            harmony.Patch(
                AccessTools.Method(typeof(ModSystemSurvivalHandbook), "onCreatePagesAsync"),
                postfix: new HarmonyMethod(typeof(HandbookGroupsCreatePatch), nameof(HandbookGroupsCreatePatch.Postfix)));
            harmony.Patch(
                AccessTools.Method(typeof(GuiDialogHandbook), "OpenDetailPageFor"),
                prefix: new HarmonyMethod(typeof(HandbookGroupsOpenPatch), nameof(HandbookGroupsOpenPatch.Prefix)));
            harmony.Patch(
                AccessTools.Method(typeof(CollectibleBehaviorHandbookTextAndExtraInfo), "addCreatedByInfo"),
                prefix: new HarmonyMethod(typeof(HandbookSectionsPatch), nameof(HandbookSectionsPatch.Prefix)));
        }
    }

    /// <summary>Un-patch everything <see cref="Apply"/> did and forget the registered JSON domains.</summary>
    public static void Remove()
    {
        lock (gate)
        {
            harmony?.UnpatchAll(harmony.Id);
            harmony = null;
            jsonDomains = Array.Empty<string>();
        }
    }

    /// <summary>Append an extra section to the handbook page of <paramref name="collectible"/>.</summary>
    public static void AddSection(CollectibleObject collectible, string title, Func<ICoreClientAPI, string?> text)
    {
        if (text != null) AddSection(collectible, title, (capi, stack) => text(capi));
    }

    /// <summary>
    /// Sections are appended in call order and shown in that order. Adding the same title twice
    /// gives two sections.
    /// </summary>
    public static void AddSection(CollectibleObject collectible, string title, Func<ICoreClientAPI, ItemStack, string?> text)
    {
        if (collectible == null || text == null) return;
        lock (gate)
            sections.GetOrCreateValue(collectible).Add(new Section { Title = title, Text = text });
    }

    /// <summary>The "Can be made with" section: where this item comes from, in whatever mod
    /// supplies it. <paramref name="sources"/> yields mod ids; an empty one means the base
    /// game. Vanilla is listed first, since that is what ships out of the box.</summary>
    public static void AddMadeWith(CollectibleObject collectible, Func<ICoreClientAPI, IEnumerable<string>> sources)
    {
        // The domain of Code picks the lang keys, so a collectible without a code gets no section.
        if (collectible?.Code == null || sources == null) return;
        string domain = collectible.Code.Domain;
        // Dedicated title key in the collectible's domain, with a plain fallback.
        string title = Lang.HasTranslation(domain + ":handbook-mods-title")
            ? domain + ":handbook-mods-title"
            : "Can be made with";
        AddSection(collectible, title, capi => SourcesText(capi, sources(capi), domain));
    }

    /// <summary>The text for a "Can be made with" section. Does not need a registration.</summary>
    public static string SourcesText(ICoreClientAPI capi, IEnumerable<string> sources, string langDomain) =>
        string.Join(", ", (sources ?? Enumerable.Empty<string>())
            .Select(s => string.IsNullOrEmpty(s) ? "game" : s)  // "" is the base game's recipe source
            .Distinct().OrderBy(s => s == "game" ? 0 : 1)
            .Select(s => s == "game"
                ? (Lang.HasTranslation(langDomain + ":handbook-source-game") ? Lang.Get(langDomain + ":handbook-source-game") : "Vanilla")
                : capi.ModLoader.GetMod(s)?.Info?.Name ?? s));

    /// <summary>
    /// Called before each render of the page's created-by info, so it must rebuild our sections
    /// rather than add them again.
    /// </summary>
    internal static void AddSections(ICoreClientAPI capi, CollectibleBehaviorHandbookTextAndExtraInfo handbook, ItemStack stack)
    {
        CollectibleObject? collectible = stack?.Collectible;
        if (capi == null || handbook == null || collectible == null) return;

        List<Section>? registered;
        ExtraHandbookSection[]? before;
        lock (gate)
        {
            // A collectible with no registered sections leaves the page untouched.
            if (!sections.TryGetValue(collectible, out registered)) return;
            registered = registered.ToList();  // render off a snapshot, not the live list
            // What we last wrote into this page, so only our additions are rebuilt and refreshing
            // doesn't just keep appending.
            shown.TryGetValue(collectible, out before);
        }

        var ours = new List<ExtraHandbookSection>();
        foreach (Section section in registered)
        {
            string? body;
            // Text is never null here, because AddSection refuses null handlers.
            try { body = section.Text!(capi, stack!); }
            catch { continue; }                       // a broken handler must not blank the page
            // A handler that returns null or "" drops its section, heading included, for this
            // stack.
            if (string.IsNullOrEmpty(body)) continue;

            // The title may be a lang key.
            string heading = section.Title != null && Lang.HasTranslation(section.Title) ? Lang.Get(section.Title) : section.Title!;
            ours.Add(new ExtraHandbookSection { Title = heading, Text = body! });
        }
        // Drop the sections we wrote last time, keep everybody else's, then append ours.
        var theirs = (handbook.ExtraHandBookSections ?? Array.Empty<ExtraHandbookSection>())
            .Where(s => before == null || !before.Contains(s));

        handbook.ExtraHandBookSections = theirs.Concat(ours).ToArray();
        // Stored even when empty, so a section that drops out on the next render is removed from
        // the page.
        lock (gate) shown.AddOrUpdate(collectible, ours.ToArray());
    }

    /// <summary>
    /// Returns null when the stack has no collectible, or when neither a C# rule nor a JSON rule
    /// applies. In that case the page stays ungrouped.
    /// </summary>
    internal static Rule? RuleFor(ItemStack? stack)
    {
        CollectibleObject? collectible = stack?.Collectible;
        if (collectible == null) return null;
        // Resolve once per collectible, so a miss is not looked up again for every stack.
        if (rules.TryGetValue(collectible, out var cached)) return cached;
        if (noJsonRule.TryGetValue(collectible, out _)) return null;               // known: no attribute

        var rule = JsonRule(collectible);
        if (rule == null) noJsonRule.AddOrUpdate(collectible, null);
        else rules.AddOrUpdate(collectible, rule);   // cached like the C# ones, so later lookups don't re-scan
        return rule;
    }

    private static Rule? JsonRule(CollectibleObject collectible)
    {
        // Only domains declared through Apply, or "*", get a rule from the JSON attribute.
        string[] domains;
        lock (gate) domains = jsonDomains;
        // A collectible without a code matches only "*".
        if (!domains.Contains(collectible.Code?.Domain) && !domains.Contains("*")) return null;

        JsonObject node = collectible.Attributes?["handbookGroup"]!;
        if (node == null || !node.Exists) return null;

        // "by" is either an array of paths or a single path string. An empty string gives no
        // paths, so Key stays null.
        string[] paths = node["by"].IsArray()
            ? node["by"].AsArray<string>(null!, "game") ?? Array.Empty<string>()
            : node["by"].AsString(null) is { Length: > 0 } one ? new[] { one } : Array.Empty<string>();
        string? names = node["names"].AsString(null);
        string? title = node["title"].AsString(null);

        return new Rule
        {
            Key = paths.Length == 0 ? null : s => string.Join("|", paths.Select(p => ValueAt(s.Attributes, p) ?? "")),
            // The title is a lang key that gets one argument per picked value. Each value is
            // looked up through the "names" pattern ({0} replaced by the value); an untranslated
            // value is used as it is, capitalised.
            Title = title == null ? null : s =>
                {
                    string[] values = paths.Select(p => ValueAt(s.Attributes, p) ?? "").ToArray();
                    string Sentence(string value)
                    {
                        if (names != null)
                        {
                            string named = names.Replace("{0}", value);
                            if (Lang.HasTranslation(named)) return Lang.Get(named);
                        }
                        // Guards value[1..], which would throw on an empty string before the first
                        // character was read.
                        if (value.Length == 0) return value;
                        return char.ToUpperInvariant(value[0]) + value[1..];
                    }
                    // Each value becomes one positional argument of the title key: {0} gets the
                    // first path's value, {1} the second.
                    return Lang.Get(title, values.Select((Func<string, object>)Sentence).ToArray());
                },
        };
    }

    /// <summary>Follow a slash-separated path through an item's attributes: "material/1".</summary>
    private static string? ValueAt(ITreeAttribute tree, string path)
    {
        IAttribute? attr = null;
        foreach (string key in path.Split('/'))
        {
            // A missing or non-tree node partway along the path returns null instead of throwing.
            if (tree == null) return null;
            attr = tree[key];
            tree = attr as ITreeAttribute;
        }
        // StringAttribute gives its raw value. Any other kind goes through GetValue().ToString().
        return attr is StringAttribute s ? s.value : (attr?.GetValue()?.ToString());
    }

    // A key function that throws must not take a whole pass down with it.
    internal static string KeyOf(ItemStack stack, Rule rule)
    {
        // A null Key throws here and is caught, so it also yields "", the same as no key.
        try { return rule.Key!(stack) ?? ""; }
        catch { return ""; }
    }

    internal static string TitleOf(ItemStack stack, Rule rule)
    {
        // The rule's own title first, then the collectible's lang key, then the stack's name.
        try
        {
            // A null Title throws here, and the empty catch sends it to the fallbacks.
            string? custom = rule.Title!(stack);
            if (!string.IsNullOrEmpty(custom)) return custom!;
        }
        catch { }
        CollectibleObject collectible = stack.Collectible;
        // Builds domain:block-path or domain:item-path, for example "game:item-stick".
        string key = collectible.Code.Domain + (collectible is Block ? ":block-" : ":item-") + collectible.Code.Path;
        if (Lang.HasTranslation(key)) return Lang.Get(key);
        return stack.GetName();
    }
}

/// <summary>One page for a whole group of variants. <see cref="Variants"/> holds every variant
/// of the group; the list entry cycles through them.</summary>
public sealed class HandbookGroupPage : GuiHandbookItemStackPage
{
    public readonly List<ItemStack> Variants;
    private readonly string groupCode;
    private readonly string title;

    public override string PageCode => groupCode;

    /// <summary>Not a duplicate: there is exactly one of these pages.</summary>
    public override bool IsDuplicate => false;

    /// <summary>
    /// variants must not be empty, because the first one sets the starting stack and the code.
    /// </summary>
    public HandbookGroupPage(ICoreClientAPI api, List<ItemStack> variants, string key, string title) : base(api, variants[0])
    {
        Variants = variants;
        // Contains class, code and key, so two groups of one collectible stay apart. An empty key
        // adds no suffix.
        groupCode = "handbookgroup-" + variants[0].Class + "-" + variants[0].Collectible!.Code + (key.Length > 0 ? "-" + key : "");
        this.title = title;
        TextCacheTitle = StringUtil.ToSearchFriendly(title);
        TextCacheAll = TextCacheTitle;
    }

    /// <summary>Point this page at one of its variants.</summary>
    public void Select(ItemStack variant)
    {
        Stack = variant;
        dummySlot.Itemstack = variant;
    }

    public override void RenderListEntryTo(ICoreClientAPI api, float dt, double x, double y, double cellWidth, double cellHeight)
    {
        // Show the next variant every second.
        Select(Variants[(int)(api.ElapsedMilliseconds / 1000 % Variants.Count)]);

        float size = (float)GuiElement.scaled(25.0);
        float pad = (float)GuiElement.scaled(10.0);
        api.Render.RenderItemstackToGui(dummySlot, x + pad + size / 2f, y + size / 2f, 100.0, size, -1, shading: true, rotate: false, showStackSize: false);
        // The title texture is made once and reused on every frame after that.
        if (Texture == null)
        {
            Texture = new TextTextureUtil(api).GenTextTexture(title, CairoFont.WhiteSmallText());
        }

        api.Render.Render2DTexturePremultipliedAlpha(Texture.TextureId, x + size + GuiElement.scaled(25.0), y + size / 4f - GuiElement.scaled(3.0), Texture.Width, Texture.Height);
    }
}
