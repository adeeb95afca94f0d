using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Common.Entities;

namespace GondolaCableCar;

/// <summary>
/// The confirmed construction returns of a world: each refund batch saved under
/// "gondolacablecar:construction-return-" (a site) or a cable return prefix (a medium or Large
/// single cable) holds custody of the entities it returns until it is confirmed. An entity belongs
/// to at most one return, and never to a return and a transport.
/// </summary>
internal sealed class ConstructionReturnAuthority
{
    private readonly Dictionary<string, ConstructionRefundState> returns = new(StringComparer.Ordinal);
    private readonly Dictionary<long, string> members = new();

    internal static ConstructionReturnAuthority Read(string worldId, IDictionary<string, byte[]> modData, Func<long, bool> ownedByTransport)
    {
        var authority = new ConstructionReturnAuthority();
        foreach (var pair in modData.OrderBy(p => p.Key, StringComparer.Ordinal).ToList())
        {
            if (pair.Value == null) continue;
            if (pair.Key.StartsWith(ConstructionReturnCheckpoint.Prefix, StringComparison.Ordinal))
                authority.Accept(ConstructionReturnCheckpoint.Decode(pair.Key, pair.Value, worldId), ownedByTransport);
            else if (pair.Key.StartsWith(MediumCableReturnCheckpoint.Prefix, StringComparison.Ordinal) ||
                     pair.Key.StartsWith(MediumCableReturnCheckpoint.LargePrefix, StringComparison.Ordinal))
                authority.Accept(MediumCableReturnCheckpoint.Decode(pair.Key, pair.Value, worldId), ownedByTransport);
        }
        return authority;
    }

    internal bool Owns(long entityId) => members.ContainsKey(entityId);

    /// <summary>
    /// A returned entity may live natively only with the stamp of its own return operation (the
    /// refund token's id and epoch).
    /// </summary>
    internal bool AllowsNativeLive(Entity entity) =>
        members.TryGetValue(entity.EntityId, out string? key) && returns[key].Token is var token &&
        NativeTransportGeneration.Matches(entity, token.Id, token.Epoch);

    internal void Accept(ConstructionReturnCheckpoint checkpoint, Func<long, bool> ownedByTransport) =>
        Accept(checkpoint.Key, checkpoint.Site.Refund ?? throw new InvalidDataException("Construction return intent is missing."), ownedByTransport);

    internal void Accept(MediumCableReturnCheckpoint checkpoint, Func<long, bool> ownedByTransport) =>
        Accept(checkpoint.Key, checkpoint.Refund, ownedByTransport);

    /// <summary>True when the site's own return operation is confirmed here at its current phase.</summary>
    internal bool Confirms(ConstructionSiteState site) =>
        site.Refund is { } refund && returns.TryGetValue(ConstructionReturnCheckpoint.Prefix + refund.OperationId, out var stored)
        && stored.Phase == refund.Phase;

    /// <summary>True when this cable return is confirmed here at its current phase.</summary>
    internal bool Confirms(MediumCableReturnCheckpoint checkpoint) =>
        returns.TryGetValue(checkpoint.Key, out var stored) && stored.Phase == checkpoint.Refund.Phase;

    /// <summary>
    /// Takes custody of the refund's entities. Accepting the same key again replaces its claims; an
    /// entity held by another return or by a transport rejects the whole refund, leaving the
    /// authority unchanged.
    /// </summary>
    private void Accept(string key, ConstructionRefundState refund, Func<long, bool> ownedByTransport)
    {
        long[] entities = refund.Batch.Entities.Select(e => e.EntityId).ToArray();
        if (entities.Distinct().Count() != entities.Length)
            throw new InvalidDataException("A construction return lists one entity twice.");
        foreach (long id in entities)
        {
            if (members.TryGetValue(id, out string? holder) && holder != key || ownedByTransport(id))
                throw new InvalidDataException("Another return or transport already holds this entity.");
        }
        Release(key);
        // A copy: the confirmed phase stays as it was saved while the live refund moves on.
        returns[key] = ProtoBuf.Serializer.DeepClone(refund);
        foreach (long id in entities) members[id] = key;
    }

    private void Release(string key)
    {
        if (!returns.Remove(key, out var previous)) return;
        foreach (var entity in previous.Batch.Entities)
        {
            if (members.TryGetValue(entity.EntityId, out string? holder) && holder == key) members.Remove(entity.EntityId);
        }
    }
}
