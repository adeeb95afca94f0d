/*
 * Moves a cable-car cabin and its passengers between live server entities and a saved snapshot,
 * under a route lock held from Freeze until Thaw or ReleaseForShutdown. While frozen, a caller
 * captures the group, removes the live entities and restores them at a destination. It then polls
 * RestoredNativeDataIsSaved until an asynchronous native write has finished and
 * nativeSaveConfirmed accepts it. A separate return path, set up by ConfigureReturn, prepares
 * entities with newly allocated IDs, publishes them into loaded chunks, writes them and reads
 * those chunks back as proof. Attempt and cycle counters make late write or read callbacks from an
 * abandoned round do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.Server;
namespace GondolaCableCar {
    internal sealed class NativeTransportHandoverWorld:IVirtualTransportHandoverWorld,IVirtualTransportReturnWorld {
        private readonly ICoreServerAPI api; private readonly string transportId; private readonly Func<long> nextGeneration; private readonly Func<Entity> getCabin; private readonly Action freeze,thaw;
        /// <summary>
        /// reservedRouteId keeps the route the lease was taken for in Freeze, so the ownership
        /// checks in Capture, Restore and PrepareReturn use that route even if currentRouteId later
        /// returns another one.
        /// </summary>
        private readonly bool small; private readonly string routeId; private string reservedRouteId; private Func<string> currentRouteId; private Func<VirtualTransportLockTable.Maintenance> maintenance;
        private readonly Func<IEnumerable<long>> members;
        private readonly Func<VirtualCabinSnapshot,bool> nativeSaveConfirmed;
        private readonly NativeTransportJournalWriter writer;
        private readonly Dictionary<long,Entity> captured=new();
        /// <summary>
        /// captured maps entity ID to the live entity found by the last live Capture; Remove
        /// prefers it and falls back to a world lookup. The nativeSave flags track the single
        /// in-flight save of restored.
        /// </summary>
        private readonly Func<VirtualCabinSnapshot> savedCapture; private Entity[] restored; private bool nativeSavePending,nativeSaveWritten,nativeSaveErrorReported;
        /// <summary>
        /// nativeSaveAttempt is bumped whenever a restore round is abandoned, so a save callback
        /// carrying an older number returns early; nextNativeSave is the TickCount64 before which
        /// no new save starts.
        /// </summary>
        private long nativeSaveAttempt,nextNativeSave; private VirtualTransportLockTable.Lease interactionLease;
        private readonly Func<VirtualTransportCheckpoint,NativeTransportDestination> destination;
        private readonly NativeTransportEntityAccess access,returnAccess; private readonly NativeTransportEntityGroup group;
        private bool frozen,restoreAttempted;
        private NativeTransportDatabaseReader returnReader; private NativeTransportDestination returnDestination; private bool returnCreative,returnConfigured;
        private bool returnPublished,returnWritten,returnConfirmed,returnWritePending,returnErrorReported;
        /// <summary>
        /// returnCycle does the same job for the return path: ClearReturnTracking increments it,
        /// and callbacks holding an older value return early. returnReadRequest is nonzero only
        /// while a read-back is outstanding.
        /// </summary>
        private long returnReadRequest,returnCycle,returnNextAttempt;
        private readonly List<Entity> returnEntities=new();
        private Action returnCompleted;
        internal NativeTransportHandoverWorld(ICoreServerAPI api,string transportId,
            Func<long> nextGeneration, Func<Entity> getCabin,
            Action freeze,Action thaw,VirtualTransportLoadGate gate,
            Func<Entity,bool> footprintReady,
            Func<VirtualTransportCheckpoint,NativeTransportDestination> destination,bool small,string routeId,
            Func<IEnumerable<long>> members,
            Func<VirtualCabinSnapshot,bool> nativeSaveConfirmed,
            NativeTransportJournalWriter writer,
            Func<VirtualCabinSnapshot> savedCapture=null,Func<string> currentRouteId=null,Func<VirtualTransportLockTable.Maintenance> maintenance=null) {
            // Entity access objects are built on ServerMain, so anything else is rejected here.
            if(api.World is not ServerMain world)throw new InvalidOperationException("Native handover needs a server world.");
            // Only a 32-hex-digit GUID without hyphens passes the "N" format; this ID is later
            // compared with snapshot and token IDs.
            if(!Guid.TryParseExact(transportId,"N",out _))throw new ArgumentException("Stable transport identity required.",nameof(transportId));
            this.api=api; this.transportId=transportId; this.nextGeneration=nextGeneration; this.getCabin=getCabin;
            this.freeze=freeze; this.thaw=thaw; this.access=new(world,gate,footprintReady);
            this.destination=destination; this.small=small; this.routeId=routeId; this.members=members;
            this.nativeSaveConfirmed=nativeSaveConfirmed; this.writer=writer; this.savedCapture=savedCapture;
            this.currentRouteId=currentRouteId; this.maintenance=maintenance; this.group=new(access);
            // Returned entities use an access whose footprint check always passes.
            this.returnAccess=new(world,gate,_=>true);
        }
        public void Freeze() {
            if(frozen)throw new InvalidOperationException("Transport is already frozen.");
            // The route is read once here; with no supplier the constructor's routeId is used.
            var route=currentRouteId?.Invoke()??routeId;
            // The lease is taken before freeze runs; if freeze throws, the lease is disposed and
            // frozen stays false, so no half-frozen state remains.
            var lease=VirtualTransportInteractionLocks.Acquire(api.World,small,route,members(),maintenance?.Invoke()); try { freeze(); interactionLease=lease;reservedRouteId=route;frozen=true; } catch { lease.Dispose(); throw; }
        }
        public VirtualCabinSnapshot Capture() {
            // A saved snapshot takes priority over the live cabin; each of its members must
            // already be reserved by this lease and absent from the world.
            RequireFrozen(); var saved=savedCapture?.Invoke(); if(saved!=null) {
                VirtualCabinSnapshotCodec.Validate(saved);
                if(saved.TransportId!=transportId)throw new InvalidOperationException("Saved adoption identity/generation changed.");
                foreach(var item in saved.Entities)if(!VirtualTransportInteractionLocks.Owns(api.World,small,reservedRouteId,item.EntityId)||api.World.GetEntityById(item.EntityId)!=null)throw new InvalidOperationException("Saved transport member is no longer exclusively unloaded.");
                // The saved snapshot gets a new generation, and captured is emptied because no
                // live entities back it.
                saved.Generation=nextGeneration(); captured.Clear(); return saved;
            }
            // Throws NativeTransportOccupiedException while any online player is inside the cabin.
            var cabin=getCabin(); EnsureNoPlayers(cabin);
            var snapshot=VirtualCabinSnapshotCodec.Capture(cabin,transportId,nextGeneration()); var entities=new Dictionary<long,Entity>();
            // Members are gathered into a local dictionary first, so an unreserved or missing
            // member throws and leaves captured unchanged.
            foreach(var item in snapshot.Entities) { if(!VirtualTransportInteractionLocks.Owns(api.World,small,reservedRouteId,item.EntityId))throw new InvalidOperationException("Captured passenger was not reserved by the handover."); entities.Add(item.EntityId,api.World.GetEntityById(item.EntityId)??throw new InvalidOperationException("Captured transport member is no longer live.")); }
            captured.Clear(); foreach(var item in entities)captured.Add(item.Key,item.Value); return snapshot;
        }
        public void Remove(VirtualCabinSnapshot snapshot) {
            // Entities[0] is treated as the cabin for the occupancy check; a cabin no longer in
            // the world skips it.
            RequireFrozen(); var cabin=api.World.GetEntityById(snapshot.Entities[0].EntityId); if(cabin!=null)EnsureNoPlayers(cabin);
            // Members are removed last to first, so the cabin at index 0 goes last; members
            // already gone are skipped, which lets Remove run again after a partial failure.
            for(int i=snapshot.Entities.Count-1;i>=0;i--) {
                var record=snapshot.Entities[i]; if(!captured.TryGetValue(record.EntityId,out var entity))entity=api.World.GetEntityById(record.EntityId); if(entity==null)continue;
                // The saved code is passed through the world's remapping table first, so an entity
                // whose code was remapped still matches; any other mismatch throws before that
                // entity is touched.
                var expected=api.World.RemappedEntities.GetValueOrDefault(record.Code)??record.Code;
                if(entity.Code?.ToString()!=expected)throw new System.IO.InvalidDataException("Live transport member does not match its saved identity.");
                access.RemoveExact(entity); access.ReleaseTracking(entity); captured.Remove(record.EntityId);
            }
        }
        public void Restore(VirtualCabinSnapshot snapshot,VirtualTransportCheckpoint context) {
            RequireFrozen();
            // restoreAttempted is set before anything can fail, so RemoveFailedRestore rolls back
            // the group instead of removing by snapshot.
            restoreAttempted=true; var target=destination(context);
            var entities=VirtualCabinMaterialization.Prepare(snapshot,name=>api.World.ClassRegistry.CreateEntity(name),
                target.Floor,target.Yaw,target.Dimension,api.World.RemappedEntities);
            if(entities.Any(e=>!VirtualTransportInteractionLocks.Owns(api.World,small,reservedRouteId,e.EntityId)))
                throw new InvalidOperationException("Restored passenger was not reserved by the handover.");
            // nativeSaveWritten is reset so each new restore needs its own completed write before
            // it can count as saved.
            EnsureNoPlayers(entities[0]); group.Restore(snapshot,entities); restored=entities.ToArray(); nativeSaveWritten=false;
        }
        public void RemoveFailedRestore(VirtualCabinSnapshot snapshot) {
            // Bumping nativeSaveAttempt makes an in-flight save callback from the failed restore
            // return without touching state.
            RequireFrozen(); nativeSaveAttempt++; nativeSavePending=false;nativeSaveWritten=false;restored=null;
            if(restoreAttempted) { group.Rollback(); restoreAttempted=false; }
            else Remove(snapshot);
        }
        /// <summary>
        /// Polled until true. Example: a first call at tick 5000 starts a write and sets
        /// nextNativeSave to 6000; if that write fails, no retry starts before tick 6000, and only
        /// the first error is logged.
        /// </summary>
        public bool RestoredNativeDataIsSaved(VirtualCabinSnapshot snapshot) { RequireFrozen(); if(!restoreAttempted||group.TrackedCount!=snapshot.Entities.Count)return false;
            if(!nativeSaveWritten) {
                if(nativeSavePending||Environment.TickCount64<nextNativeSave)return false;
                if(restored==null)throw new InvalidOperationException("Restored native group is missing.");
                var attempt=++nativeSaveAttempt;
                nativeSavePending=true;nextNativeSave=Environment.TickCount64+1000;
                // The callback does nothing if the transport was thawed or a newer attempt began
                // meanwhile.
                try { writer.SaveRestoredEntities(restored,error=>{if(!frozen||attempt!=nativeSaveAttempt)return;nativeSavePending=false;nativeSaveWritten=error==null;if(error!=null&&!nativeSaveErrorReported) {nativeSaveErrorReported=true;api.Logger.Error("[GondolaCableCar] Restored transport {0} is still waiting for native persistence: {1}",transportId,error);}}); }
                catch { nativeSavePending=false; throw; }
                return false;
            }
            return nativeSaveConfirmed(snapshot);
        }
        internal NativeTransportChunkAddress[] RestoredNativeLocations(VirtualCabinSnapshot snapshot) {
            RequireFrozen();
            if(!restoreAttempted||restored==null||group.TrackedCount!=snapshot.Entities.Count)throw new InvalidOperationException("Native restore location requires its exact frozen candidate group.");
            return NativeTransportPersistenceProof.RestoredLocations(snapshot,restored);
        }
        public void Thaw() {
            RequireFrozen();
            thaw();
            // Return entities are copied before ClearReturnTracking empties the list, and handed
            // to CabinPickupDelivery only after the lease is disposed.
            var pending=returnEntities.ToArray();
            ClearReturnTracking();
            if(group.TrackedCount>0)
                group.ReleaseAfterCommit();
            captured.Clear();
            restoreAttempted=false;
            frozen=false;
            nativeSaveAttempt++; nativeSavePending=false;nativeSaveWritten=false;restored=null;nextNativeSave=0;nativeSaveErrorReported=false;
            interactionLease?.Dispose();interactionLease=null;reservedRouteId=null;
            foreach(var entity in pending)CabinPickupDelivery.TryNativeCollect(entity);
        }
        /// <summary>
        /// Tears down tracking without calling thaw or committing the group, and releases the lease
        /// whether or not the transport is frozen.
        /// </summary>
        public void ReleaseForShutdown()
        {
            ClearReturnTracking();
            nativeSaveAttempt++;nativeSavePending=false;restored=null;
            group.ReleaseTrackingForShutdown();
            captured.Clear();interactionLease?.Dispose();interactionLease=null;reservedRouteId=null;frozen=false;
        }
        private void RequireFrozen() { if(!frozen)throw new InvalidOperationException("Transport world mutation requires its route lock."); }
        private void EnsureNoPlayers(Entity cabin) { if(VirtualTransportOccupancy.HasPlayers(cabin,api.World.AllOnlinePlayers.Select(p=>p.Entity)))throw new NativeTransportOccupiedException(); }
        internal void ConfigureReturn(NativeTransportDestination target,bool creative,NativeTransportDatabaseReader reader,Action completed) {
            // Return settings can change only while unfrozen and with no published return
            // entities.
            if(frozen||returnEntities.Count>0)throw new InvalidOperationException("Return already in progress.");
            returnDestination=target;returnCreative=creative;returnReader=reader;returnCompleted=completed;returnConfigured=true;
        }
        public VirtualTransportReturnBatch PrepareReturn(VirtualCabinSnapshot source,long generation) { RequireFrozen(); if(!returnConfigured)throw new InvalidOperationException("Return destination is not configured.");
            // The ledger detaches the snapshot with no-op callbacks, producing the token and
            // export used to rebuild dormant entities.
            var ledger=new VirtualTransportLedger(); var token=ledger.PrepareDetach(source,_=>{}); ledger.FinishDetach(token,_=>{});
            var prepared=VirtualTransportRecoveryPlan.PrepareDormant(ledger.Export(),api.World,name=>api.World.ClassRegistry.CreateEntity(name),returnCreative,api.World.RemappedEntities,api);
            var save=(SaveGame)api.WorldManager.SaveGame;
            // Each returned entity gets a new ID from the save's LastEntityId counter; checked
            // makes an overflow throw instead of wrapping.
            var batch=NativeTransportReturnPreparation.Prepare(prepared,token,generation,returnDestination,api.World,name=>api.World.ClassRegistry.CreateEntity(name),()=>save.LastEntityId=checked(save.LastEntityId+1),api.World.RemappedEntities);
            // The new IDs join the lease so those entities stay locked until Thaw.
            interactionLease!.IncludeReturns(batch.Entities.Select(e=>e.EntityId)); return batch;
        }
        public bool PublishReturn(VirtualTransportToken token,VirtualTransportReturnBatch batch) { RequireFrozen();if(!returnConfigured||token.Id!=transportId)throw new InvalidOperationException("Return is not configured for this transport.");
            // After one success, repeated calls return true without doing anything.
            if(returnPublished)return true;
            // Candidates from an earlier partial call are removed first so a retry starts from
            // nothing.
            interactionLease!.IncludeReturns(batch.Entities.Select(e=>e.EntityId));RollbackReturnCandidates();
            var entities=new List<Entity>();
            foreach(var record in batch.Entities) {
                var entity=api.World.ClassRegistry.CreateEntity(record.ClassName)??throw new System.IO.InvalidDataException("Returned native entity class is unavailable.");
                VirtualCabinSnapshotCodec.ReadEntity(record,entity,api.World.RemappedEntities);
                if(!NativeTransportGeneration.Matches(entity,token.Id,token.Epoch))throw new System.IO.InvalidDataException("Return payload generation mismatch.");
                // An unloaded target chunk makes the call return false before any entity is
                // inserted, since every entity is preflighted before the insertion loop; the
                // caller can retry later.
                if(api.World.BlockAccessor.GetChunkAtBlockPos(entity.Pos.AsBlockPos)==null)return false;
                returnAccess.Preflight(entity);entities.Add(entity);
            }
            foreach(var entity in entities) {
                returnEntities.Add(entity);returnAccess.InsertIntoChunk(entity);
                if(!returnAccess.Load(entity))throw new InvalidOperationException("Native return entity failed to load.");
            }
            returnPublished=true;return true;
        }
        /// <summary>
        /// Works in two phases across polls: write returnEntities, then read their chunks back and
        /// compare. An empty batch counts as saved, and polls act at most once per 1000 ms.
        /// </summary>
        public bool ReturnedNativeDataIsSaved(VirtualTransportToken token,VirtualTransportReturnBatch batch) { RequireFrozen();if(!returnPublished)return false;if(batch.Entities.Count==0)return true;if(returnConfirmed)return true;
            if(returnWritePending||returnReadRequest!=0||Environment.TickCount64<returnNextAttempt)return false;returnNextAttempt=Environment.TickCount64+1000;var cycle=returnCycle;
            if(!returnWritten) {
                returnWritePending=true;
                try { writer.SaveRestoredEntities(returnEntities,error=>{if(cycle!=returnCycle||!frozen)return;returnWritePending=false;returnWritten=error==null;if(error!=null)ReportReturnError(error);}); }
                catch { returnWritePending=false;throw; }
                return false;
            }
            const int ChunkSize=32;
            // Floor division by 32 gives chunk coordinates, so X = -1.5 maps to -1 and X = 33 to
            // 1; Distinct makes each chunk be read once.
            var addresses=returnEntities.Select(e=>new NativeTransportChunkAddress((int)Math.Floor(e.Pos.X/ChunkSize),(int)Math.Floor(e.Pos.Y/ChunkSize),(int)Math.Floor(e.Pos.Z/ChunkSize),e.Pos.Dimension)).Distinct().ToArray();
            var wanted=batch.Entities.Select(e=>e.EntityId).ToHashSet();
            returnReadRequest=returnReader!.Read(addresses,result=>{if(cycle!=returnCycle||!frozen)return;returnReadRequest=0;
                if(result.Error!=null){ReportReturnError(result.Error);return;}
                try {
                    var persisted=new Dictionary<long,NativeTransportEntity>();
                    // Only batch IDs whose generation matches the token are collected; the same ID
                    // found in two chunks is treated as corrupt data.
                    foreach(var bytes in result.Chunks.Values)foreach(var pair in NativeTransportChunkReader.Read(bytes,wanted,name=>api.World.ClassRegistry.CreateEntity(name),api.World.RemappedEntities,entity=>NativeTransportGeneration.Matches(entity,token.Id,token.Epoch)))if(!persisted.TryAdd(pair.Key,pair.Value))throw new System.IO.InvalidDataException("Duplicate persisted return entity.");
                    returnConfirmed=NativeTransportReturnProof.Matches(token,batch,persisted,name=>api.World.ClassRegistry.CreateEntity(name),api.World.RemappedEntities);
                    // A failed proof clears returnWritten so the next poll writes again.
                    if(!returnConfirmed)returnWritten=false;
                } catch(Exception error) { returnWritten=false;ReportReturnError(error); }});
            return false;
        }
        /// <summary>
        /// A receipt whose entities still carry data is rejected before the completion action runs.
        /// </summary>
        public void CompleteReturn(VirtualTransportToken token,VirtualTransportReturnBatch receipt) { if(!returnConfigured||token.Id!=transportId||receipt.Entities.Any(e=>e.Data.Length!=0))throw new InvalidOperationException("Invalid delivery receipt or missing owner cleanup.");returnCompleted!(); }
        /// <summary>
        /// Undoes chunk insertion and tracking for each candidate, newest first.
        /// </summary>
        private void RollbackReturnCandidates() { while(returnEntities.Count>0){var entity=returnEntities[^1];returnAccess.RemoveExact(entity);returnAccess.ReleaseTracking(entity);returnEntities.RemoveAt(returnEntities.Count-1);} }
        /// <summary>
        /// Unlike RollbackReturnCandidates, this only releases tracking and does not remove
        /// entities from the world.
        /// </summary>
        private void ClearReturnTracking() { returnCycle++;if(returnReadRequest!=0)returnReader?.Cancel(returnReadRequest);returnReadRequest=0;foreach(var entity in returnEntities)returnAccess.ReleaseTracking(entity);returnEntities.Clear();returnPublished=false;returnWritten=false;returnConfirmed=false;returnWritePending=false;returnNextAttempt=0;returnConfigured=false;returnCompleted=null;returnErrorReported=false; }
        /// <summary>
        /// Logs at most once per return round; ClearReturnTracking resets the flag.
        /// </summary>
        private void ReportReturnError(Exception error) { if(returnErrorReported)return;returnErrorReported=true;api.Logger.Error("[GondolaCableCar] Native return {0} is waiting for persistence; its payload is retained: {1}",transportId,error); }
    }
}
