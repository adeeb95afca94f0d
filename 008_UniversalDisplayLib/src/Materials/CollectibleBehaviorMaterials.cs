using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace UniversalDisplayLib.Materials;

/// <summary>
/// The behavior a materials kit carries on its Block or Item class. Every mesh here is the
/// shape's own, with its face textures swapped for the stored material's.
/// </summary>
public sealed class CollectibleBehaviorMaterials : CollectibleBehavior, IContainedMeshSource
{
    // One mesh per (item, material) pair.
    private static readonly ConcurrentDictionary<string, MeshData> meshes = new();
    /// <summary>
    /// Uploaded mesh references keyed like the mesh cache. A plain dictionary, touched from the
    /// render thread only in the shown code; entries live until ClearMeshes disposes them.
    /// </summary>
    private static readonly Dictionary<string, MultiTextureMeshRef> refs = [];
    /// <summary>
    /// Weak keys: a types tree that is dropped releases its cached string, so this never pins stack
    /// attributes in memory.
    /// </summary>
    private static readonly ConditionalWeakTable<ITreeAttribute, string> keys = new();

    private ICoreAPI? api;

    public string? NameKey { get; private set; }
    public bool CompactHandbook { get; private set; }
    public bool HandbookMods { get; private set; }
    public string? HandbookTitle { get; private set; }
    public ShowRule CreativeShow { get; private set; } = new();
    public ShowRule HandbookShow { get; private set; } = new();
    public Dictionary<string, string[]>? ShowMaterials { get; private set; }

    /// <summary>True when the item declared an explicit creative or handbook show.</summary>
    public bool ShowSet { get; private set; }

    /// <summary>slot → { texture code → material kind }, tried first.</summary>
    public Dictionary<string, Dictionary<string, string>> Slots { get; private set; } = [];

    /// <summary>code → AssetLocation string. The kit's own static face textures.</summary>
    public Dictionary<string, string> Fixed { get; private set; } = [];

    /// <summary>What "#*" expands to. Every slot kind by default.</summary>
    public string[] Describe { get; private set; } = [];

