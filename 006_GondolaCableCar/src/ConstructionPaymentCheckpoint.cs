/*
 * Builds and checks a serialized record of one paid construction step: the payer, the world, and
 * the site state before and after. Encode makes the record with a fresh operation id, serializes
 * it, and runs Decode on those bytes before returning them. Decode checks size, identity and
 * stage, then applies separate rules for undo, initial placement and ordinary stage payment. Proof
 * and MatchesProof hash encoded bytes with SHA-256 so they can be compared later.
 */
using System;
using System.Linq;
using ProtoBuf;
using System.Security.Cryptography;
using Vintagestory.API.Util;
namespace GondolaCableCar;
/// <summary>The durable record that both money and receipt were accepted for this exact build action.</summary>
[ProtoContract]
internal sealed class ConstructionPaymentCheckpoint {
    internal const string Prefix = "gondolacablecar:construction-payment-";
    [ProtoMember(1)] internal int Schema { get; set; } = 1;
    [ProtoMember(2)] internal string WorldId { get; set; } = "";
    [ProtoMember(3)] internal string OperationId { get; set; } = "";
    [ProtoMember(4)] internal string PlayerUid { get; set; } = "";
    [ProtoMember(5)] internal ConstructionSiteState Before { get; set; } = new();
    [ProtoMember(6)] internal ConstructionSiteState After { get; set; } = new();
    [ProtoMember(7)] internal bool Placement { get; set; }
    [ProtoMember(8)] internal bool Undo { get; set; }
    /// <summary>
    /// Decode rejects a record if this derived key differs from the key the record was loaded
    /// under.
    /// </summary>
    internal string Key => Prefix + OperationId;
    internal static byte[] Encode(string world, string payer, ConstructionSiteState before,
        ConstructionSiteState after, bool placement = false, bool undo = false) {
        var value = new ConstructionPaymentCheckpoint { WorldId = world, PlayerUid = payer,
            OperationId = Guid.NewGuid().ToString("N"), Before = ProtoBuf.Serializer.DeepClone(before),
            After = ProtoBuf.Serializer.DeepClone(after), Placement = placement, Undo = undo };
        var bytes = SerializerUtil.Serialize(value);
        // The result is discarded; the call only makes Encode throw on a record that Decode would
        // reject.
        Decode(value.Key, bytes, world);
        return bytes;
    }
    internal static ConstructionPaymentCheckpoint? Decode(string key, byte[] bytes, string world) {
        // Empty input and input over 2097152 bytes (2 MiB) are rejected before deserializing.
        if (bytes.Length == 0 || bytes.Length > 2097152)
            throw new System.IO.InvalidDataException("Invalid construction payment size.");
        var v = SerializerUtil.Deserialize<ConstructionPaymentCheckpoint>(bytes);
        if (v == null || v.Schema != 1 || string.IsNullOrWhiteSpace(world) || v.WorldId != world ||
            !Guid.TryParseExact(v.OperationId, "N", out _) || v.Key != key ||
            string.IsNullOrWhiteSpace(v.PlayerUid) || v.PlayerUid.Length > 128 ||
            !ConstructionSiteRegistry.ValidSite(v.Before) || !ConstructionSiteRegistry.ValidSite(v.After) ||
            v.Before.Phase != ConstructionCompletionPhase.Collecting || v.After.Phase != ConstructionCompletionPhase.Collecting ||
            v.Before.Refund != null || v.After.Refund != null || v.Before.SiteId != v.After.SiteId)
            throw new System.IO.InvalidDataException("Invalid construction payment identity or stage.");
        if (v.Undo) {
            if (v.Placement || !ConstructionUndo.Matches(v.Before, v.After))
                throw new System.IO.InvalidDataException("Undo must reverse precisely the last unfinished paid step.");
            return v;
        }
        if (v.Placement) {
            // An initial placement must be at revision 0 and owned by the payer. Every built
            // record must be prepaid, and Before must serialize byte-for-byte the same as After.
            if (v.After.Revision != 0 || v.After.Placement == null || v.After.OwnerUid != v.PlayerUid ||
                v.After.Built.Any(r => !r.Prepaid) ||
                !SerializerUtil.Serialize(v.Before).AsSpan().SequenceEqual(SerializerUtil.Serialize(v.After)))
                throw new System.IO.InvalidDataException("Invalid initial construction payment.");
            return v;
        }
        // An ordinary payment adds exactly one built record, whose stage code must be Before's
        // next stage. For example, 2 built records before require 3 after.
        if (v.After.Built.Count != v.Before.Built.Count + 1
            || v.Before.NextStage()?.Code != v.After.Built.Last().StageCode)
            throw new System.IO.InvalidDataException("Invalid paid construction stage.");
        var bytes2 = SerializerUtil.Serialize(new ConstructionWorldSave { Sites = [v.Before] });
        // The throwaway registry holds only Before and has a no-op callback. It commits After
        // against Before's revision, and a refused commit rejects the record.
        var probe = new ConstructionSiteRegistry(bytes2, _ => { });
        if (!probe.TryCommit(v.After, v.Before.Revision)) throw new System.IO.InvalidDataException("Construction payment changes immutable source data.");
        return v;
    }
    internal static byte[] Proof(byte[] encoded) {
        return SHA256.HashData(encoded);
    }
    internal static bool MatchesProof(byte[] encoded, byte[]? proof) {
        // Null proofs and proofs that are not 32 bytes fail without hashing. FixedTimeEquals does
        // not return early at the first differing byte.
        return proof != null && proof.Length == 32 && CryptographicOperations.FixedTimeEquals(Proof(encoded), proof);
    }
}
