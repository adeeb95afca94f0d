/*
 * Keeps the server's record of furniture modules placed in a large house, keyed by module id, and
 * guards each change with an optimistic revision check. Adding and removing modules advances
 * Revision, while state edits that change what a module's placement reports advance VisualRevision
 * and invalidate the cached placement list. A module can be handed to one live owner with
 * TryAcquireLive. Until TryReleaseLive commits the owner's captured state, updates and removal are
 * refused, and reads take state from the owner's capture delegate. Save and TryLoad round-trip the
 * whole set through a TreeAttribute, replaying each row through the same fit rules used for new
 * placements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using ProtoBuf;

namespace GondolaCableCar;

/// <summary>Server-side furnishing state of a large house.</summary>
[SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "Internal message models are constructed by server-owned wire decoding and callers reject null sender or message before use.")]
internal sealed class LargeHouseFurnishing
{
    /// <summary>
    /// Stored values are private deep copies; getters hand out clones, so callers cannot alter
    /// stored State.
    /// </summary>
    private readonly Dictionary<Guid, LargeHouseModule> modules = new();
    /// <summary>
    /// Modules held live: the token issued by TryAcquireLive and the delegate that yields the
    /// owner's current state.
    /// </summary>
    private readonly Dictionary<Guid, (Guid Owner, Func<TreeAttribute> Capture)> liveOwners = new();
    /// <summary>
    /// Structural revision: TryAdd and TryRemove advance it and require callers to pass its current
    /// value.
    /// </summary>
    public long Revision { get; private set; }
    /// <summary>
    /// Advanced only by state changes that alter a module's placement data; at long.MaxValue,
    /// TryUpdateState and TrySetContainerLabel refuse visual changes.
    /// </summary>
    internal long VisualRevision { get; private set; }
    internal int Count => modules.Count;
    /// <summary>
    /// -1 never equals Revision, which starts at 0 and which TryLoad keeps non-negative, so
    /// assigning -1 forces a rebuild.
    /// </summary>
    private long placementRevision = -1;
    private IReadOnlyList<LargeHouseModulePlacement> placements = Array.Empty<LargeHouseModulePlacement>();

    /// <summary>Returns value copies, including the captured state of modules that are held live.</summary>
    public IReadOnlyCollection<LargeHouseModule> Snapshot =>
        modules.Values.Select(Capture).ToArray();

    internal IReadOnlyList<LargeHouseModulePlacement> Placements
    {
        get
        {
            // Reuses the list until Revision moves or a visual state change resets
            // placementRevision.
            if (placementRevision == Revision) return placements;
            // Built from stored module state, not from live captures, so a live owner's changes
            // appear only after release.
            placements = Array.AsReadOnly(modules.Values.Select(Placement).ToArray());
            placementRevision = Revision;
            return placements;
        }
    }

    public bool TryGet(Guid id, out LargeHouseModule? module)
    {
        // Hands back a copy, or the live capture, so editing it never changes stored state; an
        // unknown id yields null and false.
        module = modules.TryGetValue(id, out var value) ? Capture(value) : null;
        return module != null;
    }

    internal bool TryGetPlacement(Guid id, out LargeHouseModulePlacement placement)
    {
        placement = default;
        if (!modules.TryGetValue(id, out var module)) return false;
        // Unlike TryGet, this reads stored state and ignores any live capture.
        placement = Placement(module);
        return true;
    }

    /// <summary>
    /// Flattens kind-specific state keys into a render description: firepits always report a cold
    /// firepit block, and lamps, racks, tables and containers report their own appearance keys.
    /// Absent keys give null, 0, a footprint of 1 or a font size of 20. Lamps also carry
    /// StateRevision, so every accepted lamp update counts as visual.
    /// </summary>
    private static LargeHouseModulePlacement Placement(LargeHouseModule module)
    {
        var label = module.Kind == LargeHouseModuleKind.Container ? module.State.GetTreeAttribute("gccChestLabel") : null;
        return new(
            module.Id, module.Kind, module.Cell, module.Rotation, module.Upper,
            module.Kind == LargeHouseModuleKind.Firepit ? "game:firepit-cold" : module.State.GetTreeAttribute("workplace")?.GetString("block"),
            module.Kind == LargeHouseModuleKind.Seat ? module.State.GetTreeAttribute("seat")?.GetString("item") :
            module.Kind == LargeHouseModuleKind.ToolRack
                ? module.State.GetTreeAttribute("largeRack")?.GetString("code")
                : null,
            module.Kind == LargeHouseModuleKind.Container
                ? module.State.GetString("containerType")
                : null,
            module.Kind == LargeHouseModuleKind.Lamp ? module.State.GetTreeAttribute("lampAppearance")?.GetString("material") : null,
            module.Kind == LargeHouseModuleKind.Lamp ? module.State.GetTreeAttribute("lampAppearance")?.GetString("lining") : null,
            module.Kind == LargeHouseModuleKind.Lamp ? module.State.GetTreeAttribute("lampAppearance")?.GetString("glass") : null,
            module.Kind == LargeHouseModuleKind.ToolRack || module.Kind == LargeHouseModuleKind.Table
                ? module.State.GetTreeAttribute("largeRack")?.GetString("appearance")
                : null,
            module.Kind == LargeHouseModuleKind.ToolRack || module.Kind == LargeHouseModuleKind.Table
                ? module.State.GetTreeAttribute("largeRack")?.GetLong("revision") ?? 0
                : 0,
            module.LegacyLocation,
            module.State.GetFloat("footprintWidth", 1), module.State.GetFloat("footprintDepth", 1),
            module.Level,
            module.Kind == LargeHouseModuleKind.Lamp ? module.StateRevision : 0,
            label?.GetString("text"),
            label?.GetInt("color") ?? 0,
            label?.GetFloat("fontSize", 20) ?? 20,
            label?.GetLong("revision") ?? 0);
    }

    /// <summary>
    /// Runs its own optimistic check: expected must equal the stored label revision, 0 when there
    /// is no label yet, and the stored copy gets expected + 1, so a first label passes 0 and stores
    /// 1. It works while the module is held live, because Capture and TryReleaseLive keep this
    /// stored label over the captured state.
    /// </summary>
    internal bool TrySetContainerLabel(Guid id, long expected, TreeAttribute label)
    {
        // The long.MaxValue checks keep both the module's StateRevision and VisualRevision from
        // overflowing.
        if (!modules.TryGetValue(id, out var module) || module.Kind != LargeHouseModuleKind.Container ||
            module.State.GetTreeAttribute("workplace")?.GetString("block")?.StartsWith("game:labeledchest-", StringComparison.Ordinal) != true ||
            (module.State.GetTreeAttribute("gccChestLabel")?.GetLong("revision") ?? 0) != expected ||
            !LargeLabeledChest.Valid(label.GetString("text"), label.GetFloat("fontSize"), expected) ||
            module.StateRevision == long.MaxValue || VisualRevision == long.MaxValue) return false;
        // Both trees are cloned, so neither the stored state nor the caller's label is shared with
        // the new record.
        var state = (TreeAttribute)module.State.Clone();
        var value = (TreeAttribute)label.Clone(); value.SetLong("revision", expected + 1);
        state["gccChestLabel"] = value; modules[id] = module with { State = state, StateRevision = module.StateRevision + 1 };
        // A label change always counts as visual; Revision stays the same because no module was
        // added or removed.
        VisualRevision++; placementRevision = -1; return true;
    }

    /// <summary>Applies a module update only if the caller observed the current module revision.</summary>
    public bool TryUpdateState(Guid id, long expectedStateRevision, TreeAttribute state)
    {
        // A live-held module is refused because the owner's capture supersedes its stored state
        // until release.
        if (state is null || liveOwners.ContainsKey(id) ||
            !modules.TryGetValue(id, out var current) || current.StateRevision != expectedStateRevision || current.StateRevision == long.MaxValue) return false;
        var updated = current with { State = (TreeAttribute)state.Clone(), StateRevision = current.StateRevision + 1 };
        // For example, a changed workplace block or footprint key makes the placements differ; for
        // lamps they always differ because StateRevision is part of the placement.
        var state_visual = Placement(updated) != Placement(current);
        // A visual change cannot be counted once VisualRevision is saturated, so the whole update
        // is refused.
        if (state_visual && VisualRevision == long.MaxValue) return false;
        modules[id] = updated;
        if (state_visual) { VisualRevision++; placementRevision = -1; }
        return true;
    }

    /// <summary>
    /// Public placement never accepts LegacyLocation modules; only restoring from a save reaches
    /// legacy cell rules.
    /// </summary>
    public bool TryPlace(LargeHouseModule module, long expectedRevision) =>
        !module.LegacyLocation && TryAdd(module, expectedRevision, false);

    internal bool TryRestorePlacement(LargeHouseModule module, long expectedRevision) =>
        TryAdd(module, expectedRevision, true);

    private bool TryAdd(LargeHouseModule module, long expectedRevision, bool restore)
    {
        if (Revision != expectedRevision || module.Id == Guid.Empty || modules.ContainsKey(module.Id) ||
            !Enum.IsDefined(module.Kind) || module.Rotation is < 0 or > 3 ||
            // Furnishing-state revisions remain real long values. The only
            // client-facing visual sentinel is VisualRevision == long.MaxValue.
            module.State is null || module.StateRevision < 0 || !Fits(module, restore)) return false;
        // Stores a deep copy, so later edits to the caller's State tree do not reach the stored
        // module.
        modules.Add(module.Id, Clone(module));
        // Moving Revision also invalidates the Placements cache.
        Revision++;
        return true;
    }


    public bool TryRemove(Guid id, long expectedRevision, out LargeHouseModule? removed)
    {
        removed = null;
        if (Revision != expectedRevision || liveOwners.ContainsKey(id) || !modules.TryGetValue(id, out var module)) return false;
        // A module with anything above it in the same cell cannot be removed, so stacks come down
        // from the top.
        if (modules.Values.Any(m => m.Cell == module.Cell && m.Level > module.Level)) return false;
        modules.Remove(id);
        Revision++;
        removed = Clone(module);
        return true;
    }

    /// <summary>
    /// Wall fixtures follow per-cell mount rules; every other kind goes through level, footprint
    /// and overlap checks against all stored modules.
    /// </summary>
    private bool Fits(LargeHouseModule module, bool restore)
    {
        // A wall fixture must match the cell's fixed wall rotation and cannot share its cell with
        // a module of any level or kind; torch holders also stay off lantern-only cells.
        if (module.Kind is LargeHouseModuleKind.Lamp or LargeHouseModuleKind.ToolRack)
            return LargeHouseWallFixtures.CanMount(module.Cell) && !module.Upper &&
                (module.Kind != LargeHouseModuleKind.Lamp || !LargeHouseWallFixtures.RackMount(module.Cell)) &&
                (module.Kind != LargeHouseModuleKind.ToolRack ||
                    LargeHouseWallFixtures.RackMount(module.Cell) || LargeHouseWallFixtures.LegacyMount(module.Cell)) &&
                (module.Kind != LargeHouseModuleKind.Lamp ||
                    (!LargeTorchHolderFurniture.ValidCode(module.State.GetTreeAttribute("workplace")?.GetString("block")) ||
                        !LargeHouseLightMounts.LanternOnly(module.Cell))) &&
                module.Rotation == LargeHouseWallFixtures.Rotation(module.Cell) &&
                !modules.Values.Any(m => m.Cell == module.Cell);
        // Missing footprint keys default to 1, a whole cell.
        float width = module.State.GetFloat("footprintWidth", 1), depth = module.State.GetFloat("footprintDepth", 1);
        int level = module.Level;
        // Levels run 0 to 7; a module that is not upper must have stackLevel 0, and only stackable
        // kinds may sit above level 1.
        if (level is < 0 or > 7 ||
            ((!module.Upper && module.State.GetInt("stackLevel", 0) != 0) || (level > 1 && !LargeContainerFurniture.Stackable(module.Kind)))) return false;
        // NaN, infinite, zero, negative or over-1 footprints are rejected before the overlap
        // arithmetic uses them.
        if (!float.IsFinite(width) || !float.IsFinite(depth) || width <= 0 || depth <= 0 || width > 1 || depth > 1) return false;
        if (LargeHouseLayout.SeatOnly(module.Cell) && (module.Kind != LargeHouseModuleKind.Seat || module.Upper)) return false;
        // An upper module needs either a stackable kind resting on a stackable module one level
        // lower in the same cell, or to be a bloomery chimney over a ground bloomery in that cell.
        if (module.Upper && (!LargeContainerFurniture.Stackable(module.Kind) ||
            !modules.Values.Any(m => m.Level == level - 1 && m.Cell == module.Cell && LargeContainerFurniture.Stackable(m.Kind))) &&
            (module.Kind != LargeHouseModuleKind.BloomeryChimney ||
             !modules.Values.Any(m => !m.Upper && m.Cell == module.Cell && m.Kind == LargeHouseModuleKind.Bloomery)))
            return false;
        var cells = LargeHouseLayout.Footprint(module.Cell, module.Rotation, module.Kind == LargeHouseModuleKind.Bed).ToHashSet();
        // Legacy cell rules apply only when restoring a row already marked LegacyLocation.
        bool legacy = restore && module.LegacyLocation;
        if (module.Kind == LargeHouseModuleKind.Bed &&
            (LargeHouseLayout.CompactCell(module.Cell) || LargeHouseLayout.AuthoredCell(module.Cell)) &&
            !LargeHouseLayout.BedNeighbours(module.Cell, module.Rotation)) return false;
        if (cells.Any(cell => legacy ? !LargeHouseLayout.LegacyCanFurnish(cell) : !LargeHouseLayout.CanFurnish(cell))) return false;
        // On the same level and deck, two footprint cells collide when both their X and Z gaps are
        // below half the summed width or depth less 1e-7; two full-width modules give a threshold
        // of 0.9999999, and two 0.5-wide ones give 0.4999999.
        foreach (var current in modules.Values)
        {
            if (current.Level != level) continue;
            foreach (var cell in LargeHouseLayout.Footprint(current.Cell, current.Rotation, current.Kind == LargeHouseModuleKind.Bed))
            if (cells.Any(p => p.Deck == cell.Deck &&
                Math.Abs(LargeHouseLayout.X(p) - LargeHouseLayout.X(cell)) < (width + current.State.GetFloat("footprintWidth", 1)) / 2 - 1e-7 &&
                Math.Abs(LargeHouseLayout.Z(p) - LargeHouseLayout.Z(cell)) < (depth + current.State.GetFloat("footprintDepth", 1)) / 2 - 1e-7)) return false;
        }
        return true;
    }

    public TreeAttribute Save()
    {
        var tree = new TreeAttribute();
        tree.SetInt("version", 3); tree.SetLong("revision", Revision); tree.SetLong("visualRevision", VisualRevision);
        var list = new TreeAttribute();
        // Ordering by id gives the same output for the same set, and Capture saves a live module's
        // current state.
        foreach (var module in modules.Values.OrderBy(m => m.Id))
        {
            var source = Capture(module);
            var item = new TreeAttribute();
            item.SetInt("kind", (int)source.Kind); item.SetInt("deck", source.Cell.Deck);
            item.SetInt("x", source.Cell.X); item.SetInt("z", source.Cell.Z);
            item.SetInt("rotation", source.Rotation); item.SetBool("upper", source.Upper);
            item.SetLong("stateRevision", source.StateRevision);
            // legacyLocation is written only when set, so a missing key reads back as false.
            if (source.LegacyLocation) item.SetBool("legacyLocation", true);
            item["state"] = (TreeAttribute)source.State.Clone(); list[source.Id.ToString("N")] = item;
        }
        tree["modules"] = list;
        return tree;
    }

    public static bool TryLoad(TreeAttribute tree, [NotNullWhen(true)] out LargeHouseFurnishing? result)
    {
        result = null;
        int version = tree.GetInt("version");
        // Only versions 1 to 3, non-negative counters and at most 512 modules are accepted.
        if (version is 1 or 2 or 3 && tree.GetLong("revision") >= 0 && tree.GetLong("visualRevision") >= 0 &&
            tree.GetTreeAttribute("modules") is TreeAttribute list && list.Count <= 512)
        {
            var result_value = new LargeHouseFurnishing();
            var source = new List<LargeHouseModule>();
            foreach (var entry in list)
            {
                // One bad key or a missing state tree fails the whole load instead of dropping the
                // row.
                if (!Guid.TryParseExact(entry.Key, "N", out var id) ||
                    entry.Value is not TreeAttribute item ||
                    item.GetTreeAttribute("state") is not TreeAttribute state)
                    return false;
                // A missing rotation reads as -1, outside the 0..3 that TryAdd accepts;
                // legacyLocation is read only from version 2 on.
                var module = new LargeHouseModule(
                    id, (LargeHouseModuleKind)item.GetInt("kind", -1),
                    new LargeHouseCell(item.GetInt("deck", -1), item.GetInt("x"), item.GetInt("z")),
                    item.GetInt("rotation", -1), item.GetBool("upper"), state, item.GetLong("stateRevision"),
                    version >= 2 && item.GetBool("legacyLocation"));
                // Only pre-v3 rows can predate legacy marking. Preserve
                // rows that were already marked instead of inferring a
                // ground-layout move for an unknowable historical offset.
                if (version <= 2 && module.Kind is not (LargeHouseModuleKind.Lamp or LargeHouseModuleKind.ToolRack) &&
                    LargeHouseLayout.Footprint(module.Cell, module.Rotation, module.Kind == LargeHouseModuleKind.Bed).Any(cell => !LargeHouseLayout.CanFurnish(cell)))
                    module = module with { LegacyLocation = true };
                source.Add(LargeLampFurniture.RestoreKnownMount(module));
            }
            // Lowest level first, so a stacked module's support is already present when Fits looks
            // one level down.
            foreach (var module in source.OrderBy(m => m.Level))
            {
                // Passing the current Revision always satisfies the concurrency check, so a
                // failure here comes from the fit rules.
                if (!result_value.TryRestorePlacement(module, result_value.Revision)) return false;
            }
            // The saved counters replace the increments that the replay made.
            result_value.Revision = tree.GetLong("revision"); result_value.VisualRevision = tree.GetLong("visualRevision");
            result = result_value; return true;
        }
        return false;
    }

    private static LargeHouseModule Clone(LargeHouseModule module) => module with { State = (TreeAttribute)module.State.Clone() };
    internal bool IsLive(Guid id) => liveOwners.ContainsKey(id);

    /// <summary>
    /// Only one owner can hold a module, and only when it passes the current StateRevision; the
    /// returned token is required for release.
    /// </summary>
    internal bool TryAcquireLive(Guid id, long revision, Func<TreeAttribute> capture, out Guid token)
    {
        token = Guid.Empty;
        if (capture is null || liveOwners.ContainsKey(id) || !modules.TryGetValue(id, out var module) ||
            module.StateRevision != revision || revision == long.MaxValue) return false;
        token = Guid.NewGuid();
        liveOwners.Add(id, (token, capture));
        return true;
    }

    internal bool TryReleaseLive(Guid id, Guid token)
    {
        if (!liveOwners.TryGetValue(id, out var live) || live.Owner != token) return false;
        var module = modules[id];
        // Capture overlays the stored chest label, so a label set while the module was live
        // survives the commit.
        var state = Capture(module).State;
        var updated = module with { State = state, StateRevision = module.StateRevision + 1 };
        var state_visual = Placement(updated) != Placement(module);
        modules[id] = updated;
        // Unlike TryUpdateState, release never fails at a saturated VisualRevision; the state is
        // committed and the counter stays at long.MaxValue.
        if (state_visual) { placementRevision = -1; if (VisualRevision != long.MaxValue) VisualRevision++; }
        liveOwners.Remove(id);
        return true;
    }

    // Keep the stored chest label over the live captured state.
    private LargeHouseModule Capture(LargeHouseModule module)
    {
        // A module that is not live comes back as a deep copy of its stored state.
        if (!liveOwners.TryGetValue(module.Id, out var live)) return Clone(module);
        // Cloned so callers cannot reach the owner's own tree through the returned module.
        var state = (TreeAttribute)live.Capture().Clone();
        var label = module.State.GetTreeAttribute("gccChestLabel");
        if (label is not null) state["gccChestLabel"] = (TreeAttribute)label.Clone();
        return module with { State = state };
    }
}
