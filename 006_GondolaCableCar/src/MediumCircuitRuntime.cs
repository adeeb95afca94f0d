/*
 * Runs server-side motion for medium cable-car circuits. Store commits and power changes mark
 * circuits active, and a 50 ms tick listener is registered while any circuit stays active. Each
 * tick checks locks, path and roller wear, then advances motion through the store and places
 * unridden cabin entities on the path. State changes from all circuits go into one batch that is
 * broadcast to clients. Nothing starts until UseVirtualTravel attaches a session, and it can be
 * attached only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace GondolaCableCar;
internal sealed class MediumCircuitRuntime : IDisposable {
    private readonly ICoreServerAPI api;
    private readonly MediumCircuitStore store;
    private readonly MediumCircuitNetwork network;
    private readonly GondolaCableCarConfig config;
    private readonly MediumCircuitPathCache paths;
    private VirtualTransportServerSession? travel;
    private readonly HashSet<string> active=new(StringComparer.Ordinal),warned=new(StringComparer.Ordinal);
    private long listener,nextSend;
    private bool disposed;
    internal MediumCircuitRuntime(ICoreServerAPI api,MediumCircuitStore store,MediumCircuitNetwork network,GondolaCableCarConfig config){this.api=api;this.store=store;this.network=network;this.config=config;paths=new(config);store.Committed+=Changed;store.PowerChanged+=Wake;}
    internal void UseVirtualTravel(VirtualTransportServerSession session){if(travel!=null)throw new InvalidOperationException("Medium virtual transport already attached.");travel=session;Changed(store.Snapshot());}
    /// <summary>
    /// Drops active ids whose runtime record is gone, then re-syncs travel owners for every circuit
    /// in the snapshot. A circuit awaiting redistribution passes a null path instead of its cached
    /// loop.
    /// </summary>
    private void Changed(MediumCircuitWorldSave snapshot){foreach(var id in active.ToArray()) if(store.RuntimeRecord(id)==null){active.Remove(id);paths.Remove(id);travel?.ForgetMediumCircuit(id);}foreach(var circuit in snapshot.Circuits){var runtime=store.RuntimeRecord(circuit.CircuitId);if(runtime!=null&&runtime.Cabins.Count>0){SmallCircuitPath? path;string reason;paths.TryGet(runtime,out path,out reason);travel?.RefreshMediumOwners(runtime,runtime.NeedsRedistribution?null:path);}else travel?.ForgetMediumCircuit(circuit.CircuitId);Wake(circuit.CircuitId);}}
    /// <summary>
    /// Only circuits with cabins on a writable store are activated; a listener id of 0 means no
    /// listener is registered.
    /// </summary>
    private void Wake(string id){if(disposed||travel==null||!store.Writable)return;var circuit=store.RuntimeRecord(id);if(circuit==null||circuit.Cabins.Count==0)return;active.Add(id);if(listener==0)listener=api.Event.RegisterGameTickListener(Tick,50);}
    /// <summary>
    /// nextSend throttles full broadcasts to one every 250 ms, which is about one tick in five.
    /// </summary>
    private void Tick(float dt){if(travel==null)return;bool send=api.World.ElapsedMilliseconds>=nextSend;if(send)nextSend=api.World.ElapsedMilliseconds+250;var batch=new MediumCircuitMotionBatch();foreach(var id in active.ToArray()){var circuit=store.RuntimeRecord(id);if(circuit==null||circuit.Cabins.Count==0){active.Remove(id);continue;}try{
        if(VirtualTransportInteractionLocks.IsRouteLocked(api.World,false,id)){Pause(id,batch);continue;}
        SmallCircuitPath? path=null;string reason;
        bool playable=!circuit.NeedsRedistribution&&paths.TryGet(circuit,out path,out reason)&&!circuit.Structures.Any(s=>GondolaRollerWear.BrokenMask(s.RollerWear)!=0);
        // An unplayable circuit stays paused. Once its bindings settle without a path, its cabins
        // are handed to sleeping observation and the circuit leaves the tick set until it is woken
        // again.
        if(!playable){Pause(id,batch);if(travel.EnsureMediumBindings(circuit,null)){foreach(var cabin in circuit.Cabins)travel.ObserveSleepingCabin(cabin.EntityId);active.Remove(id);}continue;}
        if(!travel.EnsureMediumBindings(circuit,path)||!travel.PrepareMedium(circuit,path!,out var ridden)){Pause(id,batch);continue;}
        var dormant=new List<(MediumLoopCabinRecord Record,EntityGondolaCabin Entity)>();
        // Every cabin not being ridden must resolve to a live entity in the circuit's dimension
        // that is bound to this circuit. Otherwise the throw sends the circuit to the catch block,
        // which pauses it.
        foreach(var cabin in circuit.Cabins){if(ridden.Contains(cabin.EntityId))continue;var entity=api.World.GetEntityById(cabin.EntityId) as EntityGondolaCabin;if(entity==null||!entity.Alive||entity.Pos.Dimension!=circuit.Structures[0].Dimension||MediumCabinBinding.Resolve(entity.WatchedAttributes,entity.EntityId,circuit)==null)throw new InvalidOperationException("Loaded fleet member is not its authoritative native cabin.");dormant.Add((cabin,entity));}
        var paused=store.PauseMotion(id,false);
        double previous=circuit.Speed;
        store.AdvanceMotion(id,circuit.Revision,circuit.MotionSequence,dt,paths,config,out var motion);
        // Sway is computed from the speed before the advance, and the state captured afterwards
        // replaces the result of the advance.
        if(motion!=null){store.UpdateSway(id,previous,api.World.Calendar.TotalHours,api.World.Calendar.SpeedOfTime*api.World.Calendar.CalendarSpeedMul);var sway=MediumCircuitMotion.Capture(circuit,store.Generation);motion=sway;}
        foreach(var item in dormant){var pose=MediumCabinBinding.Pose(path!,circuit.Progress+item.Record.Offset);item.Entity.Pos.SetPos(pose.Position);item.Entity.Pos.Yaw=pose.Yaw;item.Entity.Pos.Motion.Set(0,0,0);item.Entity.PositionBeforeFalling?.Set(pose.Position);}
        foreach(var cabin in circuit.Cabins)travel.RefreshDormantWatch(cabin.EntityId);
        bool stopped=Math.Abs(circuit.Speed)<0.00001&&(circuit.Direction==0||MediumLoopPower.Total(circuit)<=0);
        // A state is queued on a send tick, on stopping, or when unpausing changed something, and
        // only if some state exists.
        if((send|stopped|paused!=null)&&(motion!=null||paused!=null))batch.States.Add(motion??paused!);
        if(stopped)active.Remove(id);
    }catch(Exception error){Pause(id,batch);if(warned.Add(id))api.Logger.Error("[GondolaCableCar] Medium fleet {0} remains paused; native cargo retained: {1}",id,error);}}
    network.BroadcastMotion(batch);
    if(active.Count==0&&listener!=0){api.Event.UnregisterGameTickListener(listener);listener=0;}
    }
    private void Pause(string id,MediumCircuitMotionBatch batch){var paused=store.PauseMotion(id,true);if(paused!=null)batch.States.Add(paused);}
    public void Dispose(){if(disposed)return;disposed=true;store.Committed-=Changed;store.PowerChanged-=Wake;if(listener!=0)api.Event.UnregisterGameTickListener(listener);listener=0;active.Clear();warned.Clear();paths.Clear();travel=null;}
}
