/*
 * Stores a demolition batch's refund intent as a versioned protobuf checkpoint, tied to one world
 * and keyed by the batch's operation id. Encode deep-clones the site and serializes it, then runs
 * the bytes back through Decode, so anything written has already passed the same checks a later
 * read will apply.
 */
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Util;

#nullable disable
namespace GondolaCableCar;

/// <summary>Complete durable minimum intent for a demolition batch in this Vintage Story world.</summary>
[ProtoContract]
internal sealed class ConstructionReturnCheckpoint {
    internal const string Prefix = "gondolacablecar:construction-return-";
    internal string Key => Prefix + Site.Refund.OperationId;
    /// <summary>
    /// Highest entity id in the refund batch; an empty batch yields 0 via DefaultIfEmpty instead of
    /// Max throwing.
    /// </summary>
    internal long EntityIdFloor => Site.Refund.Batch.Entities.Select(static e => e.EntityId).DefaultIfEmpty().Max();
    [ProtoMember(1)] internal int Schema { get; set; } = 1;
    [ProtoMember(2)] internal string WorldId { get; set; } = string.Empty;
    [ProtoMember(3)] internal ConstructionSiteState Site { get; set; } = new();

    internal static ConstructionReturnCheckpoint Decode(string key, byte[] bytes, string worldId) {
        // Rejects zero-length input and anything over 72 MiB (75,497,472 bytes) before
        // deserializing.
        if (bytes.Length == 0 || bytes.Length > 72 * 1024 * 1024) {
            throw new System.IO.InvalidDataException("Construction return checkpoint is empty or too large.");
        }

        ConstructionReturnCheckpoint checkpoint = SerializerUtil.Deserialize<ConstructionReturnCheckpoint>(bytes);
        // The stored world must equal a non-blank caller world, the site must pass registry
        // validation and carry a refund, and the key rebuilt from the decoded operation id must
        // equal the requested key, so a checkpoint copied under another key fails.
        if (checkpoint == null || checkpoint.Schema != 1
            || string.IsNullOrWhiteSpace(worldId) || checkpoint.WorldId != worldId
            || !ConstructionSiteRegistry.ValidSite(checkpoint.Site) || checkpoint.Site.Refund == null
            || checkpoint.Key != key) {
            throw new System.IO.InvalidDataException("Invalid construction return checkpoint identity, source or world.");
        }
        return checkpoint;
    }

    internal static byte[] Encode(string worldId, ConstructionSiteState site) {
        ConstructionReturnCheckpoint checkpoint = new() {
            WorldId = worldId,
            Site = Serializer.DeepClone(site)
        };
        if (site.Refund == null) {
            throw new System.IO.InvalidDataException("Construction return intent is missing.");
        }

        byte[] bytes = SerializerUtil.Serialize(checkpoint);
        // Round-trip validation: the result is discarded, and a failure surfaces here as
        // InvalidDataException.
        Decode(checkpoint.Key, bytes, worldId);
        return bytes;
    }
}
