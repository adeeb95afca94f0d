/*
 * Server-side entity operations used by transport restoration. They cover pre-insert validation,
 * direct insertion into a loaded chunk, loading under a gate permit, putting an animal back in its
 * exact cabin seat, and exact cleanup. The class remembers, by object reference, the chunk each
 * entity was inserted into. RemoveExact can therefore still reach that chunk after the entity
 * moves or when it never registered, until ReleaseTracking forgets it. The gate supplies the
 * durable-ownership checks and the permit scope around LoadEntity.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.IO;
using System;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Vintagestory.Server;
using Vintagestory.API.Common.Entities;

namespace GondolaCableCar;

internal sealed class NativeTransportEntityAccess(ServerMain server, VirtualTransportLoadGate gate, Func<Entity, bool> completeFootprintReady) : INativeTransportEntityAccess {
    /// <summary>
    /// Keys are compared by reference, so two instances with the same ID are tracked separately.
    /// </summary>
    private readonly Dictionary<Entity, ServerChunk> inserted = new(ReferenceEqualityComparer.Instance);

    public void Preflight(Entity candidate) {
        // The candidate must be a non-player with a positive ID that the gate holds durably, and
        // it must have a code the server knows as an entity type; the footprint callback must also
        // accept it.
        if (candidate is EntityPlayer || candidate.EntityId <= 0 || !gate.IsDurablyOwned(candidate.EntityId) || candidate.Code == null || server.GetEntityType(candidate.Code) == null || !completeFootprintReady(candidate)) {
            throw new InvalidOperationException("Transport destination or saved entity type is not ready.");
        }
        if (server.GetEntityById(candidate.EntityId) != null) throw new InvalidOperationException("Transport entity ID is already live.");
        var targetChunk = Chunk(candidate) ?? throw new InvalidOperationException("Transport destination chunk is not naturally loaded.");
        // Only the first EntitiesCount slots are in use; a null array counts as empty, and null
        // slots are ignored.
        if ((targetChunk.Entities ?? [])
            .Take(targetChunk.EntitiesCount)
            .Any(e => e?.EntityId == candidate.EntityId)) {
            throw new InvalidOperationException("Transport entity ID is already owned by the target chunk.");
        }
    }
    /// <summary>
    /// Looks up the chunk at the entity's current position, which is null when that chunk is not
    /// loaded.
    /// </summary>
    private ServerChunk? Chunk(Entity entity) => server.WorldMap.GetServerChunk(server.WorldMap.ChunkIndex3D(entity.Pos));

    /// <summary>Registers the fully validated entity before native FromBytes can initialise it.</summary>
    public void InsertIntoChunk(Entity candidate) {
        // Preflight runs again here, so an insert is validated even without an earlier separate
        // preflight.
        Preflight(candidate);
        var chunk = Chunk(candidate)!;
        // The chunk is recorded before AddEntity, so cleanup can find it even if a later step
        // throws.
        inserted[candidate] = chunk;
        chunk.AddEntity(candidate);
        chunk.MarkModified();
    }

    public bool Load(Entity candidate) {
        // The permit is disposed when LoadEntity returns or throws.
        using var permission = gate.Permit(candidate);
        return server.LoadEntity(candidate, server.WorldMap.ChunkIndex3D(candidate.Pos));
    }

    public void RestorePassenger(Entity cabin, Entity passenger, string seatId) {
        if (passenger is not EntityAgent animal || passenger is EntityPlayer || !GondolaAnimalTransport.IsSupportedAnimalCode(animal.Code)) {
            throw new InvalidDataException("Restored passenger is not a supported transport animal.");
        }
        // Exactly one seat must carry the saved ID; finding none or two throws.
        var seat = cabin.GetBehavior<EntityBehaviorSeatable>()?.Seats?
            .Where(s => s.SeatId == seatId)
            .ToArray() is { Length: 1 } seats ? seats[0] : throw new InvalidDataException("Saved animal seat is missing or ambiguous.");
        // An already consistent mount, linked both ways, returns at once, so repeat calls change
        // nothing.
        if (ReferenceEquals(seat.Passenger, animal) && ReferenceEquals(animal.MountedOn, seat)) return;
        // A new mount needs an empty seat, an unmounted animal and a seat init ID of zero or this
        // animal's ID, and after TryMount both links must point at each other.
        if (seat.Passenger == null && animal.MountedOn == null &&
            (seat.PassengerEntityIdForInit == 0 || seat.PassengerEntityIdForInit == animal.EntityId) &&
            animal.TryMount(seat) && ReferenceEquals(seat.Passenger, animal) && ReferenceEquals(animal.MountedOn, seat)) return;
        throw new InvalidOperationException("Saved animal could not resume its exact seat.");
    }

    public void RemoveExact(Entity candidate) {
        // Removal is allowed only once a durable copy of the entity exists.
        if (!gate.IsDurablyOwned(candidate.EntityId)) {
            throw new InvalidOperationException("Cleanup requires a durable copy of this transport entity.");
        }
        var live = server.GetEntityById(candidate.EntityId);
        if (live != null && live != candidate) throw new InvalidOperationException("Cleanup encountered a different live entity with the same ID.");
        // Gathers up to three chunks: the one used for insertion, the one at the current position,
        // and, for an entity that has an Api, the chunk at its registered index.
        var chunks = new HashSet<ServerChunk>(ReferenceEqualityComparer.Instance);
        if (inserted.TryGetValue(candidate, out var placementChunk)) chunks.Add(placementChunk);
        var current = Chunk(candidate);
        if (current != null) chunks.Add(current);
        if (candidate.Api != null) {
            var registered = server.WorldMap.GetServerChunk(candidate.InChunkIndex3d);
            if (registered != null) chunks.Add(registered);
        }
        // All chunks are checked before any is changed, so a conflict leaves every chunk
        // untouched.
        foreach (var chunk in chunks) {
            var duplicate = (chunk.Entities ?? [])
                .Take(chunk.EntitiesCount)
                .FirstOrDefault(e => e?.EntityId == candidate.EntityId);
            if (duplicate != null && duplicate != candidate) throw new InvalidOperationException("Cleanup encountered a different chunk-owned entity.");
        }
        var data = new EntityDespawnData { Reason = EnumDespawnReason.Unload };
        // A live entity goes through the server's despawn; an initialised one that is not live is
        // despawned directly unless it is already despawned.
        if (live != null) server.DespawnEntity(candidate, data);
        else if (candidate.Api != null && candidate.State != EnumEntityState.Despawned) {
            candidate.OnEntityDespawn(data);
            candidate.State = EnumEntityState.Despawned;
        }
        // Removes the ID from every gathered chunk and marks a chunk modified only when something
        // was actually removed.
        foreach (var chunk in chunks)
            if (chunk.RemoveEntity(candidate.EntityId)) chunk.MarkModified();
    }

    /// <summary>
    /// Once forgotten, RemoveExact finds chunks only by position or by registered index.
    /// </summary>
    public void ReleaseTracking(Entity candidate) => inserted.Remove(candidate);
}
