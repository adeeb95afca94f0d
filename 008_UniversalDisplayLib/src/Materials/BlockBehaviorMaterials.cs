/*
 * Binds a block's textures to per-slot material types that are stored as strings under a "types"
 * tree on stacks and block entities. Resolve maps each texture code to one baked texture plus
 * overlay layers, taken from the selected types' definitions, the fixed textures and the block's
 * own overlays. KeyOf turns a set of types into a sorted string, and two caches are keyed by block
 * id and that string. Placed-block meshes go into a static dictionary, while inventory meshes are
 * uploaded and kept in the client object cache; ClearMeshes empties both. Drops and pick-block
 * copy the types from the block entity behavior onto the resulting stacks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace UniversalDisplayLib.Materials
{
    /// <summary>Binds a block's textures to the material types selected for it.</summary>
    public sealed class BlockBehaviorMaterials : BlockBehavior
    {
        /// <summary>
        /// Name of the tree attribute holding the slot-to-type strings, used alike on item stacks
        /// and block entity trees.
        /// </summary>
        public const string TypesKey = "types";

        /// <summary>The block's shape, loaded once on the client when placed blocks are drawn here.</summary>
        Shape placedShape;

        /// <summary>How this block's shape resolves a texture code per type. Dictionary per slot keyed by texture code.</summary>
        public Dictionary<string, Dictionary<string, string>> Slots { get; private set; } = new();
        /// <summary>
        /// Texture code to texture, used only when no selected type supplies a texture for that
        /// code.
        /// </summary>
        public Dictionary<string, string> Fixed { get; private set; } = new();
        /// <summary>
        /// Per texture code, overlay textures put before those from the materials, and only when
        /// the code resolved to a baked texture.
        /// </summary>
        public Dictionary<string, string[]> Overlays { get; private set; } = new();
        /// <summary>Kinds named in the state line, in order; missing ones are skipped.</summary>
        public string[] Describe { get; private set; } = Array.Empty<string>();
        public ShowRule CreativeShow { get; private set; } = new();
        public ShowRule HandbookShow { get; private set; } = new();
        /// <summary>
        /// Unlike the other dictionaries, this stays null when the property is absent.
        /// </summary>
        public Dictionary<string, string[]> ShowMaterials { get; private set; }
        public bool CompactHandbook { get; private set; }
        public bool HandbookMods { get; private set; }
        /// <summary>
        /// Defaults to KitSettings.HandlesPlacedBlocks when the block's properties leave it out.
        /// </summary>
        public bool DrawPlaced { get; private set; }

        public BlockBehaviorMaterials(Block block) : base(block) { }

        public override void Initialize(JsonObject properties)
        {
            base.Initialize(properties);
            // Missing properties fall back to empty collections, so the lookups in Resolve and
            // DescribeLine need no null checks.
            Slots = properties["slots"].AsObject<Dictionary<string, Dictionary<string, string>>>() ?? new();
            Fixed = properties["fixed"].AsObject<Dictionary<string, string>>() ?? new();
            Overlays = properties["overlays"].AsObject<Dictionary<string, string[]>>() ?? new();
            // Without "describe", the state line lists the slots in the order the "slots" object
            // gives them.
            Describe = properties["describe"].AsObject<string[]>() ?? Slots.Keys.ToArray();
            CreativeShow = ShowRule.Parse(properties["creative"]);
            // The creative rule is parsed first because the handbook rule receives it as its
            // second argument.
            HandbookShow = ShowRule.Parse(properties["handbook"], CreativeShow);
            ShowMaterials = properties["showMaterials"].AsObject<Dictionary<string, string[]>>();
            CompactHandbook = properties["compactHandbook"].AsBool(false);
            HandbookMods = properties["handbookMods"].AsBool(false);
            DrawPlaced = properties["drawPlaced"].AsBool(KitSettings.HandlesPlacedBlocks);
        }

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            // The shape is loaded only on the client and only for blocks that draw their placed
            // form here; while it is null, PlacedMesh returns null and the default tesselation is
            // used.
            if (api is ICoreClientAPI capi && DrawPlaced)
                placedShape = LoadShape(capi, block.Shape);
        }

        /// <summary>
        /// Returns an empty dictionary for a null tree or a missing "types" entry, and skips
        /// non-string and empty values, so {wood="oak", metal=""} yields just {wood="oak"}.
        /// </summary>
        public static Dictionary<string, string> TypesOf(ITreeAttribute tree)
        {
            var result = new Dictionary<string, string>();
            if (tree?[TypesKey] is ITreeAttribute types)
            {
                foreach (var item in types)
                    if (item.Value is StringAttribute s && !string.IsNullOrEmpty(s.value)) result[item.Key] = s.value;
            }
            return result;
        }

        public static void WriteTypes(ITreeAttribute tree, IReadOnlyDictionary<string, string> types)
        {
            // Removing first means that null or empty types leave no stale container behind, so
            // clearing the types also clears them from the stack or tree.
            tree.RemoveAttribute(TypesKey);
            if (types == null || types.Count == 0) return;
            var container = tree.GetOrAddTreeAttribute(TypesKey);
            foreach (var t in types) container.SetString(t.Key, t.Value);
        }

        /// <summary>
        /// Sorting by slot makes the key independent of insertion order: {wood=oak, metal=iron}
        /// gives "metal=iron;wood=oak". Null gives "", which the inventory path treats as having no
        /// types.
        /// </summary>
        public static string KeyOf(IReadOnlyDictionary<string, string> types)
            => types == null ? "" : string.Join(";", types.OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + kv.Value));

        /// <summary>Returns the texture for a code from the selected types or the fixed textures, plus overlay textures.</summary>
        public (string baked, IReadOnlyCollection<string> overlays) Resolve(IReadOnlyDictionary<string, string> types, string textureCode)
        {
            // Without the materials system or types, only the fixed texture can be found, and no
            // material overlays are collected.
            var system = MaterialsSystem.Instance;
            string baked = null;
            var overlays = new List<string>();

            if (system != null && types != null)
            {
                // The first slot in Slots order that maps this code, has a selected type and whose
                // definition holds the translated texture wins. For example, slots
                // {wood:{planks:"side"}} with types {wood:oak} look up "side" in oak's textures.
                foreach (var (slot, byCode) in Slots)
                {
                    if (!byCode.TryGetValue(textureCode, out var translation)) continue;
                    if (!types.TryGetValue(slot, out var id)) continue;
                    var def = system.Get(slot, id, block.Code?.Domain);
                    if (def?.Textures.TryGetValue(translation, out var texture) == true && !string.IsNullOrEmpty(texture)) { baked = texture; break; }
                }
                // Overlays come from every selected type whose definition lists this raw texture
                // code, whichever slot supplied the baked texture.
                foreach (var (slot, id) in types)
                {
                    var def = system.Get(slot, id, block.Code?.Domain);
                    if (def?.Overlays.TryGetValue(textureCode, out var bits) == true && bits != null) overlays.AddRange(bits);
                }
            }

            if (baked == null && Fixed.TryGetValue(textureCode, out var fixedTexture)) baked = fixedTexture;
            // The block's own overlays go under the material ones by being inserted at the front,
            // and are added only when something was baked.
            if (baked != null && Overlays.TryGetValue(textureCode, out var ours) && ours != null) overlays.InsertRange(0, ours);
            return (baked, overlays);
        }

        /// <summary>Every texture code the shape might reference.</summary>
        public IEnumerable<string> TextureCodes => Slots.Values.SelectMany(s => s.Keys).Concat(Fixed.Keys).Distinct();

        /// <summary>False while a needed texture is not yet available.</summary>
        public bool TexturesReady(ICoreClientAPI capi, IReadOnlyDictionary<string, string> types, BlockPos redrawAt)
        {
            // Codes that resolve to no baked texture are skipped. The loop goes on after a miss so
            // every code still gets its TryGet call, and a texture reported as missing does not
            // count against readiness.
            bool ready = true;
            foreach (var code in TextureCodes)
            {
                var (baked, overlays) = Resolve(types, code);
                if (baked == null) continue;
                if (!MaterialTextures.TryGet(capi, baked, overlays, redrawAt, out var atlas))
                    if (!MaterialTextures.IsMissing(baked, overlays)) ready = false;
            }
            return ready;
        }

        /// <summary>
        /// Returns null when the system or types are absent or no described slot has a type, so
        /// callers append no line.
        /// </summary>
        public string DescribeLine(IReadOnlyDictionary<string, string> types)
        {
            var system = MaterialsSystem.Instance;
            if (system == null || types == null) return null;
            string domain = block.Code?.Domain;

            var parts = new List<string>();
            foreach (var slot in Describe)
            {
                if (!types.TryGetValue(slot, out var id)) continue;
                var def = system.Get(slot, id, domain);
                // An unknown type falls back to its raw id as the name.
                string name = def?.DisplayName() ?? id;
                string kind = LangKey(domain, "materialkind-" + slot);
                // When a "materialkind-<slot>" key exists, the name is formatted into it;
                // otherwise the bare name is used.
                parts.Add(kind != null ? Lang.Get(kind, name) : name);
            }
            string sep = LangKey(domain, "material-join");
            // Parts are joined with the "material-join" translation when one exists, or else with
            // " & ".
            return parts.Count == 0 ? null : string.Join(sep != null ? Lang.Get(sep) : " & ", parts);
        }

        /// <summary>Block domain's key first, then the library's.</summary>
        static string LangKey(string domain, string key)
        {
            // A key in the block's own domain takes precedence over the library's; null means
            // neither has a translation.
            if (Lang.HasTranslation(domain + ":" + key, true)) return domain + ":" + key;
            return Lang.HasTranslation("universaldisplaylib:" + key, true) ? "universaldisplaylib:" + key : null;
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            // A slot with no stack yields empty types and therefore no line.
            string line = DescribeLine(TypesOf(inSlot.Itemstack?.Attributes));
            if (line != null) dsc.AppendLine(line);
        }

        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, ref float dropChanceMultiplier, ref EnumHandling handling)
        {
            // Returning null with handling untouched leaves the default drops, both when the
            // library does not handle placed blocks and when the block has no types.
            if (!KitSettings.HandlesPlacedBlocks) return null;
            var materials = MaterialsAt(world, pos);
            if (materials == null || materials.Types.Count == 0) return null;

            handling = EnumHandling.PreventDefault;
            var stacks = new List<ItemStack>();
            // A block with no drop list drops one of itself; otherwise each drop entry is rolled,
            // and the loop stops after an entry marked LastDrop.
            if (block.Drops == null)
                stacks.Add(new ItemStack(block, 1));
            else
                foreach (var drop in block.Drops)
                {
                    var stack = drop?.GetNextItemStack(dropChanceMultiplier);
                    if (stack != null) stacks.Add(stack);
                    if (drop?.LastDrop == true) break;
                }

            // Only drops that carry a materials behavior keep the types.
            foreach (var stack in stacks)
                if (stack.Collectible?.GetCollectibleBehavior<BlockBehaviorMaterials>(true) != null
                    || stack.Collectible?.GetCollectibleBehavior<CollectibleBehaviorMaterials>(true) != null)
                    materials.CopyTo(stack);
            return stacks.ToArray();
        }

        public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos, ref EnumHandling handling)
        {
            // The same guards as GetDrops apply: otherwise the default pick-block result is kept.
            if (!KitSettings.HandlesPlacedBlocks) return null;
            var materials = MaterialsAt(world, pos);
            if (materials == null || materials.Types.Count == 0) return null;

            handling = EnumHandling.PreventDefault;
            var stack = new ItemStack(block, 1);
            materials.CopyTo(stack);
            return stack;
        }

        static BEBehaviorMaterials MaterialsAt(IWorldAccessor world, BlockPos pos)
            => world?.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<BEBehaviorMaterials>();

        /// <summary>Placed meshes by block id and types key, kept once all their textures are ready.</summary>
        static readonly ConcurrentDictionary<(int, string), MeshData> placedMeshes = new();
        /// <summary>
        /// Caches each stack's types key per types tree; the weak table drops an entry once its
        /// tree is collected.
        /// </summary>
        static readonly ConditionalWeakTable<ITreeAttribute, string> typeKeys = new();

        /// <summary>The placed block's mesh with materials bound from the given types; the shape's scale and offset are applied here.</summary>
        internal MeshData PlacedMesh(ICoreClientAPI capi, ITesselatorAPI tesselator, IReadOnlyDictionary<string, string> types, BlockPos pos)
        {
            // The cache is static and shared by every block, so the block id is part of the key
            // alongside the types key.
            string key = KeyOf(types);
            if (placedMeshes.TryGetValue((block.Id, key), out var cached)) return cached;

            var cshape = block.Shape;
            // Without the loaded shape or a block shape, null makes OnTesselation fall back to the
            // default mesh.
            if (placedShape == null || cshape == null) return null;

            var texSource = new MaterialTextureSource(capi, block, this, types, placedShape, pos);
            var meta = new TesselationMetaData { TexSource = texSource, TypeForLogging = "materials kit " + block.Code, Rotation = new Vec3f(cshape.rotateX, cshape.rotateY, cshape.rotateZ), IgnoreElements = cshape.IgnoreElements };

            tesselator.TesselateShape(meta, placedShape, out MeshData meshdata);
            if (meshdata == null) return null;

            // Scaling is around (0.5, 0, 0.5), the centre of the block's bottom face, before the
            // shape's offset is applied.
            if (cshape.Scale != 1) meshdata.Scale(new Vec3f(0.5f, 0, 0.5f), cshape.Scale, cshape.Scale, cshape.Scale);
            if (cshape.offsetX != 0 || cshape.offsetY != 0 || cshape.offsetZ != 0)
                meshdata.Translate(cshape.offsetX, cshape.offsetY, cshape.offsetZ);
            // A mesh built while textures are still pending is returned but not cached, so a later
            // tesselation builds it again with the real textures.
            if (!texSource.Waiting) placedMeshes[(block.Id, key)] = meshdata;
            return meshdata;
        }

        /// <summary>
        /// The location is cloned before the "shapes/" prefix and ".json" suffix are added once
        /// each, so the block's own shape location is left unchanged.
        /// </summary>
        static Shape LoadShape(ICoreClientAPI capi, CompositeShape cshape)
            => cshape?.Base == null ? null : Shape.TryGet(capi, cshape.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"));

        /// <summary>
        /// Besides dropping the placed meshes, this disposes the uploaded inventory mesh refs
        /// before clearing them.
        /// </summary>
        public static void ClearMeshes(ICoreClientAPI capi)
        {
            placedMeshes.Clear();
            if (ObjectCacheUtil.TryGet<Dictionary<(int, string), MultiTextureMeshRef>>(capi, MeshRefsKey) is { } refs)
            {
                foreach (var mesh in refs.Values) mesh?.Dispose();
                refs.Clear();
            }
        }

        const string MeshRefsKey = "materialskit-meshes-UDMaterials";

        /// <summary>Inventory display (grid, chest, outfit, GUI): the mesh has to be bound per stack.</summary>
        public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
        {
            // Stacks without a types tree keep the default model.
            if (itemstack?.Attributes?[TypesKey] is not ITreeAttribute tree) return;
            if (!typeKeys.TryGetValue(tree, out var key))
                typeKeys.AddOrUpdate(tree, key = KeyOf(TypesOf(itemstack.Attributes)));
            // An empty key means the tree held no usable type strings.
            if (key.Length == 0) return;

            var refs = ObjectCacheUtil.GetOrCreate(capi, MeshRefsKey, () => new Dictionary<(int, string), MultiTextureMeshRef>());
            if (!refs.TryGetValue((block.Id, key), out var mesh))
            {
                var types = TypesOf(itemstack.Attributes);
                // Until the textures are loaded the default model is used and nothing is cached.
                if (!TexturesReady(capi, types, null)) return;
                var meshdata = InventoryMesh(capi, types);
                // A failed tesselation stores null, so that stack keeps the default model and is
                // not rebuilt until ClearMeshes runs.
                refs[(block.Id, key)] = mesh = meshdata == null ? null : capi.Render.UploadMultiTextureMesh(meshdata);
            }
            if (mesh != null) renderinfo.ModelRef = mesh;
        }

        MeshData InventoryMesh(ICoreClientAPI capi, IReadOnlyDictionary<string, string> types)
        {
            // The inventory shape is preferred, with the placed shape as the fallback.
            var cshape = block.ShapeInventory ?? block.Shape;
            var shape = LoadShape(capi, cshape);
            if (shape == null) return null;

            var texSource = new MaterialTextureSource(capi, block, this, types, shape, null);
            // Elements ignored are the shape's own plus any that the ExtraIgnoreElements hook
            // returns for this block.
            var meta = new TesselationMetaData
            {
                TexSource = texSource,
                TypeForLogging = "materials kit " + block.Code,
                Rotation = new Vec3f(cshape.rotateX, cshape.rotateY, cshape.rotateZ),
                IgnoreElements = (cshape.IgnoreElements ?? Array.Empty<string>()).Concat(ExtraIgnoreElements?.Invoke(block) ?? Array.Empty<string>()).ToArray()
            };
            capi.Tesselator.TesselateShape(meta, shape, out MeshData meshdata);
            return meshdata;
        }

        /// <summary>Extra element names left out of the inventory mesh.</summary>
        public static Func<Block, string[]> ExtraIgnoreElements;
    }
}
