/*
 * Runs the two-step insertion of a new cabin into a medium loop circuit when a player uses a cabin
 * kit on a station. Begin validates the click, chooses a path position and fleet layout, takes a
 * maintenance lease and queues one Job per circuit. A 100 ms tick listener rechecks every queued
 * job and waits for the fleet to go dormant. Complete then spawns, checkpoints and pays for the
 * cabin. If payment reports it needs recovery, the whole instance blocks further insertions and
 * keeps that job's lease.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
namespace GondolaCableCar;
internal sealed class MediumCabinPlacement:IDisposable{
 readonly ICoreServerAPI api;
 readonly MediumCircuitStore store;
 readonly GondolaCableCarConfig config;
 VirtualTransportServerSession? travel;
 ConstructionPaymentPersistence? persistence;
 readonly Dictionary<string,Job> jobs=new(StringComparer.Ordinal);
 /// <summary>
 /// Set once a payment needs recovery; after that Begin refuses and Tick does nothing.
 /// </summary>
 bool blocked;
 /// <summary>
 /// Tick listener id; 0 means none is registered.
 /// </summary>
 long listener;
 internal const string CandidateAttribute="mediumInsertionCandidate";
 /// <summary>
 /// True while a queued job will use this id for its new cabin.
 /// </summary>
 internal bool KeepsCandidate(string id)=>jobs.Values.Any(j=>j.NewId==id);
 /// <summary>
 /// RequiresRecovery is the one mutable field. The payment callback sets it, and Complete clears it
 /// only after full success.
 /// </summary>
 sealed record Job(IServerPlayer Player,string Circuit,long Revision,BlockPos Click,
  ItemSlot Slot,ItemStack Item,string Variant,string NewId,SmallCircuitPath Path,
  MediumFleetLayout Layout,long Started,IDisposable Lease){internal bool RequiresRecovery;}
 internal MediumCabinPlacement(ICoreServerAPI api,MediumCircuitStore store,
  GondolaCableCarConfig config){this.api=api;this.store=store;this.config=config;}
 internal void UseVirtualTravel(VirtualTransportServerSession session){
  // Binds once; the payment persistence is created together with the travel session.
  if(travel!=null) throw new InvalidOperationException("Medium placement lifecycle is already bound.");
  travel=session;persistence=new(api);}
 /// <summary>
 /// Requires the same dimension, the player's eye within picking range plus 0.87 of the block
 /// centre, and build-or-break claim access.
 /// </summary>
 bool Access(IServerPlayer player,BlockPos pos){
  Entity? source=player.Entity;
  return source.Pos.Dimension==pos.dimension
   && source.Pos.XYZ.AddCopy(source.LocalEyePos).SquareDistanceTo(
    pos.ToVec3d().Add(.5,.5,.5))<=Math.Pow(player.WorldData.PickingRange+.87,2)
   && api.World.Claims.TryAccess(player,pos,EnumBlockAccessFlags.BuildOrBreak);}
 bool Occupied(MediumLoopCabinRecord record){
  Entity? cabin=api.World.GetEntityById(record.EntityId);
  return cabin!=null&&VirtualTransportOccupancy.HasPlayers(cabin,api.World.AllOnlinePlayers.Select(
   static p=>p.Entity));}
 internal void Begin(IServerPlayer player,BlockSelection selection){
  void Fail(string reason)=>player.SendIngameError("medium-cabin",reason);
  if(blocked){Fail("A previous cabin insertion needs recovery after world reload. Check the server log.");return;}
  if(travel==null||!store.Writable
   ||api.World.BlockAccessor.GetBlockEntity(selection.Position) is not
    BlockEntityMediumLoopStructure{Structure:{} station}
   ||!MediumLoopGeometry.IsStation(station.Kind)){
   Fail("Place the cabin at a medium loop station.");return;}
  MediumCircuitRecord? observed=store.FindStructure(station.Id);
  ItemSlot slot=player.InventoryManager.ActiveHotbarSlot;
  // Without a kit in hand this returns silently, with no error message.
  if(observed==null||slot.Itemstack?.Collectible is not ItemCabinKit) return;
  // Only one pending job per circuit and one per player, and none while the route is locked.
  if(jobs.ContainsKey(observed.CircuitId)
   ||jobs.Values.Any(j=>j.Player.PlayerUID==player.PlayerUID)
   ||VirtualTransportInteractionLocks.IsRouteLocked(api.World,false,observed.CircuitId)) return;
  if(!Access(player,selection.Position)){
   Fail("The station must be in reach and within your build permissions."); return;}
  if(!store.TrySeparateEmptyComponent(station.Id,out string? separationError)){
   Fail(separationError!);return;}
  // Read again after separation, so the topology is built from the record as it is afterwards.
  MediumCircuitRecord? circuit=store.FindStructure(station.Id);
  if(!MediumCircuitTopology.TryBuild(circuit,out SmallCircuitPath? path,
   out string? error,config)||path==null){Fail(error!);return;}
  // HitPosition is relative to the block, so the block coordinates are added. Without a hit, the
  // block's corner is used.
  Vec3d hit=(selection.HitPosition?.AddCopy(
   selection.Position.X,selection.Position.Y,selection.Position.Z))
   ??selection.Position.ToVec3d();
  // Only internal segments with both ends on this station count as a station lane.
  SmallOrderedSegment[] normal=path.Segments.Where(s=>s.Segment.Internal
   &&s.Segment.A.StructureId==station.Id&&s.Segment.B.StructureId==station.Id).ToArray();
  if(normal.Length==0){Fail("Connect a station lane before inserting a cabin.");return;}
  // Picks the lane whose midpoint is nearest the hit and returns that midpoint's distance along
  // the path. For example, lanes starting at 10 (length 6) and 30 (length 4), with the hit near
  // the second, give 32.
  double nominal=normal.OrderBy(s=>s.Segment.Position(s.Segment.Length/2d,false)
   .SquareDistanceTo(hit)).Select(s=>s.Start+s.Segment.Length/2d).First();
  string newId=Guid.NewGuid().ToString("N");
  if(!MediumFleetLayout.TryPrepare(circuit,path,nominal,newId,
   Occupied,out MediumFleetLayout? layout,out error)||layout==null){Fail(error!);return;}
  IDisposable lease=travel.BeginMediumMaintenance(circuit.CircuitId);
  try{
   // The kit is cloned and its materials parsed now; Complete compares them before spending the
   // item.
   ItemStack item=slot.Itemstack.Clone();
   CabinBuildCodec.Read(item.Attributes,item.Collectible.Code.Path);
   jobs.Add(circuit.CircuitId,new(player,circuit.CircuitId,circuit.Revision,
    selection.Position.Copy(),slot,item,
    GondolaConstants.PlacedCabinVariant(item.Collectible.Attributes?["cabinVariant"].AsString()),
    newId,path,layout,api.World.ElapsedMilliseconds,lease));
   // Reuses the existing listener when other jobs are already queued.
   listener=listener==0?api.Event.RegisterGameTickListener(Tick,100):listener;
  }catch{jobs.Remove(circuit.CircuitId);lease.Dispose();throw;}
 }
 void Tick(float _){
  if(blocked) return;
  foreach(Job job in jobs.Values.ToArray()) try{
   MediumCircuitRecord? current=store.Find(job.Circuit);
   // Cancels if the circuit changed revision or is moving (speed over 0.0001), after 60000 ms, or
   // if the player left, switched slot or item, or lost reach. Any occupied cabin also cancels.
   if(current==null||current.Revision!=job.Revision
    ||!double.IsFinite(current.Speed)||Math.Abs(current.Speed)>.0001
    ||api.World.ElapsedMilliseconds-job.Started>60000
    ||!api.World.AllOnlinePlayers.Any(p=>p.PlayerUID==job.Player.PlayerUID)
    ||!ReferenceEquals(job.Player.InventoryManager.ActiveHotbarSlot,job.Slot)
    ||!ReferenceEquals(job.Slot.Itemstack?.Collectible,job.Item.Collectible)
    ||job.Slot.StackSize<1||!Access(job.Player,job.Click)
    ||current.Cabins.Any(Occupied)){
    Cancel(job,"Cabin insertion cancelled: station, item, occupancy or circuit state changed.");continue;}
   // Not ready yet, so the job stays queued and is retried on later ticks until the timeout.
   if(!travel!.PrepareDormantMediumFleet(current,job.Path)) continue;
   Complete(job,current);
  }catch(Exception e){
   api.Logger.Error("[GondolaCableCar] Medium cabin insertion failed; retained native fleet: {0}",e);
   // Unregisters the listener and stops the loop, leaving jobs and leases held.
   if(job.RequiresRecovery){blocked=true;if(listener!=0){api.Event.UnregisterGameTickListener(listener);listener=0;}
    job.Player.SendIngameError("medium-cabin","Cabin payment requires recovery after world reload. The fleet remains protected.");
    break;}
   Cancel(job,"The cabin could not be inserted. Check the server log before retrying.");}
 }
 void Complete(Job job,MediumCircuitRecord current){
  // Every cabin's redistributed destination must be buildable by the player, not just the new one.
  foreach(double offset in job.Layout.Offsets.Values){(Vec3d Position,float Yaw) pose=MediumCabinBinding.Pose(job.Path,current.Progress+offset);
   var target=new BlockPos((int)Math.Floor(pose.Position.X),(int)Math.Floor(pose.Position.Y),
    (int)Math.Floor(pose.Position.Z),job.Click.dimension);
   if(!api.World.Claims.TryAccess(job.Player,target,EnumBlockAccessFlags.BuildOrBreak))
    throw new InvalidOperationException("A redistributed cabin destination is outside build permissions.");}
  (Vec3d Position,float Yaw) pose2=MediumCabinBinding.Pose(job.Path,
   current.Progress+job.Layout.Offsets[job.NewId]);
  // Returns before anything is spawned, so the job is retried next tick.
  if(!NativeTransportFootprint.Ready(api.World.BlockAccessor,pose2.Position,pose2.Yaw,
   job.Click.dimension,false,job.Variant=="viking")) return;
  EntityProperties type=api.World.GetEntityType(GondolaConstants.CabinEntityCodeFor(job.Variant))??
   throw new InvalidOperationException("Medium cabin entity type is unavailable.");
  EntityGondolaCabin? cabin=null;bool created=false,withdrawn=false;
  ItemStack expected=job.Slot.Itemstack.Clone();
  if(!CabinBuildCodec.Same(expected.Attributes,job.Item.Attributes))
   throw new InvalidOperationException("Cabin materials changed before insertion.");
  try{
   cabin=api.World.ClassRegistry.CreateEntity(type) as EntityGondolaCabin??
    throw new InvalidOperationException("Unexpected medium cabin class.");
   if(!MediumCabinBinding.TryBind(cabin.WatchedAttributes,job.Circuit,job.NewId))
    throw new InvalidOperationException("New medium cabin ownership could not be assigned.");
   // Marks the spawned entity with the new id so it can be matched to the pending job.
   cabin.WatchedAttributes.SetString(CandidateAttribute,job.NewId);
   CabinBuildCodec.Copy(expected.Attributes,cabin.WatchedAttributes,job.Item.Collectible.Code.Path);
   cabin.Pos.SetPos(pose2.Position);cabin.Pos.Yaw=pose2.Yaw;cabin.Pos.Dimension=job.Click.dimension;
   api.World.SpawnEntity(cabin);
   if(cabin.EntityId<=0||!cabin.Alive||GondolaCabinModules.Inventory(cabin)==null||
    !GondolaCabinModules.TryApplyInitialLoadout(cabin,
     job.Item.Collectible.Attributes?["initialLoadout"].AsString("empty")??"empty",out string? loadoutError))
    throw new InvalidOperationException("New cabin modules could not be initialized.");
   MediumCircuitRecord after=MediumFleetInsertion.Prepare(current,job.Path,job.Layout,
    job.NewId,cabin.EntityId,job.Variant);
   var checkpoint=new MediumInsertionCheckpoint{WorldId=api.WorldManager.SaveGame.SavegameIdentifier,
    OperationId=Guid.NewGuid().ToString("N"),PlayerUid=job.Player.PlayerUID,Before=current,
    After=after,Creative=job.Player.WorldData.CurrentGameMode==EnumGameMode.Creative,
    TransportGeneration=travel!.ReserveInsertionGeneration(),
    NewCabin=VirtualCabinSnapshotCodec.CaptureEntity(cabin,"",
     api.World.ClassRegistry.GetEntityClassName(cabin.GetType()))};
   if(job.Player.WorldData.CurrentGameMode!=EnumGameMode.Creative){
    // Set before TakeOut so the finally block restores the slot even if withdrawal throws.
    withdrawn=true;
    if(job.Slot.TakeOut(1)?.StackSize!=1) throw new InvalidOperationException("Cabin item withdrawal failed.");}
   // If the callback fires, RequiresRecovery stays true. The finally blocks then neither roll back
   // nor cancel, and Tick's catch blocks the instance.
   persistence!.PayMediumInsertion(job.Player,checkpoint,store,()=>job.RequiresRecovery=true);
   travel.AcceptMediumInsertion(checkpoint);
   // The spawned entity only served to build the snapshot captured in the checkpoint, and it is
   // removed once the insertion is accepted.
   GondolaCabinModules.Inventory(cabin)?.Clear();cabin.Die(EnumDespawnReason.Removed);
   travel.RefreshMediumOwners(store.RuntimeRecord(job.Circuit),job.Path);
   created=true;job.RequiresRecovery=false;
  }finally{try{if(!created&&!job.RequiresRecovery){if(withdrawn)job.Slot.Itemstack=expected;
      if(cabin!=null&&cabin.EntityId>0){GondolaCabinModules.Inventory(cabin)?.Clear();cabin.Die(EnumDespawnReason.Removed);}}}
   finally{try{if(withdrawn)job.Slot.MarkDirty();}finally{if(!job.RequiresRecovery)Cancel(job);}}}
 }
 void Cancel(Job job,string? error=null){
  // The lease is disposed only when the job was still queued, so a second Cancel does not dispose
  // it again.
  if(jobs.Remove(job.Circuit))job.Lease.Dispose();
  if(jobs.Count==0&&listener!=0){api.Event.UnregisterGameTickListener(listener);listener=0;}
  if(error!=null)
   job.Player.SendIngameError("medium-cabin",error);}
 /// <summary>
 /// Cancels every pending job silently, releasing their leases and the listener.
 /// </summary>
 public void Dispose(){
  foreach(Job job in jobs.Values.ToArray())Cancel(job);
 }
}
