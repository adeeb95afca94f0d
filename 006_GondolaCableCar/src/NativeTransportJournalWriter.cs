/*
 * Drives native save-thread commits for transport checkpoints through a Harmony postfix on the
 * save system's separate-thread tick. One shared patch serves every writer, each registered under
 * its save-system instance. The staging methods check checkpoints and hand them to
 * NativeTransportJournalCommit, raising the live LastEntityId before storing. Each throttled tick
 * takes the native saving lock and commits at most one queued chunk flush, then pumps the journal.
 * It next lets the fence observe the persisted save and confirms item returns whose blobs are now
 * stored. Callbacks are queued and forwarded to the main thread, and Dispose removes the patch
 * when the last writer goes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ProtoBuf;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.Common;
using Vintagestory.Server;

namespace GondolaCableCar;

internal sealed class NativeTransportJournalWriter : IDisposable
{
    private static readonly object Registrations = new();
    /// <summary>
    /// The key is the native save-system object, which is the same object the postfix receives as
    /// __instance.
    /// </summary>
    private static readonly ConcurrentDictionary<object, NativeTransportJournalWriter> Writers = new();
    private static readonly Type SaveType = typeof(ServerMain).Assembly.GetType(
        "Vintagestory.Server.ServerSystemLoadAndSaveGame", true)!;
    /// <summary>
    /// Field throws MissingFieldException when a field is absent or has another type, so type
    /// initialization fails early.
    /// </summary>
    private static readonly FieldInfo ChunkThread = Field(typeof(ServerMain), "chunkThread", typeof(ChunkServerThread));
    private static readonly FieldInfo SaveSystem = Field(typeof(ChunkServerThread), "loadsavegame", SaveType);
    private static readonly FieldInfo SaveLock = Field(SaveType, "savingLock", typeof(object));
    private static readonly FieldInfo Database = Field(typeof(ChunkServerThread), "gameDatabase", typeof(GameDatabase));
    private static readonly MethodInfo Tick = AccessTools.DeclaredMethod(SaveType, "OnSeparateThreadTick")!;
    private static readonly MethodInfo AfterTick = AccessTools.DeclaredMethod(
        typeof(NativeTransportJournalWriter), nameof(OnTick))!;
    private const string PatchId = "gondolacablecar.virtualtransport.journalwriter";
    private readonly ICoreServerAPI api;
    private readonly ChunkServerThread thread;
    private readonly object system;
    private readonly object saveLock;
    private readonly NativeTransportJournalCommit queue;
    /// <summary>
    /// Chunk flushes prepared on the caller's thread, paired with their result callback; each tick
    /// commits at most one of them.
    /// </summary>
    private readonly ConcurrentQueue<(NativeTransportChunkFlush Flush, Action<Exception> Done)> chunkWrites = new();
    /// <summary>
    /// Callbacks waiting to be posted to the main thread, shared by flush results and item-return
    /// confirmations.
    /// </summary>
    private readonly ConcurrentQueue<Action> completions = new();
    private readonly object constructionSync = new();
    /// <summary>
    /// Item returns staged but not yet seen in the persisted save, each kept with its bytes, floor
    /// and callback.
    /// </summary>
    private readonly Dictionary<string, (byte[] Checkpoint, long Floor, Action Confirmed)> constructionCommits =
        new(StringComparer.Ordinal);
    private readonly VirtualTransportSaveFence fence;
    private readonly ServerMain server;
    /// <summary>
    /// Earliest Environment.TickCount64 value, in milliseconds, at which the next tick may do work.
    /// </summary>
    private long nextAttempt;
    private bool reported;
    private bool disposed;
    /// <summary>
    /// Keeps ticks running while item returns await confirmation, even when the journal queue is
    /// empty.
    /// </summary>
    private bool awaitingObservation;
    /// <summary>
    /// Optional hook; when it is null, Stage passes no owner snapshots.
    /// </summary>
    internal Func<NativeTransportOwnerSave[]> CaptureOwnerSaves { get; set; }

    internal NativeTransportJournalWriter(ICoreServerAPI api, VirtualTransportSaveFence fence)
    {
        this.api = api;
        this.fence = fence;
        if (api.World is not ServerMain server || ChunkThread.GetValue(server) is not ChunkServerThread thread)
            throw new InvalidOperationException("Journal writer requires an initialized native server.");
        this.thread = thread;
        this.server = server;
        system = SaveSystem.GetValue(thread) ?? throw new InvalidOperationException("Native save system is unavailable.");
        saveLock = SaveLock.GetValue(system) ?? throw new InvalidOperationException("Native save lock is unavailable.");
        // The live save's identifier must equal the fence's world id, which also keys the commit
        // queue.
        if (api.WorldManager.SaveGame.SavegameIdentifier != fence.WorldId)
            throw new InvalidOperationException("Transport save fence belongs to another world.");
        queue = new(fence.WorldId);
        lock (Registrations)
        {
            if (Writers.ContainsKey(system)) throw new InvalidOperationException("Journal writer already registered.");
            // The first writer to register installs the shared postfix.
            if (Writers.IsEmpty)
                new Harmony(PatchId).Patch(original: Tick, postfix: new HarmonyMethod(AfterTick));
            Writers[system] = this;
        }
    }

    internal void Stage(string key, byte[] checkpoint)
    {
        // The ledger must hold exactly one entry, since Single throws otherwise, and the key must
        // be the virtual-transport prefix plus that entry's id.
        var decoded = VirtualTransportCheckpoint.Decode(checkpoint, fence.WorldId);
        var saved = SerializerUtil.Deserialize<VirtualTransportLedgerSave>(decoded.Ledger);
        var entry = saved.Entries.Single();
        if (key != "gondolacablecar:virtual-transport-" + entry.Id)
            throw new InvalidOperationException("Checkpoint key mismatch.");
        // The floor is the largest of the entry's entity ids and its returned entity ids, so ids 5
        // and 9 plus a return of 12 give 12; Max throws when both are empty.
        var floor = entry.EntityIds.Concat(entry.Returns?.Entities.Select(entity => entity.EntityId)
            ?? Enumerable.Empty<long>()).Max();
        var owners = CaptureOwnerSaves?.Invoke();
        MediumTransportOwnerCapture.RequireOwner(decoded, owners);
        queue.Stage(key, checkpoint, (k, v) =>
        {
            var save = (SaveGame)api.WorldManager.SaveGame;
            save.LastEntityId = Math.Max(save.LastEntityId, floor);
            api.WorldManager.SaveGame.StoreData(k, v);
        }, floor, owners);
    }

    internal void StageConstructionReturn(string key, byte[] checkpoint, Action confirmed)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(confirmed);
        var refund = ConstructionReturnCheckpoint.Decode(key, checkpoint, fence.WorldId);
        StageItemReturn(key, checkpoint, refund.EntityIdFloor, confirmed);
    }

    internal void StageCableReturn(MediumCableReturnCheckpoint receipt, Action confirmed)
    {
        StageItemReturn(receipt.Key, receipt.Encode(), receipt.EntityIdFloor, confirmed);
    }

    /// <summary>
    /// A repeat call with identical bytes returns without restaging, and only the first
    /// confirmation callback is kept.
    /// </summary>
    private void StageItemReturn(string key, byte[] checkpoint, long floor, Action confirmed)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(confirmed);
        lock (constructionSync)
        {
            if (constructionCommits.TryGetValue(key, out var pending))
            {
                if (!pending.Checkpoint.AsSpan().SequenceEqual(checkpoint))
                    throw new InvalidOperationException(
                        "Previous construction refund checkpoint is still pending.");
                return;
            }
            var snapshot = (byte[])checkpoint.Clone();
            // The entry is recorded before queue.Stage and removed again if staging throws, so the
            // two stores never disagree.
            constructionCommits.Add(key, (snapshot, floor, confirmed));
            try
            {
                queue.Stage(key, snapshot, (storedKey, value) =>
                {
                    var save = (SaveGame)api.WorldManager.SaveGame;
                    save.LastEntityId = Math.Max(save.LastEntityId, floor);
                    api.WorldManager.SaveGame.StoreData(storedKey, value);
                }, floor, null);
            }
            catch
            {
                constructionCommits.Remove(key);
                throw;
            }
        }
    }

    /// <summary>
    /// Each entry is confirmed only when the world matches, LastEntityId has reached its floor, and
    /// the stored bytes equal its checkpoint. Iterating over a copy allows removal inside the loop.
    /// </summary>
    private void ConfirmConstructionReturns(SaveGame saved)
    {
        lock (constructionSync)
        {
            foreach (var pending in constructionCommits.ToArray())
            {
                if (saved.SavegameIdentifier != fence.WorldId || saved.LastEntityId < pending.Value.Floor)
                    continue;
                var stored = saved.GetData(pending.Key);
                if (stored is null || !stored.AsSpan().SequenceEqual(pending.Value.Checkpoint))
                    continue;
                var confirmed = pending.Value.Confirmed;
                completions.Enqueue(() =>
                {
                    // The disposed check runs when the main thread executes the task, so a writer
                    // disposed in between skips the callback.
                    if (!disposed) confirmed();
                });
                constructionCommits.Remove(pending.Key);
            }
        }
    }

    internal void SaveRestoredEntities(IReadOnlyList<Entity> entities, Action<Exception> done)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Flushes and waiting callbacks together are capped at 32.
        if (chunkWrites.Count + completions.Count >= 32)
            throw new InvalidOperationException("Too many pending native transport saves.");
        ArgumentNullException.ThrowIfNull(done);
        chunkWrites.Enqueue((NativeTransportChunkFlush.Prepare(server, entities), done));
    }

    private static FieldInfo Field(Type type, string name, Type expected)
    {
        var field = AccessTools.DeclaredField(type, name);
        return field is null || field.FieldType != expected
            ? throw new MissingFieldException(type.FullName, name) : field;
    }

    private static void OnTick(object __instance)
    {
        // The tick returns early for unregistered or disposed writers, when there is no work, or
        // before the throttle time.
        if (!Writers.TryGetValue(__instance, out var writer) || writer.disposed
            || (writer.queue.Count == 0 && !writer.awaitingObservation
                && writer.chunkWrites.IsEmpty && writer.completions.IsEmpty)
            || Environment.TickCount64 < writer.nextAttempt) return;
        // After a normal pass, ticks are spaced 100 ms apart; the catch block stretches that to
        // 1000 ms.
        writer.nextAttempt = Environment.TickCount64 + 100;
        try
        {
            // Holding the native saving lock keeps these writes from interleaving with the native
            // save.
            lock (writer.saveLock)
            {
                if (Database.GetValue(writer.thread) is not GameDatabase database)
                    throw new InvalidOperationException("Native database is unavailable.");
                if (writer.chunkWrites.TryDequeue(out var request))
                {
                    Exception? failed = null;
                    // A flush failure goes to its callback instead of aborting the tick.
                    try { request.Flush.Commit(database); }
                    catch (Exception error) { failed = error; }
                    writer.completions.Enqueue(() => { if (!writer.disposed) request.Done(failed); });
                }
                // If Pump throws, a flush completion enqueued above stays in completions and is
                // posted on a later successful tick.
                writer.queue.Pump(database.GetSaveGame, database.StoreSaveGame);
                // Set before observation, so the tick at the next interval still runs if a step
                // below throws.
                writer.awaitingObservation = true;
                var observed = database.GetSaveGame()!;
                writer.fence.ObservePersisted(observed.SavegameIdentifier, observed.GetData);
                writer.ConfirmConstructionReturns(observed);
                lock (writer.constructionSync)
                    writer.awaitingObservation = writer.constructionCommits.Count != 0;
            }
            // A task is dequeued only after EnqueueMainThreadTask returns, so if posting throws,
            // the task stays queued for a retry.
            while (writer.completions.TryPeek(out var task))
            {
                writer.api.Event.EnqueueMainThreadTask(task, "gondola-native-restoration-save");
                writer.completions.TryDequeue(out _);
            }
        }
        catch (Exception error)
        {
            writer.nextAttempt = Environment.TickCount64 + 1000;
            if (!writer.reported)
            {
                // Only the first failure is logged for each writer, and errors from the logger
                // itself are swallowed.
                writer.reported = true;
                try { writer.api.Logger.Error("[GondolaCableCar] Transport journal commit pending: {0}", error); }
                catch {}
            }
        }
    }

    /// <summary>
    /// Queued flushes and callbacks are dropped without being invoked, and the patch is removed
    /// once no writer remains.
    /// </summary>
    public void Dispose()
    {
        lock (Registrations)
        {
            if (disposed) return;
            disposed = true;
            Writers.TryRemove(system, out _);
            queue.Dispose();
            while (chunkWrites.TryDequeue(out _)) {}
            while (completions.TryDequeue(out _)) {}
            lock (constructionSync) constructionCommits.Clear();
            if (Writers.IsEmpty)
                new Harmony(PatchId).Unpatch(Tick, AfterTick);
        }
    }
}
