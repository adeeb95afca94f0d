/*
 * Wraps another entity attachment so an item can be worn in a gondola slot, passing most queries
 * straight through but giving textures a prefix built from the slot and the item code.
 * CollectTextures runs the wrapped lookup first, then adjusts the shape. It clears step parents
 * for shields in tool slots and rewrites the texture size table under prefixed keys. For
 * attribute-driven attachables, it also points the shape at the collectible's own textures, and
 * when a cushion material is set the cloth texture is replaced by a cushion texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal sealed class GondolaAttachmentMaterials : IAttachableToEntity
{
    /// <summary>
    /// Wrapped attachable that receives every call except the texture prefix and the extra texture
    /// work.
    /// </summary>
    private readonly IAttachableToEntity source;
    private readonly string slotCode;

    internal GondolaAttachmentMaterials(IAttachableToEntity source, string slotCode)
    {
        this.source = source;
        this.slotCode = slotCode;
    }

    public bool IsAttachable(Entity entity, ItemStack stack)
        => source.IsAttachable(entity, stack);

    public string GetCategoryCode(ItemStack stack)
        => source.GetCategoryCode(stack);

    public CompositeShape? GetAttachedShape(ItemStack stack, string slot)
        => source.GetAttachedShape(stack, slot);

    public string[]? GetDisableElements(ItemStack stack)
        => source.GetDisableElements(stack);

    public string[]? GetKeepElements(ItemStack stack)
        => source.GetKeepElements(stack);

    public int RequiresBehindSlots
    {
        get => source.RequiresBehindSlots;
        set => source.RequiresBehindSlots = value;
    }

    /// <summary>
    /// Including the slot code keeps the same item in two slots from sharing texture keys.
    /// </summary>
    public string GetTexturePrefixCode(ItemStack stack)
        => Prefix(slotCode, stack.Collectible.Code);

    /// <summary>
    /// For example, slot "seat" and code game:cushion give "gccattachment-seat-game:cushion-".
    /// </summary>
    internal static string Prefix(string slot, AssetLocation code)
        => $"gccattachment-{slot}-{code.Domain}:{code.Path}-";

    public void CollectTextures(ItemStack stack, Shape shape, string prefix, Dictionary<string, CompositeTexture> intoDict)
    {
        // Let the normal collectible lookup run first; cushions then replace the cloth texture.
        source.CollectTextures(stack, shape, prefix, intoDict);

        // The size isolation must run before the cushion swap, so the unprefixed cushion size
        // added later is not itself re-keyed with the prefix.
        PrepareRackParent(shape, slotCode, stack.Collectible.Code.Path);
        IsolateTextureSizes(shape, prefix);

        if (source is not AttributeAttachableToEntity)
        {
            return;
        }

        var fallbackTextures = stack.Class == EnumItemClass.Item
            ? stack.Item.Textures
            : stack.Block.Textures;
        string? material = CushionTextureCode(stack);
        if (material is not null)
        {
            UseCabinCushionTexture(shape, prefix, material, intoDict);
            // Cloth is dropped here so ApplyCollectibleTextures does not put back the texture the
            // cushion just replaced.
            fallbackTextures = fallbackTextures?
                .Where(pair => pair.Key != "cloth")
                .ToDictionary(pair => pair.Key, pair => pair.Value);
        }
        ApplyCollectibleTextures(shape, fallbackTextures, prefix, intoDict,
            separateAtlasState: stack.ItemAttributes?["comfortableCushion"].AsString(null) is not null);
    }

    internal static string? CushionTextureCode(ItemStack stack)
    {
        string? value = stack.ItemAttributes?["comfortableCushion"].AsString(null);
        // A missing attribute or "none" yields null, so no swap happens; a value such as "wool"
        // yields "gcc-cushion-wool".
        return value is not null && value != "none" ? "gcc-cushion-" + value : null;
    }

    internal static void UseCabinCushionTexture(Shape shape, string prefix, string material,
        Dictionary<string, CompositeTexture> intoDict)
    {
        void Visit(ShapeElement element)
        {
            // Only faces already pointing at the prefixed cloth key are retargeted, so this relies
            // on the prefix having been applied by the earlier collect step; child elements are
            // walked recursively.
            foreach (var face in element.FacesResolved ?? [])
            {
                if (face is not null && face.Texture == prefix + "cloth")
                {
                    face.Texture = material;
                }
            }
            foreach (var child in element.Children ?? [])
            {
                Visit(child);
            }
        }
        foreach (var element in shape.Elements)
        {
            Visit(element);
        }
        shape.Textures?.Remove("cloth");
        shape.Textures?.Remove(prefix + "cloth");
        intoDict.Remove("cloth");
        intoDict.Remove(prefix + "cloth");
        shape.TextureSizes ??= new();
        shape.TextureSizes.Remove(prefix + "cloth");
        // The material key is unprefixed, so its 16 by 16 size sits beside the prefixed entries.
        shape.TextureSizes[material] = [16, 16];
    }

    internal static void PrepareRackParent(Shape shape, string slot, string itemPath)
    {
        if (!slot.StartsWith("gondola-tool-", StringComparison.Ordinal) ||
            !itemPath.StartsWith("shield-", StringComparison.Ordinal))
        {
            return;
        }
        // Shields on a station rack are not attached to any step parent.
        foreach (var element in shape.Elements)
        {
            // Every top-level element loses its step parent, so the shape is placed on its own
            // rather than hung from a parent element.
            element.StepParentName = null;
        }
    }

    internal static void IsolateTextureSizes(Shape shape, string prefix)
    {
        // Replace the texture sizes with copies keyed by prefixed texture names.
        var prepared = new Dictionary<string, int[]>();
        if (shape.TextureSizes is not null)
        {
            // Already-prefixed keys are copied first so they win over unprefixed keys that map to
            // the same name. With prefix "p-", {"cloth":[32,32], "p-cloth":[16,16]} ends as
            // "p-cloth":[16,16].
            foreach (var pair in shape.TextureSizes)
            {
                if (pair.Key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    // Arrays are cloned so later edits cannot reach size arrays shared with the
                    // source shape.
                    prepared[pair.Key] = (int[])pair.Value.Clone();
                }
            }
            foreach (var pair in shape.TextureSizes)
            {
                prepared.TryAdd(pair.Key.StartsWith(prefix, StringComparison.Ordinal)
                    ? pair.Key
                    : prefix + pair.Key,
                    (int[])pair.Value.Clone());
            }
        }
        if (shape.Textures is not null)
        {
            foreach (string texture in shape.Textures.Keys)
            {
                prepared.TryAdd(texture.StartsWith(prefix, StringComparison.Ordinal)
                    ? texture
                    : prefix + texture,
                    [shape.TextureWidth, shape.TextureHeight]);
            }
        }
        shape.TextureSizes = prepared;
    }

    internal static void PreserveParentTextureSizes(Shape parent,
        Dictionary<string, int[]> previous, string prefix)
    {
        parent.TextureSizes ??= new();
        // Keys are copied to an array because entries are removed while iterating. Unprefixed keys
        // not in previous are dropped, then every previous entry is written back over what the
        // parent held.
        foreach (string key in parent.TextureSizes.Keys.ToArray())
        {
            if (!previous.ContainsKey(key) &&
                !key.StartsWith(prefix, StringComparison.Ordinal))
            {
                parent.TextureSizes.Remove(key);
            }
        }
        foreach (var pair in previous)
        {
            parent.TextureSizes[pair.Key] = pair.Value;
        }
    }

    internal static void ApplyCollectibleTextures(Shape shape,
        IDictionary<string, CompositeTexture>? textures, string prefix,
        Dictionary<string, CompositeTexture> intoDict, bool separateAtlasState = false)
    {
        if (textures is null) return;
        shape.Textures ??= new();
        foreach (var (name, texture) in textures)
        {
            // The baked name is preferred over the base path; textures with neither are skipped.
            AssetLocation? baked = texture.Baked?.BakedName ?? texture.Base;
            if (baked is null) continue;
            shape.Textures[name] = baked;
            // The unprefixed entry is removed so only the prefixed key from GetTexturePrefixCode
            // resolves this texture.
            intoDict.Remove(name);
            if (separateAtlasState)
            {
                // Use an unbaked copy so the shared texture's baked state is left alone.
                var cabinCushion = texture.Clone();
                cabinCushion.Baked = null;
                intoDict[prefix + name] = cabinCushion;
            }
            else
            {
                intoDict[prefix + name] = texture;
            }
        }
    }
}
