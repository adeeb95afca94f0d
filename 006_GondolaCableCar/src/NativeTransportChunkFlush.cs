/*
 * Checks that a frozen, reserved group of restored non-player entities is still live, then writes
 * the loaded chunks holding them to storage as one batch. Prepare validates the group and records
 * each distinct chunk the entities stand in, together with the group's shared reservation. Commit
 * must come after Prepare. It holds the server's loaded-chunks read lock while it checks that each
 * recorded chunk object is still the one loaded at its index and that every member still holds the
 * reservation. It then serialises the chunks under a total byte cap and passes them to the
 * persistence callback in a single call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Vintagestory.Common;
using Vintagestory.Common.Database;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.Server;
using Vintagestory.API.Common.Entities;

namespace GondolaCableCar;

internal sealed class NativeTransportChunkFlush {
    /// <summary>
    /// Reflection handles to ServerMain's private chunk lock and loaded-chunk map, so Commit can
    /// compare against the server's own map while holding the same lock.
    /// </summary>
    private static readonly AccessTools.FieldRef<ServerMain, FastRWLock> LoadedLock = AccessTools.FieldRefAccess<ServerMain, FastRWLock>("loadedChunksLock");
    private static readonly AccessTools.FieldRef<ServerMain, Dictionary<long, ServerChunk>> LoadedChunks = AccessTools.FieldRefAccess<ServerMain, Dictionary<long, ServerChunk>>("loadedChunks");

    private readonly Cell[] cells;
    private readonly ServerMain server;
    private readonly Entity[] members;
    private readonly long reservation;

    private NativeTransportChunkFlush(ServerMain server, Cell[] cells, Entity[] members, long reservation) {
        this.server = server;
        this.cells = cells;
        this.members = members;
        this.reservation = reservation;
    }

    internal static NativeTransportChunkFlush Prepare(ServerMain server, IReadOnlyList<Entity> entities) {
        // Rejects an empty group, more than 4096 entities, any player, any ID of zero or below,
        // and repeated IDs; for IDs [5, 5], Distinct gives one value against a count of two, so it
        // throws.
        if (entities.Count == 0 || entities.Count > 4096 || entities.Any(e => e is EntityPlayer || e.EntityId <= 0) || entities.Select(e => e.EntityId).Distinct().Count() != entities.Count) {
            throw new InvalidOperationException("Invalid restored transport group.");
        }
        // Keyed by 3D chunk index, so several entities in one chunk produce a single cell and a
        // single write.
        var cells = new Dictionary<long, Cell>();
        int dimension = entities[0].Pos.Dimension;
        // The first entity's reservation is the group token; a value of zero counts as unreserved
        // and fails the check inside the loop.
        long group = VirtualTransportInteractionLocks.Reservation(server, entities[0].EntityId);
        foreach (var entity in entities) {
            // Each entity must share the first one's dimension, be the exact registered instance
            // for its ID, and hold the same nonzero reservation.
            if (entity.Pos.Dimension != dimension || server.GetEntityById(entity.EntityId) != entity || group == 0 || VirtualTransportInteractionLocks.Reservation(server, entity.EntityId) != group) {
                throw new InvalidOperationException("Native transport persistence requires a frozen live group.");
            }
            long index = server.WorldMap.ChunkIndex3D(entity.Pos);
            ServerChunk chunk = server.WorldMap.GetServerChunk(index) ?? throw new InvalidOperationException("Restored transport chunk is no longer loaded.");
            cells[index] = new Cell(index, chunk, server.WorldMap.ChunkPosFromChunkIndex3D(index));
        }
        // Cells and members are copied into arrays, so later changes to the caller's list do not
        // reach Commit.
        return new NativeTransportChunkFlush(server, [.. cells.Values], [.. entities], group);
    }

    internal void Commit(GameDatabase database) => Commit(database.SetChunks);

    internal void Commit(Action<IReadOnlyList<DbChunk>> persist) {
        // The read lock stays held through the checks, serialisation and persist, and the finally
        // block releases it even when a check or persist throws.
        LoadedLock(server).AcquireReadLock();
        try {
            foreach (var (index, chunk, _) in cells) {
                // Reference comparison, so a chunk that was unloaded and loaded again under the
                // same index is a different object and fails.
                if (!LoadedChunks(server).TryGetValue(index, out var current) || current != chunk) throw new InvalidOperationException("Transport destination chunk changed before persistence.");
            }
            foreach (var entity in members) if (VirtualTransportInteractionLocks.Reservation(server, entity.EntityId) != reservation) throw new InvalidOperationException("Transport persistence reservation was released.");
            // One stream is reused as scratch space for every ToBytes call.
            using var serialised = new FastMemoryStream();
            var writes = new List<DbChunk>(cells.Length);
            long bytes = 0;
            foreach (var cell in cells) {
                byte[] data = cell.Chunk.ToBytes(serialised);
                // checked makes the running total throw on long overflow; the total is tested
                // after each chunk, so an oversize batch throws before persist sees anything.
                bytes = checked(bytes + data.Length);
                if (bytes > 75497472L) throw new IOException("Native transport chunk batch exceeds its safety limit.");
                writes.Add(new DbChunk { Position = cell.Position, Data = data });
            }
            // persist is called only once all checks pass and every chunk is serialised, and it
            // receives the whole batch.
            persist(writes);
        } finally {
            LoadedLock(server).ReleaseReadLock();
        }
    }

    private readonly record struct Cell(long Index, ServerChunk Chunk, ChunkPos Position);
}
