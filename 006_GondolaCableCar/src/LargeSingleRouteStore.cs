/*
 * Holds the committed Large single-route records in memory, along with a node-to-route index and a
 * cabin-to-route index, and saves them through the byte sink passed to the constructor. Each
 * structural change copies the route dictionary into a pending one and wraps it in an envelope
 * numbered with the next generation. The envelope is validated and then handed to Publish, which
 * persists the bytes before swapping in the new maps and raising events. Cabin motion instead
 * edits the stored records in place and sets a dirty flag, which FlushRuntime or CaptureOwnerSave
 * writes out later. A removal reservation on a route id blocks the other mutators for that route.
 */
using ProtoBuf;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
namespace GondolaCableCar;

internal sealed class LargeSingleRouteStore
{
    /// <summary>
    /// Owner key that CaptureOwnerSave attaches to the serialized world save.
    /// </summary>
    internal const string SaveKey = "gondolacablecar:large-single-routes";
    private readonly Action<byte[]> persist;
    /// <summary>
    /// committing is true while persist and the event handlers run, so any mutator called from them
    /// returns false or throws; runtimeDirty marks in-place motion edits that have not been
    /// persisted yet.
    /// </summary>
    private bool committing; private bool runtimeDirty;
    /// <summary>
    /// Rises by exactly one on each successful publication or flush; once it reaches long.MaxValue,
    /// every write path refuses.
    /// </summary>
    internal long Generation { get; private set; }
    /// <summary>
    /// Committed fires after every Publish, while PlanningChanged fires only when the publication
    /// altered geometry; FlushRuntime raises neither.
    /// </summary>
    internal event Action Committed; internal event Action PlanningChanged;
    internal int Count => routes.Count;
    private Dictionary<string,LargeSingleRouteRecord> routes = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each node id to the id of the route that contains it; it is rebuilt from scratch on
    /// every publication.
    /// </summary>
    private Dictionary<string,string> nodes = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds only routes whose cabin exists, keyed by CabinIdentity.
    /// </summary>
    private Dictionary<Guid,string> cabins = new();
    /// <summary>
    /// Keyed by source route id; each value is a deep clone of the reserving group.
    /// </summary>
    private readonly Dictionary<string, LargeSingleRemovalGroup> removalGroups = new(StringComparer.Ordinal);
    /// <summary>
    /// A null save starts an empty store at generation 0; an invalid save throws instead of
    /// starting empty, and duplicate route, node or cabin keys make the ToDictionary calls throw.
    /// </summary>
    internal LargeSingleRouteStore(byte[] saved, Action<byte[]> persist)
    {
        this.persist = persist ?? throw new ArgumentNullException(nameof(persist));
        if (saved == null) return;
        using var m = new MemoryStream(saved, false);
        LargeSingleWorldSave file=Serializer.Deserialize<LargeSingleWorldSave>(m);
        if (!file.Valid())throw new InvalidDataException("Invalid Large Single save; original data must be preserved.");
        routes = file.Routes.ToDictionary(r => r.Id, StringComparer.Ordinal);
        nodes = Index(routes.Values);
        cabins = CabinIndex(routes.Values);
        Generation = file.Generation;
    }
    /// <summary>
    /// Returns Copy() of the stored record; RuntimeRecord is the accessor that returns the stored
    /// instance itself.
    /// </summary>
    internal LargeSingleRouteRecord Find(string id)
        => routes.TryGetValue(id, out var r) ? r.Copy() : null;
    internal LargeSingleRouteRecord FindNode(string id)
        => nodes.TryGetValue(id, out var route) ? Find(route) : null;
    internal LargeSingleRouteRecord FindCabin(Guid identity)
        => cabins.TryGetValue(identity, out var route) ? Find(route) : null;
    internal LargeSingleRouteRecord[] Snapshot() => routes.Values.Select(r=>r.Copy()).ToArray();
    /// <summary>
    /// Keeps only Id and Revision from each record, passes every node through
    /// LargeSinglePlanning.Hint, and deep-clones the cables.
    /// </summary>
    internal List<LargeSingleRouteRecord> PlanningSnapshot()
        => routes.Values.Select(r=>new LargeSingleRouteRecord{
            Id=r.Id,Revision=r.Revision,
            Nodes=r.Nodes.Select(LargeSinglePlanning.Hint).ToList(),
            Cables=r.Cables.Select(c=>c.DeepClone()).ToList() }).ToList();

