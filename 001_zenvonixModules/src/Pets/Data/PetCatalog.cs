using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace zenvonix.Modules.Pets.Data;

/// <summary>
/// All pet definitions in the registry, keyed by entity code path. A pet is an ordinary
/// entity type with a <c>cosmeticPet</c> attribute block in its json; this reader picks out the
/// entity types of the <c>zenvonix</c> domain that carry one.
/// </summary>
public class PetCatalog
{
    /// <summary>
    /// Set only at the end of Build, so it stays null until the first build finishes and then
    /// points at the latest finished catalog.
    /// </summary>
    public static PetCatalog? Instance { get; private set; }
    private readonly Dictionary<string, PetDefinition> byId = new();

        public void Build(ICoreAPI api)
    {
        // Build can run again on the same instance; clearing first drops pets whose entity types
        // are gone.
        byId.Clear();
        foreach (EntityProperties ep in api.World.EntityTypes)
        {
            // Only the zenvonix domain is read, so a cosmeticPet block on another domain's entity
            // is ignored.
            if (ep?.Code == null || ep.Code.Domain != "zenvonix") continue;
            PetDefinition? def = PetDefinition.FromEntityType(ep);
            // A repeated code path overwrites the earlier definition, so the last one wins.
            if (def != null) byId[def.PetId] = def;
        }
        // Runs after every def is collected, because the order depends on which variants of a
        // species are registered.
        AssignVariantOrders(byId.Values);
        WarnDeadFoodPatterns(api);
        api.Logger.Notification("[Pets] Catalog: {0} pets ({1} species)",
            byId.Count, byId.Values.Select(d => d.Species).Distinct().Count());
        Instance = this;
    }

    /// <summary>
    /// Food lives in the entity json, and a code that matches no item/block means the species
    /// silently accepts nothing — worth a console line at build time. Patterns are wildcards;
    /// a warning is only written when nothing at all matches.
    /// </summary>
    private void WarnDeadFoodPatterns(ICoreAPI api)
    {
        // Food is checked once per species, using its first def, so each bad pattern gets one
        // warning rather than one per variant.
        foreach (PetDefinition def in byId.Values.GroupBy(d => d.Species).Select(g => g.First()))
            foreach (string pattern in def.Food)
            {
                var match = new AssetLocation(pattern);
                bool any = false;
                foreach (CollectibleObject c in api.World.Collectibles)
                    if (c?.Code != null && c.WildCardMatch(match)) { any = true; break; }
                if (!any)
                    api.Logger.Warning("[Pets] {0}: food '{1}' matches no item or block — fix the code in the pet's entity file",
                        def.Species, pattern);
            }
    }

    /// <summary>
    /// Order the variants of one species: the declared variants arrays first, keeping only variants
    /// that are registered, then any registered variant not declared, in registry order. Every def
    /// of the species gets the same array. Pure, so it's testable without the API.
    /// </summary>
    public static void AssignVariantOrders(IEnumerable<PetDefinition> defs)
    {
        // Example: declared [red, blue, green], registered red, green and white gives [red, green,
        // white].
        foreach (IGrouping<string, PetDefinition> g in defs.GroupBy(d => d.Species))
        {
            var defsIn = g.ToList();
            var present = defsIn.Select(d => d.Variant).Distinct().ToList();
            // Declared names with no registered variant are dropped here, so a typo in the
            // variants array never shows up as a skin.
            var order = defsIn.SelectMany(d => d.Variants).Distinct().Where(present.Contains).ToList();
            foreach (string v in present) if (!order.Contains(v)) order.Add(v);
            // Each def gets its own copy of the array, so changing one def's array leaves the
            // others alone.
            foreach (PetDefinition d in defsIn) d.Variants = order.ToArray();
        }
    }


    public PetDefinition? Get(string? petId)
        => string.IsNullOrEmpty(petId) ? null : byId.TryGetValue(petId, out var d) ? d : null;

        public IReadOnlyCollection<PetDefinition> All => byId.Values;

    /// <summary>Stable iteration: sortOrder, then pet id, grouped by species, for menus and lists.</summary>
    public IEnumerable<IGrouping<string, PetDefinition>> BySpecies()
        => byId.Values.OrderBy(d => d.SortOrder).ThenBy(d => d.PetId).GroupBy(d => d.Species);

        /// <summary>All variants of a species in sortOrder, pet id as tiebreak. Unknown species = empty.</summary>
    public List<PetDefinition> SpeciesDefs(string species)
        => byId.Values.Where(d => d.Species == species)
              .OrderBy(d => d.SortOrder).ThenBy(d => d.PetId).ToList();

    /// <summary>True when any variant of the species is marked unique.</summary>
    public bool IsUnique(string species)
        => SpeciesDefs(species).Any(d => d.Unique);

    public bool HasSpecies(string species) => SpeciesDefs(species).Count > 0;

    /// <summary>A species id as given, else the species of a pet id; null when empty or unknown.</summary>
    public string? ResolveSpeciesId(string? arg)
    {
        if (string.IsNullOrEmpty(arg)) return null;
        // A species id is checked first, so a string that is both a species and a pet id resolves
        // as the species.
        if (HasSpecies(arg)) return arg;
        return Get(arg)?.Species;
    }

    /// <summary>
    /// The def a skin resolves to within a species — exact variant name first, else the species'
    /// first def; null only when the species has none.
    /// </summary>
    public PetDefinition? VariantDef(string species, string? skin)
    {
        List<PetDefinition> defs = SpeciesDefs(species);
        // An unknown or null skin falls back to the species' first def rather than returning null.
        return defs.FirstOrDefault(d => d.Variant == skin) ?? defs.FirstOrDefault();
    }

    /// <summary>
    /// Skin for a newly created companion: the first entry of the species' variant order,
    /// else the first def's own variant; "default" for an unknown species.
    /// </summary>
    public string DefaultSkin(string species)
    {
        List<PetDefinition> defs = SpeciesDefs(species);
        if (defs.Count == 0) return "default";
        return defs[0].Variants.FirstOrDefault() ?? defs[0].Variant;
    }

    /// <summary>
    /// Entity code for a variant — the definition's own when the asset is registered, a derived
    /// <c>{base}-{skin}</c> otherwise.
    /// </summary>
    public AssetLocation? EntityCodeFor(string species, string? skin)
    {
        PetDefinition? def = VariantDef(species, skin);
        if (def == null) return null;
        // The def's own code is used only on an exact variant match; otherwise the code is built
        // and may name an entity that is not registered.
        return def.Variant == skin ? def.EntityCode : def.EntityCodeForVariant(skin ?? "");
    }
}
