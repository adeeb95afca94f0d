/*
 * Rebuilds a gondola cabin and its mounted animals from native saved entity records into a
 * VirtualCabinSnapshot, and later checks that the native save still holds that same group. Prepare
 * decodes the cabin, walks its seatdata, and requires each occupied seat and the animal's
 * mountedOn to point at each other. It throws InvalidDataException whenever anything fails to
 * agree. NativeTransportOwnerSave writes an owner store's bytes only when no newer save generation
 * is already stored. NativeTransportPersistenceProbe issues chunk reads at most once a second per
 * snapshot, and NativeTransportPersistenceProof checks the records read back by running them
 * through Prepare again.
 */
namespace GondolaCableCar;

using System.Buffers.Binary; using System.IO; using System.Linq;
using System.Text; using Vintagestory.API.Common.Entities; using Vintagestory.API.Datastructures;
using Vintagestory.API.Common; using Vintagestory.API.Config; using Vintagestory.API.Server; using Vintagestory.API.Util;

static class NativeTransportMigration {
    internal static VirtualCabinSnapshot ReadGroup(
        long cabinId, string transportId, long generation,
        IEnumerable<byte[]> chunks, Func<string, Entity> create,
        Dictionary<string, string> codeRemaps = null,
        Func<Entity, bool> acceptNative = null) {
        // Stored records from every chunk are flattened once; the resolver then decodes only the
        // requested id from that array, and GetValueOrDefault yields null for an absent id so
        // Prepare raises its own error.
        var bytes = chunks.SelectMany(NativeTransportChunkReader.StoredRecords).ToArray();
        return Prepare(cabinId, transportId, generation, id =>
            NativeTransportChunkReader.ReadRecords(bytes, new HashSet<long>{id}, create,
                codeRemaps, acceptNative).GetValueOrDefault(id), create, codeRemaps, acceptNative);
    }

    internal static VirtualCabinSnapshot Prepare(
        long cabinId, string transportId, long generation,
        Func<long, NativeTransportEntity> resolve, Func<string, Entity> create,
        Dictionary<string, string> codeRemaps = null, Func<Entity, bool> acceptNative = null)
    {
        var saved = resolve(cabinId) ?? throw new InvalidDataException(
            "Original cabin data is unavailable.");
        var cabin = Read(saved, create, codeRemaps, acceptNative);
        // The decoded id must equal the requested one and the class must be one of the three
        // gondola cabin types, checked before any snapshot is built.
        if (cabin.EntityId != cabinId || (!(cabin is EntityGondolaCabin) &&
            !(cabin is EntitySmallGondolaCabin) && !(cabin is EntityLargeGondolaCabin)))
            throw new InvalidDataException("Legacy transport does not reference a gondola.");
        // The cabin is always the first snapshot entry, with an empty seat id;
        // NativeTransportPersistenceProof.Matches relies on index 0 being the cabin.
        var snapshot = new VirtualCabinSnapshot { TransportId = transportId,
            Generation = generation, Dimension = cabin.Pos.Dimension }; snapshot.Entities.Add(Copy(saved, ""));
        // Seeded with the cabin id so a passenger equal to the cabin, or a passenger listed twice,
        // fails ids.Add.
        var ids = new HashSet<long> { cabinId };
        var supportedSeats = new HashSet<string>(StringComparer.Ordinal);
        var seats = cabin.WatchedAttributes.GetTreeAttribute("seatdata");
        // A large cabin needs a non-empty CabinIdentity and may carry no passengers at all: any
        // seat entry that is not a tree, or has a nonzero passenger, rejects it.
        if (cabin is EntityLargeGondolaCabin large && (large.CabinIdentity == Guid.Empty ||
                (seats != null && seats.Any(p => !(p.Value is ITreeAttribute a) ||
                a.GetLong("passenger", 0) != 0))))
            throw new InvalidDataException("Large house native source has no identity or " +
                "unsupported saved passengers.");
        if (seats != null) foreach (var pair in seats) {
            var a = pair.Value as ITreeAttribute ?? throw new InvalidDataException("Invalid saved seat data.");
            var passenger = a.GetLong("passenger", 0);
            // A seat with passenger 0 is empty and adds nothing to the snapshot.
            if (passenger == 0) continue; var post = a.GetString("seatid", "");
            // Example: two seats both holding passenger 42 pass on the first and fail ids.Add on
            // the second; two passengers on the same seatid fail supportedSeats.Add.
            if (passenger < 0 || !ids.Add(passenger) || !supportedSeats.Add(post) ||
                !GondolaAnimalTransport.TryPostSeatId(post, out _)) throw new InvalidDataException(
                "Occupied legacy seat is not a unique supported animal post.");
            var ridden = resolve(passenger) ?? throw new InvalidDataException(
                "Mounted animal data is unavailable; cabin must stay untouched.");
            var animal = Read(ridden, create, codeRemaps, acceptNative);
            // Only a non-player EntityAgent with a supported animal code, in the cabin's
            // dimension, can be carried.
            if (animal.EntityId != passenger || !(animal is EntityAgent) ||
                animal is EntityPlayer || !GondolaAnimalTransport.IsSupportedAnimalCode(animal.Code) ||
                animal.Pos.Dimension != snapshot.Dimension) throw new InvalidDataException(
                "Saved passenger is not a supported animal in the cabin dimension.");
            var mount = animal.WatchedAttributes.GetTreeAttribute("mountedOn");
            // The animal's mountedOn must name this cabin id and the same seat id the cabin lists;
            // a one-sided record is rejected.
            if (!(mount?["entityIdMount"] is LongAttribute mounted &&
                  mounted.value == cabinId && mount["seatId"] is StringAttribute seatAttribute &&
                  seatAttribute.value == post))
                throw new InvalidDataException("Saved animal and cabin disagree about their mount; retain native data until reconciled.");
            snapshot.Entities.Add(Copy(ridden, post));
        }
        // The finished snapshot also passes the codec's own validation before it is returned.
        VirtualCabinSnapshotCodec.Validate(snapshot); return snapshot;
    }