    internal NativeTransportOwnerSave CaptureOwnerSave()
    {
        // Flushing first puts pending motion into the save, and the envelope then carries the
        // Generation that the flush has just persisted.
        FlushRuntime();
        return new NativeTransportOwnerSave(SaveKey, SerializerUtil.Serialize(
            new LargeSingleWorldSave { System="large-single", Generation=Generation,
                Routes=new List<LargeSingleRouteRecord>(Snapshot()) }));
    }

    internal bool TryCommit(LargeSingleRouteRecord candidate, long expectedRevision)
    {
        // A new route uses expectedRevision -1 and candidate revision 0; an update with stored
        // revision 4 needs expectedRevision 4 and candidate revision 5.
        if (committing || Reserved(candidate.Id) || Generation == long.MaxValue || expectedRevision < -1 || expectedRevision == long.MaxValue || !LargeSingleTopology.ValidRecord(candidate)) return false;
        if (candidate.Revision != expectedRevision + 1) return false;
        long exists = routes.TryGetValue(candidate.Id, out var existing) ? existing.Revision : -1;
        if (exists != expectedRevision) return false;
        // A MotionSequence mismatch means motion has advanced since the candidate was built, so
        // committing it would overwrite that motion.
        if (routes.TryGetValue(candidate.Id, out var current) && current.MotionSequence != candidate.MotionSequence) return false;
        // The edit goes into a copy, so any rejection below leaves the live maps untouched.
        var pending = new Dictionary<string,LargeSingleRouteRecord>(routes,StringComparer.Ordinal); pending[candidate.Id]=candidate.Copy();
        var save = Envelope(pending);
        if (!save.Valid()) return false;
        // A brand-new route always counts as a geometry change; an existing route counts only when
        // SameGeometry reports a difference.
        bool geometryChanged = !routes.TryGetValue(candidate.Id, out var old)
            || !new LargeSinglePlanningMessage { Routes=new(){old} }.SameGeometry(
                new LargeSinglePlanningMessage { Routes=new(){candidate} });
        Publish(pending, save, geometryChanged);
        return true;
    }

