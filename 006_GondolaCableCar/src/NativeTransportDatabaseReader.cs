/*
 * Runs queued stored-chunk reads on the chunk-unload thread by adding a Harmony postfix to the
 * unload system's separate-thread tick. A static registry maps each chunk thread to one reader.
 * The patch is applied when the first reader registers and removed when the last one is disposed,
 * both under RegistrationLock. Read and Cancel hand work to a NativeTransportReadQueue, which is
 * given a way to post tasks to the main thread. On each tick where its reader has pending work,
 * the postfix locks the unload system's dirty-chunk lock and pumps a batch that loads chunks from
 * the thread's GameDatabase. The predicate it passes is true only for cells with no entry in the
 * dirty unloaded list. Any exception disposes that reader's queue and is logged once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.Common;
using Vintagestory.API.Server;
using Vintagestory.Server;

namespace GondolaCableCar;

/// <summary>
/// Reads stored chunks from the world database on Vintage Story's chunk-unload thread,
/// skipping chunks that are still waiting in that thread's unload queue.
/// </summary>
internal sealed class NativeTransportDatabaseReader : IDisposable {
    private const string PatchId = "gondolacablecar.virtualtransport.nativereader";
    private static readonly object RegistrationLock = new();
    /// <summary>
    /// A concurrent map, because the postfix reads it on the chunk thread without taking
    /// RegistrationLock.
    /// </summary>
    private static readonly ConcurrentDictionary<ChunkServerThread, NativeTransportDatabaseReader> Readers = new();
    /// <summary>
    /// RequireField demands both the exact field name and the exact field type, so a changed layout
    /// fails as soon as the type is initialised.
    /// </summary>
    private static readonly FieldInfo ServerChunkThread = RequireField(typeof(ServerMain), "chunkThread", typeof(ChunkServerThread));
    private static readonly Type SupplyType = typeof(ServerMain).Assembly.GetType("Vintagestory.Server.ServerSystemUnloadChunks", throwOnError: true)!;
    private static readonly FieldInfo SupplyChunkThread = RequireField(SupplyType, "chunkthread", typeof(ChunkServerThread));
    private static readonly FieldInfo Database = RequireField(typeof(ChunkServerThread), "gameDatabase", typeof(Vintagestory.Common.GameDatabase));
    private static readonly FieldInfo DirtyLock = RequireField(SupplyType, "dirtyChunksLock", typeof(object));
    private static readonly FieldInfo DirtyChunks = RequireField(SupplyType, "dirtyUnloadedChunks", typeof(List<ServerChunkWithCoord>));
    private static readonly MethodInfo Tick = AccessTools.DeclaredMethod(SupplyType, "OnSeparateThreadTick") ?? throw new MissingMethodException("Native chunk-thread tick is unavailable.");
    private static readonly MethodInfo AfterTick = AccessTools.DeclaredMethod(typeof(NativeTransportDatabaseReader), nameof(OnNativeChunkTick));

    private readonly ChunkServerThread thread;
    private readonly NativeTransportReadQueue queue;
    private readonly ICoreServerAPI api;
    /// <summary>
    /// Guarded by RegistrationLock, which makes Dispose run its work only once.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Set only inside the postfix, so a failing reader logs a single error.
    /// </summary>
    private bool reportedFailure;

    internal NativeTransportDatabaseReader(ICoreServerAPI api) {
        this.api = api;
        // Requires the world to be a ServerMain whose chunk thread has already been created.
        if (api.World is not ServerMain server || ServerChunkThread.GetValue(server) is not ChunkServerThread chunkThread) {
            throw new InvalidOperationException("Native transport reader requires an initialized server chunk thread.");
        }
        thread = chunkThread;
        queue = new NativeTransportReadQueue(task => api.Event.EnqueueMainThreadTask(task, "gondola-native-transport-read"));
        lock (RegistrationLock) {
            // A second reader for the same chunk thread is refused, and the first stays
            // registered.
            if (Readers.ContainsKey(thread)) throw new InvalidOperationException("A transport reader already belongs to this server.");
            // The patch is applied only when the registry is empty, so all readers share one
            // patch.
            if (Readers.IsEmpty) new Harmony(PatchId).Patch(Tick, postfix: new HarmonyMethod(AfterTick));
            Readers[thread] = this;
        }
    }

    /// <summary>Queues a read of the given stored chunks and returns the request's ID.</summary>
    internal long Read(IEnumerable<NativeTransportChunkAddress> addresses, Action<NativeTransportReadResult> callback) {
        return queue.Enqueue(addresses, callback);
    }

    internal bool Cancel(long id) {
        return queue.Cancel(id);
    }

    private static FieldInfo RequireField(Type owner, string name, Type expected) {
        var field = AccessTools.DeclaredField(owner, name);
        return field == null || field.FieldType != expected ? throw new MissingFieldException(owner.FullName, name) : field;
    }

    /// <summary>
    /// Harmony supplies the patched unload-system instance through the __instance parameter name.
    /// </summary>
    private static void OnNativeChunkTick(object __instance) {
        object? runner = SupplyChunkThread.GetValue(__instance);
        // Returns early for unknown threads or an empty queue, so an ordinary tick does almost no
        // work.
        if (runner is not ChunkServerThread thread || !Readers.TryGetValue(thread, out var reader) || reader.queue.Count == 0) return;

        try {
            // The whole batch runs inside the unload system's dirty-chunk lock, so the list the
            // predicate scans is read under that lock.
            lock (DirtyLock.GetValue(__instance) ?? throw new InvalidOperationException("Native unload queue lock is unavailable.")) {
                if (DirtyChunks.GetValue(__instance) is not List<ServerChunkWithCoord> waitingUnloads) throw new InvalidOperationException("Native unload queue is unavailable.");
                reader.queue.PumpBatch(
                    cell => (Database.GetValue(thread) as GameDatabase ?? throw new InvalidOperationException("Native world database is not available.")).GetChunk(cell.X, cell.Y, cell.Z, cell.Dimension),
                    cell => !waitingUnloads.Exists(value =>
                        value.pos.X == cell.X &&
                        value.pos.Y == cell.Y &&
                        value.pos.Z == cell.Z &&
                        value.pos.Dimension == cell.Dimension),
                    null);
            }
        } catch (Exception ex) {
            // After a failure this reader's queue is disposed, so no further batches run, while
            // the reader itself stays registered.
            reader.queue.Dispose();
            if (!reader.reportedFailure) {
                reader.reportedFailure = true;
                reader.api.Logger.Error("[GondolaCableCar] Native transport reader disabled: {0}", ex);
            }
        }
    }

    public void Dispose() {
        lock (RegistrationLock) {
            if (disposed) return;
            disposed = true;
            queue.Dispose();
            Readers.TryRemove(thread, out _);
            // The patch is removed only when the last registered reader leaves.
            if (Readers.IsEmpty) new Harmony(PatchId).Unpatch(Tick, AfterTick);
        }
    }
}
