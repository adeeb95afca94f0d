using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Common.Entities;

namespace GondolaCableCar;

/// <summary>
/// The confirmed construction returns of a world: each refund batch saved under
/// "gondolacablecar:construction-return-" holds custody of the entities it returns until the site
/// confirms it. An entity belongs to at most one return, and never to a return and a transport.
/// </summary>
internal sealed class ConstructionReturnAuthority
{
    private readonly Dictionary<string, ConstructionReturnCheckpoint> returns = new(StringComparer.Ordinal);
    private readonly Dictionary<long, string> members = new();

    internal static ConstructionReturnAuthority Read(string worldId, IDictionary<string, byte[]> modData, Func<long, bool> ownedByTransport)
    {
        var authority = new ConstructionReturnAuthority();
        foreach (var pair in modData.Where(p => p.Key.StartsWith(ConstructionReturnCheckpoint.Prefix, StringComparison.Ordinal))
                     .OrderBy(p => p.Key, StringComparer.Ordinal).ToList())
        {
            if (pair.Value == null) continue;
            authority.Accept(ConstructionReturnCheckpoint.Decode(pair.Key, pair.Value, worldId), ownedByTransport);
        }
        return authority;
    }

    internal bool Owns(long entityId) => members.ContainsKey(entityId);

    /// <summary>
    /// A returned entity may live natively only with the stamp of its own return operation
    /// (generation 1, the refund token's epoch).
    /// </summary>
    internal bool AllowsNativeLive(Entity entity) =>
        members.TryGetValue(entity.EntityId, out string? operation) &&
        NativeTransportGeneration.Matches(entity, operation, returns[operation].Site.Refund.Token.Epoch);

    /// <summary>
    /// Takes custody of the checkpoint's entities. Accepting the same operation again replaces its
    /// claims; an entity held by another return or by a transport rejects the whole checkpoint,
    /// leaving the authority unchanged.
    /// </summary>
    internal void Accept(ConstructionReturnCheckpoint checkpoint, Func<long, bool> ownedByTransport)
    {
        ConstructionRefundState refund = checkpoint.Site.Refund ??
            throw new InvalidDataException("Construction return intent is missing.");
        string operation = refund.OperationId;
        long[] entities = refund.Batch.Entities.Select(e => e.EntityId).ToArray();
        if (entities.Distinct().Count() != entities.Length)
            throw new InvalidDataException("A construction return lists one entity twice.");
        foreach (long id in entities)
        {
            if (members.TryGetValue(id, out string? holder) && holder != operation || ownedByTransport(id))
                throw new InvalidDataException("Another return or transport already holds this entity.");
        }
        Release(operation);
        returns[operation] = checkpoint;
        foreach (long id in entities) members[id] = operation;
    }

    /// <summary>True when the site's own return operation is confirmed here.</summary>
    internal bool Confirms(ConstructionSiteState site) =>
        site.Refund is { } refund && returns.ContainsKey(refund.OperationId);

    private void Release(string operation)
    {
        if (!returns.Remove(operation, out var previous)) return;
        foreach (var entity in previous.Site.Refund.Batch.Entities)
        {
            if (members.TryGetValue(entity.EntityId, out string? holder) && holder == operation) members.Remove(entity.EntityId);
        }
    }
}
