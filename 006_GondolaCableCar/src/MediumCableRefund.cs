/*
 * Returns cable spools as dropped item entities after a medium or large single cable removal, in
 * steps that can resume after a restart. The constructor loads or builds a return checkpoint keyed
 * by operation id. It checks that the checkpoint belongs to the removal, that its prepared items
 * add up to the expected spool count, and it leases their entity ids. Deliver is polled
 * repeatedly. It waits until the checkpoint is staged and accepted, spawns the decoded items,
 * saves them, reads the saved chunks back as proof, then stages a Delivered checkpoint and
 * releases the lease. Writer and reader callbacks only set flags that later calls act on, and
 * Dispose makes late callbacks do nothing.
 */
using System.IO;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace GondolaCableCar;

sealed class MediumCableRefund : System.IDisposable
{
    private readonly ICoreServerAPI api; private readonly VirtualTransportServerSession session; private readonly NativeTransportEntityAccess access;
    private MediumCableReturnCheckpoint receipt; private VirtualTransportLockTable.Lease lease; private readonly System.Collections.Generic.List<Entity> entities = new();
    /// <summary>
    /// These flags track the polled steps. staging means a checkpoint write is in flight, writing
    /// means an entity save is in flight, and written means that save succeeded. confirmed means
    /// the read-back proof matched, and published means the items are in the world. readRequest is
    /// nonzero while a chunk read is pending.
    /// </summary>
    private bool staging, writing, written, confirmed, published, disposed; private long readRequest; private System.Exception confirmationError;

    /// <summary>
    /// Items drop at the centre of the removal's drop block (+0.5 on each axis). Ownership is
    /// checked against the medium removal checkpoint.
    /// </summary>
    internal MediumCableRefund(ICoreServerAPI api, VirtualTransportServerSession session, MediumRemovalCheckpoint removal)
        : this(api, session, removal.WorldId, removal.Source.CircuitId, removal.CableId, removal.OperationId, removal.Creative,
            removal.Plan().RefundedSpools,
            new NativeTransportDestination(new Vec3d(removal.DropX + .5, removal.DropY + .5, removal.DropZ + .5), 0, removal.Dimension, null),
            false, r => r.RequireOwner(removal)) { }
    /// <summary>
    /// The large path uses the removal's operation id as both the cable id and the operation id,
    /// and stores under the large prefix.
    /// </summary>
    internal MediumCableRefund(ICoreServerAPI api, VirtualTransportServerSession session, LargeSingleRemovalGroup removal)
        : this(api, session, removal.WorldId, removal.Source.Id, removal.OperationId, removal.OperationId, removal.Creative, removal.Spools,
            new NativeTransportDestination(new Vec3d(removal.DropX + .5, removal.DropY + .5, removal.DropZ + .5), 0, removal.Dimension, null),
            true, r => r.RequireOwner(removal)) { }

