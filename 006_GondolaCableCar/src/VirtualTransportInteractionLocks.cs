using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace GondolaCableCar;

/// <summary>
/// World-scoped per-entity ownership: a construction-return batch and its source
/// handover may both exist while exactly one gameplay path mutates each member.
/// </summary>
internal static class VirtualTransportInteractionLocks
{
    /// <summary>
    /// Keyed weakly on the world, so a lock table goes away with its world and never keeps it
    /// alive; each world has at most one table.
    /// </summary>
    private static readonly ConditionalWeakTable<IWorldAccessor, VirtualTransportLockTable> Worlds = new();
    /// <summary>
    /// A medium-loop cabin also counts as locked when its whole medium circuit is held; that
    /// circuit is checked as the non-small route.
    /// </summary>
    internal static bool IsLocked(Entity entity) => IsLocked(entity.World, entity.EntityId) ||
        entity is EntityGondolaCabin { IsMediumLoopCabin: true } cabin && IsRouteLocked(entity.World, false, cabin.MediumCircuitId);
    /// <summary>
    /// A null world, or a world with no table yet, reads as unlocked, and no table is created.
    /// </summary>
    internal static bool IsLocked(IWorldAccessor world, long entityId) =>
        world is not null && Worlds.TryGetValue(world, out var table) && table.IsEntityLocked(entityId);
    internal static bool IsRouteLocked(IWorldAccessor world, bool small, string routeId) =>
        world is not null && Worlds.TryGetValue(world, out var table) && table.IsRouteLocked(small, routeId);
    internal static long Reservation(IWorldAccessor world, long entityId)
    {
        // With no table for the world the result is 0, so callers can read 0 as no reservation.
        return !Worlds.TryGetValue(world, out var table) ? 0 : table.Reservation(entityId);
    }
    /// <summary>
    /// Like the checks above, this never creates a table: a missing table means nothing is owned.
    /// </summary>
    internal static bool Owns(IWorldAccessor world, bool small, string routeId, long entityId) =>
        Worlds.TryGetValue(world, out var table) && table.Owns(small, routeId, entityId);
    /// <summary>
    /// Mutating entry points create the world's table on first use through GetValue.
    /// </summary>
    internal static VirtualTransportLockTable.Maintenance HoldMaintenance(IWorldAccessor world, bool small, string routeId) =>
        Worlds.GetValue(world, _ => new()).HoldMaintenance(small, routeId);
    /// <summary>
    /// The optional maintenance hold is passed straight on to the table's Acquire.
    /// </summary>
    internal static VirtualTransportLockTable.Lease Acquire(
        IWorldAccessor world, bool small, string routeId, IEnumerable<long> entities,
        VirtualTransportLockTable.Maintenance maintenance = null) =>
        Worlds.GetValue(world, _ => new()).Acquire(small, routeId, entities, maintenance);
    /// <summary>
    /// Identified by an operation id rather than by a route and size.
    /// </summary>
    internal static VirtualTransportLockTable.Lease AcquireConstructionReturns(
        IWorldAccessor world, string operationId, IEnumerable<long> entities) =>
        Worlds.GetValue(world, _ => new()).AcquireConstructionReturns(operationId, entities);
}