    /// <summary>
    /// Merges the one or two routes in plan.Expected into plan.Route and adds exactly one new
    /// cable.
    /// </summary>
    internal bool TryJoinCable(LargeSingleCablePlan plan, GondolaCableCarConfig config)
    {
        // Each expected route must be unreserved, stored at its expected revision, and either
        // carry a cabin or have entity id 0; the route being committed must be one of them and
        // must advance by exactly one revision.
        if (committing || Generation == long.MaxValue || plan.Expected.Count < 1 || plan.Expected.Count > 2
            || plan.Expected.Any(p=>Reserved(p.Key) || !routes.TryGetValue(p.Key,out var r) || r.Revision!=p.Value
                || r.Revision==long.MaxValue || (!r.Cabin.Exists && r.Cabin.EntityId!=0))
            || !plan.Expected.ContainsKey(plan.Route.Id) || !LargeSingleTopology.ValidRecord(plan.Route)
            || plan.Route.Revision!=plan.Expected[plan.Route.Id]+1 || plan.Cable.BuiltIn
            || !plan.Cable.ClearanceValid) return false;
        var old=plan.Expected.Keys.Select(id=>routes[id]).ToArray();
        var owner=routes[plan.Route.Id];
        // Across the merged routes at most one cabin may exist, and it must sit on the route whose
        // id survives.
        if (old.Count(r=>r.Cabin.Exists)>1 || old.Any(r=>r.Cabin.Exists && r.Id!=owner.Id)) return false;
        var cabinSource=owner.Copy();
        // RetainStationary is applied to a copy of the owner, and the plan's cabin fields must
        // equal the result, with the cabin state compared through its serialized bytes.
        if (!LargeSingleCabinLocation.RetainStationary(cabinSource,config)
            || cabinSource.MotionSequence!=plan.Route.MotionSequence
            || cabinSource.ControlRevision!=plan.Route.ControlRevision
            || cabinSource.CabinIdentity!=plan.Route.CabinIdentity
            || cabinSource.HouseFacingReversed!=plan.Route.HouseFacingReversed
            || cabinSource.CabinSuspensionDatum != plan.Route.CabinSuspensionDatum
            || !SerializerUtil.Serialize(cabinSource.Cabin).AsSpan().SequenceEqual(
                SerializerUtil.Serialize(plan.Route.Cabin).AsSpan())) return false;
        var oldNodes=old.SelectMany(r=>r.Nodes).ToDictionary(n=>n.Id,StringComparer.Ordinal);
        // A join may not move, add or drop a node: the counts must agree and every field of each
        // node must match its stored version.
        if (plan.Route.Nodes.Count != oldNodes.Count
            || plan.Route.Nodes.Any(n=>!oldNodes.TryGetValue(n.Id,out var o) || n.Kind!=o.Kind
                || n.X!=o.X || n.Y!=o.Y || n.Z!=o.Z || n.Dimension!=o.Dimension
                || n.Heading!=o.Heading || n.StationId!=o.StationId || n.StationSide!=o.StationSide
                || n.GeometryRevision!=o.GeometryRevision)) return false;
        var oldCables=old.SelectMany(r=>r.Cables).ToArray();
        // Cables are keyed by an unordered node pair, so a repeated pair in either direction
        // rejects the plan.
        var proposed=new Dictionary<(string,string),RouteEdgeRecord>();
        foreach(var cable in plan.Route.Cables)if(!proposed.TryAdd(Pair(cable),cable))return false;
        // With old routes holding 2 and 3 cables, the plan needs exactly 6, every old cable must
        // be kept with unchanged measurements, and the new cable must not already exist.
        if (plan.Route.Cables.Count != oldCables.Length + 1
            || oldCables.Any(a=>!proposed.TryGetValue(Pair(a),out var s) || s.Sag!=a.Sag
                || s.HorizontalLength!=a.HorizontalLength || s.ApproximateLength!=a.ApproximateLength
                || s.CableSpoolCount!=a.CableSpoolCount || s.BuiltIn!=a.BuiltIn || s.ClearanceValid!=a.ClearanceValid)
            || oldCables.Any(c=>c.Matches(plan.Cable.NodeAId,plan.Cable.NodeBId))) return false;
        // The one proposed cable that is not an old cable must carry plan.Cable's measurements.
        if (!proposed.TryGetValue(Pair(plan.Cable), out var added) || !added.ClearanceValid
            || added.BuiltIn || added.Sag!=plan.Cable.Sag
            || added.HorizontalLength!=plan.Cable.HorizontalLength
            || added.ApproximateLength!=plan.Cable.ApproximateLength
            || added.CableSpoolCount!=plan.Cable.CableSpoolCount) return false;
        // The joined record takes its owner, cabin state, nodes and old cables from the store, so
        // only ids and the single added cable come from the plan.
        var joined=plan.Route.Copy();joined.OwnerUid=routes[plan.Route.Id].OwnerUid;
        joined.Cabin=Serializer.DeepClone(cabinSource.Cabin);
        joined.CabinIdentity=cabinSource.CabinIdentity;joined.ControlRevision=cabinSource.ControlRevision;
        joined.MotionSequence=cabinSource.MotionSequence;joined.HouseFacingReversed=cabinSource.HouseFacingReversed;
        joined.CabinSuspensionDatum = cabinSource.CabinSuspensionDatum;
        joined.Nodes=joined.Nodes.Select(n=>Serializer.DeepClone(oldNodes[n.Id])).ToList();
        joined.Cables=oldCables.Select(e=>e.DeepClone()).Append(added.DeepClone()).ToList();
        // Every expected route is dropped and then the joined record is added under its id, so the
        // other route id from a two-route join disappears.
        var pending=routes.Where(p=>!plan.Expected.ContainsKey(p.Key)).ToDictionary(p=>p.Key,p=>p.Value,StringComparer.Ordinal);
        pending.Add(joined.Id,joined);var save=Envelope(pending);if(!save.Valid())return false;
        Publish(pending,save,true);return true;
    }

    /// <summary>
    /// ("b","a") and ("a","b") both give ("a","b"), whichever end comes first in the cable.
    /// </summary>
    private static (string First,string Second) Pair(RouteEdgeRecord cable)
        => string.CompareOrdinal(cable.NodeAId,cable.NodeBId)<0 ? (cable.NodeAId,cable.NodeBId) : (cable.NodeBId,cable.NodeAId);

