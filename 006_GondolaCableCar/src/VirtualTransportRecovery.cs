/*
 * Turns a serialized ledger that holds one dormant cabin into an inert recovery plan of item drops
 * and animal records, and it throws on any mismatch before a world, entity or cable change
 * happens. It also defines the durable return batch and intent records, with their copy and
 * validation rules. PrepareDormant decodes the snapshot, checks the native entity set, and
 * rebuilds the cabin on a fresh unregistered entity. It then hands Large house cabins to
 * PrepareHouse, or builds module, seat and cabin-item drops itself. The reconciliation helpers
 * read the single retired ledger entry from a checkpoint and take its intent. They return a
 * serialized copy of the owning route or circuit with that cabin cleared or removed and the
 * revision raised by one, or null when no record holds the cabin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace GondolaCableCar;

// Prepares an inert Saved continuation before any entity/cable side effect.
internal sealed class VirtualTransportRecoveryPlan {
    internal const string HouseItemCode = "gondolacablecar:large-gondola-cabin";
    /// <summary>
    /// Items to hand back. Creative recovery leaves this empty for every cabin kind.
    /// </summary>
    internal IReadOnlyList<ItemStack> Drops { get; }
    /// <summary>
    /// Snapshot records after the first, which the code treats as transported animals. This list is
    /// always empty for a Large house.
    /// </summary>
    internal IReadOnlyList<NativeTransportEntity> Animals { get; }
    internal long CabinEntityId { get; }
    internal VirtualTransportToken Source { get; }
    private VirtualTransportRecoveryPlan(VirtualTransportToken source, long cabin, List<ItemStack> drops, List<NativeTransportEntity> animals) {
        Source = source; CabinEntityId = cabin; Drops = drops; Animals = animals;
    }

    /// <summary>
    /// Validates everything first and throws instead of returning a partial plan. The create
    /// callback must yield new, unregistered entities, and codeRemaps goes to both the migration
    /// step and the cabin read.
    /// </summary>
    internal static VirtualTransportRecoveryPlan PrepareDormant(byte[] ledgerBytes, IWorldAccessor world,
        Func<string, Entity> create, bool creative, Dictionary<string, string> codeRemaps = null,
        ICoreAPI houseApi = null) {
        VirtualTransportLedger.Load(ledgerBytes);
        var save = Vintagestory.API.Util.SerializerUtil.Deserialize<VirtualTransportLedgerSave>(ledgerBytes).Entries;
        // Exactly one Dormant entry is accepted. Zero entries, two entries, or one entry in any
        // other phase all throw.
        if (save.Count != 1 || save[0].Phase != VirtualTransportPhase.Dormant)
            throw new InvalidOperationException("Recovery requires one confirmed dormant transport, never an old Live snapshot.");
        var source = VirtualCabinSnapshotCodec.Decode(save[0].Snapshot);
        // A duplicate EntityId in the snapshot makes ToDictionary throw here, before migration
        // runs.
        var records = source.Entities.ToDictionary(e => e.EntityId);
        // Validate the complete decodable native set before enumerating returns.
        var migrated = NativeTransportMigration.Prepare(source.Entities[0].EntityId, source.TransportId,
            source.Generation, id => records.GetValueOrDefault(id), create, codeRemaps);
        // Migration may not drop, add or renumber records. Every migrated entity must match a
        // source record on both EntityId and SeatId, and the counts must be equal.
        if (migrated.Entities.Count != source.Entities.Count ||
            migrated.Entities.Any(e => !source.Entities.Any(s => s.EntityId == e.EntityId && s.SeatId == e.SeatId)))
            throw new InvalidDataException("Recovery cannot discard an unmatched animal record.");
        // Index 0 is the cabin. Everything after it becomes Animals in the returned plan.
        var cab = source.Entities[0];
        var entity = create(cab.ClassName) ?? throw new InvalidDataException("Saved cabin class is unavailable.");
        // An entity with a nonzero id, a World or an Api is rejected, so snapshot data is only
        // ever read into a detached object.
        if (entity.EntityId != 0 || entity.World != null || entity.Api != null)
            throw new InvalidOperationException("Recovery decoding requires a fresh unregistered cabin.");
        VirtualCabinSnapshotCodec.ReadEntity(cab, entity, codeRemaps);
        // The Large house type is tested before the small and ordinary gondola types and leaves
        // through its own path.
        if (entity is EntityLargeGondolaCabin house)
            return PrepareHouse(source, house, world, houseApi, creative);
        bool small = entity is EntitySmallGondolaCabin; if (!small && entity is not EntityGondolaCabin) throw new InvalidDataException("Saved recovery source is not a gondola.");
        string finish = Variant(entity.Code, small);
        // The module inventory is read and validated even in creative mode, so a corrupt inventory
        // still blocks recovery when no drops are produced.
        InventoryGeneric modules = ReadInventory(entity.WatchedAttributes.GetTreeAttribute("wearablesInv"), world);
        var drops = new List<ItemStack>();
        if (!creative) {
            // Small cabins take their item code from SmallCabinLayout under the gondolacablecar
            // domain. Other gondolas use GondolaConstants.RecoveredCabinItemCode.
            var cabinItem = world.GetItem(small ? new AssetLocation("gondolacablecar", SmallCabinLayout.ItemCodeFor(finish)) : GondolaConstants.RecoveredCabinItemCode(finish))
                ?? throw new InvalidDataException("Returned cabin item is unavailable.");
            // Each occupied module slot goes through PrepareModule, so one cushioned seat can
            // become two stacks.
            foreach (ItemSlot slot in modules) if (slot.Itemstack is ItemStack s) drops.AddRange(PrepareModule(s, world));
            if (!small && !GondolaConstants.IsModularCabinVariant(finish)) {
                // Legacy modular gondolas hard-fixed a nested wood-seat inventory.
                // Return those native seat items for every such cabin, including
                // both starting seats on an otherwise empty Passenger. Huge and
                // Small cabins have deliberately different module layouts.
                var seat = world.GetItem(new AssetLocation("gondolacablecar", "gondola-seat-walnut")) ?? throw new InvalidDataException("Legacy cabin seat item is unavailable.");
                // A cargo finish returns 2 walnut seats and any other legacy finish returns 4. For
                // example, "passenger" adds four stacks of one seat each.
                for (int i = 0; i < (finish == "cargo" ? 2 : 4); i++) drops.Add(new ItemStack(seat, 1));
            }
            // The cabin item itself comes last and carries data taken from the cabin's watched
            // attributes.
            drops.Add(CabinBuildCodec.RecoveredItem(cabinItem, entity.WatchedAttributes));
        }
        return new VirtualTransportRecoveryPlan(new VirtualTransportToken(source.TransportId, source.Generation),
            cab.EntityId, drops, source.Entities.Skip(1).ToList());
    }

    /// <summary>
    /// Checks a saved inventory tree against its declared slot count, then rebuilds it in a
    /// detached scratch inventory. It throws rather than drop or trim any stack.
    /// </summary>
    internal static InventoryGeneric ReadInventory(ITreeAttribute saved, IWorldAccessor world) {
        var count = saved?["qslots"] as IntAttribute;
        // A qslots value that is missing, not an int, negative or above 4096 is rejected.
        if (count == null || count.value < 0 || count.value > 4096)
            throw new InvalidDataException("Saved cabin inventory is missing or has invalid slot count.");
        int slots = count.value;
        var tree = saved.GetTreeAttribute("slots");
        // A missing slots tree is accepted only when the declared count is 0.
        if (tree == null && slots != 0) throw new InvalidDataException("Saved cabin inventory has no slot data.");
        if (tree != null) {
            // Slot indices and item payloads cannot be interpreted by the
            // current modular layout. Never clone-and-truncate hidden items.
            foreach (var keyValue in tree) {
                // Keys must parse with no sign or whitespace, fall within 0..slots-1, and
                // round-trip exactly. With qslots 2, the keys "01", "+1" and "2" are all rejected,
                // and so is any non-itemstack value.
                if (!int.TryParse(keyValue.Key, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var i)
                    || i < 0 || i >= slots || keyValue.Key != i.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    || keyValue.Value is not ItemstackAttribute)
                    throw new InvalidDataException("Saved cabin inventory contains an unrecognized slot; refusing to truncate it.");
            }
        }
        // Isolate reconstruction so a malformed save cannot mutate unsaved
        // world-owned cabin state. Carrying the runtime wood attribute requires
        // the same exact variant unpacking that normal pickup uses.
        var scratch = new InventoryGeneric(slots, "gondola-recovery-plan", null, null);
        // A clone is loaded so the caller's saved tree is not handed to the scratch inventory.
        scratch.FromTreeAttributes(saved.Clone());
        // A stack with a size of zero or less, or one whose collectible does not resolve in this
        // world, fails the whole read.
        foreach (ItemSlot slot in scratch) if (slot.Itemstack is ItemStack s &&
            (s.StackSize <= 0 || !s.ResolveBlockOrItem(world)))
            throw new InvalidDataException("Saved module cannot be resolved; its original journal remains intact.");
        return scratch;
    }
    /// <summary>
    /// A seat with a cushion is split into the cloth item plus the bare seat of the same wood. Each
    /// gets the original stack size, and the seat keeps a clone of the attributes. Every other
    /// stack goes to SmallCabinRecovery.PrepareStack.
    /// </summary>
    internal static IReadOnlyList<ItemStack> PrepareModule(ItemStack original, IWorldAccessor world) {
        // Pickup packs the comfortable seat's runtime cushion as its own
        // cloth item.
        string cushion = original.ItemAttributes?["comfortableCushion"].AsString();
        if (GondolaCabinModules.IsSeat(original) && cushion != null && cushion != "none") {
            string wood = original.Collectible.Variant?["wood"];
            var cloth = world.GetItem(new AssetLocation("game", "cloth-" + cushion));
            var base_ = wood == null ? null : world.GetItem(new AssetLocation("gondolacablecar", "gondola-seat-" + wood));
            // If either the cloth item or the wood seat item is missing, the stack falls through
            // to the general path unchanged.
            if (cloth != null && base_ != null)
                return new[] { new ItemStack(cloth, original.StackSize),
                    new ItemStack(base_, original.StackSize) { Attributes = original.Attributes.Clone() } };
        }
        return SmallCabinRecovery.PrepareStack(original, original.Collectible.GetCollectibleInterface<IHeldBag>(), world);
    }
    // Select exactly the native item of a restored variant; never collapse it
    // to a plain gondola or plain small cabin just because they share a broad class.
    private static string Variant(AssetLocation code, bool small) {
        if (code.Domain != "gondolacablecar") throw new InvalidDataException("Foreign cabin cannot use gondola recovery.");
        if (small) return code.Path switch {
            "cabin-small-rustic" => "rustic", "cabin-small" => "small", _ => throw new InvalidDataException("Unknown small cabin variant.") };
        return code.Path switch {
            "cabin" => "passenger", "cabin-cargo" => "cargo", "cabin-universal" => "universal",
            "cabin-luxury" => "luxury", "cabin-steampunk" => "steampunk",
            "cabin-derelict" => "derelict", "cabin-viking" => "viking", _ => throw new InvalidDataException("Unknown cabin variant must not be replaced by an ordinary cabin item.") };
    }

    /// <summary>
    /// Needs a server-side API for the same world, a non-empty cabin identity, a snapshot with only
    /// the cabin record, and furnishings that load. Animals are therefore never part of a house
    /// plan.
    /// </summary>
    private static VirtualTransportRecoveryPlan PrepareHouse(VirtualCabinSnapshot source,
        EntityLargeGondolaCabin house, IWorldAccessor world, ICoreAPI api, bool creative) {
        if (api == null || api.Side != EnumAppSide.Server || api.World != world ||
            house.CabinIdentity == Guid.Empty || source.Entities.Count != 1 ||
            house.Attributes.GetTreeAttribute("largeHouseFurnishings") is not TreeAttribute furnishings ||
            !LargeHouseFurnishing.TryLoad(furnishings, out var furniture))
            throw new InvalidDataException("Large house return requires its own valid furnishings and server adapter.");
        // A legacy attachment inventory, if present, must hold no items. It is also fully
        // validated by ReadInventory.
        if (house.WatchedAttributes.GetTreeAttribute("wearablesInv") is ITreeAttribute oldFittings && ReadInventory(oldFittings, world).Any(slot => !slot.Empty))
            throw new InvalidDataException("Large house cannot silently discard an unexpected legacy attachment inventory.");
        var drops = new List<ItemStack>();
        ItemStack kit = null;
        // The kit is built here so a missing item fails early, but it is only appended after every
        // furnishing.
        if (!creative) {
            var item = world.GetItem(new AssetLocation(HouseItemCode)) ?? throw new InvalidDataException("Returned Huge cabin item is unavailable.");
            kit = CabinBuildCodec.RecoveredItem(item, house.WatchedAttributes);
        }
        // Modules are handled in Id order, so the drop order does not depend on how the snapshot
        // is stored.
        foreach (LargeHouseModule module in furniture.Snapshot.OrderBy(m => m.Id)) {
            if (LargeWorkplaceCarry.Supported(module.Kind)) {
                // Supported workplace kinds are prepared by LargeWorkplaceCarry, which is also
                // given the drops gathered so far.
                drops.Add(LargeWorkplaceCarry.Prepare(api, house.CabinIdentity, module, drops));
            } else {
                var state = module.State;
                // The receipt is cloned from the module state, so resolving it does not touch the
                // stored stack.
                var receipt = state.GetItemstack("furnitureItem", null)?.Clone();
                if (receipt == null || !receipt.ResolveBlockOrItem(world) ||
                    !LargeWorkplacePickup.ReceiptMatches(module.Kind, receipt))
                    throw new InvalidDataException("Large furnishing has no valid exact return receipt.");
                if (module.Kind is LargeHouseModuleKind.ToolRack or LargeHouseModuleKind.Table) {
                    bool isTable = module.Kind == LargeHouseModuleKind.Table;
                    if (!(isTable ? LargeTableFurniture.ValidPrivate(state) : LargeToolRackFurniture.ValidPrivate(state))) throw new InvalidDataException("Large display state is invalid.");
                    // A table yields up to 4 held items and a tool rack up to 3 tools, each
                    // through PrepareModule, before the furniture receipt itself.
                    for (int i = 0; i < (isTable ? 4 : 3); i++) if ((isTable ? LargeTableFurniture.Item(state, i, world) : LargeToolRackFurniture.GetTool(state, i, world)) is ItemStack t)
                        drops.AddRange(PrepareModule(t, world));
                    drops.AddRange(PrepareModule(receipt, world));
                } else if (module.Kind == LargeHouseModuleKind.Container) {
                    // Unlike other furnishings, chest storage is the item's native
                    // inventory. Capture the final server-side save/journal state;
                    // failing then-or-now validation leaves Huge untouched.
                    if (state.GetTreeAttribute("workplace") is not TreeAttribute native)
                        throw new InvalidDataException("Large storage has no current native inventory.");
                    // The native chest is rebuilt from a clone of its saved tree. Its kind, block
                    // code and empty pending-returns list must all agree with the receipt.
                    var current = LargeNativeWorkplace.Restore(api, house.CabinIdentity, module.Id, (TreeAttribute)native.Clone());
                    if (current.Kind != module.Kind || current.Native is not LargeNativeContainer chest ||
                        current.Boundary.Block.Code != receipt.Block?.Code || current.Boundary.PendingReturns.Count != 0)
                        throw new InvalidDataException("Large storage receipt and current inventory disagree.");
                    // The chest's captured stack takes the place of the receipt, so its contents
                    // travel inside the returned item.
                    drops.AddRange(PrepareModule(chest.CaptureStack(), world));
                } else drops.AddRange(PrepareModule(receipt, world));
            }
        }
        // Creative mode drops everything collected, including furnishing contents, after all
        // checks above have still run.
        if (!creative) drops.Add(kit); else drops.Clear();
        // 4096 is the largest number of stacks a house return may produce.
        if (drops.Count > 4096) throw new InvalidDataException("Large cabin return exceeds the native delivery limit.");
        return new VirtualTransportRecoveryPlan(new VirtualTransportToken(source.TransportId, source.Generation), house.EntityId, drops, new List<NativeTransportEntity>());
    }
}

// Every cleanup payload inside a batch is cloned with the intent. The save
// codec and transaction both use this, so copying the batch is complete by
// construction rather than by two independently maintained member lists.
[ProtoBuf.ProtoContract] internal sealed class VirtualTransportReturnBatch {
    [ProtoBuf.ProtoMember(1)] public int Schema { get; set; } = 1;
    [ProtoBuf.ProtoMember(2)] public List<NativeTransportEntity> Entities { get; set; } = new();
    [ProtoBuf.ProtoMember(3)] public VirtualTransportReturnIntent Intent { get; set; }
    /// <summary>
    /// Copies the intent and each entity record deeply. With keepPayload false, Data becomes an
    /// empty array, which is the form a retired batch's Validate requires.
    /// </summary>
    internal VirtualTransportReturnBatch Copy(bool keepPayload = true) => new() {
        Schema = Schema, Intent = Intent?.Copy(), Entities = Entities.Select(e =>
            new NativeTransportEntity { EntityId = e.EntityId, Code = e.Code, ClassName = e.ClassName, SeatId = e.SeatId,
                Data = keepPayload ? (byte[])e.Data.Clone() : Array.Empty<byte>() }).ToList() };
    /// <summary>
    /// source[0] is the cabin id and the rest are animal ids. When retired is true every payload
    /// must be empty, and otherwise every payload must be non-empty.
    /// </summary>
    internal void Validate(IReadOnlyList<long> source, bool retired) {
        Intent?.Validate(source[0]);
        if (Schema != 1 || Entities == null || Entities.Count > 4096) throw new InvalidDataException("Invalid return batch.");
        var ids = new HashSet<long>(); long total = 0;
        foreach (var e in Entities) {
            // Returned cargo/animal identities may legitimately equal past cable/
            // anchor serials. Fresh drops use different local ids, so the source
            // checkpoint elsewhere may not be treated as a globally unique namespace.
            if (e == null || e.EntityId <= 0 || !ids.Add(e.EntityId) || e.EntityId == source[0] ||
                string.IsNullOrWhiteSpace(e.Code) || string.IsNullOrWhiteSpace(e.ClassName) || e.SeatId != "" ||
                e.Data == null || (retired ? e.Data.Length != 0 : e.Data.Length == 0))
                throw new InvalidDataException("Invalid returned entity identity or native payload.");
            // The durable ledger separates drops from animals without retaining
            // their class names. A native create failure halts the exit; never
            // demote a pending ItemEntity to an animal-looking null inventory.
            if (source.Skip(1).Contains(e.EntityId) ? e.ClassName == "EntityItem" : e.ClassName != "EntityItem")
                throw new InvalidDataException("Returned entity has an invalid role.");
            // The checked sum throws on overflow rather than wrapping below the size cap.
            total = checked(total + e.Data.Length);
        }
        // Every transported animal id must appear in the batch.
        if (source.Skip(1).Any(id => !ids.Contains(id))) throw new InvalidDataException("Return batch cannot discard a transported animal.");
        // 67108864 bytes is 64 MiB of combined payload.
        if (total > 67108864L) throw new InvalidDataException("Return batch exceeds the native snapshot safety limit.");
    }
}

[ProtoBuf.ProtoContract] internal sealed class VirtualTransportReturnIntent {
    [ProtoBuf.ProtoMember(1)] public int Schema { get; set; } = 1;
    [ProtoBuf.ProtoMember(2)] public bool Small { get; set; }
    [ProtoBuf.ProtoMember(3)] public string RouteId { get; set; } = "";
    [ProtoBuf.ProtoMember(4)] public long SourceRevision { get; set; }
    [ProtoBuf.ProtoMember(5)] public long CabinEntityId { get; set; }
    [ProtoBuf.ProtoMember(6)] public string CabinId { get; set; } = "";
    /// <summary>
    /// Only a small-cabin intent may carry a layout, as Validate enforces.
    /// </summary>
    [ProtoBuf.ProtoMember(7)] public VirtualTransportFleetReturnLayout FleetLayout { get; set; }
    [ProtoBuf.ProtoMember(8)] public bool Medium { get; set; }
    [ProtoBuf.ProtoMember(9)] public bool House { get; set; }

    internal VirtualTransportReturnIntent Copy() => new() {
        Schema = Schema, Small = Small, RouteId = RouteId, SourceRevision = SourceRevision,
        CabinEntityId = CabinEntityId, CabinId = CabinId, FleetLayout = FleetLayout?.Copy(), Medium = Medium,
        House = House };
    /// <summary>
    /// At most one of Small, Medium and House may be set. With none set, CabinId must be empty, and
    /// otherwise it must be non-blank. For example, Small and Medium together give a count of 2 and
    /// throw. House also needs CabinId to be a non-empty GUID in 32-digit "N" form.
    /// </summary>
    internal void Validate(long cabin) {
        if (Schema != 1 || CabinEntityId != cabin || cabin <= 0 || string.IsNullOrWhiteSpace(RouteId) ||
            RouteId.Length > 256 || SourceRevision < 0 || CabinId == null || CabinId.Length > 256 ||
            (Small ? 1 : 0) + (Medium ? 1 : 0) + (House ? 1 : 0) > 1 ||
            (Small || Medium || House ? string.IsNullOrWhiteSpace(CabinId) : CabinId.Length != 0) || House && (!Guid.TryParseExact(CabinId, "N", out var house) || house == Guid.Empty))
            throw new InvalidDataException("Invalid durable return cleanup identity.");
        if (FleetLayout != null) { if (!Small) throw new InvalidDataException("Large cabin return cannot reposition a small fleet."); FleetLayout.Validate(); }
    }
    /// <summary>
    /// Compares every field. A null layout equals only a null layout, and two layouts are compared
    /// with their own SameAs.
    /// </summary>
    internal bool SameAs(VirtualTransportReturnIntent other) => other != null && Schema == other.Schema && Small == other.Small &&
        Medium == other.Medium && House == other.House && RouteId == other.RouteId && SourceRevision == other.SourceRevision && CabinEntityId == other.CabinEntityId &&
        CabinId == other.CabinId && (FleetLayout == null ? other.FleetLayout == null : other.FleetLayout != null && FleetLayout.SameAs(other.FleetLayout));
}

// Common durable provenance allowed to survive an ordinary route commit.
internal static class VirtualTransportReturnReconciliation {
    /// <summary>
    /// Round-trips the checkpoint through Encode and Decode with its world id. Single throws unless
    /// the ledger has exactly one entry. That entry must be Retired and carry a non-house intent
    /// whose Small and Medium flags match the caller's system.
    /// </summary>
    private static VirtualTransportReturnIntent Intent(VirtualTransportCheckpoint checkpoint, bool small, bool medium = false) {
        var receipt = VirtualTransportCheckpoint.Decode(checkpoint.Encode(), checkpoint.WorldId);
        var entry = Vintagestory.API.Util.SerializerUtil.Deserialize<VirtualTransportLedgerSave>(receipt.Ledger).Entries.Single();
        if (entry.Phase != VirtualTransportPhase.Retired || entry.Returns?.Intent is not { } intent || intent.House || intent.Small != small || intent.Medium != medium)
            throw new InvalidOperationException("Cleanup requires a confirmed return receipt for this system.");
        return intent;
    }
    /// <summary>
    /// Works on a serialize-and-deserialize copy, so the current records are never changed. Take(2)
    /// is enough to tell one owner from an ambiguous pair, and the method returns null when no
    /// route still holds the cabin.
    /// </summary>
    internal static RouteRecord PrepareLarge(VirtualTransportCheckpoint receipt, IEnumerable<RouteRecord> current) {
        var intent = Intent(receipt, false);
        var matched = current.Where(r => r.Cabin.Exists && r.Cabin.EntityId == intent.CabinEntityId).Take(2).ToArray();
        if (matched.Length == 0) return null;
        if (matched.Length != 1) throw new InvalidDataException("Returned cabin has ambiguous current ownership.");
        var route = matched[0];
        // The revision check applies only when the route keeps the intent's id. A route with a
        // different id is allowed through.
        if (route.RouteId == intent.RouteId && route.Revision < intent.SourceRevision) throw new InvalidDataException("Route predates the return intent.");
        var next = Vintagestory.API.Util.SerializerUtil.Deserialize<RouteRecord>(Vintagestory.API.Util.SerializerUtil.Serialize(route));
        next.Cabin = new CabinRouteState(); next.Revision = checked(next.Revision + 1); return next;
    }
    internal static SmallCircuitRecord PrepareSmall(VirtualTransportCheckpoint receipt, IEnumerable<SmallCircuitRecord> current) {
        var intent = Intent(receipt, true);
        // Cabins match on either the entity id or the cabin id. The check below then requires both
        // to match, so a slot whose identity was reassigned throws instead of being removed.
        var matched = current.SelectMany(c => c.Cabins.Where(b => b.EntityId == intent.CabinEntityId ||
            b.CabinId == intent.CabinId).Select(b => (c, b))).Take(2).ToArray();
        if (matched.Length == 0) return null;
        if (matched.Length != 1 || matched[0].b.EntityId != intent.CabinEntityId || matched[0].b.CabinId != intent.CabinId)
            throw new InvalidDataException("Returned small cabin identity was reassigned or has ambiguous ownership.");
        var circuit = matched[0].c;
        if (circuit.CircuitId == intent.RouteId && circuit.Revision < intent.SourceRevision) throw new InvalidDataException("Circuit predates the return intent.");
        var next = Vintagestory.API.Util.SerializerUtil.Deserialize<SmallCircuitRecord>(Vintagestory.API.Util.SerializerUtil.Serialize(circuit));
        next.Cabins.RemoveAll(b => b.EntityId == intent.CabinEntityId);
        next.Revision = checked(next.Revision + 1);
        // This removal is not an ordinary speed command. Stop and reseed the
        // surviving world-space cabins onto the same cable/transit anchors.
        next.Speed = 0; next.Direction = 0; next.NeedsRedistribution = next.Cabins.Count > 0;
        if (intent.FleetLayout is { } layout)
            if (circuit.CircuitId == intent.RouteId && circuit.Revision == intent.SourceRevision && circuit.Progress == receipt.SmallCircuit.Progress && Math.Abs(circuit.Speed) <= 0.0001d && layout.Matches(next.Cabins))
                layout.Apply(next); // Never rewrite a circuit if ANY motion/platform fact was mutated meanwhile.
        return next;
    }
    /// <summary>
    /// Follows the same matching and copying as PrepareSmall but never applies a fleet layout. It
    /// also sets MotionPaused on the copy.
    /// </summary>
    internal static MediumCircuitRecord PrepareMedium(VirtualTransportCheckpoint receipt, IEnumerable<MediumCircuitRecord> current) {
        var intent = Intent(receipt, false, true);
        var matched = current.SelectMany(c => c.Cabins.Where(b => b.EntityId == intent.CabinEntityId || b.CabinId == intent.CabinId).Select(b => (c, b))).Take(2).ToArray();
        if (matched.Length == 0) return null;
        if (matched.Length != 1 || matched[0].b.EntityId != intent.CabinEntityId || matched[0].b.CabinId != intent.CabinId)
            throw new InvalidDataException("Returned Medium cabin identity was reassigned or has ambiguous ownership.");
        var circuit = matched[0].c;
        if (circuit.CircuitId == intent.RouteId && circuit.Revision < intent.SourceRevision) throw new InvalidDataException("Medium circuit predates the return intent.");
        var next = Vintagestory.API.Util.SerializerUtil.Deserialize<MediumCircuitRecord>(Vintagestory.API.Util.SerializerUtil.Serialize(circuit));
        next.Cabins.RemoveAll(b => b.EntityId == intent.CabinEntityId);
        next.Revision = checked(next.Revision + 1);
        next.Speed = 0; next.Direction = 0; next.MotionPaused = true; next.NeedsRedistribution = next.Cabins.Count > 0;
        return next;
    }
}
