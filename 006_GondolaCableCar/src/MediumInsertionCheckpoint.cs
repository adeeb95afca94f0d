/*
 * Records and checks one cabin being added to a medium circuit, holding the circuit record before
 * and after plus the new cabin's native entity, serialized with protobuf. Encode and Decode share
 * one validation path, so a checkpoint that fails the checks can neither be written nor read back.
 * Decode requires that the two records differ only by one stationary fleet addition.
 * AlreadyApplied and CanApply compare this checkpoint against the live circuit, and
 * DormantCheckpoint wraps the After state and the new cabin into a virtual transport checkpoint.
 */
using System;
using System.IO;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Util;
using G = GondolaCableCar.GondolaConstants;
namespace GondolaCableCar;
[ProtoContract]
internal sealed class MediumInsertionCheckpoint
{
    /// <summary>
    /// Joined with OperationId to form Key, which Decode requires to equal the key the bytes were
    /// stored under.
    /// </summary>
    internal const string Prefix = "gondolacablecar:medium-insertion-";
    [ProtoMember(1)] internal int Schema { get; set; } = 1;
    [ProtoMember(2)] internal string WorldId { get; set; } = "";
    [ProtoMember(3)] internal string OperationId { get; set; } = "";
    [ProtoMember(4)] internal string PlayerUid { get; set; } = "";
    [ProtoMember(5)] internal MediumCircuitRecord Before { get; set; } = new();
    [ProtoMember(6)] internal MediumCircuitRecord After { get; set; } = new();
    [ProtoMember(7)] internal NativeTransportEntity NewCabin { get; set; } = new();
    [ProtoMember(8)] internal bool Creative { get; set; }
    [ProtoMember(9)] internal long TransportGeneration { get; set; } = 1;
    internal string Key { get { return Prefix + OperationId; } }
    internal byte[] Encode()
    {
        var bytes = SerializerUtil.Serialize(this);
        // The fresh bytes are decoded again with this checkpoint's own Key and WorldId, so an
        // invalid checkpoint throws here instead of being returned.
        Decode(Key, bytes, WorldId);
        return bytes;
    }
    internal static MediumInsertionCheckpoint Decode(string key, byte[] bytes, string world)
    {
        // Empty, null or oversized payloads are rejected before any deserialization is attempted.
        if (bytes == null || bytes.Length == 0 || bytes.Length > 71303168L)
            throw new InvalidDataException("Invalid Medium insertion receipt size.");
        var c = SerializerUtil.Deserialize<MediumInsertionCheckpoint>(bytes);
        string reason;
        // OperationId must parse as a GUID in "N" form. Each circuit record is checked alone by
        // wrapping it in a one-circuit world save for MediumCircuitStore.Validate.
        if (c == null || c.Schema != 1 || string.IsNullOrWhiteSpace(world) || c.WorldId != world ||
            !Guid.TryParseExact(c.OperationId, "N", out _) || c.Key != key ||
            string.IsNullOrWhiteSpace(c.PlayerUid) || c.PlayerUid.Length > 128 ||
            c.TransportGeneration <= 0 || c.Before == null || c.After == null ||
            c.NewCabin == null ||
            !MediumCircuitStore.Validate(new MediumCircuitWorldSave { Circuits = { c.Before } }, out reason) ||
            !MediumCircuitStore.Validate(new MediumCircuitWorldSave { Circuits = { c.After } }, out reason))
            throw new InvalidDataException("Invalid Medium insertion owner or payer.");
        var before = c.Before; var after = c.After;
        // The revision bound keeps before.Revision + 1 from overflowing. For example, before
        // revision 7 requires after revision 8. The circuit must be nearly still before (|speed|
        // at most 0.0001) and exactly 0 after, and it gains exactly one cabin and one addition
        // sequence step.
        if (before.Revision >= long.MaxValue - 1 || after.Revision != before.Revision + 1 ||
            before.CircuitId != after.CircuitId || before.Structures.Count == 0 ||
            !double.IsFinite(before.Speed) || Math.Abs(before.Speed) > .0001 ||
            after.Speed != 0 || before.NextAdditionSequence == long.MaxValue ||
            after.NextAdditionSequence != before.NextAdditionSequence + 1 ||
            after.Cabins.Count != before.Cabins.Count + 1 || after.NeedsRedistribution)
            throw new InvalidDataException("Insertion is not one stationary fleet addition.");
        // New cabins are found by CabinId, as the after cabins whose id appears in none of the
        // before cabins.
        var added = after.Cabins.Where(cabin => before.Cabins.All(old => old.CabinId != cabin.CabinId)).ToArray();
        // The single new cabin takes the incremented NextAdditionSequence. Its entity id must be
        // positive, unused by old cabins and equal to NewCabin's. The native payload must carry
        // the cabin code for its variant, an empty seat id and non-empty data within a size cap.
        if (added.Length != 1 || added[0].EntityId <= 0 || added[0].EntityId != c.NewCabin.EntityId ||
            added[0].AdditionSequence != after.NextAdditionSequence ||
            !G.IsModularCabinVariant(added[0].Variant) ||
            before.Cabins.Any(cabin => cabin.EntityId == added[0].EntityId) ||
            c.NewCabin.Code != G.CabinEntityCodeFor(added[0].Variant).ToString() ||
            c.NewCabin.SeatId != "" ||
            string.IsNullOrWhiteSpace(c.NewCabin.ClassName) ||
            c.NewCabin.Data == null || c.NewCabin.Data.Length == 0 ||
            c.NewCabin.Data.Length > 67108864)
            throw new InvalidDataException("Insertion native payload does not match the single new cabin.");
        // SingleOrDefault also throws if an old CabinId appears twice in After.
        foreach (var old in before.Cabins) {
            var current = after.Cabins.SingleOrDefault(cabin => cabin.CabinId == old.CabinId);
            if (current == null || current.EntityId != old.EntityId || current.Variant != old.Variant ||
                current.AdditionSequence != old.AdditionSequence)
                throw new InvalidDataException("Insertion replaced an existing cabin identity.");
        }
        // Every field an insertion may change is overwritten with Before's value, and the result
        // must serialize byte-for-byte like Before. The cabin list is copied wholesale from
        // Before, so per-cabin fields beyond the identity checks above are not compared here.
        var normalized = ProtoBuf.Serializer.DeepClone(after);
        normalized.Revision = before.Revision;
        normalized.NextAdditionSequence = before.NextAdditionSequence;
        normalized.Cabins = ProtoBuf.Serializer.DeepClone(before).Cabins;
        normalized.NeedsRedistribution = before.NeedsRedistribution;
        normalized.SwayAngle = before.SwayAngle; normalized.SwayVelocity = before.SwayVelocity;
        normalized.LastNonNeutralDirection = before.LastNonNeutralDirection;
        normalized.Speed = before.Speed;
        if (!SerializerUtil.Serialize(normalized).AsSpan().SequenceEqual(SerializerUtil.Serialize(before).AsSpan()))
            throw new InvalidDataException("Insertion changes unrelated circuit state.");
        return c;
    }
    /// <summary>
    /// Reports whether the live circuit already has the new cabin, which requires the same circuit
    /// and a revision no older than After. On a decoded checkpoint exactly one After cabin carries
    /// NewCabin's entity id, so Single finds it.
    /// </summary>
    internal bool AlreadyApplied(MediumCircuitRecord current)
    {
        if (current.CircuitId != After.CircuitId || current.Revision < After.Revision)
            return false;
        var added = After.Cabins.Single(c => c.EntityId == NewCabin.EntityId);
        return current.Cabins.Any(c => c.CabinId == added.CabinId && c.EntityId == added.EntityId && c.Variant == added.Variant);
    }
    /// <summary>
    /// The live circuit may differ from Before only in each structure's Power and ControlPower.
    /// Those are copied from Before's structure with the same Id before the byte comparison. A
    /// structure unknown to Before gives false, and so does any other drift, including a structure
    /// missing from the live circuit.
    /// </summary>
    internal bool CanApply(MediumCircuitRecord current)
    {
        var normalized = ProtoBuf.Serializer.DeepClone(current);
        foreach (var structure in normalized.Structures) {
            var same = Before.Structures.SingleOrDefault(s => s.Id == structure.Id);
            if (same == null) return false;
            structure.Power = same.Power.DeepClone();
            structure.ControlPower = same.ControlPower.ToDictionary(p => p.Key, p => p.Value.DeepClone(), StringComparer.Ordinal);
        }
        return SerializerUtil.Serialize(normalized).AsSpan().SequenceEqual(SerializerUtil.Serialize(Before).AsSpan());
    }
    internal byte[] DormantCheckpoint()
    {
        // OperationId doubles as the transport id. The dimension comes from After's first
        // structure, which Decode guarantees exists because After's structures must serialize like
        // Before's non-empty ones.
        var snapshot = new VirtualCabinSnapshot { TransportId = OperationId, Generation = TransportGeneration, Dimension = After.Structures[0].Dimension };
        snapshot.Entities.Add(ProtoBuf.Serializer.DeepClone(NewCabin));
        var ledger = new VirtualTransportLedger();
        // Detach is prepared and finished at once with no-op callbacks, so the exported ledger
        // holds the cabin as already detached.
        var token = ledger.PrepareDetach(snapshot, _ => { }); ledger.FinishDetach(token, _ => { });
        return new VirtualTransportCheckpoint { WorldId = WorldId, CommitId = OperationId, MediumCircuit = ProtoBuf.Serializer.DeepClone(After), Ledger = ledger.Export() }.Encode();
    }
}