    internal bool TryRemoveEmpty(string id, long expectedRevision)
    {
        // Only a route with no existing cabin and entity id 0 can be deleted this way.
        if (committing || Reserved(id) || Generation == long.MaxValue || !routes.TryGetValue(id,out var r) || r.Revision!=expectedRevision || r.Cabin.Exists || r.Cabin.EntityId!=0)return false;
        var pending=new Dictionary<string,LargeSingleRouteRecord>(routes,StringComparer.Ordinal);pending.Remove(id);
        Publish(pending,Envelope(pending),true);return true;
    }

    /// <summary>
    /// Builds a save stamped Generation+1; Generation itself changes only after persist succeeds.
    /// </summary>
    private LargeSingleWorldSave Envelope(Dictionary<string,LargeSingleRouteRecord> pending)
        => new(){System="large-single",Generation=Generation+1,Routes=pending.Values.ToList()};

    private void Publish(Dictionary<string,LargeSingleRouteRecord> pending,LargeSingleWorldSave save,bool geometryChanged)
    {
        // The indexes and bytes are built before committing is set, so a duplicate key or
        // serializer failure leaves the store unchanged.
        var indexed=Index(pending.Values);var cabinIndex=CabinIndex(pending.Values);using var m=new MemoryStream();Serializer.Serialize(m,save);
        // If persist throws, nothing has been swapped yet and finally clears committing. Each
        // handler runs in its own try/catch, so a failing handler does not stop the ones after it.
        committing=true;try{persist(m.ToArray());routes=pending;nodes=indexed;cabins=cabinIndex;Generation=save.Generation;runtimeDirty=false;foreach(var d in Committed?.GetInvocationList()??Array.Empty<Delegate>())try{((Action)d)();}catch{}
            if(geometryChanged)foreach(var d in PlanningChanged?.GetInvocationList()??Array.Empty<Delegate>())try{((Action)d)();}catch{}}
        finally{committing=false;}
    }
    /// <summary>
    /// ToDictionary throws if two records share a node id, which blocks a publication that would
    /// put one node in two routes.
    /// </summary>
    private static Dictionary<string,string> Index(IEnumerable<LargeSingleRouteRecord> records)
        => records.SelectMany(r=>r.Nodes.Select(n=>(n.Id,r.Id))).ToDictionary(n=>n.Item1,n=>n.Item2,StringComparer.Ordinal);
    private static Dictionary<Guid,string> CabinIndex(IEnumerable<LargeSingleRouteRecord> records)
        => records.Where(r=>r.Cabin.Exists).ToDictionary(r=>r.CabinIdentity,r=>r.Id);

    /// <summary>
    /// Returns the live record, so changes made through it bypass persistence until FlushRuntime or
    /// a publication writes them.
    /// </summary>
    internal LargeSingleRouteRecord RuntimeRecord(string id)
        => routes.TryGetValue(id,out var record)?record:null;
    internal LargeSingleRouteRecord RuntimeNodeOwner(string node)
        => nodes.TryGetValue(node,out var route)?RuntimeRecord(route):null;
    internal string[] RuntimeCabinRoutes()=>cabins.Values.ToArray();

    internal bool PauseMotion(string id,bool paused)
    {
        // Returns false when the cabin is already in the requested state, so MotionSequence
        // changes only on a real toggle.
        if(committing || Reserved(id) || !routes.TryGetValue(id,out var route) || !route.Cabin.Exists || route.Cabin.MotionPaused==paused || route.MotionSequence==long.MaxValue)return false;
        // Incrementing MotionSequence makes any candidate built on the earlier sequence fail the
        // check in TryCommit.
        route.Cabin.MotionPaused=paused;route.MotionSequence++;runtimeDirty=true;return true;
    }

    internal bool AdvanceMotion(string id,long expectedRevision,long expectedSequence,LargeSingleDrive drive,float seconds,double hours,LargeHouseUseState use,out GondolaCabinSimulation.CabinSimulationStep? step)
    {
        step=null;
        // seconds must be finite and positive, hours finite and non-negative, the cabin entity id
        // positive, and drive.Refresh must accept the route before Advance runs.
        if(committing || Reserved(id) || !routes.TryGetValue(id,out var route) || route.Revision!=expectedRevision
            || route.MotionSequence!=expectedSequence || route.MotionSequence==long.MaxValue || route.ControlRevision==long.MaxValue
            || route.Cabin.MotionPaused || !route.Cabin.Exists || route.Cabin.EntityId<=0 || !float.IsFinite(seconds)
            || seconds<=0 || !double.IsFinite(hours) || hours<0 || !drive.Refresh(route)) return false;
        int before=route.Cabin.DirectionValue;step=drive.Advance(route,seconds,hours,use);if(step==null)return false;
        // A change in direction also bumps ControlRevision; every successful step bumps
        // MotionSequence.
        if(before!=route.Cabin.DirectionValue)route.ControlRevision++;route.MotionSequence++;runtimeDirty=true;return true;
    }

