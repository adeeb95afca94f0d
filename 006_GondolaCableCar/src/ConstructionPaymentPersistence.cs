/*
 * Saves construction payments, material returns, and Large and Medium transport insertions,
 * removals and adoptions into the world save and the payer's player save, confirming each write by
 * reading it back. Every operation enters ConstructionDatabaseAccess, takes the server's saving
 * lock, reads a fresh SaveGame from the database, changes only the keys it owns, stores it, and
 * rereads it, throwing IOException when the bytes differ. A paid step runs in a fixed order: world
 * intent, then player data carrying a proof of that intent, then the committed site or route, then
 * removal of the intent. The Recover methods replay intents still in the live world, applying
 * those whose proof reached the stored player. The live SaveGame is kept in step so later
 * whole-world saves carry the same keys.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.Common;
using Vintagestory.Server;

namespace GondolaCableCar;

/// <summary>
/// Every method shares one database, one saving lock and one live-world accessor. Checkpoint bytes
/// are compared exactly, so the same encoded array is written to the live world, written to the
/// stored world and checked on readback.
/// </summary>
internal sealed class ConstructionPaymentPersistence
{
    /// <summary>
    /// Reads the UID stored inside ServerWorldPlayerData by field name. This lets the code check
    /// that the player record being written belongs to the IPlayer paying, rather than trusting the
    /// IPlayer's own property.
    /// </summary>
    private static readonly FieldInfo PlayerUidField = AccessTools.Field(typeof(ServerWorldPlayerData), "PlayerUID");

    /// <summary>
    /// A null array never matches, even when expected is empty. Otherwise this is an
    /// element-by-element equality: [1,2] against [1,2] is true, and [1,2] against [1,2,3] is
    /// false.
    /// </summary>
    internal static bool DataMatches(byte[]? data, byte[] expected) =>
        data != null && data.AsSpan().SequenceEqual(expected);

    private static string NativePlayerUid(ServerWorldPlayerData player) =>
        (string)PlayerUidField.GetValue(player)!;

    /// <summary>
    /// The supplier is called on every use of Live, so the code reads whatever SaveGame the server
    /// currently holds rather than a copy cached at construction.
    /// </summary>
    private readonly Func<SaveGame> currentWorld;
    private readonly GameDatabase database;
    /// <summary>
    /// This is the object the server's own save path locks. Holding it keeps those saves from
    /// interleaving with the read, modify, store and reread sequences below.
    /// </summary>
    private readonly object savingLock;
    /// <summary>
    /// This stays null when the first constructor is used. Every method still passes it to
    /// ConstructionDatabaseAccess.Enter unchanged.
    /// </summary>
    private readonly ICoreServerAPI? api;
    /// <summary>
    /// Live is the in-memory world, and changes to it reach disk only when the world is saved.
    /// ReadWorld copies come straight from the database and are what each method writes and
    /// confirms.
    /// </summary>
    private SaveGame Live => currentWorld();

    /// <summary>
    /// This constructor takes the services directly and rejects nulls with ArgumentNullException.
    /// It leaves api null.
    /// </summary>
    internal ConstructionPaymentPersistence(
        GameDatabase database,
        object savingLock,
        Func<SaveGame> currentWorld)
    {
        this.database = database ?? throw new ArgumentNullException(nameof(database));
        this.savingLock = savingLock ?? throw new ArgumentNullException(nameof(savingLock));
        this.currentWorld = currentWorld ?? throw new ArgumentNullException(nameof(currentWorld));
    }

    /// <summary>
    /// Pulls the saving lock and database out of the running server through the non-public fields
    /// chunkThread, loadsavegame, savingLock and gameDatabase. It throws InvalidOperationException
    /// when the world is not a ServerMain or when either service is null.
    /// </summary>
    internal ConstructionPaymentPersistence(ICoreServerAPI api)
    {
        this.api = api;
        currentWorld = () => (SaveGame)api.WorldManager.SaveGame;
        if (api.World is not ServerMain server)
            throw new InvalidOperationException("Native player payment save is unavailable.");
        var chunkThread = AccessTools.Field(typeof(ServerMain), "chunkThread")!.GetValue(server)!;
        var loadSaveGame = AccessTools.Field(chunkThread.GetType(), "loadsavegame")!.GetValue(chunkThread)!;
        savingLock = AccessTools.Field(loadSaveGame.GetType(), "savingLock")!.GetValue(loadSaveGame)!;
        database = (GameDatabase)AccessTools.Field(chunkThread.GetType(), "gameDatabase")!.GetValue(chunkThread)!;
        if (savingLock == null || database == null)
            throw new InvalidOperationException("Native construction save services are not ready.");
    }

    /// <summary>
    /// Debits the payer and commits one construction stage. It either returns true or throws, and
    /// never returns false. If a failure happens before the world owns the intent, the player's
    /// in-memory proof is restored. If it happens after, the reservation is committed and payment
    /// mutations are blocked so recovery can settle the stage.
    /// </summary>
    internal bool PayStage(
        IPlayer player,
        ConstructionSiteState before,
        ConstructionSiteState after,
        ConstructionPayment reservation,
        ConstructionSiteWorld sites,
        bool placement = false,
        bool undo = false)
    {
        // Exclusive access covers the whole method, including the proof preparation done outside
        // the saving lock.
        using var exclusiveDatabase = ConstructionDatabaseAccess.Enter(api);
        // The player must have a native world-player record whose stored UID equals PlayerUID.
        // Otherwise nothing is written.
        if (player.WorldData is not ServerWorldPlayerData nativeData ||
            NativePlayerUid(nativeData) != player.PlayerUID)
            throw new InvalidOperationException("Construction requires the payer's native world inventory.");
        var locked = nativeData;
        // ModData may be null on a player that has never stored mod data. Creating it lets the
        // stale-key scan and SetModdata below run.
        locked.ModData ??= new Dictionary<string, byte[]>();
        // The checkpoint binds the world identifier, the payer, both site states and the placement
        // and undo flags. The flags later choose which registry recovery method Recover calls.
        var encoded = ConstructionPaymentCheckpoint.Encode(
            Live.SavegameIdentifier,
            player.PlayerUID,
            before,
            after,
            placement,
            undo);
        // The record is decoded from the same bytes that get stored, so its Key and PlayerUid
        // always agree with the persisted intent.
        var @record = SerializerUtil.Deserialize<ConstructionPaymentCheckpoint>(encoded);
        // The earlier value under this key is kept so the finally block can put it back if the
        // payment never reaches the retained point.
        byte[]? previousProof = nativeData.GetModdata(@record.Key);
        // Becomes true once the world intent is confirmed and the player debit is either proven or
        // unknown. From then on the proof stays on the player, the reservation is committed, and
        // the finally block leaves ModData alone.
        var retained = false;
        try
        {
            // Construction can fail before any material is touched. These proofs
            // identify only unresolved service-thread handoffs and avoid wedging
            // normal chunk persistence during unrelated construction failures.
            foreach (var staleKey in nativeData.ModData.Keys
                         .Where(key => key.StartsWith("gondolacablecar:construction-payment-",
                             StringComparison.Ordinal) &&
                                       Live.GetData(key) == null)
                         .ToArray())
            {
                // This only edits the in-memory player. The removal reaches the database through
                // the serialized snapshot taken below.
                nativeData.RemoveModdata(staleKey);
            }
            // Recovery checks this proof against the world intent's bytes through
            // ConstructionPaymentCheckpoint.MatchesProof.
            nativeData.SetModdata(@record.Key, ConstructionPaymentCheckpoint.Proof(encoded));
            nativeData.BeforeSerialization();
            // The snapshot is taken outside the lock. It includes the new proof and the stale-key
            // removals, and it is the exact byte array later written as player data.
            var nativePlayerBytes = SerializerUtil.Serialize(nativeData);
            // Monitor.Enter with ref entered lets the finally release the lock only when it was
            // actually taken.
            var gate = savingLock;
            var entered = false;
            try
            {
                Monitor.Enter(gate, ref entered);
                // World intent first: if it fails, nothing has changed. A crash
                // after it but before player debit is cancelled on recovery.
                Live.StoreData(@record.Key, encoded);
                // The intent is added to a fresh database copy, so the stored file gets its
                // current contents plus this one key rather than the whole live world.
                var world = ReadWorld();
                world.StoreData(@record.Key, encoded);
                database.StoreSaveGame(world);
                var confirmedWorld = ReadWorld().GetData(@record.Key);
                if (confirmedWorld == null ||
                    !confirmedWorld.AsSpan().SequenceEqual(encoded))
                    throw new IOException("Construction payment intent was not confirmed.");

                Exception? assignmentException = null;
                try
                {
                    // A thrown write is held rather than rethrown, because the data may have
                    // landed anyway. The readback below decides, and the held exception is
                    // attached only when no proof is found.
                    database.SetPlayerData(@record.PlayerUid, nativePlayerBytes);
                }
                catch (Exception exception)
                {
                    assignmentException = exception;
                }

                bool proof;
                try
                {
                    // If the readback itself throws, the world already owns the intent and the
                    // debit may or may not exist. The method therefore keeps the state retained
                    // instead of rolling back.
                    proof = PlayerProves(database.GetPlayerData(@record.PlayerUid), @record, encoded);
                }
                catch
                {
                    // Once the world owns an intent, an unconfirmed player
                    // debit must stay unresolved for idempotent recovery.
                    retained = true;
                    reservation.Commit();
                    // Further payment changes stay blocked until recovery settles this intent.
                    sites.BlockPaymentMutations();
                    throw;
                }
                // No proof means the stored player was not debited. The intent stays in the world,
                // and Recover later discards it because PlayerProves returns false. The finally
                // block restores the player's earlier proof value.
                if (!proof)
                    throw new IOException("Construction player debit was not confirmed.", assignmentException);
                // The final material commit must not be abandoned simply because
                // FileDataBackEnd.Save lost its wait for an overlapping chunk save.
                retained = true;
                reservation.Commit();
                // An undo commits against before.Revision through TryUndoCommit. A placement
                // passes -1 as the expected revision, and any other stage passes before.Revision.
                // A rejected commit after a proven debit throws, and the outer catch blocks
                // mutations.
                if (!(undo
                        ? sites.TryUndoCommit(after, before.Revision)
                        : sites.TryCommit(after, placement ? -1 : before.Revision)))
                    throw new IOException("Paid construction stage needs recovery before further changes.");
                // Writes the current site registry and removes the intent from the stored world,
                // then from the live world once confirmed.
                FlushRegistryAndForget(@record.Key);
            }
            finally
            {
                if (entered) Monitor.Exit(gate);
            }
            // The payment is settled, so the in-memory proof is dropped. The finally block does
            // nothing because retained is true.
            nativeData.RemoveModdata(@record.Key);
            return true;
        }
        catch
        {
            if (retained) sites.BlockPaymentMutations();
            throw;
        }
        finally
        {
            // Before retention, the key is put back to its earlier value, or removed if it had
            // none. Stale keys removed above are not put back.
            if (!retained)
            {
                if (previousProof == null) nativeData.RemoveModdata(@record.Key);
                else nativeData.SetModdata(@record.Key, previousProof);
            }
        }
    }

    /// <summary>
    /// Commits a site with expected revision -1 and no player debit, then writes the registry. It
    /// returns false without writing when the commit is rejected.
    /// </summary>
    internal bool PlaceCreative(ConstructionSiteState site, ConstructionSiteWorld sites)
    {
        using var exclusiveDatabase = ConstructionDatabaseAccess.Enter(api);
        lock (savingLock)
        {
            if (!sites.TryCommit(site, -1))
                return false;
            try
            {
                FlushRegistryAndForget(null);
                return true;
            }
            catch
            {
                // The site is already committed in memory but the stored world did not confirm it.
                // Blocking mutations stops further stages from building on that mismatch.
                sites.BlockPaymentMutations();
                throw;
            }
        }
    }

    /// <summary>
    /// Applies an undo against before.Revision without touching any inventory. It returns false
    /// when TryUndoCommit rejects the change, and blocks mutations when the write that follows
    /// fails.
    /// </summary>
    internal bool UndoWithoutInventory(
        ConstructionSiteState before,
        ConstructionSiteState after,
        ConstructionSiteWorld sites)
    {
        using var exclusiveDatabase = ConstructionDatabaseAccess.Enter(api);
        lock (savingLock)
        {
            if (!sites.TryUndoCommit(after, before.Revision))
                return false;
            try
            {
                FlushRegistryAndForget(null);
                return true;
            }
            catch
            {
                sites.BlockPaymentMutations();
                throw;
            }
        }
    }

    /// <summary>
    /// Stores a material-return checkpoint keyed by the refund's operation id, together with the
    /// live site registry and an optional owner removal, in one world write. It throws
    /// InvalidDataException when the site has no Refund, and IOException when the readback differs.
    /// </summary>
    internal void PersistReturn(
        ConstructionSiteState site,
        NativeTransportOwnerSave? removedOwner = null)
    {
        using var exclusiveDatabase = ConstructionDatabaseAccess.Enter(api);
        if (site.Refund == null)
            throw new InvalidDataException("Missing material return intent.");
        var encoded = ConstructionReturnCheckpoint.Encode(Live.SavegameIdentifier, site);
        var key = "gondolacablecar:construction-return-" + site.Refund.OperationId;
        lock (savingLock)
        {
            Live.StoreData(key, encoded);
            var world = ReadWorld();
            // The owner change goes into the same stored copy as the checkpoint, so both land in
            // one write.
            removedOwner?.Apply(world);
            // Raises the entity-id counter to at least the largest refunded entity id. For
            // example, a counter of 40 with ids 12 and 57 becomes 57. An empty batch gives 0
            // through DefaultIfEmpty, which leaves the counter unchanged.
            world.LastEntityId = Math.Max(
                world.LastEntityId,
                site.Refund.Batch.Entities.Select(entity => entity.EntityId)
                    .DefaultIfEmpty(0).Max());
            var authoritativeSites = Live.GetData("gondolacablecar:construction-sites-v1");
            if (authoritativeSites != null)
                world.StoreData("gondolacablecar:construction-sites-v1", authoritativeSites);
            world.StoreData(key, encoded);
            database.StoreSaveGame(world);
            var confirmedWorld = ReadWorld();
            var confirmed = confirmedWorld.GetData(key);
            // Confirmation checks the exact checkpoint bytes, the entity-id floor and, when an
            // owner was removed, that the stored world no longer holds this site's structure.
            if (confirmed == null || !confirmed.AsSpan().SequenceEqual(encoded) ||
                confirmedWorld.LastEntityId <
                    site.Refund.Batch.Entities.Select(entity => entity.EntityId)
                        .DefaultIfEmpty(0).Max() ||
                (removedOwner != null && !removedOwner.ConfirmsRemovedStructure(
                    confirmedWorld,
                    site.SiteId)))
            {
                throw new IOException("Finished structure return checkpoint was not confirmed.");
            }
        }
    }

    /// <summary>
    /// Settles every payment intent still in the live world, in ascending After.Revision. An intent
    /// whose proof reached the stored player is applied through the registry method matching its
    /// undo and placement flags. An intent without proof is only discarded. Each intent is removed
    /// after its own flush.
    /// </summary>
    internal void Recover(ConstructionSiteRegistry registry)
    {
        using var exclusiveDatabase = ConstructionDatabaseAccess.Enter(api);
        lock (savingLock)
        {
            // A null ModData counts as empty. ToArray fixes the list before the loop, because
            // FlushRegistryAndForget removes keys from Live.ModData during it.
            var entries = (Live.ModData ?? new ConcurrentDictionary<string, byte[]>())
                .Where(pair => pair.Key.StartsWith("gondolacablecar:construction-payment-", StringComparison.Ordinal))
                .Select(pair => (pair.Value, Record: ConstructionPaymentCheckpoint.Decode(
                    pair.Key,
                    pair.Value,
                    Live.SavegameIdentifier)))
                .OrderBy(item => item.Record.After.Revision)
                .ToArray();
            foreach (var entry in entries)
            {
                if (PlayerProves(database.GetPlayerData(entry.Record.PlayerUid),
                        entry.Record,
                        entry.Value))
                {
                    if (entry.Record.Undo) registry.RecoverPaidUndo(entry.Record);
                    else if (entry.Record.Placement) registry.RecoverPaidPlacement(entry.Record);
                    else registry.RecoverPaidStage(entry.Record);
                }
                // Flushing after each entry means an interruption leaves only the intents not yet
                // processed.
                FlushRegistryAndForget(entry.Record.Key);
            }
        }
    }

    internal static bool PlayerProves(
        byte[]? nativePlayer,
        ConstructionPaymentCheckpoint record,
        byte[] encoded) =>
        PlayerProves(nativePlayer, record.PlayerUid, record.Key, encoded);

    /// <summary>
    /// Returns false when no player data is stored. It throws InvalidDataException when the stored
    /// player's UID is not the payer, and otherwise compares the proof saved under key with the
    /// intent bytes.
    /// </summary>
    internal static bool PlayerProves(
        byte[]? nativePlayer,
        string payer,
        string key,
        byte[] encoded)
    {
        if (nativePlayer == null)
            return false;
        // Deliberately never use ServerMain.GetOfflinePlayer here: it mutates
        // its last-seen bookkeeping and can persist while recovery is reading.
        var player = SerializerUtil.Deserialize<ServerWorldPlayerData>(nativePlayer);
        if (NativePlayerUid(player) != payer)
            throw new InvalidDataException("Payment payer save identity mismatch.");
        return ConstructionPaymentCheckpoint.MatchesProof(encoded, player.GetModdata(key));
    }

    /// <summary>
    /// Every stored write in this class starts from this copy. A missing save, or one with another
    /// SavegameIdentifier, throws, so nothing is written into a different world.
    /// </summary>
    private SaveGame ReadWorld()
    {
        var fresh = database.GetSaveGame();
        if (fresh == null || fresh.SavegameIdentifier != Live.SavegameIdentifier)
            throw new InvalidDataException("Construction payment belongs to another native world.");
        return fresh;
    }

    /// <summary>
    /// With a null paymentKey, only the registry is written. The key leaves Live only after the
    /// readback confirms it is gone from disk, so a failed write leaves the intent in place for
    /// Recover.
    /// </summary>
    private void FlushRegistryAndForget(string? paymentKey)
    {
        // Saving PlayerInventory writes all ModData. Include the current site
        // authority so a stale player snapshot cannot erase the stage/removal
        // that this payment committed immediately beforehand.
        var authoritativeRegistry = Live.GetData("gondolacablecar:construction-sites-v1");
        var world = ReadWorld();
        if (authoritativeRegistry != null)
            world.StoreData("gondolacablecar:construction-sites-v1", authoritativeRegistry);
        if (paymentKey != null) world.ModData.Remove(paymentKey);
        database.StoreSaveGame(world);
        var confirmedWorld = ReadWorld();
        // Fails if the payment key survived on disk, or if the stored registry differs from the
        // live one.
        if ((paymentKey != null && confirmedWorld.GetData(paymentKey) != null) ||
            (authoritativeRegistry != null &&
             !DataMatches(confirmedWorld.GetData("gondolacablecar:construction-sites-v1"),
                 authoritativeRegistry)))
        {
            throw new IOException("Construction payment handover was not confirmed.");
        }
        if (paymentKey != null) Live.ModData.Remove(paymentKey);
    }

    /// <summary>
    /// Debits the payer for a Large route insertion and finishes it, following the same intent,
    /// proof and commit order as PayStage. keepDebit runs at most once, from the point the debit
    /// must be kept.
    /// </summary>
    internal void PayHouseInsertion(
        IPlayer player,
        LargeSingleInsertionCheckpoint record,
        LargeSingleRouteStore store,
        Action keepDebit)
    {
        using var exclusiveDatabase = ConstructionDatabaseAccess.Enter(api);
        var encoded = record.Encode();
        // The record must belong to this world and to this player, and the stored UID must match.
        // Otherwise nothing is written.
        if (record.WorldId != Live.SavegameIdentifier ||
            player.PlayerUID != record.PlayerUid ||
            player.WorldData is not ServerWorldPlayerData data ||
            NativePlayerUid(data) != record.PlayerUid)
            throw new InvalidOperationException("Large insertion requires the payer's own native inventory.");
        var locked = data;
        locked.ModData ??= new Dictionary<string, byte[]>();
        foreach (var stale in data.ModData.Keys
                     .Where(key => key.StartsWith("gondolacablecar:large-single-insertion-",
                         StringComparison.Ordinal) && Live.GetData(key) == null)
                     .ToArray())
            data.RemoveModdata(stale);
        var previous = data.GetModdata(record.Key);
        var retained = false;
        // Sets retained before calling keepDebit. Later calls return at once, so the catch path
        // and the success path can both call it safely.
        void KeepOnce()
        {
            if (retained) return;
            retained = true;
            keepDebit();
        }
        try
        {
            data.SetModdata(record.Key, ConstructionPaymentCheckpoint.Proof(encoded));
            data.BeforeSerialization();
            var nativePlayerBytes = SerializerUtil.Serialize(data);
            lock (savingLock)
            {
                // The route owner snapshot and the intent are written in one save, and Confirmed
                // checks the owner half on readback.
                var nativeBefore = store.CaptureOwnerSave();
                var targetWorld = ReadWorld();
                nativeBefore.Apply(targetWorld);
                // The stored entity-id counter is raised to at least the new cabin's id, and the
                // confirmation below checks it.
                targetWorld.LastEntityId = Math.Max(
                    targetWorld.LastEntityId,
                    record.NewCabin.EntityId);
                Live.StoreData(record.Key, encoded);
                targetWorld.StoreData(record.Key, encoded);
                database.StoreSaveGame(targetWorld);
                var confirmedWorld = ReadWorld();
                var confirmed = confirmedWorld.GetData(record.Key);
                if (confirmed == null || !confirmed.AsSpan().SequenceEqual(encoded) ||
                    !nativeBefore.Confirmed(confirmedWorld) ||
                    confirmedWorld.LastEntityId < record.NewCabin.EntityId)
                    throw new IOException("Large insertion intent was not confirmed.");

                // A creative insertion writes no player data. The confirmed intent alone counts as
                // paid, and keepDebit still runs.
                if (record.Creative) KeepOnce();
                else
                {
                    Exception? assignment = null;
                    try { database.SetPlayerData(record.PlayerUid, nativePlayerBytes); }
                    catch (Exception exception) { assignment = exception; }
                    bool proof;
                    try
                    {
                        proof = PlayerProves(
                            database.GetPlayerData(record.PlayerUid),
                            record.PlayerUid,
                            record.Key,
                            encoded);
                    }
                    catch
                    {
                        KeepOnce();
                        throw;
                    }
                    if (!proof)
                        throw new IOException("Large insertion debit was not confirmed.", assignment);
                    KeepOnce();
                }
                // With paid true, this applies the route change and the transport ledger, then
                // removes the intent.
                FinishHouseInsertion(record, store, paid: true);
            }
            // The insertion is settled, so the in-memory proof is dropped, and the finally block
            // leaves it alone because retained is true.
            data.RemoveModdata(record.Key);
        }
        finally
        {
            if (!retained)
            {
                if (previous == null) data.RemoveModdata(record.Key);
                else data.SetModdata(record.Key, previous);
            }
        }
    }

    /// <summary>
    /// Finishes every Large insertion intent in the live world, in ascending Before.Revision.
    /// Creative records and those whose proof is found are finished as paid. Others only have their
    /// intent removed and the entity counter raised. It returns before building a store when there
    /// is nothing to do.
    /// </summary>
    internal void RecoverHouseInsertions()
    {
        using var exclusiveDatabase = ConstructionDatabaseAccess.Enter(api);
        lock (savingLock)
        {
            var entries = (Live.ModData ?? new ConcurrentDictionary<string, byte[]>())
                .Where(pair => pair.Key.StartsWith(
                    "gondolacablecar:large-single-insertion-",
                    StringComparison.Ordinal))
                .Select(pair => (pair.Value, Record: LargeSingleInsertionCheckpoint.Decode(
                    pair.Key,
                    pair.Value,
                    Live.SavegameIdentifier)))
                .OrderBy(item => item.Record.Before.Revision)
                .ToArray();
            if (entries.Length == 0) return;
            // The store writes back into the live routes key, so commits made while finishing
            // reach the live world.
            var store = new LargeSingleRouteStore(
                Live.GetData("gondolacablecar:large-single-routes"),
                bytes => Live.StoreData("gondolacablecar:large-single-routes", bytes));
            foreach (var entry in entries)
            {
                var paid = entry.Record.Creative ||
                           PlayerProves(
                               database.GetPlayerData(entry.Record.PlayerUid),
                               entry.Record.PlayerUid,
                               entry.Record.Key,
                               entry.Value);
                FinishHouseInsertion(entry.Record, store, paid);
            }
        }
    }

    /// <summary>
    /// For a paid record, applies the insertion to the route unless it is already applied, writes
    /// the owner snapshot, and creates or verifies the transport ledger under the operation id.
    /// Then, for both paid and unpaid records, it removes the intent and confirms everything in one
    /// write. The intent leaves Live only after confirmation, so a failure can be retried after
    /// reload.
    /// </summary>
    private void FinishHouseInsertion(
        LargeSingleInsertionCheckpoint record,
        LargeSingleRouteStore store,
        bool paid)
    {
        var world = ReadWorld();
        NativeTransportOwnerSave? nativeAfter = null;
        var ledgerKey = "gondolacablecar:virtual-transport-" + record.OperationId;
        byte[]? nativeLedger = null;
        if (paid)
        {
            var route = store.Find(record.Before.Id) ??
                throw new InvalidDataException("Paid Large insertion lost its original route.");
            // AlreadyApplied lets a retried or recovered call skip the commit. A route that
            // neither matches the result nor accepts the change at its current revision throws,
            // and the intent remains.
            if (!record.AlreadyApplied(route))
            {
                if (!record.CanApply(route) || !store.TryCommit(record.After, route.Revision))
                {
                    throw new InvalidDataException(
                        "Paid Large insertion has conflicting owner state; receipt retained.");
                }
            }
            nativeAfter = store.CaptureOwnerSave();
            nativeAfter.Apply(world);
            nativeLedger = world.GetData(ledgerKey);
            // A missing ledger gets a dormant checkpoint for this operation.
            if (nativeLedger == null)
            {
                nativeLedger = record.DormantCheckpoint();
                world.StoreData(ledgerKey, nativeLedger);
            }
            else
            {
                // An existing ledger must hold exactly one entry, checked through Single. That
                // entry must carry this operation id, this cabin as its first entity, and this
                // route's cabin identity.
                var checkpoint = VirtualTransportCheckpoint.Decode(
                    nativeLedger,
                    record.WorldId);
                var entry = SerializerUtil
                    .Deserialize<VirtualTransportLedgerSave>(checkpoint.Ledger).Entries.Single();
                if (entry.Id != record.OperationId ||
                    entry.EntityIds[0] != record.NewCabin.EntityId ||
                    checkpoint.HouseRoute?.CabinIdentity != record.After.CabinIdentity)
                {
                    throw new InvalidDataException(
                        "Large insertion conflicts with another transport journal.");
                }
            }
            Live.StoreData(ledgerKey, nativeLedger);
        }
        // The counter is raised even for unpaid records, so the new cabin's id stays counted
        // either way.
        world.LastEntityId = Math.Max(world.LastEntityId, record.NewCabin.EntityId);
        world.ModData.Remove(record.Key);
        database.StoreSaveGame(world);
        var confirmedWorld = ReadWorld();
        // Fails if the intent survived, if the counter is below the cabin id, or if a paid
        // record's owner state or ledger bytes differ on disk.
        if (confirmedWorld.GetData(record.Key) != null ||
            confirmedWorld.LastEntityId < record.NewCabin.EntityId ||
            (nativeAfter != null && !nativeAfter.Confirmed(confirmedWorld)) ||
            (nativeLedger != null && !DataMatches(confirmedWorld.GetData(ledgerKey), nativeLedger)))
        {
            throw new IOException("Large insertion handover was not confirmed; retry after reload.");
        }
        Live.ModData.Remove(record.Key);
    }

    /// <summary>
    /// Records a Large removal intent together with the current route owner snapshot. It refuses
    /// when the source route changed, or when another removal record already claims the same source
    /// id. Writing the identical record again under the same key passes the scan.
    /// </summary>
    internal void PersistLargeRemoval(LargeSingleRemovalGroup record, LargeSingleRouteStore store)
    {
        var encoded = record.Encode();
        using var exclusiveDatabase = ConstructionDatabaseAccess.Enter(api);
        lock (savingLock)
        {
            if (record.WorldId != Live.SavegameIdentifier ||
                !(store.Find(record.Source.Id) is { } currentSource &&
                  record.Matches(currentSource))) throw new InvalidOperationException("Large removal source changed before confirmation.");
            var world = ReadWorld();
            // Live and stored ModData are both scanned, so a claim held only in memory or only on
            // disk is still found.
            foreach (var pair in (Live.ModData ?? new ConcurrentDictionary<string, byte[]>())
                     .Concat(world.ModData ?? new ConcurrentDictionary<string, byte[]>())
                     .Where(pair => pair.Key.StartsWith(
                         "gondolacablecar:large-single-removal-",
                         StringComparison.Ordinal)))
            {
                var other = LargeSingleRemovalGroup.Decode(pair.Key, pair.Value, record.WorldId);
                if (other.Source.Id != record.Source.Id) continue;
                if (pair.Key != record.Key ||
                    !pair.Value.AsSpan().SequenceEqual(encoded))
                    throw new InvalidOperationException(
                        "Another Large removal already owns this route.");
            }
            var nativeBefore = store.CaptureOwnerSave();
            nativeBefore.Apply(world);
            Live.StoreData(record.Key, encoded);
            world.StoreData(record.Key, encoded);
            database.StoreSaveGame(world);
            var confirmedWorld = ReadWorld();
            // Both the owner snapshot and the exact intent bytes must be confirmed before the
            // removal may continue.
            if (!nativeBefore.Confirmed(confirmedWorld))
            {
                throw new IOException("Large removal intent and owner were not confirmed together.");
            }
            var confirmed = confirmedWorld.GetData(record.Key);
            if (confirmed == null || !confirmed.AsSpan().SequenceEqual(encoded))
                throw new IOException("Large removal intent and owner were not confirmed together.");
        }
    }

    /// <summary>
    /// Saves the route owner state after the group has been detached. The stored intent must equal
    /// record.Encode exactly, so PersistLargeRemoval must have run first. The intent itself stays
    /// in place.
    /// </summary>
    internal void ConfirmLargeDetachment(
        LargeSingleRemovalGroup record,
        LargeSingleRouteStore store)
    {
        record.Validate();
        using var exclusiveDatabase = ConstructionDatabaseAccess.Enter(api);
        lock (savingLock)
        {
            if (!store.GroupDetached(record))
                throw new InvalidOperationException("Large removal graph is still attached.");
            var world = ReadWorld();
            var encoded = world.GetData(record.Key);
            if (encoded == null || !encoded.AsSpan().SequenceEqual(record.Encode()))
                throw new InvalidOperationException("Large removal intent is not durably owned.");
            var nativeProgress = store.CaptureOwnerSave();
            nativeProgress.Apply(world);
            database.StoreSaveGame(world);
            if (!nativeProgress.Confirmed(ReadWorld()))
                throw new IOException("Large graph detachment was not confirmed.");
        }
    }

    /// <summary>
    /// Retires a Large removal only after the group is detached, any cable receipt reads Delivered,
    /// and every site's material-return receipt reads Complete and belongs to this record. It then
    /// writes the final owner state and deletes the intent.
    /// </summary>
    internal void FinishLargeRemoval(LargeSingleRemovalGroup record, LargeSingleRouteStore store)
    {
        record.Validate();
        using var exclusiveDatabase = ConstructionDatabaseAccess.Enter(api);
        lock (savingLock)
        {
            if (!store.GroupDetached(record))
                throw new InvalidOperationException("Large dependent removal is not committed.");
            var world = ReadWorld();
            if (record.IsCable)
            {
                var cableReceiptKey = "gondolacablecar:large-single-cable-return-" +
                                      record.OperationId;
                var cableReceipt = world.GetData(cableReceiptKey) ??
                    throw new InvalidOperationException("Large cable delivery receipt is missing.");
                var cable = MediumCableReturnCheckpoint.Decode(
                    cableReceiptKey,
                    cableReceipt,
                    record.WorldId);
                cable.RequireOwner(record);
                if (cable.Refund.Phase != ConstructionRefundPhase.Delivered)
                    throw new InvalidOperationException("Large cable delivery is not confirmed.");
            }
            foreach (var material in record.Sites)
            {
                // The receipt key uses the same prefix and operation-id scheme that PersistReturn
                // writes.
                var operationId = record.Returns[material.SiteId];
                var key = "gondolacablecar:construction-return-" + operationId;
                var receipt = world.GetData(key) ??
                    throw new InvalidOperationException("Large material delivery receipt is missing.");
                var decoded = ConstructionReturnCheckpoint.Decode(key, receipt, record.WorldId);
                if (decoded.Site.Refund?.Phase != ConstructionRefundPhase.Complete ||
                    !record.OwnsReturn(decoded.Site))
                    throw new InvalidOperationException("Large dependent material delivery is not confirmed.");
            }
            var nativeAfter = store.CaptureOwnerSave();
            nativeAfter.Apply(world);
            // The owner state and the intent deletion go into one write, so the intent disappears
            // only together with the final owner state.
            world.ModData.Remove(record.Key);
            database.StoreSaveGame(world);
            var confirmedWorld = ReadWorld();
            if (confirmedWorld.GetData(record.Key) != null ||
                !nativeAfter.Confirmed(confirmedWorld))
                throw new IOException("Large removal retirement was not confirmed.");
            Live.ModData.Remove(record.Key);
        }
    }

    /// <summary>
    /// Mirrors PayHouseInsertion for a Medium circuit. It uses the circuit store's transport owner
    /// snapshot and the medium-insertion key prefix, and keepDebit runs at most once.
    /// </summary>
    internal void PayMediumInsertion(
        IPlayer player,
        MediumInsertionCheckpoint record,
        MediumCircuitStore store,
        Action keepDebit)
    {
        using var exclusiveDatabase = ConstructionDatabaseAccess.Enter(api);
        var encoded = record.Encode();
        if (record.WorldId != Live.SavegameIdentifier ||
            player.PlayerUID != record.PlayerUid ||
            player.WorldData is not ServerWorldPlayerData data ||
            NativePlayerUid(data) != record.PlayerUid)
            throw new InvalidOperationException(
                "Medium insertion requires the payer's own native inventory.");
        var locked = data;
        locked.ModData ??= new Dictionary<string, byte[]>();
        foreach (var stale in data.ModData.Keys
                     .Where(key => key.StartsWith("gondolacablecar:medium-insertion-",
                         StringComparison.Ordinal) && Live.GetData(key) == null)
                     .ToArray())
            data.RemoveModdata(stale);

        var previous = data.GetModdata(record.Key);
        var retained = false;
        void KeepOnce()
        {
            if (retained) return;
            retained = true;
            keepDebit();
        }
        try
        {
            // The proof and stale-key removals are serialized now, outside the lock, and written
            // as player data only after the world intent is confirmed.
            data.SetModdata(record.Key, ConstructionPaymentCheckpoint.Proof(encoded));
            data.BeforeSerialization();
            var nativePlayerBytes = SerializerUtil.Serialize(data);
            lock (savingLock)
            {
                var nativeBefore = store.CaptureTransportOwnerSave();
                var world = ReadWorld();
                nativeBefore.Apply(world);
                world.LastEntityId = Math.Max(
                    world.LastEntityId,
                    record.NewCabin.EntityId);
                Live.StoreData(record.Key, encoded);
                world.StoreData(record.Key, encoded);
                database.StoreSaveGame(world);
                var confirmedWorld = ReadWorld();
                var confirmed = confirmedWorld.GetData(record.Key);
                if (confirmed == null || !confirmed.AsSpan().SequenceEqual(encoded) ||
                    !nativeBefore.Confirmed(confirmedWorld) ||
                    confirmedWorld.LastEntityId < record.NewCabin.EntityId)
                    throw new IOException("Medium insertion intent was not confirmed.");

                if (record.Creative)
                    KeepOnce();
                else
                {
                    Exception? assignment = null;
                    try { database.SetPlayerData(record.PlayerUid, nativePlayerBytes); }
                    catch (Exception exception) { assignment = exception; }
                    bool proof;
                    try
                    {
                        proof = PlayerProves(
                            database.GetPlayerData(record.PlayerUid),
                            record.PlayerUid,
                            record.Key,
                            encoded);
                    }
                    catch
                    {
                        KeepOnce();
                        throw;
                    }
                    if (!proof)
                        throw new IOException("Medium insertion debit was not confirmed.", assignment);
                    KeepOnce();
                }
                // With paid true, this replaces the circuit, writes or checks the ledger, and
                // removes the intent.
                FinishMediumInsertion(record, store, paid: true);
            }
            data.RemoveModdata(record.Key);
        }
        finally
        {
            if (!retained)
            {
                if (previous == null) data.RemoveModdata(record.Key);
                else data.SetModdata(record.Key, previous);
            }
        }
    }

    /// <summary>
    /// Finishes Medium insertion intents in ascending Before.Revision, treating creative or proven
    /// records as paid. The circuit store is loaded from the live circuits key and writes back to
    /// it. A failed Load throws with the store's own message.
    /// </summary>
    internal void RecoverMediumInsertions()
    {
        using var exclusiveDatabase = ConstructionDatabaseAccess.Enter(api);
        lock (savingLock)
        {
            var entries = (Live.ModData ?? new ConcurrentDictionary<string, byte[]>())
                .Where(pair => pair.Key.StartsWith(
                    "gondolacablecar:medium-insertion-",
                    StringComparison.Ordinal))
                .Select(pair => (pair.Value, Record: MediumInsertionCheckpoint.Decode(
                    pair.Key,
                    pair.Value,
                    Live.SavegameIdentifier)))
                .OrderBy(item => item.Record.Before.Revision)
                .ToArray();
            if (entries.Length == 0) return;
            var store = new MediumCircuitStore(bytes =>
                Live.StoreData("gondolacablecar-medium-circuits-v1", bytes));
            if (!store.Load(Live.GetData("gondolacablecar-medium-circuits-v1"), out var failure))
                throw new InvalidDataException(failure);
            foreach (var entry in entries)
            {
                bool paid = entry.Record.Creative ||
                            PlayerProves(
                                database.GetPlayerData(entry.Record.PlayerUid),
                                entry.Record.PlayerUid,
                                entry.Record.Key,
                                entry.Value);
                FinishMediumInsertion(entry.Record, store, paid);
            }
        }
    }

    /// <summary>
    /// Same flow as FinishHouseInsertion, except that the circuit is replaced through TryReplace
    /// against its current revision. An existing ledger must also carry a MediumCircuit section.
    /// </summary>
    private void FinishMediumInsertion(
        MediumInsertionCheckpoint record,
        MediumCircuitStore store,
        bool paid)
    {
        var world = ReadWorld();
        NativeTransportOwnerSave? nativeAfter = null;
        var ledgerKey = "gondolacablecar:virtual-transport-" + record.OperationId;
        byte[]? nativeLedger = null;
        if (paid)
        {
            var current = store.Find(record.Before.CircuitId) ??
                throw new InvalidDataException("Paid insertion lost its original circuit.");
            if (!record.AlreadyApplied(current))
            {
                // The expected-revision map holds only this circuit. For example, {circuit: 7}
                // makes TryReplace fail if the circuit is no longer at revision 7.
                if (!record.CanApply(current) ||
                    !store.TryReplace(
                        new Dictionary<string, long> { [current.CircuitId] = current.Revision },
                        new[] { record.After },
                        out _))
                {
                    throw new InvalidDataException(
                        "Paid insertion has conflicting circuit state; receipt retained.");
                }
            }
            nativeAfter = store.CaptureTransportOwnerSave();
            nativeAfter.Apply(world);
            nativeLedger = world.GetData(ledgerKey);
            if (nativeLedger == null)
            {
                nativeLedger = record.DormantCheckpoint();
                world.StoreData(ledgerKey, nativeLedger);
            }
            else
            {
                var checkpoint = VirtualTransportCheckpoint.Decode(
                    nativeLedger,
                    record.WorldId);
                var entry = SerializerUtil.Deserialize<VirtualTransportLedgerSave>(checkpoint.Ledger)
                    .Entries.Single();
                if (entry.Id != record.OperationId ||
                    entry.EntityIds[0] != record.NewCabin.EntityId ||
                    checkpoint.MediumCircuit == null)
                {
                    throw new InvalidDataException(
                        "Medium insertion transport identity conflicts with an existing journal.");
                }
            }
            Live.StoreData(ledgerKey, nativeLedger);
        }
        world.LastEntityId = Math.Max(world.LastEntityId, record.NewCabin.EntityId);
        world.ModData.Remove(record.Key);
        database.StoreSaveGame(world);
        var confirmedWorld = ReadWorld();
        if (confirmedWorld.GetData(record.Key) != null ||
            confirmedWorld.LastEntityId < record.NewCabin.EntityId ||
            (nativeAfter != null && !nativeAfter.Confirmed(confirmedWorld)) ||
            (nativeLedger != null && !DataMatches(confirmedWorld.GetData(ledgerKey), nativeLedger)))
        {
            throw new IOException(
                "Medium insertion handover was not confirmed; retry after reload.");
        }
        Live.ModData.Remove(record.Key);
    }

    /// <summary>
    /// Writes the given shuttle and loop owners to disk only if the live world holds exactly these
    /// bytes. This gives PersistMediumAdoption a stored baseline to compare against.
    /// </summary>
    internal void CheckpointMediumAdoptionOwners(
        RouteWorldSave shuttle,
        MediumCircuitWorldSave loops)
    {
        var shuttleBytes = SerializerUtil.Serialize(shuttle);
        var loopBytes = SerializerUtil.Serialize(loops);
        using var exclusiveDatabase = ConstructionDatabaseAccess.Enter(api);
        lock (savingLock)
        {
            var currentShuttle = Live.GetData("gondolacablecar:routes");
            var currentLoops = Live.GetData("gondolacablecar-medium-circuits-v1");
            if (currentShuttle == null || !currentShuttle.AsSpan().SequenceEqual(shuttleBytes) ||
                currentLoops == null || !currentLoops.AsSpan().SequenceEqual(loopBytes))
            {
                throw new InvalidOperationException(
                    "Live adoption sources changed before checkpointing.");
            }
            var world = ReadWorld();
            world.StoreData("gondolacablecar:routes", shuttleBytes);
            world.StoreData("gondolacablecar-medium-circuits-v1", loopBytes);
            database.StoreSaveGame(world);
            var confirmed = ReadWorld();
            if (!DataMatches(confirmed.GetData("gondolacablecar:routes"), shuttleBytes) ||
                !DataMatches(confirmed.GetData("gondolacablecar-medium-circuits-v1"), loopBytes))
            {
                throw new IOException(
                    "Current adoption sources were not confirmed.");
            }
        }
    }

    /// <summary>
    /// Prepares the adoption and stores both new owners in one write. If the stored world already
    /// holds the new bytes, it only syncs Live and returns, so a retry is harmless. If the stored
    /// bytes are neither old nor new, it throws. After a write, a readback of new returns the
    /// result, a readback of old throws IOException, and anything else syncs Live to what is stored
    /// and throws MediumAdoptionUncertainException.
    /// </summary>
    internal (RouteWorldSave Shuttle, MediumCircuitWorldSave Loops) PersistMediumAdoption(
        RouteWorldSave beforeShuttle,
        MediumCircuitWorldSave beforeLoops,
        string nodeId,
        string circuitId,
        Action<SaveGame>? writeOverride = null)
    {
        var result = MediumSingleSupportAdoption.Prepare(
            beforeShuttle,
            beforeLoops,
            nodeId,
            circuitId);
        var oldShuttle = SerializerUtil.Serialize(beforeShuttle);
        var oldLoops = SerializerUtil.Serialize(beforeLoops);
        var newShuttle = SerializerUtil.Serialize(result.shuttle);
        var newLoops = SerializerUtil.Serialize(result.loops);
        using var exclusiveDatabase = ConstructionDatabaseAccess.Enter(api);
        lock (savingLock)
        {
            var world = ReadWorld();
            if (DataMatches(world.GetData("gondolacablecar:routes"), newShuttle) &&
                DataMatches(world.GetData("gondolacablecar-medium-circuits-v1"), newLoops))
            {
                Live.StoreData("gondolacablecar:routes", newShuttle);
                Live.StoreData("gondolacablecar-medium-circuits-v1", newLoops);
                return result;
            }
            if (!DataMatches(world.GetData("gondolacablecar:routes"), oldShuttle) ||
                !DataMatches(world.GetData("gondolacablecar-medium-circuits-v1"), oldLoops))
            {
                throw new InvalidOperationException(
                    "An adoption owner changed after preparation.");
            }
            world.StoreData("gondolacablecar:routes", newShuttle);
            world.StoreData("gondolacablecar-medium-circuits-v1", newLoops);
            // A write failure is held, because the readback decides the outcome. writeOverride,
            // when given, replaces the database store call.
            Exception? writeFailure = null;
            try
            {
                if (writeOverride == null) database.StoreSaveGame(world);
                else writeOverride(world);
            }
            catch (Exception exception)
            {
                writeFailure = exception;
            }
            SaveGame confirmed;
            // When the readback fails, Live is set to the new owners and the outcome is reported
            // as uncertain.
            try { confirmed = ReadWorld(); }
            catch (Exception exception)
            {
                Live.StoreData("gondolacablecar:routes", newShuttle);
                Live.StoreData("gondolacablecar-medium-circuits-v1", newLoops);
                throw new MediumAdoptionUncertainException(
                    "The adoption write could not be read back.",
                    exception);
            }
            var confirmedShuttle = confirmed.GetData("gondolacablecar:routes");
            var confirmedLoops = confirmed.GetData(
                "gondolacablecar-medium-circuits-v1");
            if (!DataMatches(confirmedShuttle, newShuttle) ||
                !DataMatches(confirmedLoops, newLoops))
            {
                if (DataMatches(confirmedShuttle, oldShuttle) &&
                    DataMatches(confirmedLoops, oldLoops))
                {
                    throw new IOException(
                        "The adoption was not saved; both original owners are unchanged.",
                        writeFailure);
                }
                // Do not replace a newer owner after a race/rollback; synchronize
                // whatever whole-file state the database actually retained.
                foreach (var key in new[]{
                             "gondolacablecar:routes",
                             "gondolacablecar-medium-circuits-v1"})
                {
                    // A key missing from the stored world leaves its live value unchanged.
                    var storedData = confirmed.GetData(key);
                    if (storedData != null)
                        Live.StoreData(key, storedData);
                }
                throw new MediumAdoptionUncertainException(
                    "Unexpected adoption ownership after native write.",
                    writeFailure);
            }
            Live.StoreData("gondolacablecar:routes", newShuttle);
            Live.StoreData("gondolacablecar-medium-circuits-v1", newLoops);
            return result;
        }
    }

    /// <summary>
    /// Retires a Medium removal only after the removed structures are gone from the store, the
    /// cable part is done, and every removed structure and utility site has a Complete return
    /// receipt. It then writes the owner state and deletes the intent.
    /// </summary>
    internal void FinishMediumRemoval(
        MediumRemovalCheckpoint record,
        MediumCircuitStore store)
    {
        using var exclusiveDatabase = ConstructionDatabaseAccess.Enter(api);
        lock (savingLock)
        {
            var world = ReadWorld();
            var nativeAfter = store.CaptureTransportOwnerSave();
            var plan = record.Plan();
            if (plan.RemovedStructures.Any(id => store.FindStructure(id) != null))
                throw new InvalidOperationException("Medium structure removal has not committed.");
            // An empty CableId means the removal has no cable part, and the cable checks are
            // skipped.
            if (record.CableId.Length > 0)
            {
                var source = store.Find(record.Source.CircuitId);
                if (source == null ||
                    source.Cables.Any(cable => cable.Id == record.CableId) ||
                    source.Cabins.Any(cabin =>
                        plan.ReturnedCabins.Contains(cabin.EntityId)))
                {
                    throw new InvalidOperationException(
                        "Medium cable removal has not committed.");
                }
                var receiptKey = "gondolacablecar:medium-cable-return-" + record.OperationId;
                var receiptData = world.GetData(receiptKey) ??
                    throw new InvalidOperationException("Cable refund receipt is missing.");
                var receipt = MediumCableReturnCheckpoint.Decode(
                    receiptKey,
                    receiptData,
                    record.WorldId);
                receipt.RequireOwner(record);
                if (receipt.Refund.Phase != ConstructionRefundPhase.Delivered)
                    throw new InvalidOperationException("Cable refund delivery is not confirmed.");
            }
            // The registry is read from the stored world with a do-nothing writer, so the lookups
            // cannot change any data.
            var activeSites = new ConstructionSiteRegistry(
                world.GetData("gondolacablecar:construction-sites-v1"),
                _ => { });
            foreach (var siteId in plan.RemovedStructures.Concat(
                         record.Utilities.Select(site => site.SiteId)))
            {
                var site = activeSites.Find(siteId) ??
                    throw new InvalidOperationException("Medium material receipt is missing.");
                if (site.Refund == null)
                    throw new InvalidOperationException("Medium material delivery is not prepared.");
                var key = "gondolacablecar:construction-return-" + site.Refund.OperationId;
                var data = world.GetData(key) ??
                    throw new InvalidOperationException("Medium material delivery journal is missing.");
                var receipt = ConstructionReturnCheckpoint.Decode(key, data, record.WorldId);
                if (receipt.Site.SiteId != siteId ||
                    receipt.Site.Refund?.Phase != ConstructionRefundPhase.Complete)
                {
                    throw new InvalidOperationException(
                        "Medium material delivery is not confirmed.");
                }
            }
            nativeAfter.Apply(world);
            world.ModData.Remove(record.Key);
            database.StoreSaveGame(world);
            var confirmedWorld = ReadWorld();
            if (confirmedWorld.GetData(record.Key) != null ||
                !nativeAfter.Confirmed(confirmedWorld))
            {
                throw new IOException("Medium removal retirement was not confirmed.");
            }
            Live.ModData.Remove(record.Key);
        }
    }

    /// <summary>
    /// Records a Medium removal intent with the current transport owner snapshot. It refuses a
    /// changed source, a different record claiming the same circuit, or different bytes already
    /// stored under this key.
    /// </summary>
    internal void PersistMediumRemoval(
        MediumRemovalCheckpoint record,
        MediumCircuitStore store)
    {
        var encoded = record.Encode();
        using var exclusiveDatabase = ConstructionDatabaseAccess.Enter(api);
        lock (savingLock)
        {
            if (record.WorldId != Live.SavegameIdentifier ||
                !(store.Find(record.Source.CircuitId) is { } currentSource &&
                  record.MatchesSource(currentSource)))
            {
                throw new InvalidOperationException(
                    "Medium removal source changed before confirmation.");
            }
            var world = ReadWorld();
            foreach (var pair in (Live.ModData ?? new ConcurrentDictionary<string, byte[]>())
                     .Concat(world.ModData ?? new ConcurrentDictionary<string, byte[]>())
                     .Where(pair => pair.Key.StartsWith(
                         "gondolacablecar:medium-removal-",
                         StringComparison.Ordinal)))
            {
                var other = MediumRemovalCheckpoint.Decode(pair.Key, pair.Value, record.WorldId);
                if (other.Source.CircuitId != record.Source.CircuitId) continue;
                if (pair.Key != record.Key ||
                    !pair.Value.AsSpan().SequenceEqual(encoded))
                    throw new InvalidOperationException(
                        "Another Medium removal already owns this circuit.");
            }
            // The scan above skips records for other circuits. This check catches a stored record
            // under the same key whose bytes differ.
            var persistedSource = world.GetData(record.Key);
            if (persistedSource != null &&
                !persistedSource.AsSpan().SequenceEqual(encoded))
                throw new InvalidOperationException("Persisted Medium removal intent cannot be replaced.");
            var nativeBefore = store.CaptureTransportOwnerSave();
            nativeBefore.Apply(world);
            Live.StoreData(record.Key, encoded);
            world.StoreData(record.Key, encoded);
            database.StoreSaveGame(world);
            var confirmedWorld = ReadWorld();
            // Both the owner snapshot and the exact intent bytes must be confirmed, or the removal
            // does not proceed.
            if (!nativeBefore.Confirmed(confirmedWorld))
            {
                throw new IOException("Medium removal intent and owner were not confirmed together.");
            }
            var confirmed = confirmedWorld.GetData(record.Key);
            if (confirmed == null || !confirmed.AsSpan().SequenceEqual(encoded))
                throw new IOException("Medium removal intent and owner were not confirmed together.");
        }
    }
}