    private MediumCableRefund(ICoreServerAPI api, VirtualTransportServerSession session, string world, string route, string cable,
        string operation, bool creative, int spools, NativeTransportDestination destination, bool large,
        System.Action<MediumCableReturnCheckpoint> requireOwner)
    {
        this.api = api; this.session = session;
        // The entity access is built with a filter that accepts every entity.
        access = new NativeTransportEntityAccess((Vintagestory.Server.ServerMain)api.World, session.Gate, _ => true);
        string key = (large ? MediumCableReturnCheckpoint.LargePrefix : MediumCableReturnCheckpoint.Prefix) + operation;
        // An already saved checkpoint is reused, so a resumed removal gets the same batch and
        // entity ids instead of new ones.
        byte[] bytes = api.WorldManager.SaveGame.GetData(key);
        if (bytes != null) receipt = MediumCableReturnCheckpoint.Decode(key, bytes, world);
        else
        {
            var entries = new System.Collections.Generic.List<ItemStack>();
            int remaining = creative? 0:spools;
            Item item = api.World.GetItem(new AssetLocation("gondolacablecar", "cablespool"));
            if (remaining > 0 && item == null) throw new System.InvalidOperationException("Cable spool item is unavailable.");
            // Rejects negative counts, items without a positive stack size, and counts above 4096
            // full stacks. For example, stack size 64 permits up to 262144 spools. A creative
            // removal has zero remaining, so it prepares an empty batch.
            if (remaining < 0 || (item != null && (item.MaxStackSize<=0 || remaining>4096L*item.MaxStackSize))) throw new System.InvalidOperationException("Excessive or invalid cable spool return batch.");
            // Splits the count into full stacks plus a remainder. For example, 150 spools with
            // stack size 64 gives 64, 64 and 22.
            while (remaining>0) { int size = System.Math.Min(remaining, System.Math.Max(1, item.MaxStackSize)); entries.Add(new ItemStack(item, size)); remaining -= size; }
            SaveGame save = (SaveGame)api.WorldManager.SaveGame;
            receipt = new MediumCableReturnCheckpoint { WorldId=world, CircuitId=route, CableId=cable, Large=large, Refund=new ConstructionRefundState {
                OperationId=operation, Creative=creative, Batch=NativeTransportReturnPreparation.PrepareItems(entries,new VirtualTransportToken(operation,1),destination,api.World,()=>{ long next=checked(save.LastEntityId+1); save.LastEntityId=next; return next; })}};
        }
        // Ownership is checked for both loaded and newly built checkpoints and throws on mismatch.
        requireOwner(receipt);
        if (receipt.Refund.Phase == ConstructionRefundPhase.Prepared)
        {
            // In the Prepared phase every stored item is decoded and its spool count summed. The
            // total must equal the paid amount (zero when creative), otherwise construction throws
            // instead of delivering a different quantity.
            int quantity=0; foreach(var e in receipt.Refund.Batch.Entities) quantity=checked(quantity+ValidatedSpoolQuantity((EntityItem)Decode(e),api.World));
            if(quantity != (creative?0:spools)) throw new System.IO.InvalidDataException("Cable refund quantity does not match its paid receipt.");
            // Reserves the batch's entity ids under this operation until Release.
            if(receipt.Refund.Batch.Entities.Count>0) lease=VirtualTransportInteractionLocks.AcquireConstructionReturns(api.World,operation,receipt.Refund.Batch.Entities.Select(e=>e.EntityId));
        }
    }
    internal static int ValidatedSpoolQuantity(EntityItem entity, IWorldAccessor world)
    {
        // Requires a cable spool stack that resolves in this world and has a positive size, and
        // returns that size.
        var stack=entity.Itemstack; if(stack==null || !stack.ResolveBlockOrItem(world) || stack.Collectible?.Code?.ToString()!="gondolacablecar:cablespool" || stack.StackSize<=0) throw new System.IO.InvalidDataException("Invalid cable refund item."); return stack.StackSize;
    }
    internal bool Prepared() => Durable();
    /// <summary>
    /// Returns true once the session confirms the current receipt. Otherwise it starts at most one
    /// staging write and returns false so the caller polls again. An acceptance error from an
    /// earlier write is rethrown on every later call.
    /// </summary>
    private bool Durable()
    {
        if (confirmationError != null) throw new System.InvalidOperationException("Cable return confirmation was rejected.",confirmationError);
        if (session.ConstructionReturns.Confirms(receipt)) return true; if(staging) return false; staging=true;
        // The callback accepts the receipt that was staged, even if the field is replaced before
        // the write completes.
        MediumCableReturnCheckpoint pending = receipt;
        try { session.Writer.StageCableReturn(receipt, () => {
            if(disposed) return;
            try { session.ConstructionReturns.Accept(pending,session.Startup.Authority.Owns);} catch(System.Exception error){confirmationError=error;} finally{staging=false;} });
        } catch { staging=false; throw; } return false;
    }
    private Entity Decode(NativeTransportEntity record)
    {
        // Rebuilds an item entity from its stored record. Its generation must match this operation
        // with generation 1, the same token used when the batch was prepared.
        Entity entity=api.World.ClassRegistry.CreateEntity(record.ClassName);
        if(entity is not EntityItem) throw new System.IO.InvalidDataException("Cable refund is not an item.");
        VirtualCabinSnapshotCodec.ReadEntity(record,entity,api.World.RemappedEntities);
        if(!NativeTransportGeneration.Matches(entity,receipt.Refund.OperationId,1)) throw new System.IO.InvalidDataException("Cable refund generation mismatch.");
        return entity;
    }
    internal bool Deliver()
    {
        if(!Durable()) return false;
        if(receipt.Refund.Phase==ConstructionRefundPhase.Delivered) { Release(); return true; }
        if(!published){
            // Entities left from an earlier publish are removed if still present and untracked,
            // then the whole batch is rebuilt from the checkpoint.
            foreach(Entity existing in entities){ if(existing.State!=EnumEntityState.Despawned) access.RemoveExact(existing); access.ReleaseTracking(existing);}entities.Clear();
            Entity[] created=receipt.Refund.Batch.Entities.Select(Decode).ToArray();
            // Every target chunk must be loaded before anything is spawned; otherwise this call
            // returns false and nothing is placed.
            if(created.Any(e=>api.World.BlockAccessor.GetChunkAtBlockPos(e.Pos.AsBlockPos)==null)) return false;
            // Preflight runs for the whole batch before any entity is inserted into a chunk.
            foreach(Entity entity in created)access.Preflight(entity);
            foreach(Entity entity in created){entities.Add(entity);access.InsertIntoChunk(entity);if(!access.Load(entity))throw new System.InvalidOperationException("Cable return item initialization failed.");}published=true;
        }
        // An empty batch or a confirmed save moves the receipt to Delivered. That new checkpoint
        // must itself be staged and accepted before the lease is released.
        if(entities.Count==0 || confirmed){receipt=receipt.Delivered();if(!Durable())return false;Release();return true;}
        if(writing || readRequest!=0)return false;
        if(entities.Any(e=>api.World.BlockAccessor.GetChunkAtBlockPos(e.Pos.AsBlockPos)==null))return false;
        // If any id no longer resolves to the same entity object, publishing and saving start over
        // on the next call.
        if(entities.Any(e=>api.World.GetEntityById(e.EntityId)!=e)){published=false;written=false;return false;}
        // On completion the save clears writing and sets written only when there was no error.
        // Errors are logged, and a later call saves again.
        if(!written){writing=true;try{session.Writer.SaveRestoredEntities(entities,error=>{if(disposed)return;writing=false;written=error==null;if(error!=null)api.Logger.Warning("[GondolaCableCar] Cable refund save will retry: {0}",error.Message);});}catch{writing=false;throw;}return false;}
        // Each coordinate is divided by 32 and floored to give the chunk address, so X = -1 gives
        // -1 and X = 33 gives 1. Duplicates are removed so each chunk is requested once.
        int size=32; NativeTransportChunkAddress[] required=entities.Select(e=>new NativeTransportChunkAddress((int)System.Math.Floor(e.Pos.X/size),(int)System.Math.Floor(e.Pos.Y/size),(int)System.Math.Floor(e.Pos.Z/size),e.Pos.Dimension)).Distinct().ToArray();
        var wanted=receipt.Refund.Batch.Entities.Select(e=>e.EntityId).ToHashSet();
        // The read-back keeps only the batch's ids whose generation matches, and throws on a
        // duplicate id.
        readRequest=session.Reader.Read(required,result=>{if(disposed)return;readRequest=0;try{if(result.Error!=null)throw result.Error;var returned=new System.Collections.Generic.Dictionary<long,NativeTransportEntity>();foreach(byte[] bytes in result.Chunks.Values)foreach(var pair in NativeTransportChunkReader.Read(bytes,wanted,name=>api.World.ClassRegistry.CreateEntity(name),api.World.RemappedEntities,e=>NativeTransportGeneration.Matches(e,receipt.Refund.OperationId,1)))if(!returned.TryAdd(pair.Key,pair.Value))throw new System.IO.InvalidDataException("Duplicate saved cable return.");
        // The proof compares the read-back entities with the prepared batch and token. A mismatch
        // or any error clears written, so the next call saves and reads again.
        confirmed=NativeTransportReturnProof.Matches(receipt.Refund.Token,receipt.Refund.Batch,returned,name=>api.World.ClassRegistry.CreateEntity(name),api.World.RemappedEntities);if(!confirmed)written=false;}catch(System.Exception error){written=false;api.Logger.Warning("[GondolaCableCar] Cable refund proof will retry: {0}",error.Message);}});return false;
    }
    /// <summary>
    /// Ends the id lease and stops tracking the published entities.
    /// </summary>
    private void Release(){lease?.Dispose();lease=null;foreach(Entity entity in entities)access.ReleaseTracking(entity);entities.Clear();}
    /// <summary>
    /// Repeated calls do nothing. A pending read is cancelled, and callbacks that arrive later see
    /// disposed and return.
    /// </summary>
    public void Dispose(){if(disposed)return;disposed=true;if(readRequest!=0)session.Reader.Cancel(readRequest);Release();}
}