    internal void FlushRuntime()
    {
        if(!runtimeDirty)return;
        // These checks throw rather than return false, so CaptureOwnerSave cannot return a save
        // that is missing dirty motion.
        if(committing)throw new InvalidOperationException("Large owner publication is already in progress.");
        if(Generation==long.MaxValue)throw new InvalidOperationException("Large owner save generation is exhausted.");
        var file=Envelope(routes);if(!file.Valid())throw new InvalidOperationException("Large runtime cannot save invalid owner state.");
        // Generation advances and the dirty flag clears only after persist returns.
        var bytes=SerializerUtil.Serialize(file);committing=true;try{persist(bytes);Generation=file.Generation;runtimeDirty=false;}finally{committing=false;}
    }

    internal bool TryFreezeForRemoval(LargeSingleRouteRecord proposed,long expectedRevision,GondolaCableCarConfig config)
    {
        // Freezing requires a stored route whose cabin exists, at the expected revision.
        if(committing || Reserved(proposed.Id) || Generation == long.MaxValue || !routes.TryGetValue(proposed.Id,out var route)
            || route.Revision!=expectedRevision || !route.Cabin.Exists)return false;
        var frozen=route.Copy();
        // The caller's proposal must serialize to exactly the same bytes as Freeze applied to a
        // copy of the stored route.
        if(!LargeSingleCabinLocation.Freeze(frozen,config)
            || !SerializerUtil.Serialize(frozen).AsSpan().SequenceEqual(SerializerUtil.Serialize(proposed).AsSpan()))return false;
        var pending=new Dictionary<string,LargeSingleRouteRecord>(routes,StringComparer.Ordinal){[frozen.Id]=frozen};
        var save=Envelope(pending);
        if(!save.Valid())return false;
        // Published with geometryChanged false, so only Committed fires.
        Publish(pending,save,false);
        return true;
    }

    internal bool Reserved(string route)=>removalGroups.ContainsKey(route);

    internal void ReserveRemoval(LargeSingleRemovalGroup group)
    {
        // Validate runs before any lookup. The same OperationId may reserve again and replace its
        // clone, but a different one throws.
        group.Validate();
        if(removalGroups.TryGetValue(group.Source.Id,out var current) && current.OperationId!=group.OperationId)
            throw new InvalidOperationException("Another Large removal owns this route.");
        removalGroups[group.Source.Id]=Serializer.DeepClone(group);
    }

    /// <summary>
    /// A group with a different OperationId leaves the reservation in place.
    /// </summary>
    internal void ReleaseRemoval(LargeSingleRemovalGroup group)
    {
        if(removalGroups.TryGetValue(group.Source.Id,out var current) && current.OperationId==group.OperationId)
            removalGroups.Remove(group.Source.Id);
    }

    internal bool GroupDetached(LargeSingleRemovalGroup group)
    {
        // A cable group is detached when its exact edge is absent from the committed owner.
        if(!group.IsCable)return group.Sites.Where(s=>s.Phase==ConstructionCompletionPhase.Complete
            && s.ProfileCode!="large-single-control")
            .All(s=>!nodes.ContainsKey(s.SiteId));
        // If the route is missing, this returns false rather than counting the cable as detached.
        return routes.TryGetValue(group.Source.Id,out var r) && !r.Cables.Any(c=>c.Matches(group.CableA,group.CableB));
    }

    internal bool TryDetachGroup(LargeSingleRemovalGroup group)
    {
        group.Validate();
        if(committing || Generation == long.MaxValue)return false;
        // Only the operation that holds the reservation may detach its group.
        if(!(removalGroups.TryGetValue(group.Source.Id,out var reserved) && reserved.OperationId==group.OperationId))return false;
        // A repeated call after a successful detach returns true without publishing again.
        if(GroupDetached(group))return true;
        if(!routes.TryGetValue(group.Source.Id,out var current) || !group.MatchesDetachOwner(current))return false;
        var pending=new Dictionary<string,LargeSingleRouteRecord>(routes,StringComparer.Ordinal);
        var remaining=group.Remaining();
        // When no nodes remain, the route is deleted instead of being stored empty.
        if(remaining.Nodes.Count==0)pending.Remove(current.Id);else pending[current.Id]=remaining;
        var save=Envelope(pending);
        if(!save.Valid())return false;
        Publish(pending,save,true);return true;
    }

