/*
 * Works out the block cells that a turnaround's cable corridor will occupy and checks them before
 * the construction site is accepted. Cells builds a corridor around the turnaround's turn samples.
 * Check inserts the candidate into a proposed circuit view, built from the stored circuit and the
 * confirmed sites in the same dimension. It then probes each cell, highlights blocked cells for
 * the player and sends the reason for any refusal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

internal static class MediumConstructionClearance
{
    private const int HighlightSlot = 631024;

    internal static IReadOnlyList<BlockPos> Cells(MediumLoopStructureRecord record, GondolaCableCarConfig config)
    {
        // Only turnarounds attached to a station side (-1 or 1) have a corridor. Anything else
        // gives an empty list.
        if (!MediumLoopGeometry.IsTurnaround(record.Kind) || record.StationSide is not (-1 or 1)) return Array.Empty<BlockPos>();
        return MediumCableCorridor.Build(new SmallPathSegment(
            "turn:" + record.Id, new SmallPortId(record.Id, "left"), new SmallPortId(record.Id, "right"),
            MediumLoopGeometry.TurnSamples(record), true),
            record.Dimension, config.CabinClearanceMargin, config.ClearanceSampleSpacing,
            Math.Max(0.18, config.CableDiameterBlocks * 0.5));
    }

    internal static bool Check(ICoreServerAPI api, IPlayer player, ConstructionSiteState site, GondolaCableCarModSystem mod)
    {
        MediumLoopStructureRecord record = MediumLoopSiteGeometry.Record(site);
        if (!MediumLoopGeometry.IsTurnaround(record.Kind)) return true;
        if (player is not IServerPlayer serverPlayer) return false;
        // The site is attached to the record before it replaces any structure with the same id, so
        // the probe sees this candidate and not a stored version.
        record.Construction = site;
        // Falls back to an empty circuit when the store is missing or no circuit contains the
        // station.
        MediumCircuitRecord proposal = mod.MediumCircuits?.FindStructure(site.StationId) ?? new();
        proposal = ConstructionPlanning.MediumLoopView(proposal, mod.ConstructionSites?.Snapshot()
            .Where(s => ConstructionPlanning.Available(s) && s.Dimension == site.Dimension).ToArray()
            ?? Array.Empty<ConstructionSiteState>());
        proposal.Structures.RemoveAll(s => s.Id == record.Id);
        proposal.Structures.Add(record);
        MediumCableWorldProbe probe = new(api, serverPlayer,
            new MediumCablePlan(proposal, new(), new Dictionary<string, long>()));
        // Blocked cells are collected for highlighting up to 100. Probing goes on past that, so
        // the unloaded flag still covers every cell.
        List<BlockPos> error = new();
        bool unloaded = false;
        foreach (BlockPos cell in Cells(record, mod.Config))
        {
            // The probe returns null for an unloaded cell and true for a blocked one.
            bool? denied = probe.Probe(cell);
            if (denied == null) unloaded = true;
            else if (denied.Value && error.Count < 100) error.Add(cell);
        }
        // Highlights are sent on every check, with an empty list when nothing is blocked.
        api.World.HighlightBlocks(player, HighlightSlot, error, error.Select(_ => -53200).ToList(), EnumHighlightBlocksMode.Absolute, EnumHighlightShape.Arbitrary, 1f);
        if (error.Count == 0 && !unloaded && !probe.Denied) return true;
        // In the message, a permission denial takes priority over unloaded cells, and unloaded
        // cells take priority over blocked blocks.
        serverPlayer.SendIngameError("medium-construction-clearance",
            probe.Denied ? "The turnaround corridor is outside your build permissions." : unloaded ? "The turnaround corridor is not loaded yet. Try placing it again nearby." : "Clear the red blocks around this turnaround, then confirm its placement again.");
        return false;
    }
}