    static Entity Read(NativeTransportEntity saved, Func<string, Entity> create,
        Dictionary<string, string> codeRemaps,
        Func<Entity, bool> acceptNative) {
        var entity = create(saved.ClassName) ?? throw new InvalidDataException("Saved entity class is unavailable.");
        // Decoding is only done into a fresh instance, so no live or registered entity is
        // overwritten; an already assigned id also counts as not fresh.
        if (entity.World != null || entity.Api != null || entity.EntityId != 0)
            throw new InvalidDataException("Legacy decoding requires a fresh unregistered instance.");
        VirtualCabinSnapshotCodec.ReadEntity(saved, entity, codeRemaps);
        // acceptNative lets the caller reject a decoded copy, such as one from another transport
        // generation, before it is used.
        if (acceptNative != null && !acceptNative(entity))
            throw new InvalidDataException("Native transport copy is not the authoritative live generation.");
        return entity;
    }

    /// <summary>
    /// Data is cloned so the snapshot never shares a byte array with the source record; only the
    /// seat id differs from the original.
    /// </summary>
    static NativeTransportEntity Copy(NativeTransportEntity original, string seat) =>
        new() {
            EntityId = original.EntityId, Code = original.Code,
            ClassName = original.ClassName, Data = (byte[])original.Data.Clone(), SeatId = seat
        };
}

