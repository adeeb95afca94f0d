/*
 * Tags a not-yet-initialized entity with a transport id and a restore generation, stored together
 * in one tree attribute. Matches checks that an entity carries exactly that pair.
 */
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace GondolaCableCar;

static class NativeTransportGeneration
{
    internal const string Key = "gondolacablecar:transportgeneration";
    internal static void Stamp(Entity entity, string transportId, long generation)
    {
        // The id must be 32 hex digits without hyphens ("N" format). EntityId and generation must
        // be positive.
        if (entity.Api is not null || entity.World is not null || entity.EntityId <= 0 || !Guid.TryParseExact(transportId, "N", out _) || generation <= 0) throw new InvalidOperationException("Only prepared native entities may receive a restore generation.");
        var value = new TreeAttribute(); value.SetString("transport", transportId); value.SetLong("generation", generation); entity.Attributes[Key] = value;
    }
    internal static bool Matches(Entity entity,string transportId,long generation)
        => (entity.Attributes?[Key] as ITreeAttribute) is {} value && value["transport"] is StringAttribute t && t.value==transportId && value["generation"] is LongAttribute g && g.value==generation;
}
