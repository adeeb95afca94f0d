/*
 * Registers the large single-cabin gondola's entity, item, block, block-entity, mountable and
 * renderer classes with the game API, and defines the protobuf records that persist its routes and
 * pending removals. A LargeSingleRouteRecord holds one route's graph of nodes and cables, its
 * cabin state and revision counters, and LargeSingleWorldSave bundles routes for the
 * "large-single" system with checks for uniqueness across routes. LargeSingleRemovalGroup
 * snapshots a route before a structure or an independent cable is taken down, together with the
 * construction sites involved and a return operation id for each. Validate must pass before Encode
 * writes a group, and Decode validates again and checks the key and world. Remaining and
 * AfterHouseReturn derive the route that should exist afterwards, while Matches compares
 * serialized bytes to tell whether the live route still equals the snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
namespace GondolaCableCar
{
    internal static class LargeSingleRegistration
    {
        internal const string RendererCode = "LargeCabin";
        internal static readonly AssetLocation CabinCode = new("gondolacablecar", "cabin-large");
        /// <summary>
        /// Runs with either side's API; the renderer class is registered only when the API is the
        /// client one.
        /// </summary>
        internal static void Register(ICoreAPI api)
        {
            api.RegisterEntity("EntityLargeGondolaCabin", typeof(EntityLargeGondolaCabin));
            api.RegisterItemClass("ItemLargeCabinKit", typeof(ItemLargeCabinKit));
            api.RegisterItemClass("ItemLargeWorkplacePackage", typeof(ItemLargeWorkplacePackage));
            api.RegisterBlockClass("BlockLargeSingleStructure", typeof(BlockLargeSingleStructure));
            api.RegisterBlockClass("BlockLargeSinglePowerFloor", typeof(BlockLargeSinglePowerFloor));
            api.RegisterBlockClass("BlockLargeSingleSidePower", typeof(BlockLargeSingleSidePower));
            api.RegisterBlockEntityClass("BlockEntityLargeSingleSidePower", typeof(BlockEntityLargeSingleSidePower));
            api.RegisterBlockEntityBehaviorClass("BEBehaviorLargeSingleSideConsumer", typeof(BEBehaviorLargeSingleSideConsumer));
            api.RegisterBlockEntityClass("BlockEntityLargeSingleStructure", typeof(BlockEntityLargeSingleStructure));
            api.RegisterBlockClass("BlockLargeSingleControl", typeof(BlockLargeSingleControl));
            api.RegisterBlockEntityClass("BlockEntityLargeSingleControl", typeof(BlockEntityLargeSingleControl));
            api.RegisterBlockEntityBehaviorClass("BEBehaviorLargeSingleConsumer", typeof(BEBehaviorLargeSingleConsumer));
            // Mountable resolvers rebuild a bed or seat from the world and the saved tree
            // attribute when a mount is restored.
            api.RegisterMountable("gondolacablecar-large-bed", (IWorldAccessor world, TreeAttribute tree) => LargeBedSeat.Resolve(world, tree));
            api.RegisterMountable("gondolacablecar-large-seat", (IWorldAccessor world, TreeAttribute tree) => LargeFurnitureSeat.Resolve(world, tree));
            if (api is ICoreClientAPI client) client.RegisterEntityRendererClass(RendererCode, typeof(LargeCabinRenderer));
        }
    }
    /// <summary>
    /// Describes one pending removal: either a structure removal (RootId set, CableA and CableB
    /// empty) or an independent cable removal (CableA and CableB set, RootId empty, no sites).
    /// </summary>
    [ProtoBuf.ProtoContract]
    internal sealed class LargeSingleRemovalGroup
    {
        /// <summary>
        /// Key joins this prefix with OperationId, and Decode rejects bytes stored under any other
        /// key.
        /// </summary>
        internal const string Prefix = "gondolacablecar:large-single-removal-";
        [ProtoBuf.ProtoMember(1)] public int Schema { get; set; } = 1;
        [ProtoBuf.ProtoMember(2)] public string WorldId { get; set; } = "";
        [ProtoBuf.ProtoMember(3)] public string OperationId { get; set; } = "";
        /// <summary>
        /// Snapshot of the route taken before removal; the ownership checks compare it byte for
        /// byte against live data.
        /// </summary>
        [ProtoBuf.ProtoMember(4)] public LargeSingleRouteRecord Source { get; set; } = new();
        [ProtoBuf.ProtoMember(5)] public string RootId { get; set; } = "";
        [ProtoBuf.ProtoMember(6)] public List<ConstructionSiteState> Sites { get; set; } = new();
        /// <summary>
        /// Maps each site id in Sites to its return operation id; Validate requires one entry per
        /// site and distinct "N"-format GUID values.
        /// </summary>
        [ProtoBuf.ProtoMember(7)] public Dictionary<string, string> Returns { get; set; } = new(StringComparer.Ordinal);
        [ProtoBuf.ProtoMember(8)] public int DropX { get; set; }
        [ProtoBuf.ProtoMember(9)] public int DropY { get; set; }
        [ProtoBuf.ProtoMember(10)] public int DropZ { get; set; }
        [ProtoBuf.ProtoMember(11)] public int Dimension { get; set; }
        [ProtoBuf.ProtoMember(12)] public bool Creative { get; set; }
        /// <summary>
        /// True only when a cabin exists and the removed part carries it, so the cabin is cleared
        /// from the remaining route.
        /// </summary>
        [ProtoBuf.ProtoMember(13)] public bool ReturnHouse { get; set; }
        [ProtoBuf.ProtoMember(14)] public string CableA { get; set; } = "";
        [ProtoBuf.ProtoMember(15)] public string CableB { get; set; } = "";
        internal string Key => Prefix + OperationId;
        internal bool IsCable => CableA.Length != 0;
        /// <summary>
        /// For a structure removal, the root plus every node whose StationId is the root, e.g. root
        /// "s1" with nodes "n2" and "n3" on station "s1" gives {s1, n2, n3}; a cable removal
        /// removes no nodes.
        /// </summary>
        internal string[] Nodes => IsCable ? [] : [.. Source.Nodes.Where(n => n.Id == RootId || n.StationId == RootId).Select(n => n.Id)];
        internal int Spools
        {
            get
            {
                // A cable removal yields the count of its single matching cable; Single throws if
                // that cable is missing or duplicated.
                if (IsCable) return Source.Cables.Single(c => c.Matches(CableA, CableB)).CableSpoolCount;
                var removed = this.removed;
                // Sums non-built-in cables that touch any removed node as long, then the checked
                // cast throws if the total exceeds int, e.g. cables of 3 and 5 spools give 8.
                return checked((int)Source.Cables.Where(c => !c.BuiltIn && (removed.Contains(c.NodeAId) || removed.Contains(c.NodeBId))).Sum(c => (long)c.CableSpoolCount));
            }
        }
        /// <summary>
        /// Rebuilt on every access, so callers copy it into a local before using it inside lambdas.
        /// </summary>
        private HashSet<string> removed => Nodes.ToHashSet(StringComparer.Ordinal);
        internal LargeSingleRouteRecord Remaining()
        {
            var removed = this.removed;
            // Starts from the post-return route when the cabin leaves with the removal, so the
            // cabin is already cleared.
            var route = ReturnHouse ? AfterHouseReturn() : Source.Copy();
            route.Nodes.RemoveAll(n => removed.Contains(n.Id));
            // For a cable removal the removed set is empty, so only the named cable is dropped;
            // otherwise every cable touching a removed node goes.
            route.Cables.RemoveAll(c => IsCable ? c.Matches(CableA, CableB) : removed.Contains(c.NodeAId) || removed.Contains(c.NodeBId));
            route.Cabin.RequestedStopNodeIds.RemoveAll(removed.Contains);
            // With a house return this is the second increment after AfterHouseReturn, which is
            // why ValidHouse demands Revision below long.MaxValue - 1.
            route.Revision++;
            return route;
        }
        /// <summary>
        /// Any difference, including a bumped revision or a reordered list, counts as a mismatch
        /// because whole serialized byte arrays are compared.
        /// </summary>
        internal bool Matches(LargeSingleRouteRecord current) =>
            SerializerUtil.Serialize(Source).AsSpan().SequenceEqual(SerializerUtil.Serialize(current));
        /// <summary>
        /// Clears the cabin state and identity and bumps both counters; the checked additions throw
        /// instead of wrapping at long.MaxValue.
        /// </summary>
        internal LargeSingleRouteRecord AfterHouseReturn()
        {
            if (!ReturnHouse) throw new InvalidOperationException("This removal does not own a house return.");
            var after = Source.Copy();
            after.Cabin = new();
            after.CabinIdentity = Guid.Empty;
            after.ControlRevision = checked(after.ControlRevision + 1);
            after.Revision = checked(after.Revision + 1);
            return after;
        }
        /// <summary>
        /// When the cabin goes with the removal, the live route is expected to already be in its
        /// post-return form rather than equal the snapshot.
        /// </summary>
        internal bool MatchesDetachOwner(LargeSingleRouteRecord current) =>
            ReturnHouse ? SerializerUtil.Serialize(AfterHouseReturn()).AsSpan().SequenceEqual(SerializerUtil.Serialize(current)) : Matches(current);
        /// <summary>
        /// The receipt's route must equal the snapshot, and the intent must be a house-only return
        /// for this route, revision, cabin entity and cabin GUID formatted as 32 hex digits without
        /// hyphens.
        /// </summary>
        internal bool OwnsHouseReturn(VirtualTransportCheckpoint receipt, VirtualTransportReturnIntent intent) =>
            ReturnHouse && receipt.HouseRoute != null && Matches(receipt.HouseRoute) &&
            intent.House && !intent.Small && !intent.Medium && intent.RouteId == Source.Id &&
            intent.SourceRevision == Source.Revision && intent.CabinEntityId == Source.Cabin.EntityId &&
            intent.CabinId == Source.CabinIdentity.ToString("N");
        /// <summary>
        /// A live site counts as this group's return only if it was recorded here, its refund
        /// carries the recorded operation id and creative flag, every placement field is unchanged,
        /// and its paid stages match.
        /// </summary>
        internal bool OwnsReturn(ConstructionSiteState current)
        {
            var owned = Sites.SingleOrDefault(s => s.SiteId == current.SiteId);
            if (owned == null || !Returns.TryGetValue(current.SiteId, out var operation) ||
                current.Refund?.OperationId != operation || current.Refund.Creative != Creative ||
                current.ProfileCode != owned.ProfileCode || current.CompletionOperationId != owned.CompletionOperationId ||
                current.Phase != owned.Phase || current.X != owned.X || current.Y != owned.Y || current.Z != owned.Z ||
                current.Dimension != owned.Dimension || current.Heading != owned.Heading || current.StationId != owned.StationId ||
                current.StationSide != owned.StationSide) return false;
            return SamePayment(owned, current);
        }
        internal byte[] Encode()
        {
            // Validating first keeps an inconsistent group from ever being written.
            Validate();
            return SerializerUtil.Serialize(this);
        }
        internal static LargeSingleRemovalGroup Decode(string key, byte[] bytes, string world)
        {
            // Accepts between 1 byte and 32 MiB before deserializing.
            if (bytes == null || bytes.Length == 0 || bytes.Length > 33554432)
                throw new InvalidDataException("Invalid Large removal group size.");
            var group = SerializerUtil.Deserialize<LargeSingleRemovalGroup>(bytes);
            group.Validate();
            // Checked after Validate, so a well-formed group saved under another operation key or
            // world is still refused.
            if (group.Key != key || group.WorldId != world) throw new InvalidDataException("Large removal group belongs to another world or operation.");
            return group;
        }
        internal void Validate()
        {
            // Checks common to both kinds: schema, GUID operation id, a valid snapshot with room
            // to bump its revision, every node in this group's dimension, at most 12 sites with
            // unique ids, and returns that pair one-to-one with sites.
            if (Schema != 1 || string.IsNullOrWhiteSpace(WorldId) || !Guid.TryParseExact(OperationId, "N", out _) ||
                Source == null || !LargeSingleTopology.ValidRecord(Source) || Source.Revision == long.MaxValue || RootId == null ||
                CableA == null || CableB == null || !ValidHouse() || Source.Nodes.Any(n => n.Dimension != Dimension) ||
                Sites == null || Sites.Count > 12 || Returns == null || Returns.Count != Sites.Count ||
                Sites.Select(s => s?.SiteId).Distinct().Count() != Sites.Count ||
                Returns.Values.Any(id => !Guid.TryParseExact(id, "N", out _)) || Returns.Values.Distinct().Count() != Returns.Count)
                throw new InvalidDataException("Invalid Large removal group.");
            if (IsCable)
            {
                // A cable removal needs two different endpoints, no sites, exactly one matching
                // cable that is not built in, and a route that stays valid without it.
                if (RootId.Length != 0 || CableB.Length == 0 || CableA == CableB || Sites.Count != 0 || Returns.Count != 0 ||
                    Source.Cables.Count(c => c.Matches(CableA, CableB)) != 1 || Source.Cables.Single(c => c.Matches(CableA, CableB)).BuiltIn ||
                    !LargeSingleTopology.ValidRecord(Remaining()))
                    throw new InvalidDataException("Invalid independent Large cable removal.");
                return;
            }
            if (CableB.Length != 0 || string.IsNullOrWhiteSpace(RootId) || Sites.Count == 0)
                throw new InvalidDataException("Invalid Large structure removal source.");
            var root = Source.Nodes.SingleOrDefault(n => n.Id == RootId);
            // Structure removal starts from a single root node whose construction has completed.
            if (root == null || root.Construction?.Phase != ConstructionCompletionPhase.Complete)
                throw new InvalidDataException("Missing completed Large removal root.");
            var removed = this.removed;
            foreach (var site in Sites)
            {
                // Each site must be unrefunded, in this dimension, listed in Returns, and either
                // not started or complete.
                if (!ConstructionSiteRegistry.ValidSite(site) || site.Refund != null || site.Dimension != Dimension ||
                    !Returns.ContainsKey(site.SiteId) || site.Phase is not (ConstructionCompletionPhase.Preconstruction or ConstructionCompletionPhase.Complete))
                    throw new InvalidDataException("Invalid dependent Large construction receipt.");
                var node = Source.Nodes.SingleOrDefault(n => n.Id == site.SiteId);
                if (node != null)
                {
                    // A site that is itself a graph node must be one of the removed nodes,
                    // complete, and agree with the node's construction record, design profile,
                    // payment, block entity and placement.
                    if (!removed.Contains(node.Id) || site.Phase != ConstructionCompletionPhase.Complete || node.Construction is not { } owned ||
                        !CompletedConstructionData.Valid(site) || LargeSingleStructureDesign.For(node.Kind, -1).Code != site.ProfileCode ||
                        !SamePayment(owned, site) || !LargeSingleWorld.BlockEntityLargeSingleStructureOwns(owned, site) ||
                        node.X != site.X || node.Y != site.Y || node.Z != site.Z || node.Heading != site.Heading ||
                        node.StationId != site.StationId || node.StationSide != site.StationSide)
                        throw new InvalidDataException("Large removal receipt does not own its graph node.");
                    continue;
                }
                if (site.ProfileCode == "large-single-control")
                {
                    // A control site must belong to the root; once complete it must also match one
                    // of the root's recorded controls.
                    if (!LargeSingleControls.Owns(root, site) || (site.Phase == ConstructionCompletionPhase.Complete &&
                        !root.Controls.Any(c => c.Owns(site))))
                        throw new InvalidDataException("Foreign Large control removal receipt.");
                    continue;
                }
                // Any other site must be a pending entry whose prepared node is an approach to a
                // root of the default kind.
                if (site.Phase != ConstructionCompletionPhase.Preconstruction || root.Kind != default ||
                    !LargeSingleConstructionAssembly.TryKind(site.ProfileCode, out var kind) || kind != LargeSingleStructureKind.Entry ||
                    !LargeSingleTopology.IsApproach(root, LargeSingleWorld.PreparedNode(site, ConstructionWear.Read(site))))
                    throw new InvalidDataException("Foreign Large pending entry removal receipt.");
            }
            // Every removed node needs a site, every root control needs a site, built-in cables
            // touching removed nodes must be approach links, and the remaining route must stay
            // valid.
            if (removed.Any(id => Sites.All(s => s.SiteId != id)) ||
                root.Controls.Any(c => !Sites.Any(c.Owns)) ||
                Source.Cables.Any(c => c.BuiltIn && (removed.Contains(c.NodeAId) || removed.Contains(c.NodeBId)) &&
                    !LargeSingleTopology.IsApproach(Source.Nodes.Single(n => n.Id == c.NodeAId), Source.Nodes.Single(n => n.Id == c.NodeBId))) ||
                !LargeSingleTopology.ValidRecord(Remaining()))
                throw new InvalidDataException("Incomplete Large removal group.");
            // Evaluated only so that a spool total that overflows int throws here.
            _ = Spools;
        }
        /// <summary>
        /// Without a cabin there must be no entity and no return; with one it must be stopped,
        /// neutral and paused, have revision headroom, rest on a supported location, and be carried
        /// exactly when ReturnHouse is set.
        /// </summary>
        private bool ValidHouse() => !Source.Cabin.Exists
            ? Source.Cabin.EntityId == 0 && !ReturnHouse
            : Source.Cabin.EntityId > 0 && Source.Cabin.Speed == 0 && Source.Cabin.Direction == GondolaGearDirection.Neutral && Source.Cabin.MotionPaused &&
              Source.Revision < long.MaxValue - 1 && Source.ControlRevision < long.MaxValue &&
              LargeSingleCabinLocation.SupportedBy(Source, Source.Cabin.StoppedLocation) &&
              ReturnHouse == CarriesHouse();
        internal bool CarriesHouse()
        {
            // A structure removal delegates to LargeSingleCabinLocation with the removed node set.
            if (!IsCable) return LargeSingleCabinLocation.RemovedNodesCarry(Source, removed);
            var position = Source.Cabin.StoppedLocation;
            // A cable removal carries the cabin only when it is stopped on a span (SupportB
            // non-empty) that is the removed cable.
            return position != null && position.SupportB.Length != 0 &&
                Source.Cables.Any(cable => cable.Matches(CableA, CableB) && cable.Matches(position.SupportA, position.SupportB));
        }
        /// <summary>
        /// Built stages are compared pairwise in order, including each material stack's bytes, so a
        /// reordering counts as a different payment.
        /// </summary>
        private static bool SamePayment(ConstructionSiteState owned, ConstructionSiteState site) =>
            owned.FullMaterialCost == site.FullMaterialCost && owned.PlanRevision == site.PlanRevision &&
            owned.Built.Count == site.Built.Count && owned.Built.Zip(site.Built).All(p =>
                p.First.StageCode == p.Second.StageCode && p.First.MaterialVariant == p.Second.MaterialVariant &&
                p.First.Prepaid == p.Second.Prepaid && p.First.Creative == p.Second.Creative &&
                p.First.InstalledAtHours == p.Second.InstalledAtHours && p.First.WheelCode == p.Second.WheelCode &&
                p.First.WheelStack.AsSpan().SequenceEqual(p.Second.WheelStack) &&
                p.First.MaterialCodes.SequenceEqual(p.Second.MaterialCodes) &&
                p.First.MaterialStacks.Count == p.Second.MaterialStacks.Count &&
                p.First.MaterialStacks.Zip(p.Second.MaterialStacks).All(s => s.First.AsSpan().SequenceEqual(s.Second)));
    }
    [ProtoBuf.ProtoContract]
    internal sealed class LargeSingleWorldSave
    {
        internal const string SystemCode = "large-single";
        [ProtoBuf.ProtoMember(1)] public int Version { get; set; } = 1;
        [ProtoBuf.ProtoMember(2)] public string System { get; set; } = string.Empty;
        [ProtoBuf.ProtoMember(3)] public long Generation { get; set; }
        [ProtoBuf.ProtoMember(4)] public List<LargeSingleRouteRecord> Routes { get; set; } = [];
        internal bool Valid()
        {
            // Rejects other versions or systems, negative generations, more than 32768 routes, any
            // invalid route or a duplicate route id.
            if (Version != 1 || System != SystemCode || Generation < 0 || Routes == null || Routes.Count > 32768 ||
                Routes.Any(r => !LargeSingleTopology.ValidRecord(r)) || Routes.Select(r => r.Id).Distinct(StringComparer.Ordinal).Count() != Routes.Count)
                return false;
            // One set spans all routes, so node ids must be unique across the whole save, not only
            // within a route.
            var nodes = new HashSet<string>(StringComparer.Ordinal);
            var cabins = new HashSet<Guid>();
            var entities = new HashSet<long>();
            // Each existing cabin needs a unique identity, and each non-zero entity id may appear
            // on only one route; a && chain stops at the first duplicate.
            if (!Routes.All(r => r.Nodes.All(n => nodes.Add(n.Id)) && (!r.Cabin.Exists || cabins.Add(r.CabinIdentity) &&
                    (r.Cabin.EntityId == 0 || entities.Add(r.Cabin.EntityId)))))
                return false;
            // Control ids go into the same set as node ids, so a control may not reuse any node id
            // or another control's id.
            return Routes.SelectMany(r => r.Nodes.SelectMany(n => n.Controls)).All(c => nodes.Add(c.Id));
        }
    }
    [ProtoBuf.ProtoContract]
    internal sealed class LargeSingleRouteRecord
    {
        [ProtoBuf.ProtoMember(1)] public string Id { get; set; } = string.Empty;
        [ProtoBuf.ProtoMember(2)] public long Revision { get; set; }
        [ProtoBuf.ProtoMember(3)] public string OwnerUid { get; set; } = string.Empty;
        [ProtoBuf.ProtoMember(4)] public List<LargeSingleNode> Nodes { get; set; } = [];
        [ProtoBuf.ProtoMember(5)] public List<RouteEdgeRecord> Cables { get; set; } = [];
        [ProtoBuf.ProtoMember(6)] public CabinRouteState Cabin { get; set; } = new();
        [ProtoBuf.ProtoMember(7)] public Guid CabinIdentity { get; set; }
        [ProtoBuf.ProtoMember(8)] public long ControlRevision { get; set; }
        [ProtoBuf.ProtoMember(9)] public long MotionSequence { get; set; }
        [ProtoBuf.ProtoMember(10)] public bool HouseFacingReversed { get; set; }
        /// <summary>
        /// A stored value of 0 means unset and falls back to the built-in default.
        /// </summary>
        internal double SuspensionDatum => CabinSuspensionDatum != 0 ? CabinSuspensionDatum : 10.75;
        [ProtoBuf.ProtoMember(11)] public double CabinSuspensionDatum { get; set; }
        /// <summary>
        /// A protobuf deep clone, so the lists in the copy can be edited without touching the
        /// original.
        /// </summary>
        internal LargeSingleRouteRecord Copy() => ProtoBuf.Serializer.DeepClone(this);
    }
}
