/*
 * Keeps the medium loop circuits in memory, together with an index from structure id to circuit id
 * and a set of in-memory removal reservations, all rebuilt from a serialized world save. Load
 * validates a save and installs it. Topology edits go through TryReplaceCore, which checks
 * revisions, reservations and motion sequence, keeps live power caches and cabins, validates,
 * writes the next generation, installs it and sends snapshots to Committed observers. Power, sway,
 * motion and wear samples change the live records in place and only set runtimeDirty; FlushRuntime
 * later writes them as a new generation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Util;
namespace GondolaCableCar;
/// <summary>
/// Find and FindStructure return clones that callers may edit and then commit, while RuntimeRecord
/// returns the live instance.
/// </summary>
internal sealed class MediumCircuitStore
{
 /// <summary>
 /// TryReplaceCore and FlushRuntime call this with each serialized generation before any live state
 /// changes, so a throwing write leaves the store as it was.
 /// </summary>
 private readonly Action<byte[]> write;
 /// <summary>
 /// Set when live records change without a write. A commit, FlushRuntime or a published adoption
 /// clears it, and PrepareAdoptionPublication refuses while it is set.
 /// </summary>
 private bool runtimeDirty;
 /// <summary>
 /// The dictionaries below index the same record objects held here, so in-place runtime edits show
 /// up in Snapshot and FlushRuntime.
 /// </summary>
 private MediumCircuitWorldSave state=new();
 private Dictionary<string,MediumCircuitRecord> circuits=new(StringComparer.Ordinal);
 private Dictionary<string,string> owners=new(StringComparer.Ordinal);
 /// <summary>
 /// Maps a circuit id to the removal operation that holds it. It is never serialized.
 /// </summary>
 private readonly Dictionary<string,string> removalReservations=new(StringComparer.Ordinal);
 /// <summary>
 /// Projects new records that carry only identity, kind, position, dimension and heading, so
 /// callers never see live power, wear or construction data.
 /// </summary>
 internal IEnumerable<MediumLoopStructureRecord> UtilityStations()=>circuits.Values.SelectMany(c=>c.Structures).Where(MediumCeilingUtilities.Supports).Select(s=>new MediumLoopStructureRecord{Id=s.Id,Kind=s.Kind,X=s.X,Y=s.Y,Z=s.Z,Dimension=s.Dimension,Heading=s.Heading});
 internal int? ControlDirection(string stationId)=>owners.TryGetValue(stationId,out var id)?circuits[id].Direction:null;
 /// <summary>
 /// Resistance starts at the idle value and switches to the circuit's resistance only once the
 /// position is a real control position of the station. When connected but not fully loaded, it
 /// returns false with that resistance and no sample. The cache for each position is created lazily
 /// and sampled on the "bottom" port. Resistance is read again after the sample because the sample
 /// feeds the circuit total.
 /// </summary>
 internal bool SampleControlPower(string stationId,Vintagestory.API.MathTools.BlockPos position,GondolaCableCarConfig config,bool connected,bool fullyLoaded,long network,float speed,long now,out float resistance){resistance=config.IdleStationResistance;if(!Writable||!owners.TryGetValue(stationId,out var ownerId)||removalReservations.ContainsKey(ownerId))return false;var owner=circuits[ownerId];var station=owner.Structures.Single(s=>s.Id==stationId);if(!MediumCeilingUtilities.Supports(station)||!MediumCeilingUtilities.ControlPositions(station).Contains(position))return false;resistance=MediumLoopPower.Resistance(config,owner);if(connected&&!fullyLoaded)return false;var key=SmallCeilingAddons.PowerKey(position);if(!station.ControlPower.TryGetValue(key,out var cache))station.ControlPower[key]=cache=new();bool fresh=MediumLoopPower.Sample(cache,"bottom",config,owner,connected,fullyLoaded,network,speed,now);resistance=MediumLoopPower.Resistance(config,owner);runtimeDirty|=fresh;if(fresh)PowerChanged?.Invoke(ownerId);return fresh;}
 /// <summary>
 /// Marks the store dirty and raises PowerChanged only when a cache entry for that position
 /// actually existed.
 /// </summary>
 internal void RemoveControlPower(string stationId,Vintagestory.API.MathTools.BlockPos position){if(!Writable||!owners.TryGetValue(stationId,out var ownerId))return;var station=circuits[ownerId].Structures.Single(s=>s.Id==stationId);if(!MediumCeilingUtilities.Supports(station)||!MediumCeilingUtilities.ControlPositions(station).Contains(position))return;var key=SmallCeilingAddons.PowerKey(position);if(!station.ControlPower.Remove(key))return;runtimeDirty=true;PowerChanged?.Invoke(ownerId);}
 /// <summary>
 /// Splits the cable-connected group that contains structureId into its own circuit, but only when
 /// that group is part of the circuit and carries no cabins. A true result means no error, not that
 /// a split happened.
 /// </summary>
 internal bool TrySeparateEmptyComponent(string structureId,out string reason)
 {reason=string.Empty;var owner=FindStructure(structureId);if(owner==null)return false;
  // The graph is undirected. Ids outside this circuit are ignored, so a station attachment that
  // points to another circuit adds no edge.
  var links=owner.Structures.ToDictionary(s=>s.Id,_=>new HashSet<string>(),StringComparer.Ordinal);void Add(string a,string b){if(links.ContainsKey(a)&&links.ContainsKey(b)){links[a].Add(b);links[b].Add(a);}}
  foreach(var cable in owner.Cables)Add(cable.StructureA,cable.StructureB);foreach(var station in owner.Structures)if(!string.IsNullOrEmpty(station.StationId))Add(station.Id,station.StationId);
  // Breadth-first search over the links; HashSet.Add returning false stops revisits.
  var connected=new HashSet<string>{structureId};var queue=new Queue<string>();queue.Enqueue(structureId);while(queue.TryDequeue(out var current))foreach(var next in links[current])if(connected.Add(next))queue.Enqueue(next);
  // If every structure is reachable, for example all three of three, there is nothing to split
  // off.
  if(connected.Count==owner.Structures.Count)return true;
  var sections=MediumCircuitSectionGeometry.Sections(owner);
  // A cabin whose segment is unknown, or whose segment starts inside the group, keeps the circuit
  // whole.
  foreach(var cabin in owner.Cabins)if(!sections.TryGetValue(cabin.SegmentId,out var segment)||connected.Contains(segment.A.StructureId))return true;
  // Both ends of a cable always lie in the same connected group, so testing StructureA alone
  // selects this group's cables.
  var separated=new MediumCircuitRecord{CircuitId="medium-loop-"+Guid.NewGuid().ToString("N"),OwnerUid=owner.OwnerUid,Structures=owner.Structures.Where(s=>connected.Contains(s.Id)).ToList(),Cables=owner.Cables.Where(c=>connected.Contains(c.StructureA)).ToList()};
  // owner is a clone, so these edits touch no live state. The post-increment gives the old
  // revision as expected and the new one to owner: 5 becomes expected 5 with owner at 6, which is
  // the e+1 rule TryReplaceCore enforces.
  owner.Structures.RemoveAll(s=>connected.Contains(s.Id));owner.Cables.RemoveAll(c=>connected.Contains(c.StructureA));long revision=owner.Revision++;
  return TryReplace(new Dictionary<string,long>{[owner.CircuitId]=revision},new[]{owner,separated},out reason);}
 internal bool Writable{get;private set;}
 internal long Generation=>state.SaveGeneration;
 internal event Action<MediumCircuitWorldSave>? Committed;
 internal event Action<string>? PowerChanged;
 /// <summary>
 /// The serializer round-trip gives a deep copy, so observers cannot mutate live state.
 /// </summary>
 internal MediumCircuitWorldSave Snapshot()=>SerializerUtil.Deserialize<MediumCircuitWorldSave>(SerializerUtil.Serialize(state));
 /// <summary>
 /// Needs at least one committed generation. It flushes first, so the payload includes pending
 /// runtime changes and the generation just written.
 /// </summary>
 internal NativeTransportOwnerSave CaptureTransportOwnerSave(){if(!Writable||Generation<=0)throw new InvalidOperationException("No committed medium loop owner snapshot exists.");FlushRuntime();return new NativeTransportOwnerSave("gondolacablecar-medium-circuits-v1",SerializerUtil.Serialize(state));}
 /// <summary>
 /// After this, commits, flushes and runtime samples refuse, and any prepared publication closure
 /// throws.
 /// </summary>
 internal void SuspendAdoptionWrites(){Writable=false;}
 /// <summary>
 /// Requires the live state to be byte-identical to before, nothing pending, and the target not
 /// reserved. The next saves and both indexes are built up front. The returned closure checks that
 /// state is still the same instance and then swaps everything in without writing or notifying. It
 /// runs at most once.
 /// </summary>
 internal Action PrepareAdoptionPublication(RouteWorldSave shuttle,MediumCircuitWorldSave before,string nodeId,string target,out RouteWorldSave nextShuttle,out MediumCircuitWorldSave nextLoops)
 {if(!Writable||runtimeDirty||removalReservations.ContainsKey(target)||!SerializerUtil.Serialize(state).AsSpan().SequenceEqual(SerializerUtil.Serialize(before).AsSpan()))throw new InvalidOperationException("The live Medium adoption owner changed or is reserved.");var prepared=MediumSingleSupportAdoption.Prepare(shuttle,before,nodeId,target);var installed=SerializerUtil.Deserialize<MediumCircuitWorldSave>(SerializerUtil.Serialize(prepared.Item2));var preparedCircuits=installed.Circuits.ToDictionary(c=>c.CircuitId,StringComparer.Ordinal);var preparedOwners=new Dictionary<string,string>(StringComparer.Ordinal);foreach(var circuit in installed.Circuits)foreach(var structure in circuit.Structures)preparedOwners.Add(structure.Id,circuit.CircuitId);nextShuttle=prepared.Item1;nextLoops=prepared.Item2;var original=state;bool published=false;return()=>{if(published)return;if(!Writable||!ReferenceEquals(state,original)||runtimeDirty||removalReservations.ContainsKey(target))throw new InvalidOperationException("Medium owner changed before confirmed adoption publication.");state=installed;circuits=preparedCircuits;owners=preparedOwners;runtimeDirty=false;published=true;};}
 /// <summary>
 /// Each observer gets its own snapshot. Exceptions are swallowed so one observer cannot stop the
 /// others.
 /// </summary>
 internal void NotifyAdoptionPublished(){if(Committed==null)return;foreach(Action<MediumCircuitWorldSave> observer in Committed.GetInvocationList()){try{observer(Snapshot());}catch{}}}
 /// <summary>
 /// Calling it again with the same operation does nothing more; a different operation throws.
 /// </summary>
 internal void ReserveRemoval(string circuit,string operation)
 {if(removalReservations.TryGetValue(circuit,out var existing)&&existing!=operation)throw new InvalidOperationException("Another removal owns this Medium circuit.");removalReservations[circuit]=operation;}
 /// <summary>
 /// Releases only when the same operation holds the reservation, so a stale release cannot drop
 /// another operation's claim.
 /// </summary>
 internal void ReleaseRemoval(string circuit,string operation){if(removalReservations.GetValueOrDefault(circuit)==operation)removalReservations.Remove(circuit);}
 /// <summary>
 /// Replays the checkpoint's plan against current and requires the serialized result to match
 /// replacement byte for byte. A replacement with no structures deletes the circuit.
 /// </summary>
 internal bool TryCommitRemoval(MediumRemovalCheckpoint operation,MediumCircuitRecord current,MediumCircuitRecord replacement,out string reason)
 {if(removalReservations.GetValueOrDefault(current.CircuitId)!=operation.OperationId){reason="Medium removal reservation is missing.";return false;}
  // Any exception from Encode or Plan becomes the reason instead of escaping.
  try{operation.Encode();if(operation.Source.CircuitId!=current.CircuitId||!SerializerUtil.Serialize(operation.Plan().AfterConfirmedReturns(current)).AsSpan().SequenceEqual(SerializerUtil.Serialize(replacement)))
  {reason="Medium removal differs from its confirmed intent.";return false;}}catch(Exception ex){reason=ex.Message;return false;}
  // Passing the operation id lets TryReplaceCore accept the circuit this operation has reserved.
  return TryReplaceCore(new Dictionary<string,long>{[current.CircuitId]=current.Revision},replacement.Structures.Count==0?Array.Empty<MediumCircuitRecord>():new[]{replacement},out reason,confirmedReturn:null,removalOperation:operation.OperationId);}
 internal MediumCircuitStore(Action<byte[]> write){this.write=write;}
 /// <summary>
 /// Null data installs an empty save. A store that is already loaded refuses, so live state is
 /// never replaced this way.
 /// </summary>
 internal bool Load(byte[]? data,out string reason)
 { if(Writable){reason="Medium circuit store is already loaded.";return false;}
   try{var save=data==null?new():SerializerUtil.Deserialize<MediumCircuitWorldSave>(data);if(!Validate(save,out reason))return false;Install(save);Writable=true;return true;}
   catch(Exception ex){reason="Medium circuit save could not be read: "+ex.Message;return false;}}
 internal MediumCircuitRecord? Find(string id){return circuits.TryGetValue(id,out var c)?Clone(c):null;}
 internal MediumCircuitRecord? FindStructure(string id){return owners.TryGetValue(id,out var c)?Find(c):null;}
 /// <summary>
 /// Only Station-kind structures on a valid port are sampled. True means a fresh sample, which
 /// marks the store dirty and raises PowerChanged.
 /// </summary>
 internal bool SamplePower(string structureId,string port,GondolaCableCarConfig config,bool connected,bool fullyLoaded,long network,float speed,long now,out float resistance)
 {resistance=config.IdleStationResistance;if(!Writable||!MediumLoopMechanicalPorts.ValidPort(port)||!owners.TryGetValue(structureId,out var owner))return false;
  var circuit=circuits[owner];var structure=circuit.Structures.First(s=>s.Id==structureId);if(structure.Kind!=MediumLoopStructureKind.Station)return false;
  var fresh=MediumLoopPower.Sample(structure.Power,port,config,circuit,connected,fullyLoaded,network,speed,now);resistance=MediumLoopPower.Resistance(config,circuit);runtimeDirty|=fresh;
  if(fresh)PowerChanged?.Invoke(owner);return fresh;
 }
 /// <summary>
 /// Live state takes the new generation only after write returns. checked throws on overflow
 /// instead of wrapping.
 /// </summary>
 internal void FlushRuntime(){if(!Writable||!runtimeDirty)return;var next=Snapshot();next.SaveGeneration=checked(state.SaveGeneration+1);write(SerializerUtil.Serialize(next));state.SaveGeneration=next.SaveGeneration;runtimeDirty=false;}
 /// <summary>
 /// With no confirmed return and no removal operation, any reservation on an expected circuit
 /// blocks the edit.
 /// </summary>
 internal bool TryReplace(IReadOnlyDictionary<string,long> expected,IReadOnlyList<MediumCircuitRecord> replacements,out string reason)
  => TryReplaceCore(expected,replacements,out reason,confirmedReturn:null);
 /// <summary>
 /// Reconciliation yields a replacement that already carries the next revision, hence Revision-1 as
 /// expected. Single throws unless exactly one cabin disappeared. That cabin's entity id is passed
 /// so the cabin guard lets it go. Failure throws instead of returning false.
 /// </summary>
 internal void ApplyConfirmedReturn(VirtualTransportCheckpoint receipt)
 {if(!Writable)throw new InvalidOperationException("Medium owner store is unavailable for return cleanup.");var replacement=VirtualTransportReturnReconciliation.PrepareMedium(receipt,circuits.Values);if(replacement==null)return;var removed=circuits[replacement.CircuitId].Cabins.Single(c=>replacement.Cabins.All(kept=>kept.CabinId!=c.CabinId));if(!TryReplaceCore(new Dictionary<string,long>{[replacement.CircuitId]=replacement.Revision-1},new[]{replacement},out var reason,removed.EntityId))throw new InvalidOperationException(reason);}
 private bool TryReplaceCore(IReadOnlyDictionary<string,long> expected,IReadOnlyList<MediumCircuitRecord> replacements,out string reason,long? confirmedReturn,string? removalOperation=null)
 {reason="Medium circuit revision changed or store is unavailable.";
  // Confirmed returns skip this check. Otherwise a reserved circuit passes only for the operation
  // that holds it.
  if(confirmedReturn==null&&expected.Keys.Any(id=>removalReservations.TryGetValue(id,out var op)&&op!=removalOperation)){reason="Medium circuit is reserved for dismantling.";return false;}
  // Every expected circuit must exist at exactly the given revision.
  if(!Writable||expected.Any(p=>!circuits.TryGetValue(p.Key,out var c)||c.Revision!=p.Value))return false;
  // A replaced circuit must carry expected+1 and a new one 0. For expected {A:4}, A needs revision
  // 5 and a new B needs 0. A new id may not collide with an untouched live circuit.
  if(replacements.Any(r=>r==null||string.IsNullOrWhiteSpace(r.CircuitId)||(circuits.ContainsKey(r.CircuitId)&&!expected.ContainsKey(r.CircuitId))||r.Revision!=(expected.TryGetValue(r.CircuitId,out var e)?e+1:0)))return false;
  // A motion tick or pause since preparation changes MotionSequence and rejects the edit.
  if(replacements.Any(r=>circuits.TryGetValue(r.CircuitId,out var current)&&r.MotionSequence!=current.MotionSequence)){reason="Medium fleet moved after this operation was prepared.";return false;}
  // Untouched circuits come from live state, including their runtime edits, so the dirty flag can
  // be cleared after the write.
  try{var next=new MediumCircuitWorldSave{SaveGeneration=checked(state.SaveGeneration+1),Circuits=state.Circuits.Where(c=>!expected.ContainsKey(c.CircuitId)).Concat(replacements).Select(Clone).ToList()};
    // Discard caller-copied runtime fields for existing structures.
    var existingPower=state.Circuits.SelectMany(c=>c.Structures).ToDictionary(s=>s.Id,StringComparer.Ordinal);
    // Power caches of structures that survive are always taken from live state as deep copies.
    foreach(var structure in next.Circuits.SelectMany(c=>c.Structures))if(existingPower.TryGetValue(structure.Id,out var live)){structure.Power=live.Power.DeepClone();structure.ControlPower=live.ControlPower.ToDictionary(p=>p.Key,p=>p.Value.DeepClone(),StringComparer.Ordinal);}
    // A duplicate cabin id makes ToDictionary throw, which the catch below turns into a failure
    // reason.
    var cabins=next.Circuits.SelectMany(c=>c.Cabins).ToDictionary(c=>c.CabinId,StringComparer.Ordinal);
    // Every cabin of a replaced circuit must reappear with the same entity and variant in some
    // circuit. The only exception is the confirmed-return entity when its cabin is gone.
    foreach(var cabin in state.Circuits.Where(c=>expected.ContainsKey(c.CircuitId)).SelectMany(c=>c.Cabins).Where(c=>c.EntityId!=confirmedReturn||cabins.ContainsKey(c.CabinId))){if(!cabins.TryGetValue(cabin.CabinId,out var j)||j.EntityId!=cabin.EntityId||j.Variant!=cabin.Variant){reason="A topology edit cannot remove or replace an existing cabin.";return false;}}
    // The order is validate, write, install; a failing write leaves the installed state untouched.
    if(!Validate(next,out reason))return false;var data=SerializerUtil.Serialize(next);write(data);Install(next);runtimeDirty=false;
    if(Committed!=null)foreach(Action<MediumCircuitWorldSave> observer in Committed.GetInvocationList()){try{observer(Snapshot());}catch{}}
    return true;}catch(Exception ex){reason="Medium circuit commit failed: "+ex.Message;return false;}}
 private static MediumCircuitRecord Clone(MediumCircuitRecord source)=>SerializerUtil.Deserialize<MediumCircuitRecord>(SerializerUtil.Serialize(source));
 /// <summary>
 /// All maps are built before any field is assigned, so a duplicate structure id throws without a
 /// half-installed state.
 /// </summary>
 private void Install(MediumCircuitWorldSave next){var map=next.Circuits.ToDictionary(c=>c.CircuitId,StringComparer.Ordinal);var ownersNext=new Dictionary<string,string>(StringComparer.Ordinal);foreach(var c in next.Circuits)foreach(var s in c.Structures)ownersNext.Add(s.Id,c.CircuitId);state=next;circuits=map;owners=ownersNext;}
 /// <summary>
 /// Circuit ids, structure ids, cabin ids and positive entity ids must be unique across the whole
 /// save; an entity id of 0 may repeat.
 /// </summary>
 internal static bool Validate(MediumCircuitWorldSave save,out string reason)
 {reason="Invalid or unsupported medium circuit save.";if(save==null||save.Schema!=1||save.SaveGeneration<0||save.Circuits==null)return false;
  var ids=new HashSet<string>(StringComparer.Ordinal);var structures=new HashSet<string>(StringComparer.Ordinal);var cabinIds=new HashSet<string>(StringComparer.Ordinal);var entities=new HashSet<long>();
  foreach(var c in save.Circuits){
   // Revision must stay below long.MaxValue so a later +1 cannot overflow. Direction values lie in
   // -1..1.
   if(c==null||string.IsNullOrWhiteSpace(c.CircuitId)||!ids.Add(c.CircuitId)||c.Revision<0||c.Revision==long.MaxValue||c.Direction is<-1 or>1||c.LastNonNeutralDirection is<-1 or>1||c.NextAdditionSequence<0||c.MotionSequence<0||!double.IsFinite(c.Progress)||!double.IsFinite(c.Speed)||!double.IsFinite(c.SwayAngle)||!double.IsFinite(c.SwayVelocity)||!double.IsFinite(c.SwayAtHours)||c.Structures==null||c.Cables==null||c.Cabins==null)return false;
   var stationSets=new Dictionary<string,MediumLoopStructureRecord>(StringComparer.Ordinal);
   // A structure can hold at most four control power caches, and none may be null.
   foreach(var s in c.Structures){if(s==null||string.IsNullOrWhiteSpace(s.Id)||!structures.Add(s.Id)||!Enum.IsDefined(s.Kind)||s.StationSide is<-1 or>1||!MediumLoopGeometry.ValidHeading(s)||s.Power==null||s.ControlPower==null||s.ControlPower.Count>4||s.ControlPower.Values.Any(p=>p==null))return false;
     if(s.AdoptedNode!=null&&!MediumSingleSupportAdoption.Valid(s))return false;stationSets.Add(s.Id,s);}
   var cableIds=new HashSet<string>(StringComparer.Ordinal);
   // stationSets holds only this circuit's structures, so a cable must join two distinct
   // structures of the same circuit and dimension, on ports valid for their kinds. Built-in cables
   // need zero sag and no paid spools.
   foreach(var cable in c.Cables){if(cable==null||string.IsNullOrWhiteSpace(cable.Id)||!cableIds.Add(cable.Id)||string.IsNullOrWhiteSpace(cable.StructureA)||string.IsNullOrWhiteSpace(cable.StructureB)||!stationSets.TryGetValue(cable.StructureA,out var from)||!stationSets.TryGetValue(cable.StructureB,out var to)||from.Id==to.Id||from.Dimension!=to.Dimension||!MediumLoopGeometry.Ports(from.Kind).Contains(cable.PortA,StringComparer.Ordinal)||!MediumLoopGeometry.Ports(to.Kind).Contains(cable.PortB,StringComparer.Ordinal)||cable.GeometryRevision is<0 or>1||!double.IsFinite(cable.Sag)||cable.Sag<0||cable.PaidSpools<0||cable.BuiltIn&&(cable.PaidSpools!=0||cable.Sag!=0))return false;}
   foreach(var cabin in c.Cabins){if(cabin==null||string.IsNullOrWhiteSpace(cabin.CabinId)||!cabinIds.Add(cabin.CabinId)||cabin.EntityId<0||cabin.EntityId>0&&!entities.Add(cabin.EntityId)||!double.IsFinite(cabin.Offset)||!double.IsFinite(cabin.SegmentDistance)||cabin.StoppedYaw is float yaw&&!float.IsFinite(yaw)||cabin.AdditionSequence<0)return false;}
  }reason=string.Empty;return true;}
 /// <summary>
 /// The live record is returned, so callers' edits skip revision checks.
 /// </summary>
 internal MediumCircuitRecord? RuntimeRecord(string id)=>circuits.TryGetValue(id,out var c)?c:null;
 internal void UpdateSway(string id,double previousSpeed,double hours,double clockRate){if(Writable&&circuits.TryGetValue(id,out var c))runtimeDirty|=MediumCabinSway.Update(c,previousSpeed,hours,clockRate);}
 /// <summary>
 /// Returns null when nothing changes. Bumping MotionSequence invalidates prepared topology edits.
 /// </summary>
 internal MediumCircuitMotion? PauseMotion(string id,bool paused){if(!Writable||!circuits.TryGetValue(id,out var c)||c.MotionPaused==paused||c.MotionSequence==long.MaxValue)return null;c.MotionPaused=paused;c.MotionSequence++;runtimeDirty=true;return MediumCircuitMotion.Capture(c,Generation);}
 /// <summary>
 /// Caller must pass the live revision and sequence. No cabins, a pause, pending redistribution or
 /// a missing path make it a no-op.
 /// </summary>
 internal bool AdvanceMotion(string id,long revision,long sequence,double seconds,MediumCircuitPathCache paths,GondolaCableCarConfig config,out MediumCircuitMotion? motion)
 {motion=null;if(!Writable||!double.IsFinite(seconds)||seconds<=0||!circuits.TryGetValue(id,out var c)||c.Revision!=revision||c.MotionSequence!=sequence)return false;if(sequence==long.MaxValue||c.Cabins.Count==0||c.NeedsRedistribution||c.MotionPaused||!paths.TryGet(c,out var path,out _))return false;
  // Only a real change in progress or speed bumps the sequence and returns a motion capture.
  double p0=c.Progress,s0=c.Speed;MediumCircuitSimulation.Tick(c,path,MediumLoopPower.Total(c),seconds,config);if(c.Progress==p0&&c.Speed==s0)return false;c.MotionSequence++;runtimeDirty=true;motion=MediumCircuitMotion.Capture(c,Generation);return true;}
 internal string? OwningCircuitId(string structureId)=>owners.TryGetValue(structureId,out var id)?id:null;
 internal string? AdoptedOwner(string structureId){
  if(!owners.TryGetValue(structureId,out var owner)||!circuits[owner].Structures.Any(s=>s.Id==structureId&&s.AdoptedNode!=null))return null;
  return owner;}
 /// <summary>
 /// Returns a copy of the wear state, or null when the structure is not adopted.
 /// </summary>
 internal RollerWearState? AdoptedWear(string structureId)=>AdoptedOwner(structureId) is { } ownerId
  ?circuits[ownerId].Structures.Single(s=>s.Id==structureId).RollerWear?.DeepClone():null;
 internal bool SampleWear(string structureId,RollerWearState wear)
 {if(!Writable||!owners.TryGetValue(structureId,out var ownerId)||removalReservations.ContainsKey(ownerId))return false;
  var station=circuits[ownerId].Structures.Single(s=>s.Id==structureId);var expected=RollerWearLayout.MediumLoop(station);
  // Wear must have exactly as many parts as the layout, every expected code present, and every
  // value finite.
  if(wear.LastDecayUpdate is double last&&(!double.IsFinite(last)||last<0)||wear.Parts.Count!=expected.Length||expected.Any(s=>!wear.Parts.TryGetValue(s.Code,out var p)||!float.IsFinite(p.Durability)||!float.IsFinite(p.RepairedDurability)||!float.IsFinite(p.ProtectionModifier)||!float.IsFinite(p.DecayModifier)))return false;
  // PowerChanged is raised only when the broken-part mask changes. A wear change alone just marks
  // the store dirty.
  bool changed=GondolaRollerWear.BrokenMask(station.RollerWear)!=GondolaRollerWear.BrokenMask(wear);station.RollerWear=wear.DeepClone();runtimeDirty=true;if(changed)PowerChanged?.Invoke(ownerId);return true;}
 /// <summary>
 /// Registering a site again with the same completion operation and geometry returns its existing
 /// circuit, so repeated calls do not add duplicates.
 /// </summary>
 internal bool TryRegisterConstruction(ConstructionSiteState site,RollerWearState wear,out string circuitId,out string reason)
 {circuitId=string.Empty;reason="Construction is not ready for medium loop registration.";if(!Writable||!MediumLoopConstructionProfiles.TryKind(site.ProfileCode,out var kind)||!CompletedConstructionData.Valid(site)||site.Refund!=null||site.Phase<ConstructionCompletionPhase.Completed||string.IsNullOrWhiteSpace(site.CompletionOperationId))return false;
  var structure=MediumLoopSiteGeometry.Record(site);var existing=FindStructure(site.SiteId);
  if(existing!=null){var current=existing.Structures.Single(s=>s.Id==site.SiteId);if(current.Construction?.CompletionOperationId!=site.CompletionOperationId||current.Kind!=structure.Kind||current.X!=structure.X||current.Y!=structure.Y||current.Z!=structure.Z||current.Dimension!=structure.Dimension||current.Heading!=structure.Heading)return false;circuitId=existing.CircuitId;reason=string.Empty;return true;}
  var station=string.IsNullOrEmpty(site.StationId)?null:FindStructure(site.StationId);
  if(!string.IsNullOrEmpty(site.StationId)&&station==null){reason="Attached station is not finished yet.";return false;}
  var expected=new Dictionary<string,long>(StringComparer.Ordinal);
  // With a station, the circuit is a clone of the station's circuit, and the revision bump sets
  // expected+1. Without one, a new circuit id is derived from the site id.
  var circuit=station??new MediumCircuitRecord{CircuitId="medium-loop-"+site.SiteId,OwnerUid=site.OwnerUid};
  if(station!=null){expected.Add(station.CircuitId,station.Revision);circuit.Revision++;}
  // The attachment must match the station, and no other structure may already use that station
  // side.
  if(!string.IsNullOrEmpty(site.StationId)&&(!MediumLoopAttachments.Matches(circuit.Structures.Single(s=>s.Id==site.StationId),structure)||circuit.Structures.Any(s=>s.StationId==site.StationId&&s.StationSide==site.StationSide))){
   reason="Station attachment does not match a free station side.";return false;}
  // The site is deep-cloned so later edits to it cannot alter the stored record.
  structure.Construction=ProtoBuf.Serializer.DeepClone(site);structure.RollerWear=wear?.DeepClone();circuit.Structures.Add(structure);
  // Adds two built-in cables from the station's side ports. StationSide 1 gives "left-front" and
  // "right-front"; 0 or -1 gives "left-rear" and "right-rear".
  if(!string.IsNullOrEmpty(structure.StationId))
   foreach(var port in new[]{"left","right"})circuit.Cables.Add(new MediumLoopCableRecord{Id="builtin-"+structure.Id+"-"+port,StructureA=structure.StationId!,PortA=port+(structure.StationSide>0?"-front":"-rear"),StructureB=structure.Id,PortB=port,BuiltIn=true,ClearanceValid=true});
  if(!TryReplace(expected,new[]{circuit},out reason))return false;circuitId=circuit.CircuitId;return true;}
}
