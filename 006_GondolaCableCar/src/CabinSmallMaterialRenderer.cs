/*
 * Replaces a cabin entity's client shape and textures with the materials recorded in its
 * "gondolaCabinConstruction" attribute. A per-entity State caches the decoded material site and
 * the atlas textures. The cache is keyed on the reference of the payload byte array, and a new
 * array triggers a fresh decode and clears the textures. Each Apply prepares the shape from the
 * cached site, resolves textures once per payload, and merges them over the entity's existing
 * client textures.
 */
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace GondolaCableCar;

static class CabinSmallMaterialRenderer
{
    private sealed class State
    {
        internal byte[]? Payload;
        internal ConstructionSiteState? Materials;
        internal readonly Dictionary<string, CompositeTexture> Textures = new(StringComparer.Ordinal);
    }
    /// <summary>
    /// ConditionalWeakTable ties each State to its entity without keeping the entity alive; the
    /// entry goes away once the entity is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Entity, State> States = new();

    internal static void Apply(EntitySmallGondolaCabin entity, ref Shape shape) =>
        Apply(entity, SmallCabinLayout.ItemCodeFor(entity.CabinVariant), ref shape);
    internal static void Apply(EntityGondolaCabin entity, ref Shape shape) =>
        Apply(entity, GondolaConstants.RecoveredCabinItemCode(entity.CabinVariant).Path, ref shape);
    private static void Apply(Entity entity, string itemCode, ref Shape shape)
    {
        // On the server, or with no construction attribute, the shape is left untouched.
        if (entity.Api is not ICoreClientAPI api ||
            !entity.WatchedAttributes.HasAttribute("gondolaCabinConstruction")) return;
        var state = States.GetOrCreateValue(entity);
        var payload = entity.WatchedAttributes.GetBytes(
            "gondolaCabinConstruction", null);
        // Compares references, not contents, so only a newly assigned byte array causes a re-read
        // of the build record.
        if (!ReferenceEquals(payload, state.Payload))
        {
            var record = CabinBuildCodec.Read(entity.WatchedAttributes, itemCode);
            state.Materials = record.MaterialSite();
            state.Payload = payload;
            state.Textures.Clear();
        }
        // The shape is prepared on every call, but textures are resolved only when the cache is
        // empty.
        var prepared = CabinAssemblyAssets.Prepare(shape, state.Materials!, false, false,
            out var bindings);
        if (state.Textures.Count == 0)
        {
            foreach (var binding in bindings)
            {
                var composite = CabinMaterialTexture.Resolve(api, binding.Value);
                // An atlas insertion failure or a null position throws instead of leaving a
                // texture without an id.
                if (!api.EntityTextureAtlas.GetOrInsertTexture(
                        composite, out int id, out var position, 0f) || position is null)
                    throw new InvalidOperationException(
                        "Cannot resolve cabin material texture.");
                composite.Baked.TextureSubId = id;
                state.Textures.Add(binding.Key, composite);
            }
        }
        // Builds a new dictionary from the current textures so cabin keys override matching keys
        // while all other textures are kept.
        var textures = new Dictionary<string, CompositeTexture>(entity.Properties.Client.Textures,
            StringComparer.Ordinal);
        foreach (var pair in state.Textures) textures[pair.Key] = pair.Value;
        entity.Properties.Client.Textures = textures;
        shape = prepared;
    }
}
