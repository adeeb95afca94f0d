/*
 * Reserves transport routes and their member entities for handovers, and defines the ProtoBuf
 * records of a saved transport ledger. Each successful reservation draws a fresh generation token,
 * stores it against the (small, route) key and every member ID, and returns a Lease holding that
 * token. A separate maintenance map lets a single owner hold a route, so that only Acquire calls
 * passing that same owner object get through. All table state is read and written under one gate
 * object, which the nested Maintenance and Lease classes also lock. Release removes only entries
 * still stamped with the lease's own token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;

namespace GondolaCableCar;

/// <summary>Per-instance table of route and entity reservations for transport handovers.</summary>
internal sealed class VirtualTransportLockTable
{
    /// <summary>
    /// Guards every dictionary below; the nested Maintenance and Lease classes lock this same
    /// object before touching them.
    /// </summary>
    readonly object gate = new();
    /// <summary>
    /// Pre-incremented before use, so the first token is 1 and a GetValueOrDefault result of 0 can
    /// only mean "not reserved".
    /// </summary>
    long generation;
    readonly Dictionary<(bool Small, string Route), long> routes = new();
    readonly Dictionary<long, long> entities = new();
    readonly Dictionary<(bool Small, string Route), Maintenance> maintenance = new();
    /// <summary>
    /// A route can sit in both maps when it was acquired under its own maintenance owner; Distinct
    /// counts such a route once.
    /// </summary>
    internal int RouteCount { get { lock (gate) return routes.Keys.Concat(maintenance.Keys).Distinct().Count(); } }
    internal int EntityCount { get { lock (gate) return entities.Count; } }
    internal bool IsEntityLocked(long id) { lock (gate) return entities.ContainsKey(id); }
    internal long Reservation(long id) { lock (gate) return entities.GetValueOrDefault(id); }
    internal bool IsRouteLocked(bool small, string id) { lock (gate) return routes.ContainsKey((small, id)) || maintenance.ContainsKey((small, id)); }
    /// <summary>
    /// An unreserved entity yields 0, which never equals a stored token, so it cannot appear to own
    /// a route.
    /// </summary>
    internal bool Owns(bool small, string routeId, long entityId)
    { lock (gate) return routes.TryGetValue((small, routeId), out var token) && entities.GetValueOrDefault(entityId) == token; }

    // A maintenance owner blocks reservations for its route unless they are made under that same owner.
    internal Maintenance HoldMaintenance(bool small, string routeId)
    {
        if (string.IsNullOrWhiteSpace(routeId)) throw new ArgumentException("Route identity is required.");
        lock (gate)
        {
            var route = (small, routeId);
            if (routes.ContainsKey(route) || maintenance.ContainsKey(route))
                throw new InvalidOperationException("Route already has an operation owner.");
            // Acquire compares this instance by reference, so the returned object itself is the
            // credential for the route.
            var owner = new Maintenance(this, route);
            maintenance.Add(route, owner);
            return owner;
        }
    }

    internal Lease Acquire(bool small, string routeId, IEnumerable<long> members, Maintenance? operation = null)
    {
        ArgumentNullException.ThrowIfNull(members);
        // Taking 18 bounds work on a huge or endless sequence while still letting the length check
        // see "more than 17".
        long[] ids = members.Take(18).ToArray();
        if (string.IsNullOrWhiteSpace(routeId) || ids.Length == 0 || ids.Length > 17 ||
            ids.Any(id => id <= 0) || ids.Distinct().Count() != ids.Length)
            throw new ArgumentException("Invalid transport lock membership.");
        lock (gate)
        {
            var route = (small, routeId);
            // With no maintenance, active is null and only a null operation matches; a Maintenance
            // that has already been disposed finds null instead of itself and is refused.
            maintenance.TryGetValue(route, out var active);
            if (!ReferenceEquals(active, operation))
                throw new InvalidOperationException("Route maintenance belongs to another or expired operation.");
            // All conflicts are checked before any write, so a refused call leaves the table
            // unchanged.
            if (routes.ContainsKey(route) || ids.Any(entities.ContainsKey))
                throw new InvalidOperationException("Route or transport member is already in a handover.");
            // checked makes overflow throw rather than wrap around and reuse a token that a stale
            // lease might still hold.
            long token = checked(++generation);
            routes.Add(route, token);
            foreach (var id in ids) entities.Add(id, token);
            return new Lease(this, route, ids, token);
        }
    }

    // Construction returns are reserved under their own route, keyed by the operation ID.
    internal Lease AcquireConstructionReturns(string operationId, IEnumerable<long> members)
    {
        // Only a 32-digit hex Guid in "N" format is accepted, which also rejects null and blank
        // IDs.
        if (!Guid.TryParseExact(operationId, "N", out _)) throw new ArgumentException("Invalid construction operation.");
        long[] ids = members.Take(4097).ToArray();
        if (ids.Length == 0 || ids.Length > 4096 || ids.Any(id => id <= 0) ||
            ids.Distinct().Count() != ids.Length) throw new ArgumentException("Invalid construction return membership.");
        lock (gate)
        {
            var route = (false, "construction-return:" + operationId);
            if (routes.ContainsKey(route) || maintenance.ContainsKey(route) || ids.Any(entities.ContainsKey))
                throw new InvalidOperationException("Construction return items already have an owner.");
            long token = checked(++generation);
            routes.Add(route, token);
            foreach (var id in ids) entities.Add(id, token);
            return new Lease(this, route, ids, token);
        }
    }

    private void Release((bool Small, string Route) route, long[] ids, long token)
    {
        lock (gate)
        {
            // A stale lease, whose route is gone or now maps to another token, removes nothing.
            // The per-ID token check below spares entities that a newer lease has claimed.
            if (routes.GetValueOrDefault(route) != token) return;
            routes.Remove(route);
            foreach (var id in ids)
                if (entities.GetValueOrDefault(id) == token) entities.Remove(id);
        }
    }

        /// <summary>
        /// Disposing removes the hold only if the map still holds this exact instance, so a
        /// repeated Dispose does nothing.
        /// </summary>
        internal sealed class Maintenance : IDisposable
        {
            VirtualTransportLockTable owner;
            (bool Small, string Route) route;
            public Maintenance(VirtualTransportLockTable owner, (bool Small, string Route) route)
            { this.owner = owner; this.route = route; }

            public void Dispose()
            {
                lock (owner.gate)
                    if (owner.maintenance.TryGetValue(route, out var active) && ReferenceEquals(active, this))
                        owner.maintenance.Remove(route);
            }
        }

        internal sealed class Lease : IDisposable
        {
            VirtualTransportLockTable owner;
            (bool Small, string Route) route;
            long[] ids;
            long token;
            public Lease(VirtualTransportLockTable owner, (bool Small, string Route) route, long[] ids, long token)
            { this.owner = owner; this.route = route; this.ids = ids; this.token = token; }

        // Adds return entities to this lease without releasing the route; IDs held by
        // another operation are refused.
        internal void IncludeReturns(IEnumerable<long> outputs)
        {
            ArgumentNullException.ThrowIfNull(outputs);
            // Like Acquire, it takes one more than the limit so that an oversized input is
            // detected.
            long[] add = outputs.Take(4097).ToArray();
            if (add.Length > 4096 || add.Any(id => id <= 0) || add.Distinct().Count() != add.Length)
                throw new ArgumentException("Invalid return reservation membership.");
            lock (owner.gate)
            {
                // Refused once this lease has been released, because the route then no longer
                // carries its token.
                if (owner.routes.GetValueOrDefault(route) != token) throw new InvalidOperationException("Return reservation has expired.");
                // Distinct keeps IDs the lease already holds from being counted twice; 4113 equals
                // the 17-member Acquire limit plus 4096 returns.
                long[] merged = ids.Concat(add).Distinct().ToArray();
                // IDs already stamped with this lease's own token pass; only IDs held under
                // another token are refused.
                if (merged.Length > 4113 || add.Any(id => owner.entities.TryGetValue(id, out var active) && active != token))
                    throw new InvalidOperationException("Return member belongs to another operation.");
                // Writes happen only after every check has passed, so a refusal adds nothing.
                foreach (var id in add) owner.entities[id] = token;
                // Replacing ids makes Dispose release the added returns along with the original
                // members.
                ids = merged;
            }
        }

        public void Dispose() => owner.Release(route, ids, token);
        }
}

internal readonly record struct VirtualTransportToken(string Id, long Epoch);

/// <summary>
/// ProtoMember numbers are wire field tags, so changing them breaks reading ledgers that were
/// already saved.
/// </summary>
[ProtoContract]
internal sealed class NativePassengerRelease
{
    [ProtoMember(1)] public long EntityId { get; set; }
    [ProtoMember(2)] public long Generation { get; set; }
}

[ProtoContract]
internal sealed class VirtualTransportEntry
{
    [ProtoMember(1)] public string Id { get; set; } = "";
    [ProtoMember(2)] public long Epoch { get; set; }
    [ProtoMember(3)] public VirtualTransportPhase Phase { get; set; }
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    [ProtoMember(4)] public byte[] Snapshot { get; set; } = Array.Empty<byte>();
    [ProtoMember(5)] public List<long> EntityIds { get; set; } = new();
    [ProtoMember(6)] public List<NativePassengerRelease> NativeReleases { get; set; } = new();
    [ProtoMember(7)] public VirtualTransportReturnBatch? Returns { get; set; }
}

[ProtoContract]
internal sealed class VirtualTransportLedgerSave
{
    /// <summary>
    /// Defaults to 1.
    /// </summary>
    [ProtoMember(1)] public int Schema { get; set; } = 1;
    [ProtoMember(2)] public List<VirtualTransportEntry> Entries { get; set; } = new();
}