    internal bool TryRemoveStructure(LargeSingleStructureRemoval proposed)
    {
        // The proposal must have been built against the current revision and motion sequence.
        if(committing || Reserved(proposed.RouteId) || Generation==long.MaxValue || !routes.TryGetValue(proposed.RouteId,out var current)
            || current.Revision!=proposed.Revision || current.MotionSequence!=proposed.MotionSequence)return false;
        // TryPrepare recomputes the removal from the stored record, and the caller's spool count
        // must agree with that result.
        if(!LargeSingleStructureRemoval.TryPrepare(current,proposed.Source,out var authoritative)
            || authoritative.CableSpools!=proposed.CableSpools)return false;
        var pending=new Dictionary<string,LargeSingleRouteRecord>(routes,StringComparer.Ordinal);
        if(authoritative.Remaining.Nodes.Count==0)pending.Remove(current.Id);else pending[current.Id]=authoritative.Remaining;
        var save=Envelope(pending);
        if(!save.Valid())return false;
        Publish(pending,save,true);return true;
    }

    /// <summary>
    /// Applies the exact confirmed by-return receipt to its Large house owner.
    /// </summary>
    internal void ApplyConfirmedReturn(VirtualTransportCheckpoint receipt)
    {
        // Exactly one owner kind is allowed here: HouseRoute must be set and the other three must
        // be null.
        if(receipt.HouseRoute==null || receipt.LargeRoute!=null || receipt.SmallCircuit!=null || receipt.MediumCircuit!=null)
            throw new InvalidDataException("Large cleanup requires an explicit Large house owner.");
        receipt.Encode();
        var ledger=SerializerUtil.Deserialize<VirtualTransportLedgerSave>(receipt.Ledger);
        // Single throws unless the ledger holds exactly one entry.
        var row=ledger.Entries.Single();
        var intent=row.Returns?.Intent;
        if(row.Phase != VirtualTransportPhase.Retired || intent?.House != true)
            throw new InvalidOperationException("Large cabin cleanup requires a confirmed native delivery receipt.");
        // A route matches on either the entity id or the identity string; if more than one route
        // matches, SingleOrDefault throws.
        var source=routes.Values.SingleOrDefault(r=>r.Cabin.Exists && (r.Cabin.EntityId==intent.CabinEntityId
            || r.CabinIdentity.ToString("N")==intent.CabinId));
        // An absent source is the already-converged arrival.
        if(source==null)return;
        // Both cabin keys must match, and on the receipt's own route the stored revision may not
        // be older than the source revision.
        if(source.Cabin.EntityId!=intent.CabinEntityId || source.CabinIdentity.ToString("N")!=intent.CabinId
            || (source.Id==intent.RouteId && source.Revision<intent.SourceRevision))
            throw new InvalidDataException("Large cabin return does not match its current owner.");
        // The cabin is cleared and its identity reset, and ControlRevision and Revision each rise
        // by one; checked makes an overflow throw.
        var candidate=source.Copy();long old=candidate.Revision;candidate.Cabin=new CabinRouteState();candidate.CabinIdentity=Guid.Empty;
        candidate.ControlRevision=checked(candidate.ControlRevision+1);candidate.Revision=checked(old+1);
        // TryCommit refuses reserved routes, so a reserved route is published directly once the
        // removal is shown to own this house return, with geometryChanged false; an unreserved
        // route goes through TryCommit at its current revision.
        if(this.removalGroups.TryGetValue(source.Id,out var removal))
        {
            if(committing || Generation==long.MaxValue || !removal.Matches(source) || !removal.OwnsHouseReturn(receipt,intent))
                throw new InvalidOperationException("Large removal does not own this confirmed native house return.");
            var pending=new Dictionary<string,LargeSingleRouteRecord>(routes,StringComparer.Ordinal){[source.Id]=candidate};
            var file=Envelope(pending); if(!file.Valid())throw new InvalidDataException("Invalid returned Large owner.");
            Publish(pending,file,false);
        }
        else if(!TryCommit(candidate,old))throw new InvalidOperationException("Large cabin return cleanup could not be saved.");
    }
}