/// <summary>
/// Holds one owner store's serialized bytes with the save generation read from them, and writes or
/// checks them against a SaveGame.
/// </summary>
sealed class NativeTransportOwnerSave {
    readonly byte[] bytes;
    internal string Key { get; }
    internal long Generation { get; }
    internal long Size => bytes.Length;
    internal NativeTransportOwnerSave(string key, byte[] data) {
        // The input is cloned, so later changes to the caller's array cannot affect Apply or
        // Confirmed.
        Key = key; bytes = (byte[])data.Clone();
        Generation = ReadGeneration(key, bytes);
        if (Generation <= 0) throw new InvalidDataException(
            "Owner snapshot requires a positive save generation.");
    }
    /// <summary>
    /// Each of the four known owner keys maps to its save type; any other key throws, so no
    /// instance exists for another store.
    /// </summary>
    static long ReadGeneration(string key, byte[] data) => key switch {
        "gondolacablecar:routes" => SerializerUtil.Deserialize<RouteWorldSave>(data).SaveGeneration,
        "gondolacablecar:small-circuits" => SerializerUtil.Deserialize<SmallCircuitWorldSave>(data).SaveGeneration,
        "gondolacablecar-medium-circuits-v1" => SerializerUtil.Deserialize<MediumCircuitWorldSave>(data).SaveGeneration,
        "gondolacablecar:large-single-routes" => LargeGeneration(data),
        _ => throw new InvalidDataException("Not a gondola owner store.")
    };
    static long LargeGeneration(byte[] data) {
        var save = SerializerUtil.Deserialize<LargeSingleWorldSave>(data);
        if (!save.Valid()) throw new InvalidDataException("Invalid Large Single owner snapshot.");
        return save.Generation;
    }
    /// <summary>
    /// Writes only forward: with generation 7 stored, a save of generation 6 returns false and
    /// writes nothing, generation 8 overwrites, and generation 7 returns false when the bytes are
    /// identical or throws when they differ. A missing entry is always written, and true means data
    /// was stored.
    /// </summary>
    internal bool Apply(SaveGame saved) {
        var existing = saved.GetData(Key);
        if (existing != null) {
            long observed = ReadGeneration(Key, existing);
            if (observed > Generation) return false;
            if (observed == Generation) {
                if (!existing.AsSpan().SequenceEqual(bytes)) throw new InvalidDataException(
                    "Conflicting owner save generation.");
                return false;
            }
        }
        saved.StoreData(Key, (byte[])bytes.Clone());
        return true;
    }

    /// <summary>
    /// True when the stored entry is this exact save or a newer generation; a missing entry is
    /// never confirmed.
    /// </summary>
    internal bool Confirmed(SaveGame saved) {
        var raw = saved.GetData(Key);
        if (raw == null) return false;
        long observed = ReadGeneration(Key, raw);
        return observed > Generation || (observed == Generation && raw.AsSpan().SequenceEqual(bytes));
    }

    /// <summary>
    /// Checks that a confirmed owner store no longer lists the node id as a route node, circuit
    /// structure or large-route control; if a newer generation is stored, that newer data is what
    /// gets searched. An empty id gives false.
    /// </summary>
    internal bool ConfirmsRemovedStructure(SaveGame saved, string nodeId) {
        if (string.IsNullOrEmpty(nodeId) || !Confirmed(saved)) return false;
        var raw = saved.GetData(Key);
        return Key switch {
            "gondolacablecar:routes" => !SerializerUtil.Deserialize<RouteWorldSave>(raw)
                .Routes.Any(r => r.Nodes.Any(n => n.NodeId == nodeId)),
            "gondolacablecar:small-circuits" => !SerializerUtil.Deserialize<SmallCircuitWorldSave>(raw)
                .Circuits.Any(c => c.Structures.Any(s => s.Id == nodeId)),
            "gondolacablecar-medium-circuits-v1" => !SerializerUtil.Deserialize<MediumCircuitWorldSave>(raw)
                .Circuits.Any(c => c.Structures.Any(s => s.Id == nodeId)),
            "gondolacablecar:large-single-routes" => !SerializerUtil.Deserialize<LargeSingleWorldSave>(raw)
                .Routes.Any(r => r.Nodes.Any(n => n.Id == nodeId || n.Controls.Any(
                    c => c.Id == nodeId))),
            _ => false
        };
    }
}

