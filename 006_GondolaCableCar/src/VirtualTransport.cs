/*
 * Turns a gondola cabin and its mounted animals into a checked byte snapshot, turns saved entries
 * back into entities, and tracks which transport holds authority over each entity id. Capture puts
 * the cabin first and each seated passenger after it. Encode wraps the serialized snapshot with a
 * SHA-256 digest, and Decode checks length, digest and structure before returning it; Validate
 * runs at all three steps. The authority index changes only in AcceptConfirmed, after Prepare has
 * checked the whole ledger against the previously accepted entries, so a rejected ledger leaves
 * every field as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Common.Entities;

namespace GondolaCableCar
{
    internal static class VirtualCabinSnapshotCodec
    {
        /// <summary>
        /// 64 MiB (67,108,864 bytes) caps one entity's serialized bytes, the encoded snapshot
        /// payload and the summed entity data; Decode allows 1024 extra bytes for the envelope
        /// around the payload.
        /// </summary>
        internal const int MaximumSnapshotBytes = 64 * 1024 * 1024;
        /// <summary>
        /// Only a live gondola with a world can be captured, and a large cabin also needs a
        /// non-empty identity; every failure throws InvalidDataException instead of returning a
        /// partial snapshot.
        /// </summary>
        internal static VirtualCabinSnapshot Capture(Entity cabin, string transportId, long generation)
        {
            if (cabin is not (EntityGondolaCabin or EntitySmallGondolaCabin or EntityLargeGondolaCabin))
                throw new InvalidDataException("Only gondola entities can own a virtual transport.");
            if (!cabin.Alive || cabin.World == null)
                throw new InvalidDataException("Cabin is not a live world entity.");
            if (cabin is EntityLargeGondolaCabin large && large.CabinIdentity == Guid.Empty)
                throw new InvalidDataException("Large cabin has no durable identity.");
            // A cabin without a seatable behavior has no seats, so its snapshot holds only the
            // cabin entry.
            var seats = cabin.GetBehavior<Vintagestory.GameContent.EntityBehaviorSeatable>()?.Seats ?? Array.Empty<Vintagestory.API.Common.IMountableSeat>();
            var passengers = new List<(Entity Entity, string SeatId)>();
            foreach (var seat in seats)
            {
                if (seat.Passenger is Vintagestory.API.Common.EntityPlayer)
                    throw new InvalidDataException("A player must never be serialized into virtual cargo.");
                if (seat.Passenger == null)
                {
                    // An empty seat that still has a passenger id for init is waiting for its
                    // entity to load; capturing it now would lose that animal, so capture is
                    // refused.
                    if (seat.PassengerEntityIdForInit != 0) throw new InvalidDataException("A saved passenger has not finished loading.");
                    continue;
                }
                // The passenger must be a live agent mounted on this exact seat with a supported
                // animal code.
                if (!seat.Passenger.Alive || seat.Passenger is not Vintagestory.API.Common.EntityAgent agent ||
                    agent.MountedOn != seat || !GondolaAnimalTransport.IsSupportedAnimalCode(agent.Code))
                    throw new InvalidDataException("Passenger cannot be safely captured as a supported mounted animal.");
                // Passengers are only collected here, so all seats are checked before any entity
                // is serialized.
                passengers.Add((agent, seat.SeatId));
            }
            var snapshot = new VirtualCabinSnapshot { TransportId = transportId, Generation = generation, Dimension = cabin.Pos.Dimension };
            // The cabin is entry 0 with an empty seat id, which Validate requires of the first
            // entry.
            snapshot.Entities.Add(CaptureEntity(cabin, "", cabin.World.ClassRegistry.GetEntityClassName(cabin.GetType())));
            foreach (var (entity, seatId) in passengers)
            {
                if (entity.Pos.Dimension != snapshot.Dimension)
                    throw new InvalidDataException("Passenger and cabin dimensions disagree.");
                snapshot.Entities.Add(CaptureEntity(entity, seatId, cabin.World.ClassRegistry.GetEntityClassName(entity.GetType())));
            }
            // Validate also checks the transport id and generation. For example, a transportId
            // that is not 32 hex digits in Guid "N" form throws here, after all entities have been
            // serialized.
            Validate(snapshot);
            return snapshot;
        }

        /// <summary>
        /// Writes the entity with ToBytes(writer, false) into memory and rejects it if the bytes
        /// exceed the limit; players are refused even when called directly.
        /// </summary>
        internal static NativeTransportEntity CaptureEntity(Entity entity, string seatId, string className)
        {
            if (entity is Vintagestory.API.Common.EntityPlayer) throw new InvalidDataException("Players cannot be virtualized.");
            using var ms = new MemoryStream();
            // The writer is disposed in its own using so its output is flushed before ms.Length is
            // read; leaveOpen keeps the stream usable for ToArray.
            using (var writer = new BinaryWriter(ms, System.Text.Encoding.UTF8, true)) entity.ToBytes(writer, false);
            if (ms.Length > MaximumSnapshotBytes) throw new InvalidDataException("Entity snapshot exceeds safety limit.");
            return new NativeTransportEntity
            {
                EntityId = entity.EntityId, Code = entity.Code.ToString(), ClassName = className,
                SeatId = seatId, Data = ms.ToArray()
            };
        }

        /// <summary>
        /// Fills a freshly created entity from saved.Data, then checks it against the envelope.
        /// With codeRemaps mapping the saved code "a" to "b", the restored entity must report "b".
        /// With null remaps, FromBytes gets an empty dictionary and the code must equal saved.Code.
        /// </summary>
        internal static void ReadEntity(NativeTransportEntity saved, Entity empty,
            Dictionary<string, string> codeRemaps = null)
        {
            if (empty is Vintagestory.API.Common.EntityPlayer) throw new InvalidDataException("Player restore is prohibited.");
            using var ms = new MemoryStream(saved.Data, false);
            using (var reader = new BinaryReader(ms))
            {
                empty.FromBytes(reader, false, codeRemaps ?? new Dictionary<string, string>());
                string expectedCode = codeRemaps?.GetValueOrDefault(saved.Code) ?? saved.Code;
                // Unread trailing bytes count as a mismatch, just like a wrong entity id or code.
                if (ms.Position != ms.Length || empty.EntityId != saved.EntityId || empty.Code.ToString() != expectedCode)
                    throw new InvalidDataException("Native entity payload does not match its transport envelope.");
            }
        }

        /// <summary>
        /// Validates, serializes the snapshot, caps its size, and stores a SHA-256 digest of those
        /// exact payload bytes next to them in a serialized envelope.
        /// </summary>
        internal static byte[] Encode(VirtualCabinSnapshot snapshot)
        {
            Validate(snapshot);
            var payload = Vintagestory.API.Util.SerializerUtil.Serialize(snapshot);
            if (payload.Length > MaximumSnapshotBytes) throw new InvalidDataException("Transport snapshot exceeds safety limit.");
            var envelope = new VirtualCabinEnvelope
            {
                Payload = payload,
                Digest = System.Security.Cryptography.SHA256.HashData(payload)
            };
            return Vintagestory.API.Util.SerializerUtil.Serialize(envelope);
        }

        internal static VirtualCabinSnapshot Decode(byte[] data)
        {
            // Reverses Encode. Null, empty or oversized input is rejected before deserializing.
            if (data == null || data.Length == 0 || data.Length > MaximumSnapshotBytes + 1024)
                throw new InvalidDataException("Invalid transport envelope length.");
            var envelope = Vintagestory.API.Util.SerializerUtil.Deserialize<VirtualCabinEnvelope>(data);
            // A missing payload or digest, or a digest that is not 32 bytes, is rejected before
            // hashing. The comparison uses FixedTimeEquals, and the payload is only deserialized
            // after the digest matches.
            if (envelope.Payload == null || envelope.Digest == null || envelope.Digest.Length != 32 ||
                !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    System.Security.Cryptography.SHA256.HashData(envelope.Payload), envelope.Digest))
                throw new InvalidDataException("Transport checksum failed; original data must be retained.");
            var snapshot = Vintagestory.API.Util.SerializerUtil.Deserialize<VirtualCabinSnapshot>(envelope.Payload);
            Validate(snapshot);
            return snapshot;
        }

        internal static void Validate(VirtualCabinSnapshot snapshot)
        {
            // Schema must be 1, the generation must be positive, and there must be 1 to 17
            // entities: the cabin plus up to 16 passengers.
            if (snapshot.Schema != 1 || !Guid.TryParseExact(snapshot.TransportId, "N", out _) || snapshot.Generation <= 0 ||
                snapshot.Entities == null || snapshot.Entities.Count == 0 ||
                snapshot.Entities.Count > 17)
                throw new InvalidDataException("Invalid or unsupported transport snapshot.");
            var ids = new HashSet<long>();
            var seats = new HashSet<string>(StringComparer.Ordinal);
            long bytes = 0;
            // bytes grows in the loop's increment, so an entity's Data length is added only after
            // that entity passes its checks and Data is known to be non-null.
            for (int i = 0; i < snapshot.Entities.Count; bytes += snapshot.Entities[i].Data.Length, i++)
            {
                var entity = snapshot.Entities[i];
                if (entity == null || entity.EntityId <= 0 || !ids.Add(entity.EntityId) ||
                    string.IsNullOrWhiteSpace(entity.Code) || string.IsNullOrWhiteSpace(entity.ClassName) ||
                    entity.Data == null || entity.Data.Length == 0 ||
                    (i == 0 ? entity.SeatId != "" : string.IsNullOrWhiteSpace(entity.SeatId) || !seats.Add(entity.SeatId)))
                    throw new InvalidDataException("Invalid entity or duplicate passenger in transport snapshot.");
            }
            // The limit covers only the entities' Data bytes, not the serialization overhead of
            // the other fields.
            if (bytes > MaximumSnapshotBytes) throw new InvalidDataException("Transport snapshot exceeds safety limit.");
        }
    }

    /// <summary>Authority index confirmed by the operational ledger. No gameplay save fields exist here.</summary>
    internal sealed class VirtualTransportAuthorityIndex
    {
        /// <summary>
        /// Last accepted entry per transport id, rebuilt on each accept; Prepare compares new
        /// ledger entries against these.
        /// </summary>
        private readonly Dictionary<string, VirtualTransportEntry> transports = new(StringComparer.Ordinal);
        /// <summary>
        /// Current claim per entity id. Ids missing from a later ledger keep their old claim,
        /// because only changed ids are overwritten.
        /// </summary>
        private readonly Dictionary<long, Claim> members = new();
        /// <summary>
        /// Hex SHA-256 of the Returns batch, kept only for transports accepted in the Returning
        /// phase.
        /// </summary>
        private readonly Dictionary<string, string> returnPayloadHashes = new(StringComparer.Ordinal);
        internal int Count => transports.Count;
        internal int MemberCount => members.Count;
        /// <summary>
        /// Highest epoch ever accepted; it never decreases.
        /// </summary>
        internal long MaximumGeneration { get; private set; }
        internal bool Owns(long entityId) => members.ContainsKey(entityId);
        internal string TransportOf(long entityId) => members.GetValueOrDefault(entityId)?.Transport;
        /// <summary>
        /// True only while the entity has a Live claim and NativeTransportGeneration.Matches the
        /// claim's transport and epoch.
        /// </summary>
        internal bool AllowsNativeLive(Entity entity) =>
            members.TryGetValue(entity.EntityId, out var claim) && claim.Phase == VirtualTransportPhase.Live &&
            NativeTransportGeneration.Matches(entity, claim.Transport, claim.Epoch);
        /// <summary>
        /// Runs every check of AcceptConfirmed without changing any field.
        /// </summary>
        internal void ValidateConfirmed(byte[] ledgerBytes) => Prepare(ledgerBytes);

        internal void AcceptConfirmed(byte[] ledgerBytes)
        {
            var (next, changes) = Prepare(ledgerBytes);
            // Validation is transactional; only this final replacement mutates the index.
            foreach (var entry in next)
            {
                // EntityIds and NativeReleases are rebuilt as new lists, so the stored entry keeps
                // its own lists for the next Prepare.
                transports[entry.Id] = new VirtualTransportEntry
                {
                    Id = entry.Id, Epoch = entry.Epoch, Phase = entry.Phase,
                    EntityIds = new List<long>(entry.EntityIds), Returns = entry.Returns?.Copy(false),
                    NativeReleases = entry.NativeReleases.Select(r => new NativePassengerRelease
                        { EntityId = r.EntityId, Generation = r.Generation }).ToList()
                };
                // Removing the hash for any other phase means Prepare only looks up a hash for a
                // transport whose last accepted phase was Returning, and then the hash is present.
                if (entry.Phase == VirtualTransportPhase.Returning) returnPayloadHashes[entry.Id] = ReturnHash(entry.Returns);
                else returnPayloadHashes.Remove(entry.Id);
                MaximumGeneration = Math.Max(MaximumGeneration, entry.Epoch);
            }
            foreach (var pair in changes) members[pair.Key] = pair.Value;
        }

        /// <summary>
        /// Loads the bytes through VirtualTransportLedger first, then deserializes the entries and
        /// checks each one against the accepted entry with the same id. Claims build up in a local
        /// map that shadows members, so later entries in the same ledger see earlier ones.
        /// </summary>
        private (List<VirtualTransportEntry> Entries, Dictionary<long, Claim> Claims) Prepare(byte[] ledgerBytes)
        {
            VirtualTransportLedger.Load(ledgerBytes);
            var next = Vintagestory.API.Util.SerializerUtil.Deserialize<VirtualTransportLedgerSave>(ledgerBytes).Entries;
            var changes = new Dictionary<long, Claim>();
            // For example, if the current claim has epoch 5: an epoch-3 historical or Live claim
            // is ignored, and an epoch-3 Dormant claim throws. Two transports at the same epoch
            // conflict. Another transport may take over only when neither claim is for a cabin and
            // the current claim is Live.
            void Add(long id, Claim next, bool historical)
            {
                var current = changes.GetValueOrDefault(id) ?? members.GetValueOrDefault(id);
                if (current != null)
                {
                    if (next.Epoch < current.Epoch)
                    {
                        // History may contain older generations, but never let one replace a newer
                        // authority. Stale current entries are rejected entry-by-entry before they get here.
                        if (historical || next.Phase == VirtualTransportPhase.Live) return;
                        throw new InvalidDataException("An older transport still has virtual custody of this entity.");
                    }
                    if (next.Epoch == current.Epoch && next.Transport != current.Transport)
                        throw new InvalidDataException("Conflicting native authority generation.");
                    if (next.Transport != current.Transport && (current.Cabin || next.Cabin || current.Phase != VirtualTransportPhase.Live))
                        throw new InvalidDataException("Native entity belongs to another non-live transport.");
                    // A release record at the same epoch as a current non-live claim would mean
                    // the entity is both released and held.
                    if (historical && next.Epoch == current.Epoch && current.Phase != VirtualTransportPhase.Live)
                        throw new InvalidDataException("Release history conflicts with virtual custody.");
                }
                changes[id] = next;
            }
            foreach (var entry in next)
            {
                // Transition rules apply only to transports accepted before; a new transport goes
                // straight to the claim checks.
                if (transports.TryGetValue(entry.Id, out var previous))
                {
                    if (entry.Epoch < previous.Epoch) throw new InvalidDataException("Stale native authority generation.");
                    // From Returning or Retired on, the epoch and return identities are fixed.
                    // Returning may only stay Returning or become Retired.
                    if (previous.Phase is VirtualTransportPhase.Returning or VirtualTransportPhase.Retired)
                    {
                        if (entry.Epoch != previous.Epoch || !SameReturnIdentities(previous.Returns, entry.Returns) ||
                            (previous.Phase == VirtualTransportPhase.Returning &&
                             entry.Phase is not (VirtualTransportPhase.Returning or VirtualTransportPhase.Retired)))
                            throw new InvalidDataException("A return transaction cannot change its generation or deliveries.");
                        // While the phase stays Returning, the whole serialized batch must hash
                        // the same, so even fields that SameReturnIdentities ignores cannot
                        // change.
                        if (previous.Phase == VirtualTransportPhase.Returning && entry.Phase == VirtualTransportPhase.Returning &&
                            returnPayloadHashes[entry.Id] != ReturnHash(entry.Returns))
                            throw new InvalidDataException("A prepared native return payload cannot be changed.");
                    }
                    else if (entry.Returns != null &&
                             (previous.Phase != VirtualTransportPhase.Dormant || entry.Phase != VirtualTransportPhase.Returning ||
                              entry.Epoch <= previous.Epoch))
                        throw new InvalidDataException("Returning requires a new dormant handover generation.");
                    // The cabin id at index 0 is fixed for the life of a transport.
                    if (entry.EntityIds[0] != previous.EntityIds[0]) throw new InvalidDataException("Cabin identity changed.");
                    // At the same epoch the id list must match in order, and releases must match
                    // as (id, generation) pairs sorted by id.
                    if (entry.Epoch == previous.Epoch &&
                        (!entry.EntityIds.SequenceEqual(previous.EntityIds) ||
                         !entry.NativeReleases.Select(r => (r.EntityId, r.Generation)).OrderBy(r => r.EntityId).SequenceEqual(
                             previous.NativeReleases.Select(r => (r.EntityId, r.Generation)).OrderBy(r => r.EntityId))))
                        throw new InvalidDataException("An existing generation cannot change its passenger claims.");
                    if (previous.Phase == VirtualTransportPhase.Retired && entry.Phase != VirtualTransportPhase.Retired)
                        throw new InvalidDataException("Retired transport cannot regain native authority.");
                    // Allowed same-epoch phase changes: Detaching to Dormant, Restoring to Live or
                    // Dormant, Returning to Retired, and Live or Dormant to Retired. For example,
                    // Live to Dormant at the same epoch throws, but the same change at a new epoch
                    // passes this check.
                    if (entry.Epoch == previous.Epoch && entry.Phase != previous.Phase &&
                        !(previous.Phase == VirtualTransportPhase.Detaching && entry.Phase == VirtualTransportPhase.Dormant) &&
                        !(previous.Phase == VirtualTransportPhase.Restoring &&
                          entry.Phase is VirtualTransportPhase.Live or VirtualTransportPhase.Dormant) &&
                        !(previous.Phase == VirtualTransportPhase.Returning && entry.Phase == VirtualTransportPhase.Retired) &&
                        !((previous.Phase is VirtualTransportPhase.Live or VirtualTransportPhase.Dormant) && entry.Phase == VirtualTransportPhase.Retired))
                        throw new InvalidDataException("Out-of-order native authority confirmation.");
                    // A dropped passenger must leave from a Live phase and must not be the cabin.
                    // For example, going from a Live epoch 4 list of [cabin, 10, 11] to [cabin,
                    // 10] needs the release {11, 4}.
                    foreach (var released in previous.EntityIds.Except(entry.EntityIds))
                        if (previous.Phase != VirtualTransportPhase.Live || released == previous.EntityIds[0] ||
                            !entry.NativeReleases.Any(r => r.EntityId == released && r.Generation == previous.Epoch))
                            throw new InvalidDataException("Passenger release requires its native-live generation.");
                    // Old release records must stay, at the same or a higher generation, unless
                    // that entity is listed again.
                    foreach (var release in previous.NativeReleases)
                        if (!entry.EntityIds.Contains(release.EntityId) &&
                            !entry.NativeReleases.Any(r => r.EntityId == release.EntityId &&
                                                           r.Generation >= release.Generation))
                            throw new InvalidDataException("Native passenger release history was lost.");
                }
                // Release records become historical Live claims at the generation recorded for
                // them.
                foreach (var release in entry.NativeReleases)
                    Add(release.EntityId, new Claim(entry.Id, release.Generation, VirtualTransportPhase.Live, false), true);
                for (int i = 0; i < entry.EntityIds.Count; i++)
                {
                    // While a return batch exists, only the cabin is claimed from EntityIds;
                    // passengers are claimed through the batch.
                    if (i > 0 && entry.Returns != null) continue;
                    Add(entry.EntityIds[i], new Claim(entry.Id, entry.Epoch, entry.Phase, i == 0), false);
                }
                // Returned entities hold a Retired claim, so AllowsNativeLive is false for them,
                // until the transport itself is Retired; after that they hold a Live claim.
                if (entry.Returns != null)
                    foreach (var native in entry.Returns.Entities)
                        Add(native.EntityId, new Claim(entry.Id, entry.Epoch,
                            entry.Phase == VirtualTransportPhase.Retired ? VirtualTransportPhase.Live : VirtualTransportPhase.Retired, false), false);
            }
            return (next, changes);
        }

        /// <summary>
        /// Cabin is true only for index 0 of a transport's EntityIds.
        /// </summary>
        private sealed record Claim(string Transport, long Epoch, VirtualTransportPhase Phase, bool Cabin);
        /// <summary>
        /// Compares schema, intent and the ordered (id, code, class, seat) tuples, but not entity
        /// Data; ReturnHash covers the data.
        /// </summary>
        private static bool SameReturnIdentities(VirtualTransportReturnBatch a, VirtualTransportReturnBatch b) =>
            a == null ? b == null :
            (b != null && a.Schema == b.Schema && (a.Intent == null ? b.Intent == null : a.Intent.SameAs(b.Intent)) && a.Entities.Select(e =>
                (e.EntityId, e.Code, e.ClassName, e.SeatId)).SequenceEqual(b.Entities.Select(e => (e.EntityId, e.Code, e.ClassName, e.SeatId))));
        /// <summary>
        /// Uppercase hex of the SHA-256 of the serialized batch, compared as ordinal strings.
        /// </summary>
        private static string ReturnHash(VirtualTransportReturnBatch batch) =>
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Vintagestory.API.Util.SerializerUtil.Serialize(batch)));
    }
}
