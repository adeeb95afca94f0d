/*
 * Turns a module layout and a projected state tree into the list of anvil visuals, with caching at
 * two levels. Read returns the previous list when it receives the same layout and state instances
 * with the same revision. Otherwise it rebuilds the list, but a module whose record revision and
 * placement match the previous pass reuses its visual instead of reading it again.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace GondolaCableCar;

internal sealed class LargeAnvilDisplayView
{
    private long revision = -1;
    private IReadOnlyList<LargeHouseModulePlacement>? layout;
    private ITreeAttribute? tree;
    private Dictionary<Guid, (long Revision, LargeHouseModulePlacement Placement, LargeAnvilVisual? Visual)> entries = new();
    private IReadOnlyList<LargeAnvilVisual> visuals = Array.Empty<LargeAnvilVisual>();

    internal IReadOnlyList<LargeAnvilVisual> Read(ICoreAPI api, IReadOnlyList<LargeHouseModulePlacement> current, ITreeAttribute? state)
    {
        long value = state?.GetLong("revision", -1) ?? -1;
        if (ReferenceEquals(layout, current) && ReferenceEquals(tree, state) && value == revision) return this.visuals;
        layout = current;
        tree = state;
        revision = value;
        var entries = new Dictionary<Guid, (long, LargeHouseModulePlacement, LargeAnvilVisual?)>();
        var visuals = new List<LargeAnvilVisual>();
        // Visuals are built only for a non-negative revision, version 1 and at most 512 module
        // records; otherwise the list comes back empty.
        if (revision >= 0 && state is not null && state.GetInt("version") == 1
            && state.GetTreeAttribute("modules") is { } modules && modules.Count <= 512)
        {
            foreach (var placement in current)
            {
                if (placement.Kind != LargeHouseModuleKind.Anvil) continue;
                // Records are keyed by the module id in "N" form, 32 hex digits without hyphens.
                var record = modules.GetTreeAttribute(placement.Id.ToString("N"));
                if (record is null || record.GetLong("revision", -1) < 0) continue;
                long memberRevision = record.GetLong("revision");
                if (this.entries.TryGetValue(placement.Id, out var previous) && previous.Revision == memberRevision && previous.Placement == placement)
                {
                    entries.Add(placement.Id, (memberRevision, placement, previous.Visual));
                    if (previous.Visual is not null) visuals.Add(previous.Visual);
                    continue;
                }
                var substate = record.GetTreeAttribute("state") as TreeAttribute;
                var visual = substate is null ? null : LargeAnvilVisual.Read(api, placement, substate);
                entries.Add(placement.Id, (memberRevision, placement, visual));
                if (visual is not null) visuals.Add(visual);
            }
        }
        // Replacing the dictionary drops the entries of modules no longer in the layout.
        this.entries = entries;
        this.visuals = visuals.AsReadOnly();
        return this.visuals;
    }
}