#pragma warning disable CA1001
/// <summary>
/// Polls asynchronous native chunk reads until the saved chunks are shown to hold the snapshot's
/// group; read returns a request id that cancel aborts, and report receives at most one error per
/// tracked snapshot.
/// </summary>
sealed class NativeTransportPersistenceProbe(
    Func<IEnumerable<NativeTransportChunkAddress>,
        Action<NativeTransportReadResult>, long> read,
    Func<long, bool> cancel, Func<string, Entity> create,
    Action<Exception> report,
    Dictionary<string, string> remaps = null) : IDisposable {
    /// <summary>
    /// cycle numbers each attempt so callbacks from an earlier attempt or a reset are ignored;
    /// nextRead is the earliest time in ms for another read.
    /// </summary>
    string transport; long generation, cycle, requestId, nextRead;
    bool pending, confirmed, disposed, reported;
    internal bool Poll(VirtualCabinSnapshot snapshot,
        Func<IEnumerable<NativeTransportChunkAddress>> locations, long nowMs) {
        ObjectDisposedException.ThrowIf(disposed, this);
        // A different transport id or generation starts over: any in-flight read is cancelled and
        // confirmation is cleared.
        if (transport != snapshot.TransportId || generation != snapshot.Generation) {
            Reset(); VirtualCabinSnapshotCodec.Validate(snapshot);
            transport = snapshot.TransportId; generation = snapshot.Generation;
        }
        if (confirmed) return true;
        if (pending || nowMs < nextRead) return false;
        // Reads are throttled to one per second: a poll at 5000 ms sets nextRead to 6000, so
        // earlier polls return false; checked throws on overflow instead of wrapping.
        nextRead = checked(nowMs + 1000); var attempt = ++cycle;
        try {
            // Taking 28 is enough to detect more than 27 distinct addresses without enumerating
            // the whole sequence.
            var addresses = locations().Take(28).Distinct().ToArray();
            if (addresses.Length == 0 || addresses.Length > 27 ||
                addresses.Any(a => a.Dimension != snapshot.Dimension))
                throw new InvalidDataException("Invalid native proof source locations.");
            var wanted = snapshot.Entities.Select(e => e.EntityId).ToHashSet();
            // pending is set before calling read because the callback may run synchronously inside
            // it.
            pending = true; var id = read(addresses, result => {
                // A callback after disposal or from a superseded attempt is dropped without
                // touching state.
                if (disposed || attempt != cycle) return; pending = false; requestId = 0;
                try {
                    // A read error is rethrown so the catch below reports it once.
                    if (result.Error != null) throw result.Error;
                    var records = new Dictionary<long, NativeTransportEntity>();
                    // Each chunk is decoded for the wanted ids only, keeping entities whose
                    // transport generation matches; the same id found in two chunks throws as
                    // ambiguous.
                    foreach (var chunk in result.Chunks.Values)
                        foreach (var entry in NativeTransportChunkReader.Read(chunk, wanted,
                                     create, remaps, entity =>
                                         NativeTransportGeneration.Matches(entity, snapshot.TransportId,
                                             snapshot.Generation)))
                            if (!records.TryAdd(entry.Key, entry.Value))
                                throw new InvalidDataException("Ambiguous native saved transport member.");
                    confirmed = NativeTransportPersistenceProof.Matches(
                        snapshot, records, create, remaps);
                } catch (Exception error) { ReportOnce(error); }
            });
            // The request id is kept only while this attempt is still waiting; a callback that
            // already ran synchronously leaves pending false, so nothing remains to cancel.
            if (pending && attempt == cycle) requestId = id;
        } catch (Exception error) { pending = false; requestId = 0; ReportOnce(error); }
        return confirmed;
    }
    /// <summary>
    /// Only the first error is reported until the next Reset, and exceptions thrown by report
    /// itself are swallowed.
    /// </summary>
    void ReportOnce(Exception error) { if (reported) return; reported = true; try { report(error); } catch { } }
    internal void Reset() {
        // Incrementing cycle invalidates any callback still in flight; the old request is
        // cancelled only after the state is cleared.
        cycle++; var old = requestId;
        requestId = 0; pending = confirmed = false; transport = null; generation = nextRead = 0;
        reported = false; if (old != 0) cancel(old);
    }
    public void Dispose() {
        // disposed is set before Reset so late callbacks are dropped, and any later Poll throws
        // ObjectDisposedException.
        if (disposed) return; disposed = true; Reset();
    }
}
#pragma warning restore CA1001

