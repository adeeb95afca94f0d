using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Util;

namespace GondolaCableCar;

/// <summary>
/// The transports a world start finds in its save: every confirmed transport checkpoint stored
/// under "gondolacablecar:virtual-transport-", read once when the session starts. Each checkpoint
/// becomes one entry and its ledger is accepted into the authority index, so the load gate knows
/// every entity a saved transport holds before any chunk loads. Confirmed insertions made while the
/// world runs are registered the same way.
/// </summary>
internal sealed class VirtualTransportStartup
{
    internal const string Prefix = "gondolacablecar:virtual-transport-";

    /// <summary>One saved transport: its ledger entry and the route record of its checkpoint.</summary>
    internal sealed class Entry
    {
        internal string Id { get; init; } = "";
        internal string Key { get; init; } = "";
        internal string CommitId { get; init; } = "";
        internal VirtualTransportPhase Phase { get; init; }
        internal long Revision { get; init; }
        internal long CabinEntityId { get; init; }
        internal string CabinId { get; init; } = "";
        internal string RouteId { get; init; } = "";
        internal bool Small { get; init; }
        internal bool Medium { get; init; }
        internal bool House { get; init; }
        internal VirtualTransportCheckpoint Checkpoint { get; init; } = null!;
    }

    private readonly List<Entry> entries = new();
    internal IReadOnlyList<Entry> Entries => entries;
    internal VirtualTransportAuthorityIndex Authority { get; } = new();

    /// <summary>
    /// Reads every transport checkpoint of the world in key order. A checkpoint of another world
    /// or a damaged one throws: the session must not start over a transport it cannot account for.
    /// </summary>
    internal static VirtualTransportStartup Read(string worldId, IDictionary<string, byte[]> modData)
    {
        var startup = new VirtualTransportStartup();
        foreach (var pair in modData.Where(p => p.Key.StartsWith(Prefix, StringComparison.Ordinal))
                     .OrderBy(p => p.Key, StringComparer.Ordinal).ToList())
        {
            if (pair.Value == null) continue;
            startup.Register(worldId, pair.Key, pair.Value);
        }
        return startup;
    }

    internal void RegisterHouseInsertion(string worldId, string key, byte[] bytes)
    {
        if (Register(worldId, key, bytes) is not { House: true })
            throw new InvalidOperationException("Confirmed insertion is not a Large house transport.");
    }

    internal void RegisterMediumInsertion(string worldId, string key, byte[] bytes)
    {
        if (Register(worldId, key, bytes) is not { Medium: true })
            throw new InvalidOperationException("Confirmed insertion is not a medium transport.");
    }

    private Entry Register(string worldId, string key, byte[] bytes)
    {
        VirtualTransportCheckpoint checkpoint = VirtualTransportCheckpoint.Decode(bytes, worldId);
        VirtualTransportEntry state = SerializerUtil.Deserialize<VirtualTransportLedgerSave>(checkpoint.Ledger).Entries.Single();
        if (key != Prefix + state.Id && !key.StartsWith(Prefix, StringComparison.Ordinal))
            throw new InvalidOperationException("Transport checkpoint key does not match its ledger.");
        // The authority validates the ledger against what is already held before anything is added.
        Authority.AcceptConfirmed(checkpoint.Ledger);
        long cabin = state.EntityIds.FirstOrDefault();
        string cabinId = "", routeId;
        if (checkpoint.SmallCircuit is { } small)
        {
            cabinId = small.Cabins.FirstOrDefault(c => c.EntityId == cabin)?.CabinId ?? "";
            routeId = small.CircuitId;
        }
        else if (checkpoint.MediumCircuit is { } medium)
        {
            cabinId = medium.Cabins.FirstOrDefault(c => c.EntityId == cabin)?.CabinId ?? "";
            routeId = medium.CircuitId;
        }
        else if (checkpoint.HouseRoute is { } house)
        {
            cabinId = house.CabinIdentity.ToString("N");
            routeId = house.Id;
        }
        else routeId = checkpoint.LargeRoute!.RouteId;
        var entry = new Entry
        {
            Id = state.Id, Key = key, CommitId = checkpoint.CommitId, Phase = state.Phase, Revision = state.Epoch,
            CabinEntityId = cabin, CabinId = cabinId, RouteId = routeId,
            Small = checkpoint.SmallCircuit != null, Medium = checkpoint.MediumCircuit != null,
            House = checkpoint.HouseRoute != null, Checkpoint = checkpoint
        };
        entries.RemoveAll(e => e.Id == entry.Id);
        entries.Add(entry);
        return entry;
    }

    // A saved entry binds only to the current record of the same system and route; anything else
    // means the save and the loaded routes disagree, and the binding is refused.
    internal static void BindLarge(Entry entry, IEnumerable<RouteRecord> routes) =>
        Require(entry.Checkpoint.LargeRoute != null && routes.Any(r => r.RouteId == entry.RouteId && r.Cabin.EntityId == entry.CabinEntityId));

    internal static void BindSmall(Entry entry, IEnumerable<SmallCircuitRecord> circuits) =>
        Require(entry.Small && circuits.Any(c => c.CircuitId == entry.RouteId && c.Cabins.Any(x => x.EntityId == entry.CabinEntityId || x.CabinId == entry.CabinId)));

    internal static void BindMedium(Entry entry, IEnumerable<MediumCircuitRecord> circuits) =>
        Require(entry.Medium && circuits.Any(c => c.CircuitId == entry.RouteId && c.Cabins.Any(x => x.EntityId == entry.CabinEntityId || x.CabinId == entry.CabinId)));

    internal static void BindHouse(Entry entry, IEnumerable<LargeSingleRouteRecord> routes) =>
        Require(entry.House && routes.Any(r => r.Id == entry.RouteId && (r.Cabin.EntityId == entry.CabinEntityId || r.CabinIdentity.ToString("N") == entry.CabinId)));

    private static void Require(bool matches)
    {
        if (!matches) throw new InvalidOperationException("Saved transport does not match the current route.");
    }
}
