/*
 * Builds and caches the meshes and per-slot transform matrices that draw displayed items on this
 * block, saves and loads the block entity's synced state, and writes its hover info text.
 * GenerateMeshes drives rendering: it builds the block mesh through BuildBlockMesh, then for each
 * slot gets a matrix from BuildSlotMatrix and a mesh from GetOrCreateItemMesh, and reports new
 * meshes to MeasuredNew. Item tesselation sets _nowTesselatingObj and _nowTesselatingShape around
 * TesselateItem so that this class's texture indexer can resolve that item's textures.
 * FromTreeAttributes restores pane states, per-slot rotation and height, locked slots and haunt
 * triggers, then drops cached boxes, marks meshes dirty and, on the client, plays the sounds and
 * animations that match the change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UniversalDisplayLib.Materials;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace UniversalDisplayLib
{
    public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner
    {
        // Builds the display matrix for one item in the block from its slot id.
        // Needs no mesh, so the hit box can be drawn from the same numbers.
        // dattr comes back too, because the mesh needs the displayable attributes anyway. It is null on every early-out.
        private float[] BuildSlotMatrix(string slotId, ItemSlot slot, out DisplayableAttributes dattr, float? rotationOverrideDeg = null, KeyValuePair<string, ItemSlot>[] slots = null, float? heightOverrideVoxels = null)
        {
            dattr = null;
            // Checks the slot and its stack before anything reads Itemstack, so an empty slot or a
            // stack with no code yields no matrix.
            if (SurfaceBehavior == null || slot.Empty || slot.Itemstack?.Collectible?.Code == null) return null;
            DisplaySlotId id = DisplaySlotId.Decode(slotId);
            // A slot id that fails to decode becomes surface index -1, and any surface lookup that
            // gives null ends the build.
            DisplaySurface surface = SurfaceBehavior.GetSurface(id?.SurfaceIndex ?? -1);
            if (surface == null) return null;

            // Surfaces without a DisplayCategory are treated as "shelf" when looking up how the
            // item may be displayed.
            dattr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, surface.DisplayCategory ?? "shelf");
            if (dattr == null) return null;
            Vec3f anchor = surface.VoxelPosition;
            Vec3f widthOffset = BlockBehaviorDisplaySurfaces.GetCentreOffset(dattr.Size);

            // The resting height comes from SlotRestY, which gets the full slot snapshot and any
            // height override, so one item's height can depend on the others passed in.
            float restY = SlotRestY(id, surface, dattr, slots, heightOverrideVoxels);
            // An explicit rotation argument wins. Otherwise the stored or default rotation for
            // this slot comes from ItemRotationDeg.
            float modelRotationDeg = rotationOverrideDeg ?? ItemRotationDeg(slotId, dattr, surface);

            // Read the steps bottom-up for the vertex. The item is shifted by half a block, turned
            // about its own centre, then moved to its footprint centre. For example, a
            // 4-voxel-wide item gets -0.5 + 4/2/16 = -0.375. Last come the voxel anchor, the
            // block's mesh angle, the shape rotation and the move back from the block centre.
            // GameMath.DEG2RAD is pi/180, so 90 degrees becomes about 1.5708 radians.
            return new Matrixf()
                .Translate(0.5f, 0, 0.5f)
                .RotateYDeg(Block.Shape?.rotateY ?? 0)
                .RotateY(MeshAngleRad)
                .Translate((anchor.X + id.X + widthOffset.X) / 16f, (anchor.Y + restY) / 16f, (anchor.Z + id.Z + widthOffset.Z) / 16f)
                .Translate(-0.5f + dattr.Size.Width / 2f / 16f, 0, -0.5f + dattr.Size.Length / 2f / 16f)
                .RotateY(GameMath.DEG2RAD * modelRotationDeg)
                .Translate(-0.5f, 0, -0.5f)
                .Values;
        }

        private void GenerateMeshes()
        {
            // Without a surface behaviour no slot could produce a matrix, so nothing is rebuilt
            // and meshesGenerated stays as it was.
            if (SurfaceBehavior == null) return;
            // Retried every frame until the materials are ready.
            if (!MaterialsReady) return;
            var matBE = GetBehavior<BEBehaviorMaterials>();
            var matBh = Block.GetBehavior<BlockBehaviorMaterials>();
            // And the material row's own textures.
            if (matBE != null && matBh != null && !matBh.TexturesReady(capi, matBE.Types, Pos)) return;
            // Tesselation can fail transiently, so a failed build leaves meshesGenerated false and is
            // retried at the next tesselation instead of giving up; the items are still rebuilt.
            blockMeshRetry = false;
            // Any exception from the block mesh build is logged and turned into a retry, so item
            // meshes below are still rebuilt in the same pass.
            try { blockMesh = BuildBlockMesh(); }
            catch (Exception e) { Api?.Logger.Warning("[UniversalDisplayLib] Block mesh build failed at {0}, retrying next frame: {1}", Pos, e.Message); blockMesh = null; blockMeshRetry = true; }

            // Cleared before the loop because slots that no longer produce a matrix are skipped
            // below, so without this their old matrices would stay in place.
            TfMatrices.Clear();

            // One snapshot is taken and handed to every BuildSlotMatrix call, so all slots are
            // positioned against the same set of neighbours.
            KeyValuePair<string, ItemSlot>[] slots = SlotsSnapshot();
            foreach (var kv in slots)
            {
                float[] tfMatrix = BuildSlotMatrix(kv.Key, kv.Value, out DisplayableAttributes dattr, slots: slots);
                if (tfMatrix == null) continue;

                // A missing mesh does not stop the matrix from being stored; only a non-null mesh
                // is measured.
                var mesh = GetOrCreateItemMesh(kv.Value, dattr);
                if (mesh != null) MeasuredNew(kv.Value, DisplayCategoryFor(kv.Key), mesh);
                TfMatrices[kv.Key] = tfMatrix;
            }

            // Only the block mesh decides success. Item meshes that failed or are pending do not
            // keep meshesGenerated false.
            meshesGenerated = !blockMeshRetry;
        }

        // Set when the block mesh build threw or its textures were still waiting, so the caller retries.
        private bool blockMeshRetry;

        private MeshData BuildBlockMesh()
        {
            // The surface element names, the block's "animatedElements" attribute and the shape's
            // own IgnoreElements are merged into one list, so those parts are left out of the
            // static block mesh.
            string[] ignoreElements = (SurfaceBehavior?.SurfaceElementNames ?? Array.Empty<string>())
                .Append(Block.Attributes?["animatedElements"].AsArray<string>())
                .Append(Block.Shape?.IgnoreElements);

            var blockMatBh = Block.GetBehavior<BlockBehaviorMaterials>();
            var blockMatBE = GetBehavior<BEBehaviorMaterials>();
            // A "shape" entry in the block's attributes takes precedence over Block.Shape.
            var shapeLoc = Block.Attributes?["shape"].AsObject<CompositeShape>() ?? Block.Shape;
            if (shapeLoc?.Base == null) return null;

            // The material path runs only when both the block behaviour and the block entity
            // behaviour for materials are present; otherwise the block's plain textures are used
            // below.
            if (blockMatBh != null && blockMatBE != null)
            {
                // The cache lives in the client's object cache, so every block entity of every
                // block type shares one dictionary.
                ConcurrentDictionary<string, MeshData> sharedCache = ObjectCacheUtil.GetOrCreate(capi, "universaldisplaylib-materialblockmeshes", () => new ConcurrentDictionary<string, MeshData>());
                // Shape folded in, so blocks on different models never share a cached mesh.
                string bmKey = $"{Block.Id}|{shapeLoc.Base}|{blockMatBE.Key}|{string.Join(",", ignoreElements)}";
                // A clone is handed out so later changes to the returned mesh never reach the
                // cached copy.
                if (sharedCache.TryGetValue(bmKey, out var cachedBlockMesh)) return cachedBlockMesh.Clone();
                // The tesselator's shape cache is tried first; otherwise the asset is loaded with
                // "shapes/" and ".json" added only when missing, so "block/x" becomes
                // "shapes/block/x.json".
                var blockShape = capi.TesselatorManager.GetCachedShape(shapeLoc.Base)
                    ?? Shape.TryGet(capi, shapeLoc.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"));
                if (blockShape == null) return null;
                var blockTexSource = new MaterialTextureSource(capi, Block, blockMatBh, blockMatBE.Types, blockShape, Pos);
                capi.Tesselator.TesselateShape(new TesselationMetaData { TexSource = blockTexSource, IgnoreElements = ignoreElements }, blockShape, out MeshData bmMesh);
                // Placeholder fallback (atlas not ready): don't cache, regenerate later.
                if (blockTexSource.Waiting) { blockMeshRetry = true; return null; }
                // Stored only after the waiting check, so a mesh built with fallback textures is
                // never cached.
                sharedCache[bmKey] = bmMesh;
                return bmMesh.Clone();
            }

            // Without materials the mesh is tesselated on each call and is not cached.
            var shape = capi.TesselatorManager.GetCachedShape(shapeLoc.Base)
                ?? Shape.TryGet(capi, shapeLoc.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"));
            if (shape == null) return null;

            capi.Tesselator.TesselateShape(new TesselationMetaData { TexSource = capi.Tesselator.GetTextureSource(Block), IgnoreElements = ignoreElements }, shape, out MeshData mesh);
            return mesh;
        }

        /// <summary>
        /// Chooses the material-aware texture source when both material behaviours exist, and the
        /// block's default texture source otherwise.
        /// </summary>
        private ITexPositionSource BuildBlockTextureSource(Shape shape, string nameForLogging)
        {
            var matBh = Block.GetBehavior<BlockBehaviorMaterials>();
            var matBE = GetBehavior<BEBehaviorMaterials>();
            if (matBh == null || matBE == null) return capi.Tesselator.GetTextureSource(Block);
            return new MaterialTextureSource(capi, Block, matBh, matBE.Types, shape, Pos);
        }

        /// <summary>
        /// The key joins category, mesh part and an optional wear part with "|". A shelf slot
        /// holding an item with code "game:x" and no wear part gives "shelf|game:x".
        /// </summary>
        private string GetItemMeshCacheKey(ItemSlot slot)
        {
            // Slots that are not ItemSlotDisplay fall back to the "shelf" category.
            string category = (slot as ItemSlotDisplay)?.DisplayCategory ?? "shelf";
            // A collectible that supplies its own contained-mesh key is keyed by that, so variants
            // sharing one code can get separate meshes.
            string meshPart = slot.Itemstack.Collectible?.GetCollectibleInterface<IContainedMeshSource>()?.GetMeshCacheKey(slot)
                              ?? slot.Itemstack.Collectible.Code.ToString();
            string wearPart = WornShapeMesh.MeshKeyPart(slot.Itemstack);
            return category + "|" + meshPart + (wearPart != null ? "|" + wearPart : "");
        }

        MeshData GetCachedItemMesh(ItemSlot slot)
        {
            // Only looks up; a cache miss returns null and builds nothing.
            MeshCache.TryGetValue(GetItemMeshCacheKey(slot), out MeshData mesh);
            return mesh;
        }

        // Called where an item mesh is made or served from cache, i.e. where render extents can first exist.
        // The re-mesh is what keeps stale hover/selection boxes from surviving a swap to a different shape.
        private void MeasuredNew(ItemSlot slot, string category, MeshData mesh)
        {
            // Only ever fires on the client, and only when the measurement registered something new.
            if (Api is not ICoreClientAPI c) return;
            // Measure returns false when nothing new was recorded, so repeated calls for an
            // already measured item cause no redraw.
            if (!MeasuredItemSizes.Measure(c, slot, category, mesh, IsStandInMesh(slot))) return;
            // The redraw is deferred off the tesselator's stack onto the main thread.
            c.Event.EnqueueMainThreadTask(() =>
            {
                // Boxes are dropped before meshes are marked dirty and the block redrawn, so the
                // next draw rebuilds them from the new extents.
                InvalidateBoxes();
                MarkMeshesDirty();
                Api?.World.BlockAccessor.MarkBlockDirty(Pos);
            }, "universaldisplaylib-measuredredraw");
        }

        // The DisplayCategory of the surface a slot lives on, for size lookups.
        private string DisplayCategoryFor(string slotId)
        {
            var id = DisplaySlotId.Decode(slotId);
            // A slot id that fails to decode falls back to surface 0 here, not -1 as in
            // BuildSlotMatrix.
            return SurfaceBehavior?.GetDisplayCategory(id?.SurfaceIndex ?? 0) ?? "shelf";
        }

        // Reuses the same Tesselator.TesselateItem path that the vanilla block entities use.
        private MeshData GetOrCreateItemMesh(ItemSlot slot, DisplayableAttributes dattr)
        {
            if (slot == null || slot.Empty) return null;

            var key = GetItemMeshCacheKey(slot);
            // A hit returns the cached instance itself, not a copy.
            if (MeshCache.TryGetValue(key, out var cachedMesh) && cachedMesh != null) return cachedMesh;

            var collectible = slot.Itemstack.Collectible;

            MeshData itemMesh = null;
            var customShape = dattr?.Shape;
            if (customShape != null)
            {
                // The shape mesh is cached per collectible code and custom shape across all block
                // entities via the client object cache.
                var shapeKey = $"universaldisplaylib-shape-{collectible.Code}-{customShape}";
                itemMesh = ObjectCacheUtil.GetOrCreate(capi, shapeKey, () =>
                {
                    try
                    {
                        // Loaded straight from assets with the path normalised the same way as
                        // block shapes, so "item/x" becomes "shapes/item/x.json".
                        var shape = Shape.TryGet(capi, customShape.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"));
                        if (shape == null)
                        {
                            capi.Logger.Warning("[UniversalDisplayLib] custom shape '{0}' for {1} could not be loaded (file missing, or shapes.maxTris exceeded?); falling back to the item's own.", customShape.Base, collectible?.Code);
                            return null;
                        }

                        // Tesselated with BuildContainedTextureSource, so the item's own textures
                        // replace the custom shape's textures wherever their codes match.
                        capi.Tesselator.TesselateShape(
                            $"for displayable at index 1 ({collectible.Code})",
                            shape,
                            out MeshData tesselatedMesh,
                            BuildContainedTextureSource(shape, slot, collectible),
                            null,
                            0,
                            1,
                            1
                        );

                        return tesselatedMesh;
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged and the factory returns null, so the item's own mesh
                        // paths below are used instead.
                        capi.Logger.Error("Error rendering shape mesh for displayable {0}: {1}", collectible, ex);
                    }

                    return null;
                })?.Clone();
            }

            // A custom shape that tesselates to zero vertices is treated as missing, so the
            // fallbacks below still run.
            if (itemMesh != null && itemMesh.VerticesCount == 0)
            {
                capi.Logger.Debug("[UniversalDisplayLib] custom shape '{0}' for {1} tesselated to an empty mesh; falling back to the item's own.", customShape?.Base, collectible?.Code);
                itemMesh = null;
            }

            // Records whether a custom shape supplied the mesh; such meshes skip ClothingExtent
            // registration at the end.
            var hadExtentsData = itemMesh != null;

            var containedMesh = collectible?.GetCollectibleInterface<IContainedMeshSource>();
            // GenMesh is called whenever the collectible has a contained-mesh source, but its
            // result is used only when no custom shape mesh exists.
            var generated = containedMesh?.GenMesh(slot, capi.BlockTextureAtlas, Pos);
            // A contained-mesh source with nothing generated yet is marked as a stand-in, so it gets rebuilt later.
            var genPending = itemMesh == null && containedMesh != null && generated == null;
            itemMesh ??= generated?.Clone();

            var generatedByOverride = false;
            // The worn-shape path is tried only when no custom shape and no contained-mesh source
            // apply; a retry request from it marks the mesh as pending.
            if (itemMesh == null && containedMesh == null && customShape == null && WornShapeMesh.Applies(collectible))
            {
                itemMesh = WornShapeMesh.TryGet(capi, slot.Itemstack, Pos, out bool retry);
                generatedByOverride = itemMesh != null;
                genPending |= retry;
            }

            if (itemMesh == null)
            {
                // Blocks use a clone of the tesselator's default block mesh, so the edits below do
                // not touch the shared default.
                if (slot.Itemstack.Class == EnumItemClass.Block)
                {
                    itemMesh = capi.TesselatorManager.GetDefaultBlockMesh(slot.Itemstack.Block).Clone();
                }
                else
                {
                    // These fields are read by this class's texture indexer while TesselateItem
                    // runs, and are cleared right after.
                    _nowTesselatingObj = slot.Itemstack.Collectible;
                    _nowTesselatingShape = slot.Itemstack.Item.Shape?.Base != null
                        ? capi.TesselatorManager.GetCachedShape(slot.Itemstack.Item.Shape.Base)
                        : null;
                    capi.Tesselator.TesselateItem(slot.Itemstack.Item, out itemMesh, this);
                    // Every vertex gets the render pass value 1 in RenderPassesAndExtraBits.
                    itemMesh.RenderPassesAndExtraBits.Fill((short)1);
                    _nowTesselatingObj = null;
                    _nowTesselatingShape = null;
                }
            }

            if (itemMesh?.Flags != null)
            {
                for (int i = 0; i < itemMesh.FlagsCount; i++)
                {
                    // Keeps only the low 25 bits of each vertex flag and clears every bit above
                    // them.
                    itemMesh.Flags[i] &= 0x1FFFFFF;
                }
            }

            // A transform from the displayable attributes is completed with defaults, then applied
            // to the mesh.
            if (dattr?.Transform != null)
            {
                dattr.Transform.EnsureDefaultValues();
                itemMesh.ModelTransform(dattr.Transform);
            }
            else if (slot.Itemstack.Class == EnumItemClass.Item && (slot.Itemstack.Item.Shape == null || slot.Itemstack.Item.Shape.VoxelizeTexture))
            {
                // non voxelized item meshes don't need any transformation to be flat like this.
                itemMesh.Rotate(GameMath.PIHALF, 0f, 0f);
                itemMesh.Scale(0.33f, 0.33f, 0.33f);
                itemMesh.Translate(0f, -0.46875f, 0f);
            }

            // Extents are registered only for meshes made here, not for custom shapes or
            // worn-shape meshes, and the displayable transform is passed along.
            if (itemMesh != null && !hadExtentsData && !generatedByOverride) ClothingExtent.Register(capi, slot, dattr?.Transform, itemMesh);

            // The cached mesh is replaced even if it is a pending one; StandInMeshes then records
            // whether the entry still needs a rebuild.
            MeshCache[key] = itemMesh;
            if (genPending) StandInMeshes[key] = 0;
            else StandInMeshes.TryRemove(key, out _);
            return itemMesh;
        }

        private ITexPositionSource BuildContainedTextureSource(Shape shape, ItemSlot slot, CollectibleObject collectible)
        {
            // Starts from the shape's texture map; later entries overwrite earlier ones by code,
            // so shape textures lose to the item's own textures and those lose to potted props.
            var textures = new Dictionary<string, AssetLocation>(shape.Textures);

            var ownTextures = slot.Itemstack.Class == EnumItemClass.Block
                ? slot.Itemstack.Block.Textures
                : slot.Itemstack.Item.Textures;

            if (ownTextures != null)
            {
                foreach (var val in ownTextures)
                {
                    // Only the base path of each of the item's textures is kept; any overlays are
                    // dropped.
                    textures[val.Key] = val.Value.Base;
                }
            }

            // Potted props (BlockPotted) carry their own textures the flowerpot shape lacks - include them.
            var pottedProps = BlockBehaviorDisplaySurfaces.PottedProps(collectible);
            if (pottedProps?.Textures != null)
            {
                foreach (var val in pottedProps.Textures)
                {
                    // Entries without a base path are skipped, so they cannot overwrite a texture
                    // already in the map.
                    if (val.Value?.Base != null) textures[val.Key] = val.Value.Base;
                }
            }

            return new ContainedTextureSource(capi, capi.BlockTextureAtlas, textures, $"For displayed item {collectible.Code}");
        }

        public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

        public TextureAtlasPosition this[string textureCode]
        {
            get
            {
                // Lookup order is the item or block's own code, then its "all" texture, then the
                // shape's texture map, then the code itself used as a path.
                var source = (_nowTesselatingObj as Item)?.Textures ?? (_nowTesselatingObj as Block)?.Textures;

                AssetLocation texturePath = null;
                if (source != null)
                {
                    if (source.TryGetValue(textureCode, out var tex)) texturePath = tex.Baked.BakedName;
                    else if (source.TryGetValue("all", out var alltex)) texturePath = alltex.Baked.BakedName;
                }
                if (texturePath == null)
                    _nowTesselatingShape?.Textures.TryGetValue(textureCode, out texturePath);

                if (texturePath == null) texturePath = new AssetLocation(textureCode);

                var pos = capi.BlockTextureAtlas[texturePath];
                // A texture not yet in the atlas is inserted on demand; if that fails, the atlas's
                // unknown-texture position is returned instead of null.
                if (pos == null && !capi.BlockTextureAtlas.GetOrInsertTexture(texturePath, out _, out pos))
                {
                    return capi.BlockTextureAtlas.UnknownTexturePosition;
                }

                return pos;
            }
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            // The old pane states are copied before the tree overwrites them, so the client can
            // diff old against new further down.
            bool[] prevStates = paneStates != null ? (bool[])paneStates.Clone() : null;

            MeshAngleRad = tree.GetFloat("meshAngleRad");
            bool wasSlam = _slamFast;
            _slamFast = tree.GetBool("hauntSlam");
            _rattle = tree.GetBool("hauntRattle");
            string floatSlots = tree.GetString("hauntFloat");
            int floatSeq = tree.GetInt("hauntFloatSeq");
            int floatMs = tree.GetInt("hauntFloatMs");
            // Floating starts only on the client, only for a sequence number not seen before and
            // only with a positive duration, so the same synced tree does not restart it.
            if (capi != null && floatSlots != null && floatSeq != _floatSeqSeen && floatMs > 0)
            {
                // Each part starts once, staggered. The staggered callbacks carry the seq that armed them,
                // so a late one can tell a newer arming apart from its own.
                string[] parts = floatSlots.Split('|');
                for (int k = 0; k < parts.Length; k++)
                {
                    string slotId = parts[k];
                    int seq = floatSeq;
                    // Part k starts k times FloatStaggerMs later, so the third part (k = 2) starts
                    // after twice that delay.
                    capi.Event.RegisterCallback(_ => StartFloat(slotId, floatMs, seq), k * FloatStaggerMs);
                }
            }
            // Updated on both sides, so a tree that arrives again with the same sequence never
            // re-arms the float.
            _floatSeqSeen = floatSeq;
            int hauntOpen = tree.GetInt("hauntOpen", -1);
            // The creak plays only when the previous tree had no haunt pane (seen value below 0),
            // not on every sync while one stays set.
            if (capi != null && hauntOpen >= 0 && _hauntOpenSeen < 0)
                PlayHauntCreak(hauntOpen);
            _hauntOpenSeen = hauntOpen;
            string paneState = tree.GetString("paneStates", "");
            if (!string.IsNullOrEmpty(paneState))
            {
                // Each character becomes one pane, "1" open and anything else closed, so "101"
                // gives open, closed, open. A missing or empty string keeps the previous array.
                paneStates = new bool[paneState.Length];
                for (int i = 0; i < paneState.Length; i++)
                    paneStates[i] = paneState[i] == '1';
            }

            autoHeld = AutoBoxes.Read(tree.GetString("autoboxesHeld"));
            // A missing entry gives an empty array, matching the writer, which omits it when no
            // flag is set.
            paneFallback = tree.GetString("paneFallback", "").Select(c => c == '1').ToArray();
            if (Api != null) AutoBoxesMeasureTurned();

            // Each per-slot map is rebuilt from scratch and stays null when its subtree is absent;
            // entries that are not floats are ignored.
            customRotationDegBySlot = null;
            if (tree.HasAttribute("rotation"))
            {
                customRotationDegBySlot = new Dictionary<string, float>();
                foreach (var kv in tree.GetTreeAttribute("rotation"))
                {
                    if (kv.Value is FloatAttribute attr) customRotationDegBySlot[kv.Key] = attr.value;
                }
            }

            customHeightBySlot = null;
            if (tree.HasAttribute("itemheight"))
            {
                customHeightBySlot = new Dictionary<string, float>();
                foreach (var kv in tree.GetTreeAttribute("itemheight"))
                {
                    if (kv.Value is FloatAttribute attr) customHeightBySlot[kv.Key] = attr.value;
                }
            }

            lockedSlotBySurface = null;
            if (tree.HasAttribute("lockedslots"))
            {
                lockedSlotBySurface = new Dictionary<int, string>();
                foreach (var kv in tree.GetTreeAttribute("lockedslots"))
                {
                    // Surface keys are parsed back to integers; non-numeric keys or non-string
                    // values are skipped.
                    if (kv.Value is StringAttribute sattr && int.TryParse(kv.Key, out int si))
                    {
                        lockedSlotBySurface[si] = sattr.value;
                    }
                }
            }

            // Boxes and meshes are invalidated on every load, since rotation, height or pane
            // changes can move items.
            InvalidateBoxes();
            MarkMeshesDirty();

            if (worldForResolving.Side == EnumAppSide.Client)
            {
                if (Api != null)
                {
                    bool animatorStale = EnsureAnimatorCurrent();
                    // Counts as changed when either array is null or the lengths differ; otherwise
                    // the panes are compared one by one.
                    bool paneChanged = prevStates == null || paneStates == null || prevStates.Length != paneStates.Length;
                    if (!paneChanged && prevStates != null)
                    {
                        for (int i = 0; i < paneStates.Length && i < prevStates.Length; i++)
                        {
                            if (prevStates[i] != paneStates[i]) { paneChanged = true; break; }
                        }
                    }
                    if (paneChanged || animatorStale) UpdateAnimationState();
                    // Synced close - played on the client too - for the master slam.
                    if (_slamFast && !wasSlam && paneChanged && capi != null && prevStates != null)
                    {
                        for (int i = 0; i < paneStates.Length && i < prevStates.Length; i++)
                            if (prevStates[i] && !paneStates[i]) { PlaySnapSwoosh(i); break; }
                    }
                    // Closing the creaking pane stops the creak at every viewer.
                    if (_creak != null && (_creakPane < 0 || _creakPane >= paneStates.Length || !paneStates[_creakPane]))
                        StopHauntCreak();
                    // The normal open or close sound is skipped while any haunt effect is active,
                    // so the two never play together.
                    if (paneChanged && hauntOpen < 0 && !_slamFast && !_rattle) PlayOpenCloseSound(prevStates);
                    if (paneChanged && prevStates != null)
                        for (int i = 0; i < paneStates.Length && i < prevStates.Length; i++)
                            if (prevStates[i] != paneStates[i]) RaisePaneChanged(this, i, paneStates[i]);
                    soundHandler?.FadeSharedSoundsToCurrentTarget();
                }
            }
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);

            tree.SetFloat("meshAngleRad", MeshAngleRad);

            // Written as a string of '1' and '0', the same form FromTreeAttributes parses back.
            if (paneStates != null && paneStates.Length > 0)
            {
                char[] chars = new char[paneStates.Length];
                for (int i = 0; i < paneStates.Length; i++) chars[i] = paneStates[i] ? '1' : '0';
                tree.SetString("paneStates", new string(chars));
            }

            tree.SetString("autoboxesHeld", AutoBoxes.Write(autoHeld));

            // Written only when at least one flag is set; otherwise the reader gets an empty
            // array.
            if (paneFallback.Any(f => f))
                tree.SetString("paneFallback", new string(paneFallback.Select(f => f ? '1' : '0').ToArray()));

            // Empty maps are not written, which the reader turns back into null.
            if (customRotationDegBySlot != null && customRotationDegBySlot.Count > 0)
            {
                var rotTree = new TreeAttribute();
                foreach (var kv in customRotationDegBySlot) rotTree[kv.Key] = new FloatAttribute(kv.Value);
                tree["rotation"] = rotTree;
            }

            if (customHeightBySlot != null && customHeightBySlot.Count > 0)
            {
                var elevTree = new TreeAttribute();
                foreach (var kv in customHeightBySlot) elevTree[kv.Key] = new FloatAttribute(kv.Value);
                tree["itemheight"] = elevTree;
            }

            if (lockedSlotBySurface != null && lockedSlotBySurface.Count > 0)
            {
                var lockedTree = new TreeAttribute();
                foreach (var kv in lockedSlotBySurface)
                {
                    // Surface indices are written in invariant culture, so a key such as "2"
                    // parses back with int.TryParse on load.
                    lockedTree[kv.Key.ToString(CultureInfo.InvariantCulture)] = new StringAttribute(kv.Value);
                }
                tree["lockedslots"] = lockedTree;
            }

            // Haunt values are written only while active; when absent the reader gets false, -1 or
            // null.
            if (_slamFast) tree.SetBool("hauntSlam", true);
            if (_rattle) tree.SetBool("hauntRattle", true);
            if (_hauntOpenPane >= 0) tree.SetInt("hauntOpen", _hauntOpenPane);
            // The float slots, sequence and duration are written together, so the client sees a
            // new sequence number only alongside a complete set of values.
            if (_floatSlotServer != null) { tree.SetString("hauntFloat", _floatSlotServer); tree.SetInt("hauntFloatSeq", _floatSeq); tree.SetInt("hauntFloatMs", _floatMsServer); }
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            bool roomSafeOpening = ServerRules.RoomSafeOpening;
            // The open or closed state line is shown only for blocks that can open and when the
            // room-safe opening rule is off.
            if (CanOpen && !roomSafeOpening)
            {
                dsc.AppendLine(StateLine());
            }

            // The room is reloaded first so the perish rate reflects the current surroundings.
            container.ReloadRoom();
            // The container's rate is scaled by this block entity's perish transition speed,
            // starting from 1.
            float contPerishRate = container.GetPerishRate() * OnAcquireTransitionSpeed(EnumTransitionType.Perish, null, 1f);

            // The rate is rounded to two places, so 0.754 shows as 0.75x; blocks without surfaces
            // skip the line.
            if ((SurfaceBehavior?.Surfaces.Length ?? 0) > 0) dsc.AppendLine(Lang.Get("Stored food perish speed: {0}x", Math.Round(contPerishRate, 2)));

            // Without the ghost the placement rotation is shown here as info instead...
            // ...but only while the hotbar actually holds something to place.
            if (UniversalDisplayLibConfig.Current?.PlacementGhost != true && PlacementRotation.For(Api, forPlayer) is int rotDeg && rotDeg != 0
                && forPlayer?.InventoryManager?.ActiveHotbarSlot?.Empty == false)
            {
                dsc.AppendLine(Lang.Get("universaldisplaylib:placement-rotation", rotDeg));
            }

            BlockSelection selection = WindowSelection(Api.World.BlockAccessor, forPlayer?.CurrentBlockSelection);
            // Item details are shown only when the selection, after WindowSelection, is on this
            // block and points at a non-empty slot.
            string focused = selection?.Position?.Equals(Pos) == true ? GetSelectedNonEmptySlotId(selection) : null;
            if (focused != null && inv[focused] is ItemSlot slot && !slot.Empty)
            {
                AppendStoredItemInfo(dsc, slot, contPerishRate);
            }
        }
    }
}