static class NativeTransportPersistenceProof {
    /// <summary>
    /// Maps each restored entity to the chunk it sits in; restored must be in the same order as
    /// expected.Entities, since they are compared by index.
    /// </summary>
    internal static NativeTransportChunkAddress[] RestoredLocations(
        VirtualCabinSnapshot expected, IReadOnlyList<Entity> restored) {
        if (restored.Count != expected.Entities.Count || restored.Count == 0)
            throw new InvalidOperationException("Restored native persistence group is incomplete.");
        var locations = new NativeTransportChunkAddress[restored.Count];
        for (int i = 0; i < restored.Count; i++) {
            var entity = restored[i]; var record = expected.Entities[i];
            // Id, code, dimension and transport generation must all still match, and positions
            // must be finite before they are turned into chunk indices.
            if (entity.EntityId != record.EntityId || entity.Code?.ToString() != record.Code ||
                entity.Pos.Dimension != expected.Dimension ||
                !NativeTransportGeneration.Matches(
                    entity, expected.TransportId, expected.Generation) ||
                !double.IsFinite(entity.Pos.X) || !double.IsFinite(entity.Pos.Y) ||
                !double.IsFinite(entity.Pos.Z))
                throw new InvalidOperationException("Restored native persistence member identity changed.");
            // Floor division keeps negative positions in the right chunk: for a chunk size of 32,
            // X = -0.5 gives chunk -1 and X = 33 gives chunk 1; the checked casts throw when a
            // result leaves int range.
            locations[i] = checked(new NativeTransportChunkAddress(
                (int)Math.Floor(entity.Pos.X / GlobalConstants.ChunkSize),
                (int)Math.Floor(entity.Pos.Y / GlobalConstants.ChunkSize),
                (int)Math.Floor(entity.Pos.Z / GlobalConstants.ChunkSize), entity.Pos.Dimension));
        }
        // Members sharing a chunk collapse to a single address.
        return locations.Distinct().ToArray();
    }

    /// <summary>
    /// Returns false when a record is missing or differs, but the final Prepare call throws
    /// InvalidDataException on a contradiction instead of returning false.
    /// </summary>
    internal static bool Matches(VirtualCabinSnapshot expected,
        IReadOnlyDictionary<long, NativeTransportEntity> records,
        Func<string, Entity> create,
        Dictionary<string, string> codeRemaps = null) {
        VirtualCabinSnapshotCodec.Validate(expected);
        if (expected.Entities.Any(e => !records.ContainsKey(e.EntityId))) return false;
        foreach (var record in expected.Entities) {
            var source = records[record.EntityId];
            if (source.ClassName != record.ClassName) return false;
            var entity = create(source.ClassName);
            // An unavailable or non-fresh instance makes the match fail rather than throw.
            if (entity == null || entity.EntityId != 0 || entity.World != null ||
                entity.Api != null) return false;
            VirtualCabinSnapshotCodec.ReadEntity(source, entity, codeRemaps);
            // The remap is applied to the expected code, so a record saved under a remapped code
            // is compared with its replacement.
            var expectedCode = codeRemaps?.GetValueOrDefault(record.Code) ?? record.Code;
            if (entity.Code?.ToString() != expectedCode ||
                entity.Pos.Dimension != expected.Dimension ||
                !NativeTransportGeneration.Matches(entity, expected.TransportId, expected.Generation))
                return false;
        }
        // This also rejects reciprocal or seat/passenger contradictions.
        var prepared = NativeTransportMigration.Prepare(expected.Entities[0].EntityId,
            expected.TransportId, expected.Generation,
            id => records.GetValueOrDefault(id), create, codeRemaps,
            entity => NativeTransportGeneration.Matches(
                entity, expected.TransportId, expected.Generation));
        // Prepare returns the cabin plus occupied seats only, so equal counts and matching id and
        // seat pairs mean no member was dropped, added or moved to another seat.
        return prepared.Entities.Count == expected.Entities.Count &&
            prepared.Entities.All(saved => expected.Entities.Any(
                e => e.EntityId == saved.EntityId && e.SeatId == saved.SeatId));
    }
}
