/*
 * Builds the fixed catalogue of gondola cabin build profiles as a chain of read-only lists, one
 * per plan revision. Create makes the first list of eight models, and each later list is produced
 * by mapping the previous one and rewriting the stage lists of a few models while passing the rest
 * through unchanged. Revisions seven through twelve rewrite only the "huge" model, through helper
 * classes. TryFor picks a list by revision and matches on construction code and plan revision, and
 * For and ForModel wrap it. The static fields must stay in their textual order, because each
 * initializer reads a field declared above it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace GondolaCableCar;

internal static class CabinConstructionProfiles
{
    /// <summary>
    /// Static field initializers run top to bottom, so Version1 is already assigned when Current
    /// reads it. Moving a field above its source would make the Select run on null and fail type
    /// initialization.
    /// </summary>
    internal static readonly IReadOnlyList<CabinConstructionProfile> Version1 = Array.AsReadOnly(Create());
    internal static readonly IReadOnlyList<CabinConstructionProfile> Version2 = Array.AsReadOnly(Current());
    internal static readonly IReadOnlyList<CabinConstructionProfile> Version3 = Array.AsReadOnly(Latest());
    internal static readonly IReadOnlyList<CabinConstructionProfile> Version4 = Array.AsReadOnly(Refined());
    internal static readonly IReadOnlyList<CabinConstructionProfile> Version5 = Array.AsReadOnly(Decorated());
    internal static readonly IReadOnlyList<CabinConstructionProfile> Version6 = Array.AsReadOnly(ShipRevised());
    /// <summary>
    /// From Version7 onward only the model "huge" is rebuilt, by an outside builder. Every other
    /// element is the same object as in the list before.
    /// </summary>
    internal static readonly IReadOnlyList<CabinConstructionProfile> Version7 = Array.AsReadOnly(Version6.Select(p =>
        p.Model == "huge" ? CabinHugeBuildPlan.Profile(p) : p).ToArray());
    internal static readonly IReadOnlyList<CabinConstructionProfile> Version8 = Array.AsReadOnly(Version7.Select(p =>
        p.Model == "huge" ? CabinHugeBuildRevision8.Profile(p) : p).ToArray());
    internal static readonly IReadOnlyList<CabinConstructionProfile> Version9 = Array.AsReadOnly(Version8.Select(p =>
        p.Model == "huge" ? CabinHugeBuildRevision9.Profile(p) : p).ToArray());
    internal static readonly IReadOnlyList<CabinConstructionProfile> Version10 = Array.AsReadOnly(Version9.Select(p =>
        p.Model == "huge" ? CabinHugeBuildRevision10.Profile(p) : p).ToArray());
    internal static readonly IReadOnlyList<CabinConstructionProfile> Version11 = Array.AsReadOnly(Version10.Select(p =>
        p.Model == "huge" ? CabinHugeBuildRevision11.Profile(p) : p).ToArray());
    /// <summary>
    /// The revision-12 builder gets two inputs: the "huge" profile from Version10 and the one from
    /// Version11. Single throws if Version10 holds no "huge" model or more than one.
    /// </summary>
    internal static readonly IReadOnlyList<CabinConstructionProfile> All = Array.AsReadOnly(Version11.Select(p =>
        p.Model == "huge"
            ? CabinHugeBuildRevision12.Profile(Version10.Single(c => c.Model == "huge"), p)
            : p).ToArray());
    /// <summary>
    /// ToDictionary throws on a duplicate construction code. Because this runs in a static
    /// initializer, that error would surface when the class is first used. Only the final list is
    /// indexed, so earlier revisions can be reached only through TryFor.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, CabinConstructionProfile> ByCode =
        new ReadOnlyDictionary<string, CabinConstructionProfile>(
            All.ToDictionary(p => p.Construction.Code, StringComparer.Ordinal));
    /// <summary>
    /// Keyed by item code, so two models that produce the same item would also break
    /// initialization.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, CabinConstructionProfile> ByItem =
        new ReadOnlyDictionary<string, CabinConstructionProfile>(
            All.ToDictionary(p => p.ItemCode, StringComparer.Ordinal));

    /// <summary>
    /// Returns false with a null profile when no entry in the chosen list has both this code and
    /// this plan revision.
    /// </summary>
    internal static bool TryFor(string code, int revision, out CabinConstructionProfile profile)
    {
        // Revisions 1 to 11 pick the list of the same number. Any other value, including 0,
        // negatives and 12 or more, falls to All. For example, revision 99 searches All, but the
        // PlanRevision check still has to equal 99, so it finds nothing unless some profile
        // carries 99.
        profile = (revision == 1 ? Version1 : revision == 2 ? Version2 : revision == 3 ? Version3 : revision == 4 ? Version4 : revision == 5 ? Version5 : revision == 6 ? Version6 : revision == 7 ? Version7 : revision == 8 ? Version8 : revision == 9 ? Version9 : revision == 10 ? Version10 : revision == 11 ? Version11 : All)
            .FirstOrDefault(p => p.Construction.Code == code && p.Construction.PlanRevision == revision);
        return profile != null;
    }

    /// <summary>
    /// Restores the profile for a saved site from its stored code and revision. A combination with
    /// no match is an error here rather than a null result.
    /// </summary>
    internal static CabinConstructionProfile For(ConstructionSiteState site)
    {
        if (!TryFor(site.ProfileCode, site.PlanRevision, out CabinConstructionProfile profile))
            throw new ArgumentException("Unknown saved cabin build revision.");
        return profile;
    }

    /// <summary>
    /// Builds the code the same way P does, so ForModel("viking", 6) looks for "cabin-build-viking"
    /// in Version6, and it returns null instead of throwing.
    /// </summary>
    internal static CabinConstructionProfile? ForModel(string model, int revision) =>
        TryFor("cabin-build-" + model, revision, out CabinConstructionProfile profile) ? profile : null;

    /// <summary>
    /// Produces Version6 from Version5 by replacing only the "viking" stage list. The result has 17
    /// stages, and its ConstructionProfile has 6 in the position where P passes 1.
    /// </summary>
    private static CabinConstructionProfile[] ShipRevised() => Version5.Select(p =>
        {
            if (p.Model != "viking") return p;
            ConstructionProfile old = p.Construction;
            // Floors, side walls and doors are taken as-is from the Version5 viking. The other
            // stages are rebuilt: one "frame" of 8 logs takes the place of frame-front and
            // frame-rear, the keel loses its plate, and four 2-glass panes named front, rear, mid
            // and doors take the place of the side glass. The grip becomes 16 rods plus 8 plates.
            ConstructionStage[] stages =
            [
                Reuse("floor-front", old), Reuse("floor-rear", old),
                S("keel", ConstructionMaterial.DebarkedLogs, 8), S("wall-front", ConstructionMaterial.Boards, 32),
                S("wall-rear", ConstructionMaterial.Boards, 32), Reuse("wall-left", old), Reuse("wall-right", old),
                S("frame", ConstructionMaterial.DebarkedLogs, 8), S("roof-front", ConstructionMaterial.Boards, 32),
                S("roof-rear", ConstructionMaterial.Boards, 32), Reuse("door-left", old), Reuse("door-right", old),
                S("glass-front", ConstructionMaterial.CabinGlass, 2), S("glass-rear", ConstructionMaterial.CabinGlass, 2),
                S("glass-mid", ConstructionMaterial.CabinGlass, 2), S("glass-doors", ConstructionMaterial.CabinGlass, 2),
                S("grip", ConstructionMaterial.Rod, 16, new ConstructionIngredient(ConstructionMaterial.Plate, 8, ConstructionMetals.Iron))
            ];
            // Code, size flag, ceiling flag, recipe and kit material are carried over. Only the
            // stage array and the number change.
            return p with { Construction = new ConstructionProfile(old.Code, old.Small, old.Ceiling, old.Recipe,
                old.KitMaterial, stages, true, 6, ConstructionOutput.Cabin) };
        }).ToArray();

    /// <summary>
    /// Produces Version5 from Version4 by rewriting the "steampunk" and "luxury" stage lists while
    /// keeping their order.
    /// </summary>
    private static CabinConstructionProfile[] Decorated() => Version4.Select(p =>
    {
        if (p.Model is not "steampunk" and not "luxury") return p;
        ConstructionProfile old = p.Construction; List<ConstructionStage> stages = [];
        foreach (ConstructionStage s in old.Stages)
        {
            // Each wall drops to 1 of its main material and loses any extras. The upper frame
            // becomes 4 cabin rods. A single "doors" stage splits into left and right stages of 1
            // each, and luxury alone gets a 4-cloth stage right after them. The "gear" stage
            // becomes "gears", made of 4 spur gears. For steampunk, frame-upper goes from 4 in
            // Create to 8 in Refined and back to 4 here.
            if (s.Code.StartsWith("wall-", StringComparison.Ordinal)) stages.Add(S(s.Code, s.MainMaterial, 1));
            else if (s.Code == "frame-upper") stages.Add(S(s.Code, ConstructionMaterial.CabinRod, 4));
            else if (s.Code == "doors") { stages.Add(S("door-left", s.MainMaterial, 1)); stages.Add(S("door-right", s.MainMaterial, 1)); if (p.Model == "luxury") stages.Add(S("cloth", ConstructionMaterial.CabinCloth, 4)); }
            else if (s.Code == "gear") stages.Add(S("gears", ConstructionMaterial.SpurGear, 4));
            else stages.Add(s);
        }
        return p with { Construction = new ConstructionProfile(old.Code, old.Small, old.Ceiling, old.Recipe,
            old.KitMaterial, stages, true, 5, ConstructionOutput.Cabin) };
    }).ToArray();

    /// <summary>
    /// Produces Version2 from Version1. "small-rustic" and "huge" stay the same objects. Every
    /// other model is rebuilt with its stages unchanged unless a branch below alters them.
    /// </summary>
    private static CabinConstructionProfile[] Current() => Version1.Select(p =>
    {
        if (p.Model is "small-rustic" or "huge") return p;
        // For "small", only the grip changes, from 2 plates to 1. For "derelict", the list is
        // assembled by position and depends on Create's order: floor, frame, wall-left,
        // wall-right, roof, grip. Indices 0, 1, 4 and 5 keep floor, frame, roof and grip, the two
        // side walls are dropped, and 20-board front and rear walls are inserted after the floor.
        ConstructionStage[] stages = p.Model == "small"
            ? p.Construction.Stages.Select(s => s.Code == "grip"
                ? S("grip", ConstructionMaterial.Rod, 4, new ConstructionIngredient(ConstructionMaterial.Plate, 1, ConstructionMetals.Iron)) : s).ToArray()
            : p.Model == "derelict"
                ? [p.Construction.Stages[0],
                    S("wall-front", ConstructionMaterial.Boards, 20), S("wall-rear", ConstructionMaterial.Boards, 20),
                    p.Construction.Stages[1], p.Construction.Stages[4], p.Construction.Stages[5]]
                : p.Construction.Stages.ToArray();
        ConstructionProfile old = p.Construction;
        return p with { Construction = new ConstructionProfile(old.Code, old.Small, old.Ceiling, old.Recipe,
            old.KitMaterial, stages, true, 2, ConstructionOutput.Cabin) };
    }).ToArray();
    /// <summary>
    /// Produces Version4 from Version3 for every Medium-size model. Derelict and viking have no
    /// branch below, so their stages pass through as-is, but they are still rebuilt with the number
    /// 4.
    /// </summary>
    private static CabinConstructionProfile[] Refined() => Version3.Select(p =>
    {
        if (p.Size != CabinConstructionSize.Medium) return p;
        ConstructionProfile old = p.Construction;
        // Steampunk loses its lower frame. The medium model's walls, frame, grip and side glass
        // are re-costed, and steampunk and luxury side glass drops to 3. For example, medium
        // glass-left goes from 6 in Create to 4 in Latest to 3 here.
        IEnumerable<ConstructionStage> stages = old.Stages
            .Where(s => p.Model != "steampunk" || s.Code != "frame-lower")
            .Select(s => p.Model == "medium"
                ? s.Code switch
                {
                    "wall-front" or "wall-rear" => S(s.Code, ConstructionMaterial.Boards, 9),
                    "wall-right" or "wall-left" => S(s.Code, ConstructionMaterial.Boards, 8),
                    "frame" => S(s.Code, ConstructionMaterial.DebarkedLogs, 8,
                        new ConstructionIngredient(ConstructionMaterial.Rod, 4, ConstructionMetals.Iron)),
                    "grip" => S(s.Code, ConstructionMaterial.Rod, 4,
                        new ConstructionIngredient(ConstructionMaterial.Plate, 4, ConstructionMetals.Iron)),
                    "glass-left" or "glass-right" => S(s.Code, ConstructionMaterial.CabinGlass, 3),
                    _ => s
                }
                : p.Model == "steampunk" && s.Code == "frame-upper" ? S(s.Code, ConstructionMaterial.CabinRod, 8)
                : p.Model is "steampunk" or "luxury" && s.Code is "glass-left" or "glass-right" ? S(s.Code, ConstructionMaterial.CabinGlass, 3)
                : s);
        return p with { Construction = new ConstructionProfile(old.Code, old.Small, old.Ceiling, old.Recipe,
            old.KitMaterial, stages, true, 4, ConstructionOutput.Cabin) };
    }).ToArray();

    /// <summary>
    /// Produces Version3 from Version2. Mostly it reorders the kept stages and, for medium-size
    /// models, swaps in the standard four-pane glass set from Glass.
    /// </summary>
    private static CabinConstructionProfile[] Latest() => Version2.Select(p =>
    {
        if (p.Model is "small-rustic" or "huge") return p;
        ConstructionProfile old = p.Construction;
        // Keep throws if a named stage is missing, so each list here has to match the stage codes
        // Version2 actually holds. A model name with no arm throws during static initialization.
        // The "small" arm moves walls ahead of frame, and the viking arm adds a keel of 8 logs
        // plus 8 plates and halves each frame to 4 logs with no plate.
        ConstructionStage[] stages = p.Model switch
        {
            "small" => [Keep("floor", old), Keep("walls", old), Keep("frame", old), Keep("doors", old), Keep("glass", old), Keep("roof", old), Keep("grip", old)],
            "derelict" => old.Stages.ToArray(),
            "medium" => [.. L(Keep("floor", old)), .. Walls(old), Keep("frame", old), Keep("roof", old), Keep("door-left", old), Keep("door-right", old), .. Glass(4), Keep("grip", old)],
            "steampunk" => [.. L(Keep("floor", old), Keep("frame-lower", old)), .. Walls(old), Keep("frame-upper", old), Keep("roof", old), Keep("doors", old), .. Glass(4), Keep("grip", old), Keep("gear", old)],
            "luxury" => [.. L(Keep("floor", old)), .. Walls(old), Keep("frame", old), Keep("roof", old), Keep("doors", old), .. Glass(6), Keep("grip", old)],
            "viking" => [.. L(Keep("floor-front", old), Keep("floor-rear", old), S("keel", ConstructionMaterial.DebarkedLogs, 8, new ConstructionIngredient(ConstructionMaterial.Plate, 8, ConstructionMetals.Iron))), .. Walls(old), S("frame-front", ConstructionMaterial.DebarkedLogs, 4), S("frame-rear", ConstructionMaterial.DebarkedLogs, 4), Keep("roof-front", old), Keep("roof-rear", old), Keep("door-left", old), Keep("door-right", old), Keep("glass-front", old), Keep("glass-rear", old), Keep("glass-left", old), Keep("glass-right", old), Keep("grip", old)],
            _ => throw new ArgumentException("Unassigned cabin build revision.")
        };
        return p with { Construction = new ConstructionProfile(old.Code, old.Small, old.Ceiling, old.Recipe,
            old.KitMaterial, stages, true, 3, ConstructionOutput.Cabin) };
    }).ToArray();

    /// <summary>
    /// The first ingredient is always count units of the stage's own material, followed by any
    /// extras, and every one of them is tagged Iron. For example, S("grip", Rod, 4, Plate×1) gives
    /// [Rod×4, Plate×1].
    /// </summary>
    private static ConstructionStage S(string code, ConstructionMaterial material, int count,
        params ConstructionIngredient[] extra) => new(code, material,
            [new ConstructionIngredient(material, count, ConstructionMetals.Iron), .. extra]);
    /// <summary>
    /// Item codes: "huge" gives "large-gondola-cabin", "medium" gives plain "gondola-cabin", and
    /// any other model gives "gondola-cabin-" plus the model, such as "gondola-cabin-viking". The
    /// kit ingredient is zero rods, and the size flag is true only for Small.
    /// </summary>
    private static CabinConstructionProfile P(string model, CabinConstructionSize size, params ConstructionStage[] stages) =>
        new(model, model == "huge" ? "large-gondola-cabin" : "gondola-cabin" + (model == "medium" ? "" : "-" + model), size,
            new ConstructionProfile("cabin-build-" + model, size == CabinConstructionSize.Small, false, string.Empty,
                new ConstructionIngredient(ConstructionMaterial.Rod, 0, ConstructionMetals.Iron), stages, true, 1, ConstructionOutput.Cabin));
    /// <summary>
    /// Single throws when the code is absent or appears twice, which catches a stage list that no
    /// longer matches its source.
    /// </summary>
    private static ConstructionStage Reuse(string code, ConstructionProfile old) => old.Stages.Single(s => s.Code == code);
    /// <summary>
    /// Same lookup as Reuse, with the same failure on a missing or repeated code.
    /// </summary>
    private static ConstructionStage Keep(string code, ConstructionProfile old) => old.Stages.Single(s => s.Code == code);
    /// <summary>
    /// Gathers stages into an array so a switch arm can spread them together with other groups.
    /// </summary>
    private static ConstructionStage[] L(params ConstructionStage[] stages) => stages;
    /// <summary>
    /// Always yields front, rear, left, right in that order, whatever order the source list had.
    /// </summary>
    private static ConstructionStage[] Walls(ConstructionProfile old) => [Keep("wall-front", old), Keep("wall-rear", old), Keep("wall-left", old), Keep("wall-right", old)];
    /// <summary>
    /// Front and rear panes always take 2 glass, and side only sets the left and right panes.
    /// Glass(4) totals 2+2+4+4 = 12.
    /// </summary>
    internal static ConstructionStage[] Glass(int side) => [S("glass-front", ConstructionMaterial.CabinGlass, 2), S("glass-rear", ConstructionMaterial.CabinGlass, 2), S("glass-left", ConstructionMaterial.CabinGlass, side), S("glass-right", ConstructionMaterial.CabinGlass, side)];
    /// <summary>
    /// Appends stages suffixed -0 to -(count-1), so "floor-lower" with 3 gives floor-lower-0, -1
    /// and -2. Each stage spreads extra into its own new ingredient array.
    /// </summary>
    private static void AddNumbered(string name, int count, ConstructionMaterial m, int amount, ConstructionIngredient[] extra, List<ConstructionStage> stages) { for (int i = 0; i < count; i++) stages.Add(S(name + "-" + i, m, amount, extra)); }

    /// <summary>
    /// The list order set here, rustic first and huge last, carries through every later list,
    /// because each one is built with an order-preserving Select.
    /// </summary>
    private static CabinConstructionProfile[] Create()
    {
        CabinConstructionProfile small = P("small", CabinConstructionSize.Small,
            S("floor", ConstructionMaterial.Boards, 12), S("frame", ConstructionMaterial.DebarkedLogs, 6),
            S("walls", ConstructionMaterial.Boards, 16), S("doors", ConstructionMaterial.Boards, 12),
            S("glass", ConstructionMaterial.CabinGlass, 8), S("roof", ConstructionMaterial.Boards, 12),
            S("grip", ConstructionMaterial.Rod, 4, new ConstructionIngredient(ConstructionMaterial.Plate, 2, ConstructionMetals.Iron)));
        CabinConstructionProfile rustic = P("small-rustic", CabinConstructionSize.Small,
            S("floor", ConstructionMaterial.Boards, 12), S("frame", ConstructionMaterial.DebarkedLogs, 4),
            S("walls", ConstructionMaterial.Boards, 12), S("roof", ConstructionMaterial.Boards, 8),
            S("grip", ConstructionMaterial.Rod, 4));
        // Stage positions matter here: Current reads these by index rather than by code.
        CabinConstructionProfile derelict = P("derelict", CabinConstructionSize.Medium,
            S("floor", ConstructionMaterial.Boards, 24), S("frame", ConstructionMaterial.DebarkedLogs, 8),
            S("wall-left", ConstructionMaterial.Boards, 20), S("wall-right", ConstructionMaterial.Boards, 20),
            S("roof", ConstructionMaterial.Boards, 16), S("grip", ConstructionMaterial.Rod, 6));
        CabinConstructionProfile medium = P("medium", CabinConstructionSize.Medium,
            S("floor", ConstructionMaterial.Boards, 32), S("frame", ConstructionMaterial.DebarkedLogs, 8,
                new ConstructionIngredient(ConstructionMaterial.Plate, 4, ConstructionMetals.Iron)),
            S("wall-left", ConstructionMaterial.Boards, 12), S("wall-right", ConstructionMaterial.Boards, 12),
            S("wall-front", ConstructionMaterial.Boards, 8), S("wall-rear", ConstructionMaterial.Boards, 8),
            S("roof", ConstructionMaterial.Boards, 16), S("door-left", ConstructionMaterial.Boards, 4),
            S("door-right", ConstructionMaterial.Boards, 4), S("glass-left", ConstructionMaterial.CabinGlass, 6),
            S("glass-right", ConstructionMaterial.CabinGlass, 6), S("grip", ConstructionMaterial.Rod, 8));
        CabinConstructionProfile ship = P("viking", CabinConstructionSize.Medium,
            S("floor-front", ConstructionMaterial.Boards, 32), S("floor-rear", ConstructionMaterial.Boards, 32),
            S("frame-front", ConstructionMaterial.DebarkedLogs, 8, new ConstructionIngredient(ConstructionMaterial.Plate, 4, ConstructionMetals.Iron)),
            S("frame-rear", ConstructionMaterial.DebarkedLogs, 8, new ConstructionIngredient(ConstructionMaterial.Plate, 4, ConstructionMetals.Iron)),
            S("wall-left", ConstructionMaterial.Boards, 32), S("wall-right", ConstructionMaterial.Boards, 32),
            S("wall-front", ConstructionMaterial.Boards, 16), S("wall-rear", ConstructionMaterial.Boards, 16),
            S("roof-front", ConstructionMaterial.Boards, 8), S("roof-rear", ConstructionMaterial.Boards, 8),
            S("door-left", ConstructionMaterial.Boards, 8), S("door-right", ConstructionMaterial.Boards, 8),
            S("glass-left", ConstructionMaterial.CabinGlass, 6), S("glass-right", ConstructionMaterial.CabinGlass, 6),
            S("glass-front", ConstructionMaterial.CabinGlass, 6), S("glass-rear", ConstructionMaterial.CabinGlass, 6),
            S("grip", ConstructionMaterial.Rod, 16));
        // Has both a lower and an upper frame plus a large gear. Later lists remove the lower
        // frame and change the gear.
        CabinConstructionProfile steampunk = P("steampunk", CabinConstructionSize.Medium,
            S("floor", ConstructionMaterial.CabinPlate, 4), S("frame-lower", ConstructionMaterial.CabinRod, 4),
            S("wall-left", ConstructionMaterial.CabinPlate, 4), S("wall-right", ConstructionMaterial.CabinPlate, 4),
            S("wall-front", ConstructionMaterial.CabinPlate, 2), S("wall-rear", ConstructionMaterial.CabinPlate, 2),
            S("frame-upper", ConstructionMaterial.CabinRod, 4), S("roof", ConstructionMaterial.CabinPlate, 4),
            S("doors", ConstructionMaterial.CabinPlate, 4), S("glass-left", ConstructionMaterial.CabinGlass, 6),
            S("glass-right", ConstructionMaterial.CabinGlass, 6), S("grip", ConstructionMaterial.CabinRod, 8),
            S("gear", ConstructionMaterial.LargeGear, 1));
        CabinConstructionProfile luxury = P("luxury", CabinConstructionSize.Medium,
            S("floor", ConstructionMaterial.LuxuryPlate, 4), S("frame", ConstructionMaterial.LuxuryRod, 4),
            S("wall-left", ConstructionMaterial.LuxuryPlate, 3), S("wall-right", ConstructionMaterial.LuxuryPlate, 3),
            S("wall-front", ConstructionMaterial.LuxuryPlate, 2), S("wall-rear", ConstructionMaterial.LuxuryPlate, 2),
            S("roof", ConstructionMaterial.LuxuryPlate, 4), S("doors", ConstructionMaterial.LuxuryPlate, 2),
            S("glass-left", ConstructionMaterial.CabinGlass, 8), S("glass-right", ConstructionMaterial.CabinGlass, 8),
            S("grip", ConstructionMaterial.LuxuryRod, 8));
        // The "huge" model is built in order as 49 stages over lower, upper and attic levels,
        // mostly through numbered groups.
        List<ConstructionStage> huge = [];
        // The lower and upper frames each take 8 logs plus 4 plates and 4 rods per numbered stage.
        AddNumbered("frame-lower", 2, ConstructionMaterial.DebarkedLogs, 8, [new ConstructionIngredient(ConstructionMaterial.Plate, 4, ConstructionMetals.Iron), new ConstructionIngredient(ConstructionMaterial.Rod, 4, ConstructionMetals.Iron)], huge);
        AddNumbered("floor-lower", 3, ConstructionMaterial.Planks, 16, [], huge); huge.Add(S("rail-lower", ConstructionMaterial.Rod, 2, new ConstructionIngredient(ConstructionMaterial.Plate, 1, ConstructionMetals.Iron)));
        AddNumbered("wall-lower", 2, ConstructionMaterial.Boards, 24, [], huge); AddNumbered("glass-lower", 2, ConstructionMaterial.CabinGlass, 12, [], huge);
        huge.Add(S("door-balcony-lower", ConstructionMaterial.Boards, 4)); AddNumbered("stairs", 2, ConstructionMaterial.Boards, 16, [], huge);
        AddNumbered("frame-upper", 2, ConstructionMaterial.DebarkedLogs, 8, [new ConstructionIngredient(ConstructionMaterial.Plate, 4, ConstructionMetals.Iron), new ConstructionIngredient(ConstructionMaterial.Rod, 4, ConstructionMetals.Iron)], huge);
        AddNumbered("floor-upper", 3, ConstructionMaterial.Planks, 16, [], huge); huge.Add(S("rail-middle", ConstructionMaterial.Rod, 4, new ConstructionIngredient(ConstructionMaterial.Plate, 2, ConstructionMetals.Iron)));
        AddNumbered("wall-upper", 2, ConstructionMaterial.Boards, 24, [], huge); AddNumbered("glass-upper", 2, ConstructionMaterial.CabinGlass, 16, [], huge);
        AddNumbered("door-entry", 2, ConstructionMaterial.Boards, 8, [], huge); huge.Add(S("captain-walls", ConstructionMaterial.Boards, 16)); huge.Add(S("captain-glass", ConstructionMaterial.CabinGlass, 16));
        huge.Add(S("door-captain", ConstructionMaterial.Boards, 4)); huge.Add(S("door-balcony-middle", ConstructionMaterial.Boards, 4));
        AddNumbered("frame-attic", 2, ConstructionMaterial.DebarkedLogs, 8, [], huge); AddNumbered("ladder", 2, ConstructionMaterial.Ladder, 4, [], huge);
        AddNumbered("floor-attic", 2, ConstructionMaterial.Planks, 12, [], huge); huge.Add(S("rail-upper", ConstructionMaterial.Rod, 2, new ConstructionIngredient(ConstructionMaterial.Plate, 1, ConstructionMetals.Iron)));
        AddNumbered("roof-frame", 2, ConstructionMaterial.DebarkedLogs, 8, [], huge); huge.Add(S("grip", ConstructionMaterial.Rod, 8, new ConstructionIngredient(ConstructionMaterial.Plate, 4, ConstructionMetals.Iron)));
        AddNumbered("roof", 4, ConstructionMaterial.Planks, 18, [], huge); huge.Add(S("hatches", ConstructionMaterial.Boards, 4));
        AddNumbered("doors-attic", 2, ConstructionMaterial.Boards, 8, [], huge); AddNumbered("glass-attic", 2, ConstructionMaterial.CabinGlass, 12, [], huge);
        // This is the one stage built without S, and its sole ingredient is a single rod tagged
        // Copper rather than Iron.
        huge.Add(new ConstructionStage("control", ConstructionMaterial.Rod, [new ConstructionIngredient(ConstructionMaterial.Rod, 1, ConstructionMetals.Copper)]));
        // The "huge" model is created only here, with Huge size, so its size flag stays false.
        return [rustic, small, derelict, medium, ship, steampunk, luxury,
            P("huge", CabinConstructionSize.Huge, huge.ToArray())];
    }
}