    public CollectibleBehaviorMaterials(CollectibleObject collObj) : base(collObj) { }

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        this.api = api;
    }

    public override void Initialize(JsonObject properties)
    {
        base.Initialize(properties);
        // Missing "slots" becomes empty, so TextureFor then only consults Fixed.
        Slots = properties["slots"].AsObject<Dictionary<string, Dictionary<string, string>>>() ?? [];
        Fixed       = properties["fixed"].AsObject<Dictionary<string, string>>()     ?? [];
        // Without an explicit "describe", names follow the slot kinds in dictionary order.
        Describe    = properties["describe"].AsObject<string[]>() ?? [.. Slots.Keys];
        NameKey     = properties["name"].AsString();
        CompactHandbook = properties["compactHandbook"].AsBool();
        HandbookMods = properties["handbookMods"].AsBool();
        HandbookTitle = properties["handbookTitle"].AsString();
        CreativeShow = ShowRule.Parse(properties["creative"], null);
        // The handbook rule falls back to the creative rule, so an unset handbook shows what
        // creative shows.
        HandbookShow = ShowRule.Parse(properties["handbook"], CreativeShow);
        ShowMaterials = properties["showMaterials"].AsObject<Dictionary<string, string[]>>();
        // Read from the raw properties, not the parsed rules, since Parse returns a fallback that
        // cannot tell absent from default.
        ShowSet = properties["creative"].Exists || properties["handbook"].Exists;
    }

    /// <summary>Drops every cached mesh and disposes every uploaded mesh reference.</summary>
    public static void ClearMeshes()
    {
        meshes.Clear();
        // Disposed before Clear so no uploaded reference is dropped while still holding GPU
        // memory.
        foreach (var mesh in refs.Values) mesh?.Dispose();
        refs.Clear();
    }

    private string Domain => collObj.Code?.Domain!;

    /// <summary>The stored types as one string, cached per types tree. One string keys the mesh
    /// cache so the predicate, the renderer, and the compositor never disagree.</summary>
    private string KeyOf(ItemStack? stack)
    {
        // A stack without a "types" tree keys as "", which callers treat as "no materials".
        if (stack?.Attributes?["types"] is not ITreeAttribute t) return "";
        if (!keys.TryGetValue(t, out var key))
        {
            key = BlockBehaviorMaterials.KeyOf(BlockBehaviorMaterials.TypesOf(stack.Attributes));
            // AddOrUpdate rather than Add: two renders may compute the same key concurrently and
            // both write it.
            keys.AddOrUpdate(t, key);
        }
        return key;
    }

    /// <summary>The texture one kit code resolves to. A stored material's texture is tried
    /// first; the kit's fixed texture is the fallback.</summary>
    public string? TextureFor(IReadOnlyDictionary<string, string>? types, string textureCode)
    {
        var ms = MaterialsSystem.Instance;
        if (ms != null && types != null)
        {
            // Slots are tried in dictionary order; the first kind that maps this code and yields a
            // non-empty texture wins.
            foreach (var (kind, map) in Slots)
            {
                if (!map.TryGetValue(textureCode, out var field) || !types.TryGetValue(kind, out var type))
                    continue;
                if (ms.Get(kind, type, Domain) is { } def
                    && def.Textures.TryGetValue(field, out var tex)
                    && !string.IsNullOrEmpty(tex))
                    return tex;
            }
        }
        // Only reached when no slot supplied a texture, including when the materials system is not
        // up yet.
        return Fixed.TryGetValue(textureCode, out var fallback) ? fallback : null;
    }

    /// <summary>The atlas position of the texture one kit code resolves to, or null when there
    /// is none or it is not available yet.</summary>
    public TextureAtlasPosition? PositionFor(ICoreClientAPI capi, IReadOnlyDictionary<string, string>? types, string textureCode, BlockPos? redrawAt)
    {
        var source = TextureFor(types, textureCode);
        if (source == null) return null;
        return MaterialTextures.TryGet(capi, source, null, redrawAt, out var position) ? position : null;
    }

    /// <summary>Names the kit after its stored materials, in <see cref="Describe"/> order.</summary>
    public override void GetHeldItemName(StringBuilder sb, ItemStack itemStack)
    {
        base.GetHeldItemName(sb, itemStack);
        // With no name key, or before the system exists, the base name stands.
        if (NameKey == null || MaterialsSystem.Instance is not { } ms) return;
        var types = BlockBehaviorMaterials.TypesOf(itemStack?.Attributes);
        if (types.Count == 0) return;
        // Kinds not stored yield "", so Lang placeholders keep their positions; a type with no
        // definition shows its raw code.
        var names = Describe.Select(kind =>
            types.TryGetValue(kind, out var type) ? ms.Get(kind, type, Domain)?.DisplayName() ?? type : "")
            .ToArray();
        // The base name is replaced, not extended.
        sb.Clear();
        sb.Append(Lang.Get(NameKey, names));
    }

    public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
    {
        base.OnBeforeRender(capi, itemstack, target, ref renderinfo);   // a Block that sets its own ModelTransform must not lose it here
        // Id plus materials key, e.g. "512|" for a kit with none, which the next check catches.
        var key = $"{collObj.Id}|{KeyOf(itemstack)}";
        // A kit with no materials of its own keeps the default render.
        if (key.EndsWith('|')) return;
        if (!refs.TryGetValue(key, out var reference))
        {
            // A null mesh (shape missing or textures still loading) leaves the default render and
            // retries next frame.
            if (MeshFor(capi, itemstack) is not { } mesh) return;
            refs[key] = reference = capi.Render.UploadMultiTextureMesh(mesh);
        }
        renderinfo.ModelRef = reference;
    }

    /// <summary>
    /// The mesh a container draws for a kit in one of its slots. Null sends the kit to the
    /// shared item mesher.
    /// </summary>
    public MeshData? GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos? atBlockPos)
    {
        // An empty key means no stored materials, so the shared mesher handles it.
        if (api is not ICoreClientAPI capi || slot?.Itemstack is null || KeyOf(slot.Itemstack).Length == 0) return null;
        // Cloned because callers may transform the mesh and the cached copy is shared.
        return MeshFor(capi, slot.Itemstack, atBlockPos)?.Clone();
    }

    /// <summary>
    /// Uses Code rather than Id, unlike the internal keys; both carry the same materials key.
    /// </summary>
    public string GetMeshCacheKey(ItemSlot slot) => $"{collObj.Code}|{KeyOf(slot?.Itemstack)}";

    private MeshData? MeshFor(ICoreClientAPI capi, ItemStack stack, BlockPos? redrawAt = null)
    {
        var key = $"{collObj.Id}|{KeyOf(stack)}";
        if (meshes.TryGetValue(key, out var mesh)) return mesh;

        var shape = (collObj as Item)?.Shape ?? (collObj as Block)?.Shape;
        if (shape?.Base == null) return null;
        // Shape paths are normalised to "shapes/…json"; the prefix and suffix are added only if
        // absent.
        var file = Shape.TryGet(capi, shape.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"));
        if (file == null) return null;

        var textures = new ItemTextures(capi, this, BlockBehaviorMaterials.TypesOf(stack.Attributes), file, redrawAt);
        capi.Tesselator.TesselateShape(
            new TesselationMetaData { TexSource = textures, TypeForLogging = $"materials kit {collObj.Code}", Rotation = new Vec3f(shape.rotateX, shape.rotateY, shape.rotateZ) },
            file, out var built);
        // A texture that has not finished loading still tessellates, with a placeholder in its
        // place — so the mesh is not cached and the next render gets the real material.
        if (textures.Waiting) return null;
        // Indexer assignment, not TryAdd: a concurrent build of the same key just overwrites with
        // an equal mesh.
        meshes[key] = built;
        return built;
    }


    /// <summary>The shape's own face textures with the stored materials' layered over them.</summary>
    private sealed class ItemTextures(ICoreClientAPI capi, CollectibleBehaviorMaterials owner, IReadOnlyDictionary<string, string> types, Shape shape, BlockPos? redrawAt) : ITexPositionSource
    {
        public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

        public bool Waiting { get; private set; }

        public TextureAtlasPosition this[string textureCode]
        {
            get
            {
                var source = owner.TextureFor(types, textureCode);

                // Only when no material supplied one: the item's own texture, then the shape's.
                if (source == null)
                {
                    // Only Item textures are consulted here; a Block kit falls straight through to
                    // the shape's textures.
                    var itemTextures = (owner.collObj as Item)?.Textures;
                    if (itemTextures != null && itemTextures.TryGetValue(textureCode, out var itemSource) && itemSource?.Base != null)
                        source = itemSource.Base.ToString();
                    else if (shape?.Textures != null && shape.Textures.TryGetValue(textureCode, out var baked) && baked != null)
                        source = baked.ToString();
                }

                // No source at all: the unknown texture, without marking Waiting, so the mesh is
                // still cached.
                if (source == null) return capi.BlockTextureAtlas.UnknownTexturePosition;
                if (MaterialTextures.TryGet(capi, source, null, redrawAt, out var position)) return position;
                // While it loads this is the unknown texture, and that tesselation must not be
                // cached.
                if (!MaterialTextures.IsMissing(source)) Waiting = true;
                return capi.BlockTextureAtlas.UnknownTexturePosition;
            }
        }
    }
}
