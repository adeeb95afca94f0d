/*
 * Reads material definitions (one JSON array per kind, in the config materials folder of each
 * domain), merges them across domains and answers the lookups that blocks, items, recipes and the
 * handbook ask of them. AssetsLoaded builds two tables: `byDomain` keeps each domain's own
 * entries, and `kinds` keeps the merged set, where the first domain in DomainOrder wins each code.
 * Get, ListFor and TryMaterialOfItem read these tables through caches guarded by locks, and those
 * caches are emptied whenever the tables are rebuilt or the client leaves a world. On the server,
 * AssetsLoaded also appends copies of grid recipes so that other domains' material items are
 * accepted. AssetsFinalize then expands creative and handbook stacks into one stack per material
 * combination. On the client, StartClientSide adds the Harmony patches and prepares material
 * textures once the level is finalized.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace UniversalDisplayLib.Materials;

public sealed class MaterialsSystem : ModSystem
{
    /// <summary>
    /// The game starts mod systems in ascending order, so this one runs before any system with a
    /// higher value.
    /// </summary>
    public override double ExecuteOrder() => 0.1;

    /// <summary>
    /// AssetsLoaded strips this prefix from each asset path, and the remaining file name, minus
    /// ".json", is the kind.
    /// </summary>
    public const string Folder = "config/universaldisplay/materials/";
    /// <summary>
    /// Set from the mod id in Start. It ranks first in DomainOrder and is the base of every Harmony
    /// id used here.
    /// </summary>
    public string OwnDomain { get; private set; }
    /// <summary>
    /// Created only in StartClientSide, so on the server it stays null and Dispose's
    /// null-conditional call does nothing.
    /// </summary>
    private Harmony clientHarmony;
    private ICoreAPI api;

    /// <summary>
    /// Set in Start, so it is null before then. The behaviors and MaterialRecipes reach this system
    /// through it.
    /// </summary>
    public static MaterialsSystem Instance { get; private set; }

    // kind -> code -> definition, merged from every domain's files.
    private Dictionary<string, Dictionary<string, MaterialDefinition>> kinds = new();
    // domain -> kind -> code: the kit's own file, or a kind starred in it, wins over a shared one.
    private Dictionary<string, Dictionary<string, Dictionary<string, MaterialDefinition>>> byDomain = new();
    /// <summary>
    /// Returns the live merged table, inner dictionaries included. AssetsLoaded swaps in a new
    /// table rather than editing this one, so a reference kept from an earlier load keeps the old
    /// data.
    /// </summary>
    public IReadOnlyDictionary<string, Dictionary<string, MaterialDefinition>> Kinds => kinds;

    // domain -> item code -> (kind, code)
    private readonly Dictionary<string, Dictionary<string, (string Kind, string Code)>> itemIndex = new();
    // domain|item code -> (kind, code) read off a starred pattern, (null, null) when none matches
    private readonly Dictionary<string, (string Kind, string Code)> notListed = new();
    /// <summary>
    /// A key has the form "domain|kind|item code". Misses are stored as null so the pattern search
    /// is not repeated.
    /// </summary>
    private readonly Dictionary<string, string> ofKind = new(); // domain|kind|item code -> code, null when unknown
    /// <summary>
    /// The key joins the domain, the kinds, the start combination's key and max. Only non-empty
    /// results are stored.
    /// </summary>
    private readonly Dictionary<string, List<Dictionary<string, string>>> cycleCache = new();
        /// <summary>
        /// Keyed by block Id, and emptied on LeaveWorld.
        /// </summary>
        private readonly Dictionary<int, IList<string>> kindsFor = new();

    // Cycling a block can put together combinations the game's recipe files
    // never define, so the handbook builds them itself.
    public const int MaxHandbookCycle = 1;

    // Each collectible gets its 'can be made with' section added once; the
    // handbook reloads extra sections on every open, which would stack them.
    private readonly HashSet<CollectibleObject> modsSectionDone = new();

    /// <summary>
    /// Runs on both sides before assets load, so the behavior classes exist by the time block and
    /// item JSON is resolved.
    /// </summary>
    public override void Start(ICoreAPI api)
    {
        // Assigned first so that anything reached from the registrations below can already find
        // the system.
        Instance = this;
        this.api = api;
        OwnDomain = Mod.Info.ModID;
        MaterialRecipes.Logger = api.Logger;

        // These three names are also what BlockCodesUsingMaterials searches blocktype files for,
        // so changing one here breaks the recipe copies.
        api.RegisterBlockBehaviorClass("UDMaterials", typeof(BlockBehaviorMaterials));
        api.RegisterBlockEntityBehaviorClass("UDMaterials", typeof(BEBehaviorMaterials));
        api.RegisterCollectibleBehaviorClass("UDMaterials", typeof(CollectibleBehaviorMaterials));

        // Applied on both sides under a Harmony id derived from the mod id. Dispose removes it
        // only when Start has run.
        SameMaterialsPatch.Apply(OwnDomain + ".materialskit.recipes");
    }

    public override void Dispose()
    {
        // `api` is set only in Start, so this skips the removal when Start never ran.
        if (api != null) SameMaterialsPatch.Remove();
        clientHarmony?.UnpatchAll(clientHarmony.Id);
        clientHarmony = null;
        // Handbook groups are removed regardless of side.
        Handbook.HandbookGroups.Remove();
        api = null;
    }

    // False when an own-material grid recipe's grid cannot be read, or when
    // an ingredient's material differs from the one its block source carries.
    internal bool SameMaterialsInGrid(IPlayer player, GridRecipe recipe, ItemSlot[] ingredients, int gridWidth)
    {
        // With nothing to inspect, the craft is allowed. Returning true means the craft is allowed
        // and false means it is refused.
        if (recipe == null || ingredients == null) return true;
        // A recipe with material letters whose output carries the block behavior must resolve one
        // material per kind from the grid; ReadGrid returning null refuses the craft.
        if (MaterialRecipes.LettersOf(recipe).Count > 0
            && MaterialRecipes.OutputUsesMaterials(recipe)
            && MaterialRecipes.ReadGrid(recipe, ingredients, gridWidth, recipe.Output?.ResolvedItemStack?.Collectible?.Code?.Domain) == null)
        {
            return false;
        }
        // Only recipes that copy attributes from an ingredient go on to the mix check below.
        if (recipe.CopyAttributesFrom == null) return true;

        // A refiltering output has no single material, so the mix is read off
        // the ingredients.
        var block = recipe.Output?.ResolvedItemStack?.Collectible as Block;
        // Without the block materials behavior on the output there is no material combination to
        // protect, so the craft is allowed.
        var behavior = block?.GetBehavior<BlockBehaviorMaterials>();
        if (behavior == null) return true;

        // The combination is taken from the first ingredient that is a materials block with stored
        // types.
        Dictionary<string, string> combo = null;
        foreach (var slot in ingredients)
        {
            var stack = slot?.Itemstack;
            // Items and blocks without the behavior are passed over here; they are judged by their
            // own material in the second loop.
            if (stack?.Collectible is not Block source
                || source.GetBehavior<BlockBehaviorMaterials>() == null) continue;
            var types = BlockBehaviorMaterials.TypesOf(stack.Attributes);
            if (types.Count > 0)
            {
                combo = types;
                break;
            }
        }
        // No ingredient carries a combination, so there is nothing to compare against.
        if (combo == null) return true;

        foreach (var slot in ingredients)
        {
            var stack = slot?.Itemstack;
            if (stack?.Collectible?.Code == null) continue;
            // Each ingredient is mapped to its (kind, code) in the output block's domain; items
            // that are no material are skipped.
            if (!TryMaterialOfItem(stack.Collectible.Code, out var kind, out var code, block.Code?.Domain)) continue;
            // For example, combination {wood: oak} with an ingredient resolving to (wood, birch)
            // refuses the craft. A kind missing from the combination is not checked.
            if (combo.TryGetValue(kind, out var chosen) && chosen != code) return false;
        }
        return true;
    }

    // The material kind and code of an item. Listed items are found through
    // an index per domain; others by matching a starred item pattern.
    public bool TryMaterialOfItem(AssetLocation itemCode, out string kind, out string code, string domain = null)
    {
        // Both outputs are cleared first so they are null on every false return.
        kind = code = null;
        if (itemCode == null) return false;
        // A null domain is cached under "" but still passed as null to ListFor and Get, which then
        // see only the shared materials.
        var contextDomain = domain ?? "";
        // The full "domain:path" form, which is both the index key and the regex target.
        var target = itemCode.ToString();
        // The same lock guards itemIndex, notListed and ofKind, and AssetsLoaded clears all three
        // under it.
        lock (itemIndex)
        {
            // The index for a domain is built on first use. TryAdd keeps the first (kind, code)
            // found for an item, so when two materials name the same item, the earlier kind and
            // the domain's own listing win.
            if (!itemIndex.TryGetValue(contextDomain, out var index))
            {
                index = new();
                foreach (var k in kinds.Keys) foreach (var c in ListFor(k, domain))
                {
                    var item = Get(k, c, domain)?.Item;
                    if (!string.IsNullOrEmpty(item)) index.TryAdd(new AssetLocation(item).ToString(), (k, c));
                }
                itemIndex[contextDomain] = index;
            }
            if (index.TryGetValue(target, out var hit))
            {
                (kind, code) = hit;
                return true;
            }

            // Unlisted items fall back to starred patterns, and the answer, hit or miss, is
            // remembered for this domain and item.
            var noteKey = contextDomain + "|" + target;
            if (!notListed.TryGetValue(noteKey, out var note))
            {
                note = (null, null);
                foreach (var k in kinds.Keys)
                {
                    foreach (var def in StarsFor(k, domain))
                    {
                        if (string.IsNullOrEmpty(def.Item) || !def.Item.Contains("{code}")) continue;
                        // A starred Item such as "game:planks-{code}" becomes "game:planks-*". The
                        // escaped regex "^game:planks-(.+)$" then matches "game:planks-oak" and
                        // captures "oak" as the code.
                        var pattern = new AssetLocation(def.Item.Replace("{code}", "*"));
                        var match = new Regex("^" + Regex.Escape(pattern.ToString()).Replace(@"\*", "(.+)") + "$").Match(target);
                        if (!match.Success) continue;
                        // The first kind whose star matches wins, in the order of the merged kinds
                        // table.
                        note = (k, match.Groups[1].Value);
                        break;
                    }
                    if (note.Kind != null) break;
                }
                // A miss is stored as (null, null), so later calls return false without scanning
                // again.
                notListed[noteKey] = note;
            }
            (kind, code) = note;
        }
        return kind != null;
    }

    // The code of an item inside one kind, or null when it is not one. The
    // listed materials are checked first, then the kind's starred patterns.
    public bool TryMaterialOfItem(AssetLocation itemCode, string kind, string domain, out string code)
    {
        code = null;
        // An unknown kind can hold nothing, so false is returned before any cache entry is made.
        if (itemCode == null || kind == null || !kinds.ContainsKey(kind)) return false;
        // Kind is part of the key, so the same item can map to different codes in different kinds.
        var key = domain + "|" + kind + "|" + (string)itemCode;
        lock (itemIndex)
        {
            // A cached null turns back into false.
            if (ofKind.TryGetValue(key, out code)) return code != null;
            var target = itemCode.ToString();
            // Listed materials are checked first, in ListFor order (the domain's own before the
            // shared).
            foreach (var candidate in ListFor(kind, domain))
            {
                var item = Get(kind, candidate, domain)?.Item;
                if (!string.IsNullOrEmpty(item) && new AssetLocation(item).ToString() == target)
                {
                    code = candidate;
                    break;
                }
            }
            if (code == null)
            {
                // Stars are then tried, the domain's own first.
                foreach (var def in StarsFor(kind, domain))
                {
                    if (string.IsNullOrEmpty(def.Item) || !def.Item.Contains("{code}")) continue;
                    var pattern = new AssetLocation(def.Item.Replace("{code}", "*"));
                    var match = new Regex("^" + Regex.Escape(pattern.ToString()).Replace(@"\*", "(.+)") + "$").Match(target);
                    if (!match.Success) continue;
                    var candidate = match.Groups[1].Value;
                    // A star marked ListedOnly only confirms codes the kind already lists; it
                    // cannot invent a new one.
                    if (def.ListedOnly && !ListFor(kind, domain).Contains(candidate)) continue;
                    // Never substitute a code whose textures would be a
                    // missing-texture cube, whatever its item is called.
                    var canUse = api == null || Get(kind, candidate, domain) is not { } resolved || TexturesInstalled(api, resolved);
                    if (!canUse) continue;
                    // Only the first candidate that passes the checks is taken.
                    code = candidate;
                    break;
                }
            }
            // Null is cached as well, and the cache lookup above turns it back into false.
            ofKind[key] = code;
        }
        return code != null;
    }

    // The starred entries of a kind: the domain's own first, then the shared one.
    private IEnumerable<MaterialDefinition> StarsFor(string kind, string domain)
    {
        // The domain's own star is yielded first, then the shared one. When that domain won the
        // merge, both may be the same definition.
        if (domain != null && byDomain.TryGetValue(domain, out var ownKinds)
            && ownKinds.TryGetValue(kind, out var own)
            && own.TryGetValue("*", out var ownAny)) yield return ownAny;
        // The shared starred entry is always yielded after the domain's own.
        if (kinds.TryGetValue(kind, out var shared)
            && shared.TryGetValue("*", out var any)) yield return any;
    }

    // True when the pattern matches the item of a material the kind lists.
    public bool IsItemPatternOf(string kind, AssetLocation pattern, string domain = null)
        => pattern != null && kinds.ContainsKey(kind)
            && ListFor(kind, domain).Any(c => Get(kind, c, domain)?.Item is { Length: > 0 } item && WildcardUtil.Match(pattern, new AssetLocation(item)));

    /// <summary>
    /// Runs only on the client, after Start.
    /// </summary>
    public override void StartClientSide(ICoreClientAPI capi)
    {
        // A separate Harmony id, so Dispose can unpatch exactly these client patches.
        clientHarmony = new Harmony(OwnDomain + ".materialskit.client");

        // The slideshow created before our patch is replaced mid-tooltip, so
        // the component being constructed is patched instead: every tooltip
        // that shows a recipe uses one.
        var ctor = AccessTools.Constructor(typeof(SlideshowGridRecipeTextComponent), new[] {
            typeof(ICoreClientAPI), typeof(GridRecipe[]), typeof(double), typeof(EnumFloat),
            typeof(Action<ItemStack>), typeof(ItemStack[]) });
        // Prefix and postfix wrap the six-parameter constructor matched above; a constructor with
        // other parameters is not patched.
        clientHarmony.Patch(ctor, prefix: new HarmonyMethod(typeof(MaterialsHandbookPatch), nameof(MaterialsHandbookPatch.Prefix)),
            postfix: new HarmonyMethod(typeof(MaterialsHandbookPatch), nameof(MaterialsHandbookPatch.Postfix)));

        // The finalizer runs even when the handbook method throws.
        clientHarmony.Patch(
            AccessTools.Method(typeof(CollectibleBehaviorHandbookTextAndExtraInfo), "addCreatedByInfo"),
            prefix: new HarmonyMethod(typeof(CreatedByPagePatch), nameof(CreatedByPagePatch.Prefix)),
            finalizer: new HarmonyMethod(typeof(CreatedByPagePatch), nameof(CreatedByPagePatch.Finalizer)));

        // This postfix runs on every Satisfies call of every collectible, not only on materials
        // kits.
        clientHarmony.Patch(AccessTools.Method(typeof(CollectibleObject), nameof(CollectibleObject.Satisfies)),
            postfix: new HarmonyMethod(typeof(MaterialsHandbookOutputPatch), nameof(MaterialsHandbookOutputPatch.Postfix)));

        // Ground storage's texture lookup; the postfix itself reacts only to stacking piles
        // holding a kit.
        clientHarmony.Patch(GroundPileMaterialsPatch.TargetMethod(),
            postfix: new HarmonyMethod(typeof(GroundPileMaterialsPatch), nameof(GroundPileMaterialsPatch.Postfix)));

        // With AllDomains set, groups are applied for "*" rather than only this mod's domain.
        Handbook.HandbookGroups.Apply(capi, OwnDomain + ".handbookgroups", KitSettings.AllDomains ? "*" : OwnDomain);

        // Clears every per-world cache, so the next world's items, recipes and textures are looked
        // up afresh.
        capi.Event.LeaveWorld += () =>
        {
            // Each cache is cleared under the lock its readers take.
            lock (modsSectionDone) modsSectionDone.Clear();
            lock (cycleCache) cycleCache.Clear();
            lock (kindsFor) kindsFor.Clear();
            MaterialTextures.Clear();
            BlockBehaviorMaterials.ClearMeshes(capi);
            CollectibleBehaviorMaterials.ClearMeshes();
        };
        // Textures are only made once the level is finalized, when the client's atlases exist.
        capi.Event.LevelFinalize += () =>
        {
            // Every non-star material texture is handed over first, then the overlay compositions
            // are built.
            MaterialTextures.Prepare(capi, AllTextures());
            PrepareOverlays(capi);
        };
    }

    // Makes the textures with material overlays once, at load.
    private void PrepareOverlays(ICoreClientAPI capi)
    {
        // Counts only compositions that TryGet reports as made; the number is used for the log
        // line.
        var made = 0;
        // Keys from MaterialTextures.KeyOf, so each effective texture and overlay set is composed
        // once across all blocks.
        var texturesMade = new HashSet<string>();
        // Blocks whose domain, slots, fixed textures and overlays all match produce the same
        // compositions, so only the first of them is processed.
        var composed = new HashSet<string>();
        foreach (var block in capi.World.Blocks)
        {
            // Only blocks with the block materials behavior take part.
            var behavior = block?.GetBehavior<BlockBehaviorMaterials>();
            if (behavior == null) continue;
            var composeKey = block.Code?.Domain + "@" + string.Join("|",
                behavior.Slots.Select(s => s.Key + ":" + string.Join(",", s.Value.Select(r => r.Key + "=" + r.Value))))
                + "#" + string.Join(",", behavior.Fixed.Select(f => f.Key + "=" + f.Value))
                + "#" + string.Join(",", behavior.Overlays.Select(o => o.Key + "=" + string.Join("+", o.Value ?? Array.Empty<string>())));
            // Blocks set up alike share their textures: one pass.
            if (!composed.Add(composeKey)) continue;
            // Each texture code of the block is checked for overlays coming from the block itself
            // or from any shared material.
            foreach (var textureCode in behavior.TextureCodes)
            {
                // The slot this texture stands for.
                var slot = behavior.Slots.FirstOrDefault(s => s.Value.ContainsKey(textureCode)).Key;
                // Every shared material that overlays this texture.
                var sharedOverlays = kinds.SelectMany(k => k.Value.Values
                    .Where(d => d.Code != "*" && d.Overlays.ContainsKey(textureCode))
                    .Select(d => (Kind: k.Key, Code: d.Code))).ToList();
                // A texture with no overlay source at all needs no composition.
                if (!behavior.Overlays.ContainsKey(textureCode) && sharedOverlays.Count == 0) continue;

                // When the texture belongs to a known slot kind, every material of that kind in
                // the block's domain is a context; otherwise a single null context is used.
                var contexts = slot != null && kinds.ContainsKey(slot)
                    ? ListFor(slot, block.Code?.Domain).ToList()
                    : new List<string> { null };
                // Each context yields the base combination plus one combination per shared overlay
                // material of another kind.
                foreach (var context in contexts)
                {
                    // With a null context the combination is empty, and Resolve works from the
                    // block's fixed texture alone.
                    var baseCombo = new Dictionary<string, string>();
                    if (slot != null && context != null) baseCombo[slot] = context;
                    // The base combination always comes first in the list.
                    var combos = new List<Dictionary<string, string>> { baseCombo };
                    foreach (var (kind, code) in sharedOverlays.Where(o => o.Kind != slot))
                        combos.Add(new Dictionary<string, string>(baseCombo) { [kind] = code });
                    // Each combination is resolved to an effective texture and its overlays.
                    foreach (var combo in combos)
                    {
                        // Resolve decides the texture and overlays; combinations yielding no
                        // texture or no overlays are skipped.
                        var (effective, overlays) = behavior.Resolve(combo, textureCode);
                        // Combinations with no effective texture or with no overlays have nothing
                        // to compose.
                        if (effective == null || overlays.Count == 0) continue;
                        // Different blocks and contexts often resolve to the same composition, so
                        // it is keyed and only built once.
                        if (!texturesMade.Add(MaterialTextures.KeyOf(effective, overlays))) continue;
                        // A TryGet that fails is not counted in `made`.
                        if (MaterialTextures.TryGet(capi, effective, overlays, null, out _)) made++;
                    }
                }
            }
        }
        // Logs only when at least one composition was made.
        if (made > 0) capi.Logger.Event("[Materials Kit] {0} material texture(s) with overlays made at load", made);
    }

    // Files load so that lower-sorted domains win: the kit, then its
    // dependencies in their dependency order, then the rest sorted. Later
    // entries are warned and ignored.
    public override void AssetsLoaded(ICoreAPI api)
    {
        // Layout: domain, then kind, then code, then definition. This becomes `byDomain`
        // unchanged.
        var raw = new Dictionary<string, Dictionary<string, Dictionary<string, MaterialDefinition>>>();
        // Domains in the order they are first met, which follows the sorted asset order; this
        // order decides who wins a code in the merge.
        var order = new List<string>();
        // AllDomains reads every mod's folder; otherwise only this mod's own.
        var assets = KitSettings.AllDomains ? api.Assets.GetMany(Folder) : api.Assets.GetMany(Folder, OwnDomain);
        // DomainOrder ranks this mod first, then FirstDomains, then the rest. Within a rank,
        // location strings sort the files.
        foreach (var asset in assets.OrderBy(a => DomainOrder(a.Location.Domain)).ThenBy(a => a.Location.ToString()))
        {
            // Path relative to the materials folder, e.g. "wood.json".
            var file = asset.Location.Path.Substring(Folder.Length);
            // Only top-level .json files count; files in subfolders are ignored.
            if (!file.EndsWith(".json") || file.Contains('/')) continue;
            // The file name is the kind, so "wood.json" holds kind "wood".
            var kind = file[..^".json".Length];
            var domain = asset.Location.Domain;
            try
            {
                // The domain and kind entries are created before parsing, so a file that fails to
                // parse still makes its kind known, with no materials of its own.
                if (!raw.TryGetValue(domain, out var domainKinds))
                {
                    raw[domain] = domainKinds = new();
                    order.Add(domain);
                }
                if (!domainKinds.TryGetValue(kind, out var defs)) domainKinds[kind] = defs = new();

                // A later entry with the same code overwrites an earlier one within the same
                // domain and kind.
                foreach (var def in asset.ToObject<MaterialDefinition[]>() ?? Array.Empty<MaterialDefinition>())
                {
                    // An entry without a code cannot be keyed, so it is logged and skipped.
                    if (string.IsNullOrWhiteSpace(def?.Code))
                    {
                        api.Logger.Error("[Materials Kit] A {0} material in {1} has no code - skipped", kind, asset.Location);
                        continue;
                    }
                    // Filled in so that later code can index Textures and Overlays without null
                    // checks.
                    def.Textures ??= new();
                    def.Overlays ??= new();
                    defs[def.Code] = def;
                }
            }
            catch (Exception e)
            {
                // One unreadable file is logged and the rest still load.
                api.Logger.Error("[Materials Kit] Cannot read {0}: {1}", asset.Location, e.Message);
            }
        }

        // A domain's own star fills the gaps of that domain's materials first; FillFrom only sets
        // what is still missing.
        foreach (var domainKinds in raw.Values)
            foreach (var defs in domainKinds.Values)
                if (defs.TryGetValue("*", out var any)) FillFrom(any, defs.Values);

        // The merged table is built fresh and only assigned once complete.
        var kinds = new Dictionary<string, Dictionary<string, MaterialDefinition>>();
        var origin = new Dictionary<(string Kind, string Code), string>();
        // Domains are merged in first-seen order.
        foreach (var domain in order)
        {
            foreach (var (kind, defs) in raw[domain])
            {
                // The first domain to define a (kind, code) pair keeps it.
                if (!kinds.TryGetValue(kind, out var target)) kinds[kind] = target = new();
                foreach (var def in defs.Values)
                {
                    // The first domain to define a code keeps it in the merged table.
                    if (!target.TryGetValue(def.Code, out var existing))
                    {
                        target[def.Code] = def;
                        // Remembered only so the conflict warning can name the winning domain.
                        origin[(kind, def.Code)] = domain;
                    }
                    else if (def.Code != "*" && !SameDefinition(existing, def))
                        api.Logger.Warning("[Materials Kit] {0} '{1}' is defined differently by {2} and {3} - each mod's blocks use their own; others use {2}'s", kind, def.Code, origin[(kind, def.Code)], domain);
                }
            }
        }

        // A material a mod defines alone still gets the starred fallbacks.
        foreach (var (kind, defs) in kinds)
            if (defs.TryGetValue("*", out var any))
                foreach (var domainKinds in raw.Values)
                    if (domainKinds.TryGetValue(kind, out var own)) FillFrom(any, own.Values);
        // Swapped in whole, so lookups never see a half-built table.
        this.kinds = kinds;
        // Every domain's entries, the winners included, stay reachable for domain-specific
        // lookups.
        byDomain = raw;
        // The item caches depend on the tables just replaced, so they are cleared under their
        // shared lock.
        lock (itemIndex)
        {
            itemIndex.Clear();
            notListed.Clear();
            ofKind.Clear();
        }
        // Cycle results also derive from the tables, so they are emptied too.
        lock (cycleCache) cycleCache.Clear();

        api.Logger.Event("[Materials Kit] Materials: {0}", string.Join(", ", kinds.Select(k => k.Value.Count + " " + k.Key)));
        // Recipe copies are made only on the server, by rewriting the grid recipe assets in
        // memory.
        if (api.Side == EnumAppSide.Server) MakeRecipes(api);
    }

    // Where a material comes from: what its file says, else the domain of its
    // item, else the game.
    public string SourceOf(string kind, string code, string domain)
    {
        // Resolved through Get, so a domain's own entry or a star's concrete copy can answer.
        var def = Get(kind, code, domain);
        // An explicit Source wins.
        if (!string.IsNullOrEmpty(def?.Source)) return def.Source;
        // Otherwise the item's domain is used; for example, "mymod:planks-oak" gives "mymod". An
        // item without a prefix takes AssetLocation's default domain, and a material without an
        // item is "game".
        return string.IsNullOrEmpty(def?.Item) ? "game" : new AssetLocation(def.Item).Domain;
    }

    // The grid recipe that makes a collectible from material letters.
    public GridRecipe MaterialRecipeFor(IWorldAccessor world, CollectibleObject collectible)
        => collectible != null && world != null
            && world.GridRecipes?.FirstOrDefault(r => r?.Output?.ResolvedItemStack?.Collectible == collectible
                && MaterialRecipes.LettersOf(r).Count > 0) is GridRecipe recipe
            ? recipe : null;

    /// <summary>
    /// Returns up to `max` combinations of the given kinds, starting from `start` when it covers
    /// them all.
    /// </summary>
    public List<Dictionary<string, string>> CycleCombos(IWorldAccessor world, IList<string> kinds,
        string domain, IReadOnlyDictionary<string, string> start, int max)
    {
        // An empty request yields a fresh empty list that is not cached.
        if (kinds == null || kinds.Count == 0 || max <= 0) return new();
        // The start combination and max are part of the key, since both change the result.
        var key = domain + "|" + string.Join(",", kinds) + "|" + BlockBehaviorMaterials.KeyOf(start) + "|" + max;
        // The cached list itself is returned, so every caller with the same key shares one
        // instance.
        lock (cycleCache) if (cycleCache.TryGetValue(key, out var cached)) return cached;
        // Computed outside the lock, so two threads may both compute the same key; the last one
        // stored wins.
        var combos = CycleCombosUncached(world, kinds, domain, start, max);
        // An empty result is not stored, so a world that lacked the items is asked again next
        // time.
        if (combos.Count > 0) lock (cycleCache) cycleCache[key] = combos;
        return combos;
    }

    private List<Dictionary<string, string>> CycleCombosUncached(IWorldAccessor world, IList<string> kinds,
        string domain, IReadOnlyDictionary<string, string> start, int max)
    {
        // Filled through the local Add function below, which caps the size at max and skips
        // duplicates.
        var combos = new List<Dictionary<string, string>>();
        // Per kind, the codes whose item exists in this world.
        var codes = new Dictionary<string, List<string>>();
        // Every kind must end up with at least one usable code.
        foreach (var kind in kinds)
        {
            var listed = new List<string>();
            foreach (var code in ListFor(kind, domain))
            {
                var item = Get(kind, code, domain)?.Item;
                // A material without an item cannot be put in the world, so it takes no part in
                // cycling.
                if (item == null || item.Length == 0) continue;
                var location = new AssetLocation(item);
                // With a null world every code fails this test, so the result is empty.
                if (world?.GetItem(location) == null && world?.GetBlock(location) == null) continue;
                listed.Add(code);
            }
            // A kind with no usable code makes every combination impossible, so the result is
            // empty.
            if (listed.Count == 0) return combos;
            codes[kind] = listed;
        }

        // The cycle starts at the given combination when it covers every kind.
        var startCombo = start != null && kinds.All(start.ContainsKey)
            ? kinds.ToDictionary(k => k, k => start[k]) : null;
        // Each slot then keeps to the materials of its starting material's source.
        if (startCombo != null)
            foreach (var kind in kinds)
            {
                // A kind is narrowed to the start material's source, but only if that leaves any
                // codes.
                var source = SourceOf(kind, startCombo[kind], domain);
                var sameSource = codes[kind].Where(c => SourceOf(kind, c, domain) == source).ToList();
                if (sameSource.Count > 0) codes[kind] = sameSource;
            }
        // True when the start uses two or more different materials.
        var differs = startCombo != null && startCombo.Values.Distinct().Count() > 1;

        // Keys from BlockBehaviorMaterials.KeyOf; no combination is added twice.
        var seen = new HashSet<string>();
        void Add(Dictionary<string, string> combo)
        {
            if (combos.Count < max && seen.Add(BlockBehaviorMaterials.KeyOf(combo))) combos.Add(combo);
        }
        // The start combination always leads when it covers every kind.
        if (startCombo != null) Add(startCombo);
        // A mixed start is cycled through every mixed combination, like an odometer.
        if (differs && kinds.Count > 1)
        {
            // Every mixed combination, counting on from the start.
            var index = kinds.Select(k => Math.Max(0, codes[k].IndexOf(startCombo[k]))).ToArray();
            // Product of the list sizes, kept as a long so that many long lists do not overflow an
            // int.
            var total = kinds.Aggregate(1L, (n, k) => n * codes[k].Count);
            // Stops after every combination or once max is reached.
            for (long j = 0; j < total && combos.Count < max; j++)
            {
                var combo = new Dictionary<string, string>();
                for (int i = 0; i < kinds.Count; i++) combo[kinds[i]] = codes[kinds[i]][index[i]];
                // Combinations using one material everywhere are left out of a mixed cycle.
                if (combo.Values.Distinct().Count() > 1) Add(combo);
                // The last kind turns fastest. For example, with a=[x,y], b=[x,z] and start
                // {a:y,b:z}, the order after the start is {x,x} (skipped), {x,z}, then {y,x}.
                for (int i = kinds.Count - 1; i >= 0; i--)
                {
                    // Wraps a position to zero and carries into the kind before it.
                    index[i] = (index[i] + 1) % codes[kinds[i]].Count;
                    if (index[i] != 0) break;
                }
            }
        }
        else
        {
            // One kind, or a block that takes one material for every slot:
            // each cycle starts at the block's own material.
            var all = codes[kinds[0]].Concat(codes.Values.SelectMany(l => l)).Distinct().ToList();
            // The cycle begins at the start's first-kind code; a code not in the list counts as
            // position zero.
            var startIndex = startCombo != null ? Math.Max(0, all.IndexOf(startCombo[kinds[0]])) : 0;
            // Each step yields one combination, until the list is exhausted or max is reached.
            for (int step = 0; step < all.Count && combos.Count < max; step++)
            {
                var position = (startIndex + step) % all.Count;
                var code = all[position];
                var combo = new Dictionary<string, string>();
                // A kind that lists the code takes it; otherwise it takes its own code at the same
                // position, wrapped. For example, a=[oak,birch] and b=[oak] give {oak,oak} then
                // {birch,oak}.
                foreach (var kind in kinds) combo[kind] = codes[kind].Contains(code) ? code : codes[kind][position % codes[kind].Count];
                Add(combo);
            }
        }
        return combos;
    }

    // The kinds a block takes, from the kit's own recipe when it has one,
    // else from its behavior's slots.
    public IList<string> KindsFor(IWorldAccessor world, Block block)
    {
        // A null block has no kinds; the array returned is not cached.
        if (block == null) return Array.Empty<string>();
        lock (kindsFor)
        {
            // Cached per block Id until LeaveWorld.
            if (kindsFor.TryGetValue(block.Id, out var cached)) return cached;
            var recipe = MaterialRecipeFor(world, block);
            // The recipe's letters can name a kind more than once, hence Distinct; without a
            // recipe the behavior's slots are used.
            var list = recipe != null ? MaterialRecipes.LettersOf(recipe).Values.Distinct().ToList()
                : block.GetBehavior<BlockBehaviorMaterials>()?.Slots.Keys.ToList() ?? new List<string>();
            // A registry without recipes yet could be the cause: retried later.
            if (recipe != null || world?.GridRecipes?.Count > 0) kindsFor[block.Id] = list;
            // Returns the list whether or not it was stored, so an uncached result is still used
            // this time.
            return list;
        }
    }


    // The block's handbook entry gets one section naming, per kind, the
    // sources of the materials it can be made with - only installed ones.
    internal void AddModsSection(ICoreClientAPI capi, CollectibleBehaviorHandbookTextAndExtraInfo handbook, CollectibleObject collectible)
    {
        // Missing inputs mean no section is added.
        if (capi == null || handbook == null || collectible == null) return;
        // Blocks read the switch from the block behavior; items read it from the collectible
        // behavior.
        var enabled = (collectible as Block)?.GetBehavior<BlockBehaviorMaterials>()?.HandbookMods == true
            || (collectible is Item ? collectible.GetCollectibleBehavior<CollectibleBehaviorMaterials>(true)?.HandbookMods : null) == true;
        // Collectibles without the switch get no section.
        if (!enabled) return;
        lock (modsSectionDone)
        {
            // Marked done before the text is built, so a collectible with no text is not retried
            // until LeaveWorld clears the set.
            if (!modsSectionDone.Add(collectible)) return;
            // Null when the collectible has recipes but none built from materials.
            var text = ModsText(capi, collectible);
            // Nothing to show means no section is added.
            if (string.IsNullOrEmpty(text)) return;
            var domain = collectible.Code?.Domain;
            // The section title comes from a lang key when one exists, else a fixed English
            // fallback.
            var section = new ExtraHandbookSection
            {
                Title = HandbookLangKey(domain, "handbook-mods-title") ?? "Can be made with",
                Text = text
            };
            // The new section is appended, keeping any sections the collectible already has.
            handbook.ExtraHandBookSections = (handbook.ExtraHandBookSections ?? Array.Empty<ExtraHandbookSection>()).Append(section).ToArray();
        }
    }

    // The sources a collectible's materials can come from, one kind apiece;
    // null when it has grid recipes but none made from materials.
    private string ModsText(ICoreClientAPI capi, CollectibleObject collectible)
    {
        // Sources are looked up in the collectible's own domain.
        var domain = collectible.Code?.Domain;
        // The recipe whose letters name material kinds, if there is one.
        var recipe = MaterialRecipeFor(capi.World, collectible);
        // A collectible crafted only by recipes without material letters gets no section.
        if (recipe == null && capi.World.GridRecipes?.Any(r => r?.Output?.ResolvedItemStack?.Collectible == collectible) == true)
            return null;
        // Slot kinds come from the block behavior, else from the item behavior.
        var slots = (collectible as Block)?.GetBehavior<BlockBehaviorMaterials>()?.Slots.Keys
            ?? collectible.GetCollectibleBehavior<CollectibleBehaviorMaterials>(true)?.Slots.Keys;
        // Without either behavior the slot list is empty, and only recipe letters can supply
        // kinds.
        var allKinds = slots?.ToList() ?? new List<string>();
        // Kinds named only by recipe letters are added after the behavior's slots.
        var kinds = recipe != null
            ? allKinds.Concat(MaterialRecipes.LettersOf(recipe).Values).Distinct().ToList()
            : allKinds;
        // No kinds means no text.
        if (kinds.Count == 0) return null;
        // Kinds with no installed source are dropped.
        var lines = kinds.Select(kind => (Kind: kind, Installed: InstalledSources(capi, kind, domain)))
            .Where(l => l.Installed.Count > 0).ToList();
        // No kind with an installed source means no text.
        if (lines.Count == 0) return null;
        // Same sources across kinds: one line is enough.
        if (lines.All(l => l.Installed.SequenceEqual(lines[0].Installed))) return string.Join(", ", lines[0].Installed);
        // Otherwise one line per kind, e.g. "Wood: Vanilla, SomeMod".
        return string.Join("\n", lines.Select(l => KindName(l.Kind, domain) + ": " + string.Join(", ", l.Installed)));
    }

    // The sources of one kind's installed materials, vanilla first, then
    // the rest by their mod names.
    private List<string> InstalledSources(ICoreClientAPI capi, string kind, string domain)
    {
        // Collected in ListFor order, each source once.
        var sources = new List<string>();
        foreach (var code in ListFor(kind, domain))
        {
            var def = Get(kind, code, domain);
            // Materials whose textures are missing count for no source.
            if (def == null || !TexturesInstalled(capi, def)) continue;
            // A material with an item only counts when that item or block exists in this world; a
            // material without an item is kept.
            if (!string.IsNullOrEmpty(def.Item))
            {
                // Item codes without a prefix take AssetLocation's default domain.
                var location = new AssetLocation(def.Item);
                // World-specific: another world may not list the material.
                if (capi.World.GetItem(location) == null && capi.World.GetBlock(location) == null) continue;
            }
            // "game" unless the definition or its item names another domain.
            var source = SourceOf(kind, code, domain);
            // Each source is listed once.
            if (!sources.Contains(source)) sources.Add(source);
        }
        // OrderBy is stable, so "game" moves to the front and the rest keep their first-seen
        // order. The game source shows its lang label (or "Vanilla"); others show the mod's name,
        // else the raw domain.
        return sources.OrderBy(s => s == "game" ? 0 : 1)
            .Select(s => s == "game" ? (HandbookLangKey(domain, "handbook-source-game") is { } k ? Lang.Get(k) : "Vanilla")
                : capi.ModLoader.GetMod(s)?.Info?.Name ?? s)
            .ToList();
    }

    // The kit's label for a kind: a base mod's key, else the kind's name.
    private static string KindName(string kind, string domain)
    {
        // A lang key under the block's domain wins, then one under "universaldisplaylib".
        var key = HandbookLangKey(domain, "materialkind-name-" + kind);
        // Without a key, the kind's first letter is capitalised: "wood" becomes "Wood".
        return key != null ? Lang.Get(key) : char.ToUpperInvariant(kind[0]) + kind[1..];
    }
    // The base mod's key when it is installed, else the kit's own.
    private static string HandbookLangKey(string domain, string key)
        => domain != null && Lang.HasTranslation(domain + ":" + key) ? domain + ":" + key
            : Lang.HasTranslation("universaldisplaylib:" + key) ? "universaldisplaylib:" + key : null;

    // The registry is complete here: the kit's stacks are made from it.
    public override void AssetsFinalize(ICoreAPI api)
    {
        // The net change across all creative and handbook lists.
        var made = 0;
        // Every collectible is checked, whether or not it carries a materials behavior.
        foreach (var collectible in api.World.Collectibles)
        {
            try
            {
                // Stacks are rebuilt in place on each collectible.
                made += MakeStacks(api, collectible);
            }
            catch (Exception e)
            {
                // A failure is logged for that collectible and the loop moves on to the next.
                api.Logger.Error("[Materials Kit] Could not make the creative / handbook stacks of {0}: {1}", collectible?.Code, e);
            }
        }
        // Logged only when the net change is positive.
        if (made > 0) api.Logger.Event("[Materials Kit] {0} creative / handbook stack(s) made from the materials", made);
    }

    // The creative and handbook stacks of a block or item, one per material
    // combination its show rules pick from what is installed.
    private int MakeStacks(ICoreAPI api, CollectibleObject collectible)
    {
        // Net change in stack count for this collectible, which can be negative when combinations
        // shrink a list.
        var made = 0;
        // Only blocks carry this behavior.
        var behavior = (collectible as Block)?.GetBehavior<BlockBehaviorMaterials>();
        // Only items carry the collectible materials behavior read below.
        var item = collectible as Item;
        // The item behavior is looked up only for items.
        var itemBehavior = item?.GetCollectibleBehavior<CollectibleBehaviorMaterials>(true);
        // Registration with the compact handbook happens even when no stacks are rebuilt below.
        if (behavior?.CompactHandbook == true)
            Handbook.HandbookGroups.Register(collectible, null, null, null);
        else if (itemBehavior?.CompactHandbook == true)
        {
            // An item may give a title lang key, which is translated when the group is shown.
            var titleKey = itemBehavior.HandbookTitle;
            // The title function translates the key each time it is called; without a key no title
            // function is given.
            Handbook.HandbookGroups.Register(collectible, null, titleKey == null ? null : _ => Lang.Get(titleKey), null);
        }
        // Stacks are rebuilt for every block with the behavior, but for items only when a show
        // rule was declared.
        if ((behavior == null && itemBehavior?.ShowSet != true) || collectible.CreativeInventoryStacks == null) return 0;

        // Block behavior settings win; item settings apply otherwise.
        var shows = behavior != null ? behavior.CreativeShow : itemBehavior.CreativeShow;
        // The handbook rule is picked the same way as the creative one.
        var handbookShows = behavior != null ? behavior.HandbookShow : itemBehavior.HandbookShow;
        // Per-kind lists of codes or sources that limit what is shown.
        var only = behavior != null ? behavior.ShowMaterials : itemBehavior.ShowMaterials;
        // The slot kinds offered as axes.
        var slots = behavior != null ? behavior.Slots : itemBehavior.Slots;
        // Handbook-only stacks from every list, collected into one hidden list at the end.
        var extras = new List<JsonItemStack>();
        // Each creative tab list is processed on its own.
        foreach (var sources in collectible.CreativeInventoryStacks)
        {
            // Empty lists are left alone.
            if (sources?.Stacks == null || sources.Stacks.Length == 0) continue;
            // The first stack is the template every generated stack is cloned from.
            var template = sources.Stacks[0];
            // Only lists whose first stack names its materials are replaced.
            if (template.Attributes?.Token?["types"] is not JObject) continue;
            // Each stack's written combination; stacks without types add none.
            var written = sources.Stacks.Select(TypesOfJson).Where(t => t.Count > 0).ToList();
            // Only kinds named by some stack become axes.
            var axes = AxesFor(api, collectible, slots, written, only);
            // No axes means nothing to expand, so the list is kept as it was.
            if (axes.Count == 0) continue;
            // The creative combinations, written ones first.
            var combos = Combos(axes, written, shows);
            // Keys of the creative combinations, used to keep duplicates out of the handbook set.
            var keys = new HashSet<string>(combos.Select(c => BlockBehaviorMaterials.KeyOf(c)));
            // The handbook's extra combinations, without those creative shows.
            var handbookCombos = Combos(axes, written, handbookShows).Where(c => !keys.Contains(BlockBehaviorMaterials.KeyOf(c))).ToList();
            // Combinations whose stack fails to resolve are dropped here.
            var live = Stacks(api, template, combos);
            // Counted as a difference against the original list, so the total can fall.
            made += live.Count - sources.Stacks.Length;
            // The creative list is replaced by the generated stacks.
            sources.Stacks = live.ToArray();

            // The handbook-only stacks are built from the same template.
            var extra = Stacks(api, template, handbookCombos);
            // Every extra stack adds to the count.
            made += extra.Count;
            // Gathered across lists, then appended once at the end.
            extras.AddRange(extra);
        }
        // The handbook's extra stacks go in a list with no creative tab.
        if (extras.Count > 0)
            collectible.CreativeInventoryStacks = collectible.CreativeInventoryStacks.Append(new CreativeTabAndStackList
            {
                Tabs = Array.Empty<string>(),
                Stacks = extras.ToArray()
            });
        // Summed by AssetsFinalize for its log line.
        return made;
    }

    // One axis per kind the stacks name, with its installed materials split
    // into vanilla and per-source modded lists.
    private List<Axis> AxesFor(ICoreAPI api, CollectibleObject collectible, Dictionary<string, Dictionary<string, string>> slots,
        List<Dictionary<string, string>> written, IReadOnlyDictionary<string, string[]> only)
    {
        // Materials are listed for the collectible's own domain.
        var domain = collectible.Code?.Domain;
        // One axis per kind, in the order of the slots.
        var list = new List<Axis>();
        // Slot kinds keep their dictionary order as axis order.
        foreach (var kind in slots.Keys)
        {
            // A kind no stack writes gets no axis.
            if (!written.Any(w => w.ContainsKey(kind))) continue;
            // Filled with the kind's installed materials below.
            var axis = new Axis { Kind = kind };
            // Case-insensitive material codes or sources to show.
            var allowed = only != null && only.TryGetValue(kind, out var names) && names is { Length: > 0 }
                ? new HashSet<string>(names.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim().ToLowerInvariant()))
                : null;
            // The domain's own materials come first.
            foreach (var code in ListFor(kind, domain))
            {
                // Get can also return a star's concrete copy.
                var def = Get(kind, code, domain);
                // Materials whose textures are not installed add nothing.
                if (def == null || !TexturesInstalled(api, def)) continue;
                // Used both by the show filter and to group modded materials.
                var source = SourceOf(kind, code, domain);
                // A filter entry may be a code or a source, compared in lower case; "vanilla"
                // stands for the game source.
                if (allowed != null && !allowed.Contains(code.ToLowerInvariant()) && !allowed.Contains(source == "game" ? "vanilla" : source.ToLowerInvariant())) continue;
                // Modded materials need their item or block present in this world; game materials
                // are not checked.
                if (source != "game" && !string.IsNullOrEmpty(def.Item))
                {
                    // Item codes without a prefix take AssetLocation's default domain.
                    var location = new AssetLocation(def.Item);
                    // Skipped when neither an item nor a block has this code.
                    if (api.World.GetItem(location) == null && api.World.GetBlock(location) == null) continue;
                }
                // With a filter, every material that passes goes on the vanilla list, so the
                // vanilla show rule decides for all of them.
                if (source == "game" || allowed != null) axis.Vanilla.Add(code);
                else
                {
                    // Modded materials are grouped by source, one list per source.
                    if (!axis.Modded.TryGetValue(source, out var sourceCodes)) axis.Modded[source] = sourceCodes = new();
                    // Listed in ListFor order within the source.
                    sourceCodes.Add(code);
                }
            }
            // The stacks' own materials stay available.
            if (allowed == null || axis.Vanilla.Count == 0)
                foreach (var w in written) if (w.TryGetValue(kind, out var c) && !axis.Vanilla.Contains(c) && !axis.AllModded.Contains(c)) axis.Vanilla.Add(c);
            // Every kind that got this far is kept, even when its lists are empty.
            list.Add(axis);
        }
        // Axes are returned in slot order.
        return list;
    }

    /// <summary>
    /// One kind's offered codes, with modded ones kept apart by source.
    /// </summary>
    private sealed class Axis
    {
        /// <summary>
        /// The kind the axis stands for.
        /// </summary>
        public string Kind;
        /// <summary>
        /// Game materials, or every allowed material when a filter is given.
        /// </summary>
        public List<string> Vanilla = new();
        // The listed materials, one list per source domain.
        public Dictionary<string, List<string>> Modded = new();
        /// <summary>
        /// Flattened in the order the sources were first met.
        /// </summary>
        public IEnumerable<string> AllModded => Modded.Values.SelectMany(l => l);
    }

    // The combinations a show rule picks, in this order, never a duplicate.
    private static List<Dictionary<string, string>> Combos(List<Axis> axes, List<Dictionary<string, string>> written, ShowRule rule)
    {
        // Combinations in the order they are added.
        var result = new List<Dictionary<string, string>>();
        // Keys of the combinations added so far.
        var seen = new HashSet<string>();
        // Later duplicates are dropped, so the earliest position wins.
        void Add(Dictionary<string, string> combo) { if (seen.Add(BlockBehaviorMaterials.KeyOf(combo))) result.Add(combo); }
        // Maps a written combination onto the axes: a code the axis offers is kept; otherwise the
        // axis's first vanilla code, else its first modded code, is used. Kinds with no axis are
        // dropped.
        Dictionary<string, string> touched(Dictionary<string, string> w) => axes.ToDictionary(a => a.Kind,
            a => w.TryGetValue(a.Kind, out var code) && (a.Vanilla.Contains(code) || a.AllModded.Contains(code)) ? code : a.Vanilla.FirstOrDefault() ?? a.AllModded.FirstOrDefault());
        // The stacks' own combinations lead.
        foreach (var w in written) Add(touched(w));

        // Every combination of the codes each axis offers.
        IEnumerable<Dictionary<string, string>> combosOf(Func<Axis, IEnumerable<string>> codesOf)
        {
            // Starts with one empty combination and multiplies it by each axis. For example,
            // a=[x,y] and b=[z] give {x,z} and {y,z}; an axis with no codes empties the product.
            var list = new List<Dictionary<string, string>> { new() };
            // Axes are multiplied in order.
            foreach (var axis in axes)
                list = list.SelectMany(c => codesOf(axis).Select(code => new Dictionary<string, string>(c) { [axis.Kind] = code })).ToList();
            // Returns the full product as a list.
            return list;
        }
        // Rule values other than "all" and "each" (such as the default "none") add no vanilla
        // combinations.
        switch (rule.Vanilla)
        {
            // "all" adds the full product of vanilla codes.
            case "all":
                // Added in product order after the written combinations.
                foreach (var c in combosOf(a => a.Vanilla)) Add(c);
                break;
            // "each" varies one axis at a time from the first written combination.
            case "each":
                // One axis changed at a time, from the first written combination.
                if (written.Count > 0)
                    foreach (var axis in axes)
                        foreach (var code in axis.Vanilla)
                        {
                            // Copies the mapped first combination and changes only this axis.
                            var c = new Dictionary<string, string>(touched(written[0])) { [axis.Kind] = code };
                            // Duplicates are dropped by Add.
                            Add(c);
                        }
                // Moves on to the modded rule.
                break;
        }

        // The modded rule adds to the vanilla result; values other than "all", "each" and "one"
        // add nothing.
        switch (rule.Modded)
        {
            // "all" adds every combination of vanilla and modded codes.
            case "all":
                // Each axis offers its vanilla codes followed by its modded ones.
                foreach (var c in combosOf(a => a.Vanilla.Concat(a.AllModded))) Add(c);
                // Leaves the modded rule.
                break;
            // "each" starts from every written combination.
            case "each":
                // Each modded material from each written combination; axes that
                // shared the changed axis' material follow it where they list it.
                foreach (var w in written.Select(touched))
                    foreach (var axis in axes)
                        foreach (var code in axis.AllModded)
                        {
                            // Each modded code changes the axis, and any axis that shared its old
                            // code and also lists the new one follows. For example, {a:oak,b:oak}
                            // with code teak gives {a:teak,b:teak} when b lists teak, else
                            // {a:teak,b:oak}.
                            var c = new Dictionary<string, string>(w);
                            foreach (var other in axes)
                                if (other == axis || (w[other.Kind] == w[axis.Kind] && other.AllModded.Contains(code))) c[other.Kind] = code;
                            // Duplicates are dropped by Add.
                            Add(c);
                        }
                // Leaves the modded rule.
                break;

            // "one" adds one combination per source and written combination.
            case "one":
                // One combination per source and written combination: a
                // one-material combination takes a code all the source's axes
                // list, else its first; a mixed one steps through each list.
                {
                    // Every source found on any axis.
                    foreach (var source in axes.SelectMany(a => a.Modded.Keys).Distinct().ToList())
                        foreach (var w in written.Select(touched))
                        {
                            // True when the written combination uses a single material (or is
                            // empty).
                            var sameModded = w.Values.Distinct().Count() <= 1;
                            // Only axes that list this source are changed.
                            var coherent = axes.Where(a => a.Modded.ContainsKey(source))
                                .ToDictionary(a => a.Kind, a => a.Modded[source]);
                            // For a single-material combination, the first code every such axis
                            // lists; null when they share none.
                            var shared = sameModded ? coherent.Values.Aggregate<List<string>, IEnumerable<string>>(null,
                                (acc, l) => acc == null ? l : acc.Intersect(l))?.FirstOrDefault() : null;
                            // Axes without this source keep their written code.
                            var c = new Dictionary<string, string>(w);
                            // Steps through the list positions for mixed combinations.
                            var n = 0;
                            foreach (var (kind, codes) in coherent)
                                c[kind] = shared ?? codes[Math.Min(sameModded ? 0 : n++, codes.Count - 1)];
                            // Duplicates are dropped by Add.
                            if (coherent.Count > 0) Add(c);
                        }
                }
                // Leaves the modded rule.
                break;
        }
        // Written combinations first, then vanilla, then modded.
        return result;
    }

    /// <summary>
    /// Reads a JSON stack's written combination.
    /// </summary>
    private static Dictionary<string, string> TypesOfJson(JsonItemStack js)
    {
        // Stays empty when the stack has no "types" object.
        var t = new Dictionary<string, string>();
        if ((js?.Attributes?.Token?["types"]) is JObject obj)
            foreach (var p in obj.Properties())
            {
                // Each property name is a kind and its value is the material code.
                var code = (string)p.Value;
                // Empty or null codes are left out.
                if (code is { Length: > 0 }) t[p.Name] = code;
            }
        // Returns the kinds with a usable code.
        return t;
    }

    /// <summary>
    /// One resolved stack per combination, cloned from the template.
    /// </summary>
    private static List<JsonItemStack> Stacks(ICoreAPI api, JsonItemStack template, List<Dictionary<string, string>> combos)
    {
        // Combinations whose stack fails to resolve add nothing.
        var stacks = new List<JsonItemStack>();
        foreach (var combo in combos)
        {
            // Each combination gets its own copy of the template.
            var js = template.Clone();
            // A deep-cloned token wrapped in a new JsonObject, so setting types never touches the
            // template's token.
            var t = js.Attributes.Token.DeepClone();
            // The "types" object is replaced wholesale, so kinds outside the combination are
            // dropped.
            t["types"] = new JObject(combo.Select(kv => new JProperty(kv.Key, kv.Value)));
            // The copy now carries its own attributes object.
            js.Attributes = new JsonObject(t);
            // Only stacks that resolve in this world are kept.
            if (js.Resolve(api.World, "materials kit")) stacks.Add(js);
        }
        // Returned in combination order.
        return stacks;
    }

    // A material is only offered when its textures exist in the assets;
    // textureless materials pass.
    private static bool TexturesInstalled(ICoreAPI api, MaterialDefinition def)
        => def.Textures.Values.All(t => string.IsNullOrEmpty(t)
            || api.Assets.Exists(new AssetLocation(t).WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png")));

    // Adds copies of the grid recipes that make blocks using materials, so
    // other domains' material items are accepted too.
    private void MakeRecipes(ICoreAPI api)
    {
        // Without any such block there is nothing to copy.
        var inUse = BlockCodesUsingMaterials(api);
        // No block uses the behavior, so no recipe is changed.
        if (inUse.Count == 0) return;
        // The number of copies made, for the log line.
        var made = 0;
        // The number of recipe files changed, for the log line.
        var files = 0;
        // Every domain's grid recipe files are scanned.
        foreach (var asset in api.Assets.GetMany("recipes/grid/"))
        {
            // Only JSON files are read.
            if (!asset.Location.Path.EndsWith(".json")) continue;
            // Set by the parse below.
            JToken root;
            try
            {
                // A leading byte-order mark is removed before parsing.
                root = JToken.Parse(System.Text.Encoding.UTF8.GetString(asset.Data).TrimStart('\uFEFF'));
            }
            catch
            {
                // Unparseable files are left as they are.
                continue;
            }
            // A file holds either an array of recipes or one recipe object.
            var recipes = (root as JArray)?.OfType<JObject>() ?? (root is JObject single ? new[] { single } : null);
            // Files of any other shape are skipped.
            if (recipes == null) continue;
            // Copies for the whole file, appended together.
            var copies = new List<JObject>();
            // Only recipes whose output is a block using the behavior are copied.
            foreach (var recipe in recipes)
                if (MakesOurBlock(recipe, asset.Location.Domain, inUse))
                    copies.AddRange(CopiesFor(recipe, OutputDomain(recipe, asset.Location.Domain)));
            // Files with no copies keep their original bytes.
            if (copies.Count == 0) continue;
            // A single-object file becomes an array so the copies can sit beside it.
            var array = root as JArray ?? new JArray(root);
            // The copies go after the originals.
            foreach (var copy in copies) array.Add(copy);
            // The asset's bytes are replaced, so whatever reads this file afterwards sees the
            // copies.
            asset.Data = System.Text.Encoding.UTF8.GetBytes(array.ToString(Formatting.None));
            // Each appended copy is counted.
            made += copies.Count;
            // Each rewritten file is counted once.
            files++;
        }
        // Logged only when something was added.
        if (made > 0) api.Logger.Event("[Materials Kit] {0} recipe(s) made from the materials, in {1} recipe file(s)", made, files);
    }

    // Files load in this order: the kit, its dependencies, then the rest.
    private int DomainOrder(string domain)
    {
        // This mod's own domain ranks first.
        if (domain == OwnDomain) return 0;
        // -1 when the domain is not in FirstDomains.
        var index = Array.IndexOf(KitSettings.FirstDomains, domain);
        // With FirstDomains ["windowdisplay"], this mod gets 0, windowdisplay gets 1 and every
        // other domain gets 2.
        return index >= 0 ? 1 + index : 1 + KitSettings.FirstDomains.Length;
    }

    // Codes of blocks whose files name the materials behavior, as
    // domain:code. Unreadable files are skipped.
    private HashSet<string> BlockCodesUsingMaterials(ICoreAPI api)
    {
        // Codes are written as "domain:code".
        var result = new HashSet<string>();
        // AllDomains scans every mod's blocktypes; otherwise only this mod's own.
        foreach (var asset in KitSettings.AllDomains ? api.Assets.GetMany("blocktypes/") : api.Assets.GetMany("blocktypes/", OwnDomain))
        {
            // Read as text for a cheap check before parsing.
            var text = System.Text.Encoding.UTF8.GetString(asset.Data);
            // Files that never mention the behavior name are not parsed.
            if (!text.Contains("UDMaterials")) continue;
            try
            {
                // Only files whose top level is one object count.
                if (JToken.Parse(text.TrimStart('\uFEFF')) is not JObject json) continue;
                // The name must appear as a behavior entry, not just anywhere in the text.
                if ((json["behaviors"] as JArray)?.Any(b => (string)b?["name"] == "UDMaterials") != true) continue;
                // The base code; variant codes are matched by MakesOurBlock.
                if ((string)json["code"] is { } code) result.Add(asset.Location.Domain + ":" + code);
            }
            catch { }
        }
        // Used to decide which recipes get copied.
        return result;
    }

    /// <summary>
    /// A prefixed output code gives its own domain; otherwise the file's domain applies.
    /// </summary>
    private static string OutputDomain(JObject recipe, string fileDomain)
        => (string)recipe["output"]?["code"] is { } code && code.Contains(':') ? new AssetLocation(code).Domain : fileDomain;

    /// <summary>
    /// True when the recipe's output is one of the given blocks or one of their variants.
    /// </summary>
    private static bool MakesOurBlock(JObject recipe, string fileDomain, HashSet<string> ours)
    {
        // Recipes without an output code make nothing to match.
        var output = (string)recipe["output"]?["code"];
        if (output == null) return false;
        // Unprefixed codes belong to the file's domain.
        var location = output.Contains(':') ? new AssetLocation(output) : new AssetLocation(fileDomain, output);
        // Variants of a block's code count too.
        return ours.Any(o =>
        {
            // Every entry has the form "domain:code".
            var colon = o.IndexOf(':');
            // The part before the colon.
            var domain = o.Substring(0, colon);
            // The part after the colon.
            var code = o.Substring(colon + 1);
            // "chair" matches "chair" and "chair-oak" but not "chairs".
            return location.Domain == domain && (location.Path == code || location.Path.StartsWith(code + "-"));
        });
    }

    // Copies of a recipe, one per other domain whose material items match a
    // letter ingredient's code: each copy names that domain's item and
    // allows only its material codes.
    private List<JObject> CopiesFor(JObject recipe, string domain)
    {
        // Stays empty when nothing can be copied.
        var copies = new List<JObject>();
        // Only recipes whose ingredients are a keyed object can be copied.
        if (recipe["ingredients"] is not JObject ingredients) return copies;

        // Every attribute the recipe copies from its ingredients.
        var letters = new List<(string Kind, string Ingredient)>();
        // Output types written as "{name}" name the ingredient that supplies that kind.
        var types = recipe["output"]?["attributes"]?["types"] as JObject;
        if (types != null)
            foreach (var p in types.Properties())
            {
                var value = (string)p.Value;
                // For example, {"wood": "{plank}"} adds (wood, plank).
                if (value != null && value.StartsWith("{") && value.EndsWith("}")) letters.Add((p.Name, value.Substring(1, value.Length - 2)));
            }
        // Refiltering recipes read their attributes off the ingredients, so
        // ingredients named after a kind count as its letters.
        if (recipe["copyAttributesFrom"] != null)
            foreach (var p in ingredients.Properties())
            {
                // An ingredient named after a known kind supplies that kind, unless a placeholder
                // already covers it.
                var name = (string)p.Value?["name"];
                // Added with the kind as its own placeholder.
                if (name != null && kinds.ContainsKey(name) && !letters.Any(x => x.Ingredient == name)) letters.Add((name, name));
            }

        // Starts with the original, so each letter's copies are also made of earlier copies. Two
        // letters with one other domain each give three copies.
        var pending = new List<JObject> { recipe };
        foreach (var (kind, placeholder) in letters)
        {
            // Letters naming an unknown kind are skipped.
            if (!kinds.ContainsKey(kind)) continue;
            // The kind's materials as seen from the output's domain.
            var defs = ListFor(kind, domain).Select(c => Get(kind, c, domain)).Where(d => d != null).ToList();
            // The ingredient whose name matches the placeholder.
            var slot = ingredients.Properties().FirstOrDefault(p => (string)p.Value?["name"] == placeholder);
            // The placeholder must name an ingredient that has a code.
            if (slot == null || (string)slot.Value["code"] is not { } code) continue;
            // The ingredient code holds the wildcard.
            var pattern = new AssetLocation(code);
            // One wildcard group only.
            if (pattern.Path.Count(c => c == '*') != 1) continue;
            // Matched against item paths only; domains are compared separately.
            var source = new Regex("^" + Regex.Escape(pattern.Path).Replace(@"\*", "(.+)") + "$");
            // Sorted by domain, so copies come in domain order.
            var fromDomains = new SortedDictionary<string, List<string>>();
            // Each material of the kind is tested.
            foreach (var def in defs)
            {
                // Star entries and materials without an item have nothing to match.
                if (def.Code == "*" || string.IsNullOrEmpty(def.Item)) continue;
                // Item codes without a prefix take AssetLocation's default domain.
                var item = new AssetLocation(def.Item);
                // The recipe already covers its own domain's items.
                if (item.Domain == pattern.Domain) continue;
                // The wildcard capture is read from the item's path.
                var match = source.Match(item.Path);
                // The capture must equal the material code: pattern "planks-*" and item
                // "othermod:planks-oak" fit only material "oak".
                if (!match.Success || match.Groups[1].Value != def.Code) continue;
                // Codes are grouped by the item's domain.
                if (!fromDomains.TryGetValue(item.Domain, out var codes)) fromDomains[item.Domain] = codes = new();
                // Each material that fits is added to its domain's list.
                codes.Add(def.Code);
            }
            // No other domain fits, so this letter adds no copies.
            if (fromDomains.Count == 0) continue;
            // Kept apart until the loop ends, so new copies are not copied again for the same
            // letter.
            var added = new List<JObject>();
            // Every pending recipe is copied once per other domain.
            foreach (var current in pending)
                foreach (var (otherDomain, codes) in fromDomains)
                {
                    // Each copy is independent of its source.
                    var copy = (JObject)current.DeepClone();
                    // The ingredient under the same key in the copy.
                    var ingredient = (JObject)copy["ingredients"][slot.Name];
                    // Same path, but under the other domain.
                    ingredient["code"] = otherDomain + ":" + pattern.Path;
                    // Only that domain's matching codes are accepted.
                    ingredient["allowedVariants"] = new JArray(codes);
                    // Removed, since allowedVariants now decides which variants are accepted.
                    ingredient.Remove("skipVariants");
                    // Collected before pending grows.
                    added.Add(copy);
                }
            // Later letters copy these copies as well.
            pending.AddRange(added);
            // Every copy is returned, the original excluded.
            copies.AddRange(added);
        }
        // Appended by MakeRecipes.
        return copies;
    }

    // A material: the domain's own entry first, then the shared one, then
    // the starred fallbacks.
    public MaterialDefinition Get(string kind, string code, string domain = null)
    {
        // Empty kind or code finds nothing.
        if (string.IsNullOrEmpty(kind) || string.IsNullOrEmpty(code)) return null;
        // Stays null when the domain has no entries of its own for this kind.
        Dictionary<string, MaterialDefinition> own = null;
        // The domain's own entries are used only when a domain is given.
        if (domain != null && byDomain.TryGetValue(domain, out var ownKinds)) ownKinds.TryGetValue(kind, out own);
        // The merged table for the kind.
        kinds.TryGetValue(kind, out var list);
        // The domain's own entry wins. A code of "*" is never returned raw from here.
        if (own != null && code != "*" && own.TryGetValue(code, out var here)) return here;
        // Asking for "*" directly returns the merged star itself.
        if (list != null && list.TryGetValue(code, out var def)) return def;
        // For builds a new concrete copy on each call.
        if (own != null && own.TryGetValue("*", out var any)) return any.For(code);
        // The shared star applies last.
        if (list != null && list.TryGetValue("*", out var starAny)) return starAny.For(code);
        return null; // no star: the kind lists only what it lists
    }

    // A domain's own materials first, then the shared ones it does not list.
    public List<string> ListFor(string kind, string domain)
    {
        // Star entries are never listed.
        var listed = new List<string>();
        // The domain's own codes come first.
        if (domain != null && byDomain.TryGetValue(domain, out var ownKinds) && ownKinds.TryGetValue(kind, out var own))
            listed.AddRange(own.Keys.Where(c => c != "*"));
        // Shared codes follow, skipping those already listed.
        if (kinds.TryGetValue(kind, out var shared))
            foreach (var code in shared.Keys.Where(c => c != "*")) if (!listed.Contains(code)) listed.Add(code);
        // Own codes first, then shared ones.
        return listed;
    }

    /// <summary>
    /// Fills each definition's gaps from the star's concrete copy for its code.
    /// </summary>
    private static void FillFrom(MaterialDefinition any, IEnumerable<MaterialDefinition> defs)
    {
        // Each definition is filled in place.
        foreach (var def in defs)
        {
            // The starred entry itself is not filled.
            if (def == any || def.Code == "*") continue;
            // Uses the star with "{code}" replaced by this definition's code.
            var fallback = any.For(def.Code);
            // Only null is filled; an empty name or item is kept as written.
            def.Name ??= fallback.Name;
            // Same rule as the name.
            def.Item ??= fallback.Item;
            // Only missing texture keys are added; Overlays and ListedOnly are not filled from the
            // star.
            foreach (var t in fallback.Textures)
                if (!def.Textures.ContainsKey(t.Key)) def.Textures[t.Key] = t.Value;
        }
    }

    /// <summary>
    /// Compares name, item, textures and overlays; Source and ListedOnly play no part.
    /// </summary>
    private static bool SameDefinition(MaterialDefinition a, MaterialDefinition b)
        => a.Name == b.Name && a.Item == b.Item
            && a.Textures.Count == b.Textures.Count
            && a.Textures.All(kv => b.Textures.TryGetValue(kv.Key, out var v) && v == kv.Value)
            && a.Overlays.Count == b.Overlays.Count
            && a.Overlays.All(kv => b.Overlays.TryGetValue(kv.Key, out var v) && (v ?? Array.Empty<string>()).SequenceEqual(kv.Value ?? Array.Empty<string>()));

    /// <summary>
    /// Every texture named by a non-star material, shared or per domain, each once.
    /// </summary>
    private IEnumerable<string> AllTextures()
        => kinds.Values.SelectMany(k => k.Values)
            .Concat(byDomain.Values.SelectMany(d => d.Values).SelectMany(k => k.Values))
            .Where(d => d.Code != "*").SelectMany(d => d.Textures.Values).Where(t => !string.IsNullOrEmpty(t)).Distinct();
}
