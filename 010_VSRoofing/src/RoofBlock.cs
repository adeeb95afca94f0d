/*
 * Implements a roof block whose appearance, collision, light, snow, drops and interactions are all
 * delegated per position to the roof block entity found there. Frame, roof-variant and fence
 * definitions are parsed once per side from the block's JSON attributes into shared static tables,
 * which the static matching helpers read to turn a history of added materials into a frame or roof
 * variant key. Player clicks go through a fixed order of tool and modifier checks, and breaking
 * peels off fill, plant or the top material before the block itself is destroyed. Beam and fence
 * meshes are built on the client and cached in static dictionaries keyed by frame, beam, item id
 * and snow level, then disposed and cleared when the block unloads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace VSRoofing
{
    /// <summary>
    /// Most world queries here look up the block entity at the position and defer to it when it is
    /// an IAutoRoofEntity or AutoRoofEntityChiseled, falling back to base Block behaviour
    /// otherwise.
    /// </summary>
    public class RoofBlock : Block
    {
        /// <summary>
        /// Frame definitions keyed by frame variant name; replaced wholesale from the "Frames"
        /// attribute on load, and read by the static matching helpers and by drop, name and mesh
        /// code.
        /// </summary>
        public static Dictionary<string, AutoRoofFrame> Frames = new Dictionary<string, AutoRoofFrame>();
        /// <summary>
        /// Cache of tesselated beam meshes, keyed by the string built in TryGetBeamMeshKey; each
        /// value is a four-slot array, where slots beyond the frame's shape count stay null.
        /// </summary>
        protected static ConcurrentDictionary<string, MeshData[]> BeamMeshData = new ConcurrentDictionary<string, MeshData[]>();
        /// <summary>
        /// Cache of fence connection meshes keyed by "fencetype-blockId", with the same four-slot
        /// layout as the beam cache.
        /// </summary>
        protected static ConcurrentDictionary<string, MeshData[]> FenceMeshData = new ConcurrentDictionary<string, MeshData[]>();
        /// <summary>
        /// Roof variant definitions keyed by variant name; RoofVariant, ResolveOffhandTools and
        /// IsItemInteractable scan every entry to match a material history.
        /// </summary>
        public static Dictionary<string, AutoRoofVariant> AutoRoofVariants = new Dictionary<string, AutoRoofVariant>();
        /// <summary>
        /// Shared shape cache that is only cleared on unload here.
        /// </summary>
        public static ConcurrentDictionary<string, Shape> RoofShapes = new ConcurrentDictionary<string, Shape>();
        /// <summary>
        /// Only filled on the client by LoadFences, so fence lookups stay null on a server-only
        /// side until then.
        /// </summary>
        public static Dictionary<string, AutoFence> Fences;

        /// <summary>
        /// The block's attributes with the three bulky definition tables removed; GetAttributes
        /// starts every merge from this so callers never see the raw definitions.
        /// </summary>
        private static JsonObject AttributesWithoutRoofData;
        /// <summary>
        /// Static per-side guards so the tables are parsed once per process side, even though
        /// OnLoaded runs for every block variant sharing this class.
        /// </summary>
        private static bool dataLoadedServer    = false;
        private static bool dataLoadedClient    = false;
        private const  int  ParticleColorSampleCount = 32;   // samples cached per block at break/place time

        /// <summary>
        /// Each orientation variant of the block gets its own instance of this class, which is why
        /// the loading guards and caches are static.
        /// </summary>
        public RoofBlock()
        {
            // Lets right-clicks on the placed block be handled by this block before the held
            // item's own placement or use logic.
            PlacedPriorityInteract = true;
        }

        public override void OnLoaded(ICoreAPI api)
        {
            // The base call runs before the guard, so every variant instance still gets its normal
            // initialisation even when the table loading below is skipped.
            base.OnLoaded(api);

            // The first variant loaded on a side flips that side's flag; every later variant
            // returns here without reparsing or rebaking.
            if (api.Side == EnumAppSide.Client)
            {
                if (dataLoadedClient) return;
                dataLoadedClient = true;
            }
            else if (api.Side == EnumAppSide.Server)
            {
                if (dataLoadedServer) return;
                dataLoadedServer = true;
            }

            // Runs on both sides: frames, roofs and the stripped attributes are needed for
            // matching and drops on the server as well as for rendering.
            LoadFrames();
            LoadRoofs();
            LoadAttributesWithoutRoofData();

            if (api.Side == EnumAppSide.Client)
            {
                // Texture baking and atlas insertion only make sense on the client, so fences and
                // texture work are limited to that side.
                LoadFences();
                foreach (var (variantKey, variant) in AutoRoofVariants)
                {
                    foreach (var texture in variant.Textures.Values)
                    {
                        // Each texture is baked against the asset manager and inserted into the
                        // block atlas so meshes tesselated later can resolve it; the returned
                        // atlas ids are not kept here.
                        texture.Bake(api.Assets);
                        (api as ICoreClientAPI).BlockTextureAtlas.GetOrInsertTexture(texture, out int textureSubId, out TextureAtlasPosition textPos);
                    }
                    // Copies the dictionary key back into the definition object so a variant knows
                    // its own name without a reverse lookup.
                    variant.Key = variantKey;
                }

                foreach (var (framekey, frame) in Frames)
                {
                    // Same key back-fill for frames, done only inside this client branch.
                    frame.Key = framekey;
                }
            }
        }

        public override void OnUnloaded(ICoreAPI api)
        {
            // Meshes are disposed before the dictionaries are cleared; clearing first would drop
            // the only references to the GPU-side data.
            base.OnUnloaded(api);

            foreach (var meshDataArray in BeamMeshData.Values)
            {
                foreach (var meshData in meshDataArray)
                {
                    // The null-conditional is needed because unused slots of each four-slot array
                    // stay null.
                    meshData?.Dispose();
                }
            }
            foreach (var meshDataArray in FenceMeshData.Values)
            {
                foreach (var meshData in meshDataArray)
                {
                    meshData?.Dispose();
                }
            }

            // Clearing the tables and resetting both flags below lets the next OnLoaded parse
            // fresh definitions instead of returning early.
            Frames?.Clear();
            BeamMeshData.Clear();
            FenceMeshData.Clear();
            AutoRoofVariants?.Clear();
            RoofShapes.Clear();
            Fences?.Clear();

            dataLoadedServer = false;
            dataLoadedClient = false;
        }

        /* When blocks or entities sit on top of fluids,
         * the area the fluid displaces is always occupied by the block/entity,
         * so it'll never look filled. For that we need to return false for the area the fluids occupies
         */
        public override bool DisplacesLiquids(IBlockAccessor blockAccess, BlockPos pos)
        {
            // Only chiseled roof entities can report liquid displacement; any other entity, or
            // none, gives false.
            var entity = blockAccess.GetBlockEntity(pos) as AutoRoofEntityChiseled;
            return entity?.DisplacesLiquid() ?? false;
        }
        public override float GetLiquidBarrierHeightOnSide(BlockFacing face, BlockPos pos)
        {
            // Returns a full barrier (1) on a face the chiseled entity marks as almost solid,
            // otherwise 0; non-chiseled roofs never hold liquid back.
            if (api.World.BlockAccessor.GetBlockEntity(pos) is AutoRoofEntityChiseled entity)
            {
                return entity.sideAlmostSolid[face.Index] ? 1 : 0;
            }
            return 0;
        }
        public override bool CanCreatureSpawnOn(IBlockAccessor blockAccessor, BlockPos pos, EntityProperties type, BaseSpawnConditions sc)
        {
            // Creatures can never spawn on a roof block, whatever is inside it.
            return false;
        }
        public override bool SideIsSolid(BlockPos pos, int faceIndex)
        {
            // Delegates to the accessor-based overload using the world's main block accessor.
            return SideIsSolid(api.World.BlockAccessor, pos, faceIndex);
        }
        public override bool SideIsSolid(IBlockAccessor blockAccessor, BlockPos pos, int faceIndex) {
            // Solidity is decided per face by the roof entity; a missing or non-roof entity makes
            // every face non-solid.
            if (blockAccessor.GetBlockEntity(pos) is IAutoRoofEntity entity)
            {
                return entity.SideIsSolid(faceIndex);
            }
            return false;
        }

        private void LoadRoofs()
        {
            // Missing "Roofs" data yields an empty dictionary rather than null, so later
            // TryGetValue calls keep working.
            AutoRoofVariants = Attributes["Roofs"].AsObject<Dictionary<string, AutoRoofVariant>>(new Dictionary<string, AutoRoofVariant>());
        }
        private void LoadAttributesWithoutRoofData()
        {
            // Stripping happens once at load; every GetAttributes call starts from this shared
            // object instead of recomputing it.
            AttributesWithoutRoofData = Attributes.WithoutKeys(new string[] { "Roofs", "Frames", "Fences" });
        }

        private void LoadFrames()
        {
            // Same defaulting as LoadRoofs: an absent "Frames" key gives an empty table.
            Frames = Attributes["Frames"].AsObject<Dictionary<string, AutoRoofFrame>>(new Dictionary<string, AutoRoofFrame>());
        }
        private void LoadFences()
        {
            // Replaces the field declared without an initializer; until this runs on the client,
            // Fences is null.
            Fences = Attributes["Fences"].AsObject<Dictionary<string, AutoFence>>(new Dictionary<string, AutoFence>());
        }
        public override JsonObject GetAttributes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            // Non-roof positions fall through to the base attributes, which still include the full
            // definition tables.
            if (blockAccessor.GetBlockEntity(pos) is IAutoRoofEntity entity)
            {
                // Merge order is fixed: stripped block attributes, then the frame's attributes,
                // then the roof variant's, then the bee-feed flag.
                JsonObject attributes = AttributesWithoutRoofData;

                // Add frame attributes
                if (Frames.TryGetValue(entity.FrameVariant, out AutoRoofFrame frame))
                {
                    // A frame without its own attributes leaves the running result unchanged.
                    if (frame.Attributes != null)
                    {
                        attributes = attributes.MergeWith(frame.Attributes, true);
                    }
                }

                // Add roof attributes
                if (AutoRoofVariants.TryGetValue(entity.RoofVariant, out AutoRoofVariant variant))
                {
                    if (variant.Attributes != null)
                    {
                        // merge it with the Frame attributes
                        attributes = attributes.MergeWith(variant.Attributes, true);
                    }
                }

                // bee feed
                if (entity.Plant?.Collectible?.Attributes?.IsTrue("beeFeed") ?? false)
                {
                    // Only a planted collectible whose attributes mark it as bee feed adds the
                    // flag; no plant, or a plant without the flag, adds nothing.
                    attributes = attributes.MergeWith(new JsonObject(new Newtonsoft.Json.Linq.JObject
                    {
                        ["beeFeed"] = true
                    }), true);
                }

                // The result is computed fresh per call from the entity's current frame, roof and
                // plant, so it changes as materials are added or removed.
                return attributes;
            }
            return base.GetAttributes(blockAccessor, pos);
        }

        /// <summary>
        /// Tries the clicked cell first, then the next cell out along the clicked face; on success
        /// framePosition receives a copy of the used position, on failure it is null and false is
        /// returned.
        /// </summary>
        public bool CreateFrame(IWorldAccessor world, BlockSelection blockSel, IPlayer player, ItemStack itemStack, out BlockPos framePosition)
        {
            // try on the clicked block spot
            BlockSelection currentBlockSel = blockSel.Clone();
            // A cell counts as placeable only if the player may use it under land claims and
            // normal block placement rules also pass.
            if (!CanPlaceFrameAt(world, player, currentBlockSel))
            {
                // then try on the block spot above it

                // NOT IDEAL: offsets the lookat vector by an entire block.
                // ideally we want it on 1/6 pixel so we can the whole vertical 5 pixel dimension plus frame collision box
                currentBlockSel.Position.Add(blockSel.Face);
                // The second attempt reuses the same cloned selection, now moved one block along
                // the face, so the original blockSel is never modified.
                if (!CanPlaceFrameAt(world, player, currentBlockSel))
                {
                    framePosition = null;
                    return false;
                }
            }

            // Copied so the caller's position does not alias the selection that PlaceFrame may
            // still use.
            framePosition = currentBlockSel.Position.Copy();
            return PlaceFrame(world, currentBlockSel, player, itemStack);
        }
        private bool CanPlaceFrameAt(IWorldAccessor world, IPlayer player, BlockSelection blockSel)
        {
            // The failure code is required by CanPlaceBlock but discarded; callers only see true
            // or false.
            string failureCode = "";
            return world.Claims.TryAccess(player, blockSel.Position, EnumBlockAccessFlags.Use)
                && CanPlaceBlock(world, player, blockSel, ref failureCode);
        }
        private bool PlaceFrame(IWorldAccessor world, BlockSelection blockSel, IPlayer player, ItemStack itemStack)
        {
            // Only item stacks can place a frame; a block stack returns false before any
            // attributes are read.
            if (itemStack.Item == null) return false;

            // The tool mode page is stored as an int attribute and cast back to the enum.
            var page = (ToolModePage)itemStack.Attributes.GetAsInt("vsroofing.page");
            if (page == ToolModePage.AdvancedFull || page == ToolModePage.AdvancedSlopes)
            {
                // On the two advanced pages a slope of 0 counts as "not chosen", so placement is
                // refused.
                var slope = itemStack.Attributes.GetInt("vsroofing.slope");
                if (slope == 0) return false;
            }

            string orientation;
            if (itemStack.Attributes.HasAttribute("vsroofing.orientation"))
            {
                // The stored value is an index into ALLFACES, so its face code names the
                // orientation variant to place.
                int slot = itemStack.Attributes.GetInt("vsroofing.orientation");
                orientation = BlockFacing.ALLFACES[slot].Code;
            }
            else
            {
                // Without a stored orientation, the first entry of the player-suggested
                // horizontal/vertical orientation is used.
                orientation = SuggestedHVOrientation(player, blockSel)[0].Code;
            }

            // The orientation code is substituted as the block code's variant part; if no such
            // block exists, nothing is placed.
            var block = world.BlockAccessor.GetBlock(CodeWithParts(orientation));
            if (block == null) return false;

            // The item stack is passed along so the new block entity can initialise from it.
            world.BlockAccessor.SetBlock(block.Id, blockSel.Position, itemStack);
            world.PlaySoundAt(Sounds.Place, blockSel.Position, -0.5, null);
            return true;
        }

        /// <summary>
        /// Server game ticks are switched off for this block: ShouldReceiveServerGameTicks always
        /// answers false and this handler does nothing.
        /// </summary>
        public override void OnServerGameTick(IWorldAccessor world, BlockPos pos, object extra = null)
        {
        }
        public override bool ShouldReceiveServerGameTicks(IWorldAccessor world, BlockPos pos, Random offThreadRandom, out object extra)
        {
            extra = null;
            return false;
        }

        public override Block GetSnowCoveredVariant(BlockPos pos, float snowLevel)
        {
            // Negative snow levels are clamped to zero before comparison.
            if (snowLevel < 0) snowLevel = 0;
            
            // The level is truncated to an int and compared with the entity's stored snow level; a
            // mismatch, including a missing entity, returns the game's snow block, and only an
            // exact match returns this block.
            if ((int)snowLevel != (api?.World.BlockAccessor.GetBlockEntity(pos) as IAutoRoofEntity)?.SnowCovered)
                return api.World.GetBlock(new AssetLocation("game:snowblock"));
            
            return this;
        }
        public override float GetSnowLevel(BlockPos pos)
        {
            if (pos != null)
            {
                // Reports the entity's integer snow level as a float, or 0 when there is no roof
                // entity or position.
                return (api?.World.BlockAccessor.GetBlockEntity(pos) as IAutoRoofEntity)?.SnowCovered ?? 0.0f;
            }
            return 0.0f;
        }

        public override bool AllowSnowCoverage(IWorldAccessor world, BlockPos blockPos)
        {
            // Vanilla snow coverage is switched off; snow on roofs is instead tracked as a level
            // on the entity through PerformSnowLevelUpdate.
            return false;
        }

        public override bool CanAcceptFallOnto(IWorldAccessor world, BlockPos pos, Block block, TreeAttribute blockEntityAttributes)
        {
            // Falling blocks are always accepted, and OnFallOnto below reports them as handled.
            return true;
        }

        public override bool OnFallOnto(IWorldAccessor world, BlockPos pos, Block block, TreeAttribute blockEntityAttributes)
        {
            return true;
        }

        public override void PerformSnowLevelUpdate(IBlockAccessor ba, BlockPos pos, Block newBlock, float snowLevel)
        {
            // The entity is only marked dirty when the truncated level actually changes, which
            // avoids resending unchanged roofs.
            var entity = ba.GetBlockEntity(pos) as IAutoRoofEntity;
            if (entity != null)
            {
                int intLevel = (int)snowLevel;
                if (intLevel != entity.SnowCovered)
                {
                    entity.SnowCovered = intLevel;
                    // Marks the owning block entity dirty with redraw so clients receive and
                    // re-render the new snow level.
                    entity.RoofData.Owner.MarkDirty(true);
                }
            }

            // Recurses down through each consecutive roof block below, giving them all the same
            // level; e.g. a column of three roof blocks on a wall gets level 2 on all three, and
            // the chain stops at the first non-roof block.
            if (ba.GetBlock(pos.AddCopy(BlockFacing.DOWN)) is RoofBlock block)
            {
                PerformSnowLevelUpdate(ba, pos.AddCopy(BlockFacing.DOWN), newBlock, snowLevel);
            }

        }

        private bool TryGetBeamMeshKey(string frameType, ref string beamType, Item item, int snowCovered, out string key)
        {
            // Returns false with a null key when no item is given or the frame type is unknown.
            key = null;

            if (item == null || !Frames.TryGetValue(frameType, out var frame)) return false;

            // Beam types the frame has no shapes for fall back to "primary"; because beamType is
            // passed by ref, the caller's value changes too.
            if (!frame.Shapes.ContainsKey(beamType)) beamType = "primary";

            // Example: frame "oak", unknown beam type, item id 42, snow 2 gives
            // "oak-primary-42-2"; with no snow the suffix is left off, giving "oak-primary-42".
            key = frameType + "-" + beamType + "-" + item.Id;
            if (snowCovered > 0) key += $"-{snowCovered}";

            return true;
        }

        public MeshData[] GetBeamMesh(string frameType, string beamType, Item item, int snowCovered)
        {
            // Lookup only: never tesselates, and returns null when the key cannot be built or
            // nothing is cached yet.
            if (!TryGetBeamMeshKey(frameType, ref beamType, item, snowCovered, out var key)) return null;

            BeamMeshData.TryGetValue(key, out MeshData[] val);
            return val;
        }

        public MeshData[] GetOrCreateBeamMesh(ITesselatorAPI tesselator, string frameType, string beamType, Item item, int snowCovered)
        {
            // The ref call may rewrite beamType to "primary", and the shape lookups below depend
            // on that rewritten value.
            if (!TryGetBeamMeshKey(frameType, ref beamType, item, snowCovered, out var key)) return null;

            if (!BeamMeshData.TryGetValue(key, out MeshData[] val))
            {
                // Always allocates four slots; each slot j holds the mesh for shape j of the
                // chosen beam type.
                val = new MeshData[4];
                for (int j = 0; j < Frames[frameType].Shapes[beamType].Length; j++)
                {
                    // Shapes are loaded from client assets on demand; a missing asset yields a
                    // null shape passed to the tesselator.
                    Shape shape = (api as ICoreClientAPI).Assets.TryGet(Frames[frameType].Shapes[beamType][j].Base)?.ToObject<Shape>();
                    // The frame texture source combines the beam's item, the frame definition and
                    // the snow level, which is why snow level is part of the cache key.
                    tesselator.TesselateShape(frameType, shape, out val[j], new FrameTextureSource(api as ICoreClientAPI, item, Frames[frameType], snowCovered));
                }
                // Concurrent callers could each build a mesh for the same key; the indexer stores
                // whichever finishes last.
                BeamMeshData[key] = val;
            }

            return val;
        }

        public MeshData[] GetOrCreateFenceMesh(ITesselatorAPI tesselator, string fencetype, Block block)
        {
            // Keyed by fence type and the fence block's id, so each distinct fence block gets its
            // own mesh set.
            string key = fencetype + "-" + block.Id;

            if (!FenceMeshData.TryGetValue(key, out MeshData[] val))
            {
                val = new MeshData[4];
                // Reads Fences, which is only populated on the client.
                for (int j = 0; j < Fences[fencetype].Shapes.Length; j++)
                {
                    Shape shape = (api as ICoreClientAPI).Assets.TryGet(Fences[fencetype].Shapes[j].Base)?.ToObject<Shape>();
                    // Unlike beams, fence shapes are tesselated with the fence block's own
                    // textures.
                    tesselator.TesselateShape(block, shape, out val[j]);
                }
                FenceMeshData[key] = val;
            }

            return val;
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // Roof handling runs first; only the three-way result decides what is resynced and
            // what is returned.
            var interactionStatus = OnRoofInteractStart(world, byPlayer, blockSel);

            // if the block entity wasn't the one to make changes to // the roof
            if (interactionStatus == RoofInteraction.Rejected && world.Side == EnumAppSide.Server)
            {
                // When a roof interaction was refused on the server, block, entity and both hand
                // slots are marked dirty so the client undoes any change it predicted locally.
                world.BlockAccessor.MarkBlockDirty(blockSel.Position);
                world.BlockAccessor.GetBlockEntity(blockSel.Position)?.MarkDirty(true);
                byPlayer.InventoryManager.ActiveHotbarSlot?.MarkDirty();
                byPlayer.InventoryManager.OffhandHotbarSlot?.MarkDirty();
            }

            // Only a completed roof interaction counts as handled; Rejected and
            // NotARoofInteraction both return false.
            return interactionStatus == RoofInteraction.Done;
        }

        private RoofInteraction OnRoofInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var heldCollectible = byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible;
            // An empty hand is never a roof interaction.
            if (heldCollectible == null) return RoofInteraction.NotARoofInteraction;

            var roof = world.BlockAccessor.GetBlockEntity(blockSel.Position) as IAutoRoofEntity;

            // Tool checks come first and are exclusive: holding a wrench, hammer, saw or shovel
            // never reaches the modifier-key branches below, and a missing roof entity turns them
            // into Rejected.
            if (heldCollectible.Tool == EnumTool.Wrench) return roof?.OnWrenchInteraction(byPlayer) == true ? RoofInteraction.Done : RoofInteraction.Rejected;
            if (heldCollectible.Tool == EnumTool.Hammer) return roof?.OnHammerInteraction(byPlayer) == true ? RoofInteraction.Done : RoofInteraction.Rejected;
            if (heldCollectible.Tool == EnumTool.Saw) return roof?.OnSawInteraction(byPlayer, blockSel) == true ? RoofInteraction.Done : RoofInteraction.Rejected;
            // Shovels work on any roof position; TryRemoveSnowFirst returns false when there is no
            // snow or no entity.
            if (heldCollectible.Tool == EnumTool.Shovel) return TryRemoveSnowFirst(world, blockSel.Position, byPlayer) ? RoofInteraction.Done : RoofInteraction.Rejected;
            // Wattle fences are blocks, so this Ctrl check has to come before the generic
            // Ctrl+block fill branch below.
            if (byPlayer is not null && byPlayer.Entity.Controls.CtrlKey && heldCollectible is BlockWattleFence) return roof?.OnBlockWattleFenceInteraction(world, byPlayer) == true ? RoofInteraction.Done : RoofInteraction.Rejected;
            if (byPlayer is not null && byPlayer.Entity.Controls.CtrlKey && heldCollectible.ItemClass == EnumItemClass.Block) return roof?.OnAddFillInteraction(byPlayer, heldCollectible as Block) == true ? RoofInteraction.Done : RoofInteraction.Rejected;
            // Shift with any other held collectible offers it to the roof as a material.
            if (byPlayer is not null && byPlayer.Entity.Controls.ShiftKey) return roof?.OnCollectibleInteraction(byPlayer, heldCollectible) == true ? RoofInteraction.Done : RoofInteraction.Rejected;
            // Plants and raw daub are handled only with neither Ctrl nor Shift held.
            if (byPlayer is not null && !byPlayer.Entity.Controls.CtrlKey && byPlayer is not null && !byPlayer.Entity.Controls.ShiftKey && heldCollectible is BlockPlant) return roof?.OnPlantInteraction(byPlayer, heldCollectible as BlockPlant) == true ? RoofInteraction.Done : RoofInteraction.Rejected;
            // Daub is recognised by code path prefix and passed on as an item.
            if (byPlayer is not null && !byPlayer.Entity.Controls.CtrlKey && byPlayer is not null && !byPlayer.Entity.Controls.ShiftKey && heldCollectible.Code.Path.StartsWith("daubraw")) return roof?.OnDaubInteraction(world, byPlayer, heldCollectible as Item) == true ? RoofInteraction.Done : RoofInteraction.Rejected;

            // Anything else, including a plain block without Ctrl, is left to default behaviour.
            return RoofInteraction.NotARoofInteraction;
        }

        public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            if (world.BlockAccessor.GetBlockEntity(pos) is IAutoRoofEntity roof)
            {
                string type = "";
                // Standard and eave roofs get a left, right or plain label from the side eave
                // variant; ridges have one label, and any other type leaves the text empty.
                switch (roof.RoofType)
                {
                    case AutoRoofType.Standard:
                        if (roof.SideEaveVariant == EaveVariant.Left)
                        {
                            type = Lang.Get("vsroofing:place-frame-standard-left") ?? "";
                        }
                        else if (roof.SideEaveVariant == EaveVariant.Right)
                        {
                            type = Lang.Get("vsroofing:place-frame-standard-right") ?? "";
                        }
                        else
                        {
                            type = Lang.Get("vsroofing:place-frame-standard") ?? "";
                        }
                        break;
                    case AutoRoofType.Eave:
                        if (roof.SideEaveVariant == EaveVariant.Left)
                        {
                            type = Lang.Get("vsroofing:place-frame-eave-left") ?? "";
                        }
                        else if (roof.SideEaveVariant == EaveVariant.Right)
                        {
                            type = Lang.Get("vsroofing:place-frame-eave-right") ?? "";
                        }
                        else
                        {
                            type = Lang.Get("vsroofing:place-frame-eave") ?? "";
                        }
                        break;
                    case AutoRoofType.Ridge:
                        type = Lang.Get("vsroofing:place-frame-ridge") ?? "";
                        break;
                }

                // A hard-locked roof gets the localized lock word appended after a space.
                if (roof.HardLocked)
                {
                    type += " " + Lang.Get("vsroofing:locked");
                }

                return type;
            }

            return "";
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            // Starts from the base help and appends roof-specific hints; a non-roof entity returns
            // the base list unchanged.
            WorldInteraction[] result = base.GetPlacedBlockInteractionHelp(world, selection, forPlayer);

            var held = forPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack?.Block;
            var blockEntity = world.BlockAccessor.GetBlockEntity(selection.Position);
            if (blockEntity is not IAutoRoofEntity roofMaterialCollectionEntity) return result;

            // add Materials
            if (forPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack is not null && IsItemInteractable(forPlayer.InventoryManager.ActiveHotbarSlot.Itemstack.Collectible, roofMaterialCollectionEntity.MaterialsReadOnly, AutoRoofVariants.Values))
            {
                // The material hint is shown only when the held collectible could be the next
                // material step of some roof variant given the roof's current history.
                result = result.Append(new WorldInteraction()
                {
                    ActionLangCode = "vsroofing:add-roof-material",
                    HotKeyCode = "shift",
                    MouseButton = EnumMouseButton.Right
                });
            }

            // filling
            bool hasChisel = blockEntity is AutoRoofEntityChiseled chiseled && chiseled.VoxelCuboids.Count > 0;
            // Unfilled roofs offer Ctrl+right-click filling only while a block is held; filled
            // ones always show rotate, add and remove hints.
            if (!hasChisel && held != null)
            {
                result = result.Append(new WorldInteraction()
                {
                    ActionLangCode = "vsroofing:add-fill",
                    HotKeyCode = "ctrl",
                    MouseButton = EnumMouseButton.Right
                });
            }
            else if (hasChisel)
            {
                result = result.Append(new WorldInteraction[] {
                    new WorldInteraction()
                    {
                        ActionLangCode = "vsroofing:rotate-textures",
                        Itemstacks = world.SearchItems(new AssetLocation("game:wrench-*")).Select(item=>new ItemStack(item, 1)).ToArray(),
                        MouseButton = EnumMouseButton.Right
                    },
                    new WorldInteraction() {
                        ActionLangCode = "vsroofing:add-material",
                        HotKeyCode = "ctrl",
                        MouseButton = EnumMouseButton.Right
                    },
                    new WorldInteraction()
                    {
                        ActionLangCode = "vsroofing:remove-fill",
                        HotKeyCode = "ctrl",
                        MouseButton = EnumMouseButton.Left
                    }
                });
            }

            // Adding plant to soil
            if (roofMaterialCollectionEntity.RoofVariant.Contains("sod") && held is BlockPlant && roofMaterialCollectionEntity.Plant == null)
            {
                result = result.Append(new WorldInteraction()
                {
                    ActionLangCode = "vsroofing:add-plant",
                    MouseButton = EnumMouseButton.Right
                });
            }

            // Locking
            if (forPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible?.Tool == EnumTool.Hammer)
            {
                result = result.Append(new WorldInteraction()
                {
                    ActionLangCode = (roofMaterialCollectionEntity.HardLocked) ? "vsroofing:unlock" : "vsroofing:lock",
                    MouseButton = EnumMouseButton.Right,
                    Itemstacks = world.SearchItems(new AssetLocation("game:hammer-*")).Select(item=>new ItemStack(item, 1)).ToArray()
                });
            }

            // Toggle Beams
            if (forPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible?.Tool == EnumTool.Saw)
            {
                result = result.Append(new WorldInteraction()
                {
                    ActionLangCode = "vsroofing:toggle-beam",
                    MouseButton = EnumMouseButton.Right,
                    Itemstacks = world.SearchItems(new AssetLocation("game:saw-*")).Select(item=>new ItemStack(item, 1)).ToArray()
                });

                // The reset hint appears only when at least one beam has been hidden.
                if (roofMaterialCollectionEntity.HiddenBeams.Count > 0)
                {
                    result = result.Append(new WorldInteraction()
                    {
                        ActionLangCode = "vsroofing:reset-beams",
                        HotKeyCode = "shift",
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = world.SearchItems(new AssetLocation("game:saw-*")).Select(item=>new ItemStack(item, 1)).ToArray()
                    });
                }
            }

            // Remove snow
            if (roofMaterialCollectionEntity.SnowCovered > 0)
            {
                result = result.Append(new WorldInteraction()
                {
                    ActionLangCode = "vsroofing:remove-snow",
                    MouseButton = EnumMouseButton.Right,
                    Itemstacks = world.SearchItems(new AssetLocation("game:shovel-*")).Select(item=>new ItemStack(item, 1)).ToArray()
                });
            }

            return result;
        }

        public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            if (blockAccessor.GetBlockEntity(pos) is IAutoRoofEntity entity)
            {
                // Selection boxes come from the entity so partial frames and chiseled fill select
                // correctly.
                return entity.GetSelectionBoxes(blockAccessor, pos);
            }

            return base.GetSelectionBoxes(blockAccessor, pos);
        }
        public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            if (blockAccessor.GetBlockEntity(pos) is IAutoRoofEntity entity)
            {
                // Collision uses the roof's own box generator rather than its selection boxes.
                return entity.GetCollisionBoxesAutoRoof(blockAccessor, pos);
            }

            return base.GetSelectionBoxes(blockAccessor, pos);
        }

        public override Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            if (blockAccessor.GetBlockEntity(pos) is IAutoRoofEntity entity)
            {
                // Particles collide against the same roof collision boxes as entities.
                return entity.GetCollisionBoxesAutoRoof(blockAccessor, pos);
            }

            return base.GetSelectionBoxes(blockAccessor, pos);
        }

        public override bool DoPartialSelection(IWorldAccessor world, BlockPos pos)
        {
            // Partial selection is enabled only for chiseled roofs, so individual voxels can be
            // targeted.
            return world.BlockAccessor.GetBlockEntity<AutoRoofEntityChiseled>(pos) != null;
        }

        public Vec4f GetSelectionColorRoof(ICoreClientAPI capi, BlockPos pos)
        {
            var roofEntity = api.World.BlockAccessor.GetBlockEntity(pos) as IAutoRoofEntity;
            // While building with the simple-boxes config on, a roof still in building mode with
            // no materials shows a fully opaque white outline.
            if (VSRoofingModSystem.Config.SimpleSelectionBoxesWhileBuilding
                    && roofEntity != null
                    && roofEntity.MaterialsReadOnly.Count == 0 && roofEntity.BuildingMode)
            {
                return new Vec4f(1, 1, 1, 1.0f);
            }

            var heldItem = capi.World.Player?.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible;
            var offhandItem = capi.World.Player?.InventoryManager?.OffhandHotbarSlot?.Itemstack?.Collectible;
            // Otherwise the half-alpha outline is white when the roof can accept the held and
            // offhand collectibles as material, and black otherwise, including when there is no
            // roof entity.
            return roofEntity != null && roofEntity.CanAddMaterial(heldItem, offhandItem) ? new Vec4f(1, 1, 1, 0.5f) : new Vec4f(0, 0, 0, 0.5f);
        }

        public override Vec4f GetSelectionColor(ICoreClientAPI capi, BlockPos pos)
        {
            // No detail or forced detail, use default selection color rules
            if (capi.World.Player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Item is not ItemChisel && Vintagestory.GameContent.BlockEntityChisel.ForceDetailingMode == false)
            {
                return GetSelectionColorRoof(capi, pos);
            }

            // Chisel detailing mode
            var beMip = api.World.BlockAccessor.GetBlockEntity(pos) as AutoRoofEntityChiseled;
            // A roof without fill block ids gets a dark outline.
            if (beMip?.BlockIds == null || beMip.BlockIds.Length == 0)
            {
                return new Vec4f(0, 0, 0, 0.6f);
            }

            Block detailBlock = api.World.GetBlock(beMip.BlockIds[0]);

            // Only the first fill block's colour decides contrast.
            int color = detailBlock.GetColor(capi, pos);
            // The three low bytes are averaged; e.g. channels 60, 90 and 120 average 90, which is
            // below 102, so a white outline is chosen over a dark block.
            double bgBrightness = ((color >> 0 & 0xff) + (color >> 8 & 0xff) + (color >> 16 & 0xff)) / 3f;
            return bgBrightness < 102
                ? new Vec4f(1, 1, 1, 0.6f)
                : new Vec4f(0, 0, 0, 0.5f);
        }

        // Usually used to make surfaces seem slightly bigger than they actually are. This is the reason for grass "shadows" on all sides of grass-covered dirt blocks, as well as the reason for snow "shadows" on all sides of snow-covered snow layer blocks.
        public override int GetRetention(BlockPos pos, BlockFacing facing, EnumRetentionType type)
        {
            if (api.World.BlockAccessor.GetBlockEntity(pos) is IAutoRoofEntity entity)
            {
                // Retention per face comes from the entity; without one the base block's retention
                // applies.
                return entity.GetRetention(facing, type);
            }
            return base.GetRetention(pos, facing, type);
        }


        public override byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null)
        {
            if (pos != null)
            {
                // With a position, light comes from a chiseled entity or falls back to the block's
                // own LightHsv.
                return (blockAccessor.GetBlockEntity(pos) as AutoRoofEntityChiseled)?.GetLightHsv(blockAccessor) ?? LightHsv;
            }

            // server side pos is null
            var mats = (stack.Attributes?["materials"] as Vintagestory.API.Datastructures.IntArrayAttribute)?.value;
            byte[] hsvret = new byte[3];
            if (mats == null)
            {
                // No material array gives an all-zero colour, meaning no light.
                return hsvret;
            }
               

            int count = 0;
            for (int i = 0; i < mats.Length; i++)
            {
                var block = blockAccessor.GetBlock(mats[i]);
                // Only blocks with a non-zero value component take part in the average.
                if (block.LightHsv[2] > 0)
                {
                    hsvret[0] += block.LightHsv[0];
                    hsvret[1] += block.LightHsv[1];
                    hsvret[2] += block.LightHsv[2];
                    count++;
                }
            }

            // If none of the materials emit light, the zero array is returned without dividing.
            if (count == 0)
            {
                return hsvret;
            }

            // Integer division per channel; e.g. two emitters with value 10 and 20 give a value of
            // 30 / 2 = 15.
            hsvret[0] = (byte)(hsvret[0] / count);
            hsvret[1] = (byte)(hsvret[1] / count);
            hsvret[2] = (byte)(hsvret[2] / count);
            return hsvret;
        }
        public override int GetLightAbsorption(IBlockAccessor blockAccessor, BlockPos pos)
        {
            // Routes through the chunk overload so both lookups share one implementation.
            return GetLightAbsorption(blockAccessor.GetChunkAtBlockPos(pos), pos);
        }

        public override int GetLightAbsorption(IWorldChunk chunk, BlockPos pos)
        {
            // The block entity is read straight from the chunk; a missing chunk or entity falls
            // back to the block's configured absorption.
            return (chunk?.GetLocalBlockEntityAtBlockPos(pos) as IAutoRoofEntity)?.LightAbsorption ?? this.LightAbsorption;
        }

        public override EnumBlockMaterial GetBlockMaterial(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null)
        {
            // World generation accessors go straight to the base material and skip any block
            // entity lookup.
            if(blockAccessor is IWorldGenBlockAccessor)
            {
                return base.GetBlockMaterial(blockAccessor, pos, stack);
            }

            if (pos != null)
            {
                // The entity may return no material, in which case the base material is used.
                if ((blockAccessor.GetBlockEntity(pos) as IAutoRoofEntity)
                    ?.GetBlockMaterial() is EnumBlockMaterial material)
                    return material;

                return base.GetBlockMaterial(blockAccessor, pos, stack);
            }
            else
            {
                // In inventory
                return EnumBlockMaterial.Wood;
            }
        }


        public virtual bool IsSoilNonSoilMix(IBlockAccessor blockAccessor, BlockPos pos)
        {
            // Resolves the chiseled entity at the position and defers to the entity overload.
            var be = this.GetBlockEntity<AutoRoofEntityChiseled>(pos);
            return IsSoilNonSoilMix(be);
        }

        public virtual bool IsSoilNonSoilMix(AutoRoofEntityChiseled be)
        {
            // No entity or no fill ids means no mix.
            if(be?.BlockIds == null)
            {
                return false;
            }
            bool isSoil = false, nonSoil = false;

            for (int i = 0; i < be.BlockIds.Length; i++)
            {
                var block = api.World.Blocks[be.BlockIds[i]];
                // Soil, sand and gravel count as soil; any other block material sets the non-soil
                // flag.
                isSoil |= block.BlockMaterial == EnumBlockMaterial.Soil || block.BlockMaterial == EnumBlockMaterial.Sand || block.BlockMaterial == EnumBlockMaterial.Gravel;
                nonSoil |= !(block.BlockMaterial == EnumBlockMaterial.Soil || block.BlockMaterial == EnumBlockMaterial.Sand || block.BlockMaterial == EnumBlockMaterial.Gravel);
            }

            // True only when both kinds appear, e.g. fill ids for a dirt block and a plank block;
            // all dirt or all plank gives false.
            return isSoil && nonSoil;
        }

        /*
            Set this to true if you want the the 6 faces of the block
            to get subject to ambient occlusion - even when these 
            faces would be hidden against another block.
            Think pumpkins, doors or other non-fullcube blocks
        */
        public override bool DoEmitSideAo(IGeometryTester caller, BlockFacing facing)
        {
            // Queries the roof entity on the opposite side of the face from the geometry tester
            // and lets it decide per face index; no roof entity there uses the base rule.
            return (caller.GetCurrentBlockEntityOnSide(facing.Opposite) as IAutoRoofEntity)?.DoEmitSideAoAutoRoof(facing.Index) ?? base.DoEmitSideAo(caller, facing);
        }

        /*
            Set this to true if you want the the 6 faces of the block
            to get subject to ambient occlusion - even when these 
            faces would be hidden against another block.
            Think pumpkins, doors or other non-fullcube blocks
        */
        public override bool DoEmitSideAoByFlag(IGeometryTester caller, Vec3iAndFacingFlags vec, int flags)
        {
            // Only chiseled entities answer the flag-based query; every other case uses the base
            // rule.
            if (caller.GetCurrentBlockEntityOnSide(vec) is AutoRoofEntityChiseled entity)
            {
                return entity.DoEmitSideAoByFlag(flags);
            }

            return base.DoEmitSideAoByFlag(caller, vec, flags);
        }


        public override AssetLocation GetRotatedBlockCode(int angle)
        {
            // The last code part is the stored orientation, parsed back into a facing before
            // rotating.
            var beforeFacing = BlockFacing.FromCode(LastCodePart());


            // Builds the code of the variant facing the rotated direction.
            return CodeWithParts(RotateHorizontalFacing(beforeFacing, angle).Code);
        }

        // Custom method to ensure horizontal rotation since the .WithRotation() method from the above function just sets it to "down" always
        public static BlockFacing RotateHorizontalFacing(BlockFacing facing, int angle)
        {
            // Angles are in degrees and divided by 90; e.g. angle index 1 rotated by 90 gives 0,
            // and rotated by 270 gives Mod(1 - 3, 4) = 2.
            int index = GameMath.Mod(facing.HorizontalAngleIndex - angle / 90, 4);

            // rotate backwards because we are turning the model
            return BlockFacing.HORIZONTALS_ANGLEORDER[index];
        }

        public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
        {
            // Without a roof entity or frame item, the generic roof name is shown.
            if (world.BlockAccessor.GetBlockEntity(pos) is not IAutoRoofEntity roofentity || roofentity.Frame is null)
            {
                return Lang.Get("vsroofing:roof");
            }
            else if (Frames.TryGetValue(roofentity.FrameVariant, out var frame) == false)
            {
                return Lang.Get("vsroofing:roof");
            }
            else
            {
                // Name is the frame's display name plus the frame word, with the roof variant's
                // name appended only when the variant is known.
                var content = Lang.Get(frame.DisplayName) + " " + Lang.Get("vsroofing:frame");
                if(AutoRoofVariants.TryGetValue(roofentity.RoofVariant, out var variant))
                {
                    content += " - " + Lang.Get(variant.DisplayName) + " " + Lang.Get("vsroofing:roof");
                }
                return content;
            }
            
        }


        // Pick the orientation block
        public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
        {
            // Picking a position without a roof entity yields nothing.
            if (world.BlockAccessor.GetBlockEntity(pos) is not IAutoRoofEntity entity)
            {
                return null;
            }
            var tree = new TreeAttribute();
            // The entity writes its own state into the stack attributes so placing that stack
            // later can rebuild the same roof.
            entity.ToPickBlockAttributes(tree);
            return new ItemStack(Id, EnumItemClass.Block, 1, tree, world);
        }

        public override bool CanAttachBlockAt(IBlockAccessor world, Block block, BlockPos pos, BlockFacing blockFace, Cuboidi attachmentArea = null)
        {
            return (world.GetBlockEntity(pos) as AutoRoofEntityChiseled)?.CanAttachBlockAt(blockFace, attachmentArea) == true;
        }

        public override void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack)
        {
            // The base call runs first, so the block entity already exists when it is read back
            // below.
            base.OnBlockPlaced(world, blockPos, byItemStack);
            var entity = world.BlockAccessor.GetBlockEntity(blockPos);
            if (entity is IAutoRoofEntity roofEntity && byItemStack != null)
            {
                // Cloned so the position keys written next never change the player's held stack.
                var attrs = byItemStack.Attributes.Clone();
                // Only stacks carrying the "PickBlock" marker restore full roof state; ordinary
                // placement leaves the fresh entity as created.
                if (attrs.HasAttribute("PickBlock"))
                {
                    // The entity's tree loader also reads its position, so the new position is
                    // written in before loading to keep the entity at the place it was put.
                    attrs.SetInt("posx", blockPos.X);
                    attrs.SetInt("posy", blockPos.InternalY);
                    attrs.SetInt("posz", blockPos.Z);
                    entity.FromTreeAttributes(attrs, world);
                    // The two flags are passed in the opposite order from the neighbour updates in
                    // OnBlockRemoved, which use false then true.
                    roofEntity.ReconfigureEntity(true, false);

                    // Stored fill block ids are resolved to blocks, and the entity is upgraded to
                    // its chiseled form to enable that fill.
                    if (attrs["Fill"] is IntArrayAttribute intArrayAttr)
                    {
                        Block[] blocks = new Block[intArrayAttr.value.Length];
                        for (int i = 0; i < intArrayAttr.value.Length; i++)
                            blocks[i] = world.GetBlock(intArrayAttr.value[i]);
                        var chiseledEntity = AutoRoofEntity.UpgradeToChiseled(world, blockPos);
                        chiseledEntity.EnableChisel(blocks);
                    }

                    // Runs last so the variant reflects restored materials and any fill.
                    roofEntity.SyncTypeVariant();
                }
            }
        }


        public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            // Without a player, such as in automated placement, base placement is used unchanged.
            if (byPlayer == null) return base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack);

            // Always replaces the placed block with the orientation variant suggested from where
            // the player looks.
            string orientation = SuggestedHVOrientation(byPlayer, blockSel)[0].Code;

            Block block = world.GetBlock(this.CodeWithParts(orientation));
            world.BlockAccessor.SetBlock(block.BlockId, blockSel.Position, byItemStack);

            return true;
        }


        public override BlockSounds GetSounds(IBlockAccessor blockAccessor, BlockSelection blockSel, ItemStack stack = null)
        {
            // Sounds come from the roof's materials; without an entity or roof sounds, the base
            // sounds are used.
            return (blockAccessor.GetBlockEntity(blockSel.Position) as IAutoRoofEntity)?.GetRoofSounds() ?? base.GetSounds(blockAccessor, blockSel, stack);
        }

        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            // Each break peels off one layer and stops: Ctrl-held fill removal first, then the
            // plant, then the top material; the block is only destroyed once none of these
            // applies.
            if (byPlayer is not null && byPlayer.Entity.Controls.CtrlKey && TryToRemoveRoofFillFirst(world, pos, byPlayer)) return;
            if (TryRemovePlantFirst(world, pos, byPlayer)) return;
            if (TryToRemoveRoofMaterialFirst(world, pos, byPlayer)) return;

            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
        }

        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            // Drops are rebuilt from entity state rather than the block's drop list; without a
            // known frame the list stays empty.
            var items = new List<ItemStack>();

            if (api.World.BlockAccessor.GetBlockEntity(pos) is IAutoRoofEntity entity && entity.Frame != null && Frames.TryGetValue(entity.FrameVariant, out var frame))
            {
                // The frame item drops in the frame definition's configured quantity.
                items.Add(new ItemStack(entity.Frame, frame.Material.Quantity));
                if (entity.Offhand.Collectible is not null) items.Add(entity.Offhand.Collectible);

                if (AutoRoofVariants.TryGetValue(entity.RoofVariant, out var variant))
                {
                    // Materials drop only for variants flagged to return them; each step returns
                    // its primary stack, any additional stacks and its offhand collectible.
                    if (variant.ReturnMaterials)
                    {
                        foreach (var material in entity.MaterialsReadOnly)
                        {
                            items.Add(material.Primary);
                            if (material.Additional != null)
                                foreach (var additionalItem in material.Additional) items.Add(additionalItem);
                            if (material.OffhandCollectible is not null)
                                items.Add(material.OffhandCollectible);
                        }
                    }
                }

                // Each fill block drops as its own pick-block stack, only when the chiseled entity
                // actually has voxels.
                if (entity is AutoRoofEntityChiseled chiseled && chiseled.VoxelCuboids.Count > 0 && chiseled.BlockIds != null)
                {
                    foreach (var blockId in chiseled.BlockIds)
                    {
                        var block = world.BlockAccessor.GetBlock(blockId);
                        if (block != null) items.Add(block.OnPickBlock(world, pos));
                    }
                }

                if (entity.Plant != null)
                {
                    items.Add(entity.Plant);
                }
            }

            return items.ToArray();
        }

        public bool TryToRemoveRoofMaterialFirst(IWorldAccessor world, BlockPos pos, IPlayer byPlayer)
        {
            // Returns false, so the break continues, when there is no roof entity or the roof
            // variant is unknown.
            if (api.World.BlockAccessor.GetBlockEntity(pos) is not IAutoRoofEntity entity) return false;
            if (!AutoRoofVariants.TryGetValue(entity.RoofVariant, out var variant)) return false;

            // The last entry is the most recently added material, so layers come off in reverse
            // order of adding.
            var material = entity.MaterialsReadOnly[entity.MaterialsReadOnly.Count - 1];

            // Items drop only on the server, in survival or with no player, and only for variants
            // that return their materials; sound, particles and removal below run on both sides.
            if (world.Side == EnumAppSide.Server && (byPlayer == null || byPlayer.WorldData.CurrentGameMode == EnumGameMode.Survival) && variant.ReturnMaterials)
            {
                world.SpawnItemEntity(material.Primary, pos.ToVec3d());
                if (material.Additional != null)
                    foreach (var additionalItem in material.Additional)
                        world.SpawnItemEntity(additionalItem, pos.ToVec3d());
                if (material.OffhandCollectible != null)
                    world.SpawnItemEntity(material.OffhandCollectible, pos.ToVec3d());
            }

            SoundAttributes? soundForPlayer;
            // A break sound is played only when the variant's sound set provides one for this
            // player.
            if ((soundForPlayer = variant.Sounds?.GetBreakSound(byPlayer)).HasValue) world.PlaySoundAt(soundForPlayer.Value, pos, 0, byPlayer);
            SpawnBrokenParticles(pos, byPlayer);
            // Removing the material, then syncing the type variant, keeps the block's variant code
            // in step with the shortened history.
            entity.RemoveMaterial();
            entity.SyncTypeVariant();

            // Be nice and return the plant (except for soil since that wouldn't grow again, idk why)
            if (entity.Plant is not null && !entity.RoofVariant.Contains("sod"))
            {
                world.SpawnItemEntity(entity.Plant, pos.ToVec3d());
                entity.Plant = null;
            }

            // Boxes are regenerated after removal because the roof's shape changed.
            entity.GenerateCollisionBoxes();
            entity.GenerateSelectionBoxes();
            // Mesh caches exist only on the client, so only that side clears them.
            if (api.Side == EnumAppSide.Client)
                entity.ClearMeshData();
            // Marks the owner dirty, passing the breaking player along.
            entity.RoofData.Owner.MarkDirty(true, byPlayer);

            return true;
        }

        public bool TryRemoveSnowFirst(IWorldAccessor world, BlockPos pos, IPlayer byPlayer)
        {
            if (api.World.BlockAccessor.GetBlockEntity(pos) is not IAutoRoofEntity entity) return false;
            // Does nothing and returns false when there is no snow, so other handlers can run.
            if (entity.SnowCovered > 0)
            {
                //Since snow-covered blocks are moving blocks, i decided to move the removing of snow from here so the block doesnt get updated when entity.SnowCovered is set to false
                var block = world.BlockAccessor.GetBlock(new AssetLocation("game:snowblock"));
                // Sound and particles come from the game's snow block.
                world.PlaySoundAt((block.Sounds?.Break).Value, pos, 0, byPlayer);
                SpawnSnowParticles(world, pos, byPlayer);

                // Setting the level to zero on the entity clears the snow without swapping the
                // block.
                entity.SnowCovered = 0;
                if (api.Side == EnumAppSide.Client)
                    entity.ClearMeshData();
                entity.RoofData.Owner.MarkDirty(true, byPlayer);

                return true;
            }
            return false;
        }

        public bool TryRemovePlantFirst(IWorldAccessor world, BlockPos pos, IPlayer byPlayer)
        {
            if (api.World.BlockAccessor.GetBlockEntity(pos) is not IAutoRoofEntity entity) return false;
            if (entity.Plant != null)
            {
                // The plant drops as an item with its own block's break sound and particles before
                // being cleared from the entity.
                world.PlaySoundAt((entity.Plant.Block.Sounds?.Break).Value, pos, 0, byPlayer);
                world.SpawnItemEntity(entity.Plant, pos.ToVec3d());
                entity.Plant.Block.SpawnBlockBrokenParticles(pos, byPlayer);

                entity.Plant = null;
                if (api.Side == EnumAppSide.Client)
                    entity.ClearMeshData();
                entity.RoofData.Owner.MarkDirty(true, byPlayer);

                return true;
            }
            return false;
        }

        private void SpawnSnowParticles(IWorldAccessor world, BlockPos pos, IPlayer byPlayer)
        {
            // Particles are shaped like an upward break of the game snow block at this position.
            var particles = new BlockBrokenParticleProps
            {
                blockdamage = new BlockDamage
                {
                    Facing = BlockFacing.UP,
                }
            };
            particles.Init(world.Api);
            particles.blockdamage.Block = world.BlockAccessor.GetBlock(new AssetLocation("game:snowblock"));
            particles.blockdamage.Position = pos;
            // Particles float when the snow block's material density is below 1000.
            particles.boyant = particles.blockdamage.Block.MaterialDensity < 1000;

            world.SpawnParticles(particles, byPlayer);
        }

        // Shard particles sample the block's own texture at the time of break/place.
        // Lightweight: only samples a fixed number of texture points and caches them in params to be used later.
        private int[] SampleParticleColors(Block block, BlockPos pos)
        {
            // Particle colours are only meaningful on the client; the server gets an empty array.
            if (api.Side != EnumAppSide.Client) return new int[0];
            int[] colors = new int[ParticleColorSampleCount];
            // Each of the fixed number of samples is a random colour taken from the block's top
            // face.
            for (int i = 0; i < colors.Length; i++)
                colors[i] = block.GetRandomColor(api as ICoreClientAPI, pos, BlockFacing.UP, -1);
            return colors;
        }

        public void SpawnBrokenParticles(BlockPos pos, IPlayer plr = null)
        {
            // Uses the roof's own particle props with colours sampled from this roof at this
            // position.
            var particles = new AutoRoofBlockBrokenParticleProps
            {
                rgbaColors = SampleParticleColors(this, pos),
                blockdamage = new BlockDamage
                {
                    Facing = BlockFacing.UP,
                }
            };
            particles.Init(api);
            particles.blockdamage.Block = this;
            particles.blockdamage.Position = pos;
            particles.boyant = MaterialDensity < 1000;

            api.World.SpawnParticles(particles, plr);
            // In creative mode particles are spawned a second time for the player.
            if (plr?.WorldData?.CurrentGameMode == EnumGameMode.Creative)
            {
                api.World.SpawnParticles(particles, plr);
            }

        }

        public bool TryToRemoveRoofFillFirst(IWorldAccessor world, BlockPos pos, IPlayer byPlayer)
        {
            // Only chiseled entities that actually have voxel cuboids and fill block ids can lose
            // their fill here.
            var entity = this.GetBlockEntity<AutoRoofEntityChiseled>(pos);

            // Only does something when the block is chiseled
            if (entity == null) return false;
            if (entity.VoxelCuboids.Count == 0) return false;
            if (entity.BlockIds == null) return false;
            if (entity.BlockIds.Length == 0) return false;

            // Particles use the first fill block's look.
            var firstBlock = world.BlockAccessor.GetBlock(entity.BlockIds[0]);
            if (firstBlock != null)
            {
                SpawnFillParticles(pos, firstBlock, byPlayer);
            }

            // Fill stacks drop only on the server and only in survival mode.
            if (world.Side == EnumAppSide.Server && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Survival)
            {
                foreach (var blockId in entity.BlockIds)
                {
                    var block = world.BlockAccessor.GetBlock(blockId);
                    if (block != null)
                    {
                        var fillStack = block.OnPickBlock(world, pos);
                        world.SpawnItemEntity(fillStack, pos.ToVec3d());
                    }
                }
            }

            // Removal happens on both sides so the client matches without waiting for a resync.
            entity.RemoveChisel();

            return true; // the chisel fill has been removed
        }

        public void SpawnFillParticles(BlockPos pos, Block block, IPlayer plr = null)
        {

            // Same as SpawnBrokenParticles, except colours and block come from the fill block
            // given.
            var particles = new AutoRoofBlockBrokenParticleProps
            {
                rgbaColors = SampleParticleColors(block, pos),
                blockdamage = new BlockDamage
                {
                    Facing = BlockFacing.UP,
                }
            };
            particles.Init(api);
            particles.blockdamage.Block = block;
            particles.blockdamage.Position = pos;
            // Buoyancy still comes from the roof block's density, not the fill block's.
            particles.boyant = MaterialDensity < 1000;

            api.World.SpawnParticles(particles, plr);
            if (plr?.WorldData?.CurrentGameMode == EnumGameMode.Creative)
            {
                api.World.SpawnParticles(particles, plr);
            }

        }

        public override void GetDecal(IWorldAccessor world, BlockPos pos, ITexPositionSource decalTexSource, ref MeshData decalModelData, ref MeshData blockModelData)
        {
            // Chiseled roofs supply both their own model and a matching decal mesh, so break
            // decals follow the voxel shape.
            if (world.BlockAccessor.GetBlockEntity(pos) is AutoRoofEntityChiseled beMicroblock)
            {
                blockModelData = beMicroblock.GenMesh(); // this method is used by shadows
                decalModelData = beMicroblock.CreateDecalMesh(decalTexSource);
                return;
            }
            else
            {
                // Other roofs start from a fresh mesh and let the base implementation fill it.
                decalModelData = new MeshData(true);
                base.GetDecal(world, pos, decalTexSource, ref decalModelData, ref blockModelData);
            }
        }

        public override int GetColorWithoutTint(ICoreClientAPI capi, BlockPos pos) {
            var entity = capi.World.BlockAccessor.GetBlockEntity(pos) as IAutoRoofEntity;
            var textureSource = entity?.GenerateBlockTextureSource();

            if (entity != null && textureSource != null)
            {
                // Snow-covered roofs report the snow texture's average colour, otherwise the
                // "color" texture's; 0 when the entity or texture is missing.
                string textureCode = entity.SnowCovered > 0 ? "snow-1" : "color";
                var texPos = textureSource[textureCode];
                if (texPos != null)
                    return texPos.AvgColor;
            }
            return 0;
        }

        public override int GetRandomColor(ICoreClientAPI capi, BlockPos pos, BlockFacing facing, int rndIndex = -1)
        {
            var entity = capi.World.BlockAccessor.GetBlockEntity(pos) as IAutoRoofEntity;
            var textureSource = entity != null ? entity.GenerateBlockTextureSource() : null;

            // Detail whilst building, we want to use the rainbowgen so detail can be picked. 
            if (entity != null)
            {
                // A roof with no materials but chiseled fill takes its colour from the first fill
                // block.
                if (entity.MaterialsReadOnly.Count == 0)
                {
                    // Special check for chiseled
                    if (entity is AutoRoofEntityChiseled chiseled && chiseled.VoxelCuboids.Count > 0 && chiseled.BlockIds.Length != 0)
                    {
                        return capi.World.BlockAccessor.GetBlock(chiseled.BlockIds[0]).GetRandomColor(capi, pos, facing, rndIndex);
                    }
                }

                if (textureSource != null)
                {
                    string textureCode = entity.SnowCovered > 0 ? "snow-1" : "color";
                    var texPos = textureSource[textureCode];
                    // Random colour from the chosen atlas texture, using the same snow or colour
                    // choice as GetColorWithoutTint.
                    int color = capi.BlockTextureAtlas.GetRandomColor(texPos, rndIndex);

                    // like base method, we ignore the climate.
                    // should be static over the block.
                    switch (entity.RoofVariant)
                    {
                        case "sod":
                        case "sod-bare":
                        case "leaf":
                            var colorMapData = capi.World.GetColorMapData(this, pos.X, pos.Y, pos.Z);
                            color = capi.World.ApplyColorMapOnRgba("climatePlantTint", "seasonalGrass", color, (int)colorMapData.Rainfall, (int)colorMapData.Temperature);
                            break;
                        default:
                            break;
                    }

                    return color;
                }
            }
            // No entity or no texture source yields 0.
            return 0;
        }

        public static string FrameVariant(CollectibleObject collectible, FrameOffhand offhand)
        {
            // Returns the key of the first frame, in dictionary order, whose offhand requirement
            // and primary material both match, or "None".
            foreach (var (key, frame) in Frames)
            {
                if (frame.Offhand.Tool is not null)
                {
                    // A tool-gated frame needs the offhand tool to equal its tool exactly.
                    if (offhand.Tool != frame.Offhand.Tool)
                    {
                        continue;
                    }
                }
                else if (frame.Offhand.Material is not null)
                {
                    // A material-gated frame is skipped when there is no offhand collectible or
                    // none of its codes match the offhand's code.
                    if (offhand.Collectible == null)
                    {
                        continue;
                    }

                    bool match = false;
                    foreach (var code in frame.Offhand.Material.Code)
                    {
                        if (match = WildcardUtil.Match(code, offhand.Collectible.Collectible?.Code))
                        {
                            break;
                        }
                    }
                    if (!match)
                    {
                        continue;
                    }
                }

                // The primary collectible must match one of the frame's material code patterns.
                foreach (var code in frame.Material.Code)
                {
                    if (WildcardUtil.Match(code, collectible.Code))
                    {
                        return key;
                    }
                }
            }
            return "None";
        }

        public static float GetBaseRotation(string side)
        {
            // Maps a facing name to degrees: east 0, north 90, west 180, south 270; any other name
            // gives 0.
            switch (side)
            {
                case "east":
                    return 0;
                case "west":
                    return 180;
                case "north":
                    return 90;
                case "south":
                    return 270;
                default:
                    return 0;
            }
        }

        public static Vec3f GetShapeTranslation(string side)
        {
            //0.015625f is 1px? but offset too far, 0.0002617f tested in editor exactly against face
            float offset = 0.000234f * 2;
            // Every other side name returns null rather than a zero vector.
            Vec3f translation = null;
            switch (side)
            {
                case "east":
                    translation = new Vec3f(0, 0, offset);
                    break;
                case "north":
                    translation = new Vec3f(offset, 0, 0);
                    break;
            }

            return translation;
        }

        public static string RoofVariant(IReadOnlyList<AutoRoofMaterialCollection> materials, bool relaxed = false)
        {
            // Missing inputs resolve to the "None" variant.
            if (materials == null || AutoRoofVariants == null) return "None";

            int matCount = materials.Count;
            foreach (var (key, variant) in AutoRoofVariants)
            {
                // Only variants needing exactly as many steps as the roof currently has are tried,
                // so partial histories never resolve to a variant.
                if (variant?.Materials == null || variant.Materials.Length != matCount) continue;
                // The first matching variant in dictionary order wins; relaxed skips the offhand
                // check on the last step.
                if (MatchesHistoryUpTo(variant, materials, matCount, relaxed)) return key;
            }
            return "None";
        }

        public static void ResolveOffhandTools(List<AutoRoofMaterialCollection> materials)
        {
            // For each prefix length i+1, the first tool-gated variant of exactly that length
            // whose primaries match gets its tool written onto material i.
            for (int i = 0; i < materials.Count; i++)
            {
                int count = i + 1;
                foreach (var (_, variant) in AutoRoofVariants)
                {
                    if (variant.Offhand?.Tool == null) continue;
                    if (variant.Materials == null || variant.Materials.Length != count) continue;
                    // Relaxed matching is used because the offhand tool being resolved is not yet
                    // stored on the material.
                    if (!MatchesHistoryUpTo(variant, materials, count, true)) continue;
                    materials[i].OffhandTool = variant.Offhand.Tool;
                    // Stops after the first match, so at most one tool is assigned per material.
                    break;
                }
            }
        }

        public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            // After removal, neighbouring roofs are reconfigured so their shape adapts to the
            // missing block.
            base.OnBlockRemoved(world, pos);
            for (int i = 0; i < 6; i++)
            {
                // First the six face neighbours.
                var newPos = pos.AddCopy(BlockFacing.ALLFACES[i]);
                (world.BlockAccessor.GetBlockEntity(newPos) as IAutoRoofEntity)?.ReconfigureEntity(false, true);
            }
            for (int i = 0; i < 4; i++)
            {
                // Then for the first four entries of ALLFACES, the horizontal ones, the blocks one
                // up and one down from each side neighbour, so a sloped roof step on either level
                // also updates.
                var adjacentKernelMiddle = pos.AddCopy(BlockFacing.ALLFACES[i]).AddCopy(BlockFacing.UP);
                var adjacentKernelBottom = pos.AddCopy(BlockFacing.ALLFACES[i]).AddCopy(BlockFacing.DOWN);

                (world.BlockAccessor.GetBlockEntity(adjacentKernelMiddle) as IAutoRoofEntity)?.ReconfigureEntity(false, true);
                (world.BlockAccessor.GetBlockEntity(adjacentKernelBottom) as IAutoRoofEntity)?.ReconfigureEntity(false, true);
            }
        }

        public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
        {
            // The base handling runs first on both sides.
            base.OnNeighbourBlockChange(world, pos, neibpos);

            // Don't even bother doing this check on the server since we don't have a mesh for this then.
            if (world.Side == EnumAppSide.Server) return;

            // Positions without a roof entity have nothing to update.
            if (world.BlockAccessor.GetBlockEntity(pos) is not IAutoRoofEntity entity) return;

            // Only check neighbour changes for blocks above, since we only handle fences below the roof.
            if (pos.Y == neibpos.Y + 1)
            {
                // If there is a fence below us and we don't already have a mesh, generate it.
                if (world.BlockAccessor.GetBlock(neibpos) is BlockFence)
                {
                    // A fence appearing below only triggers a redraw when no connection mesh
                    // exists yet.
                    if (entity.FenceConnectMesh == null)
                    {
                        entity.RoofData.Owner.MarkDirty(true);
                    }
                }
                // Else if there is not a fence below us but we still have a mesh remove it.
                else if (entity.FenceConnectMesh != null)
                {
                    // Removing the mesh and marking dirty drops the fence connection visual once
                    // the fence is gone.
                    entity.FenceConnectMesh = null;
                    entity.RoofData.Owner.MarkDirty(true);
                }
            }
        }

        public static ItemStack ResolveMaterials(IWorldAccessor worldAccessForResolve, ItemStack stack)
        {
            // Copper Sheets turns into plates
            if (WildcardUtil.Match(new AssetLocation("game:metalsheet-copper-*"), stack.Collectible.Code))
            {
                var plateStack = worldAccessForResolve.GetItem(new AssetLocation("game:metalplate-copper"));
                if (plateStack is not null) return new ItemStack(plateStack, stack.StackSize);
            }

            // Hide leather turns into pelt
            if (WildcardUtil.Match(new AssetLocation("game:hide-*"), stack.Collectible.Code) && stack.Collectible.Variant["type"] != "pelt")
            {
                var peltStack = worldAccessForResolve.GetItem(stack.Collectible.CodeWithVariant("type", "pelt"));
                if (peltStack is not null) return new ItemStack(peltStack, stack.StackSize);
            }

            // Tailor's Delight leatherbundles (Raw & Oiled) turns into pelt
            if (WildcardUtil.Match(new AssetLocation("tailorsdelight:@leatherbundle-(raw|oiled)"), stack.Collectible.Code))
            {
                var peltStack = worldAccessForResolve.GetItem(new AssetLocation("tailorsdelight:leatherbundle-pelt"));
                if (peltStack is not null) return new ItemStack(peltStack, stack.StackSize);
            }

            return stack;
        }

        // Returns true when collectible (the item being placed) matches the primary of
        // materials[stepIndex]. When stepIndex is the last step of a variant with an offhand,
        // the offhand is also matched — pass it as offhand (null for primary-only).
        public static bool MatchesPrimaryAt(AutoRoofVariant variant, CollectibleObject collectible, int stepIndex, CollectibleObject offhand = null)
        {
            // Indices outside the variant's step range are never a match.
            if (variant?.Materials == null || collectible?.Code == null) return false;
            if (stepIndex < 0 || stepIndex >= variant.Materials.Length) return false;

            var primary = variant.Materials[stepIndex]?.Primary;
            if (primary?.Code == null) return false;

            bool primaryMatch = false;
            // Matches if any of the step's primary code patterns fits the collectible's code; null
            // patterns are skipped.
            foreach (var code in primary.Code)
            {
                if (code == null) continue;
                if (WildcardUtil.Match(code, collectible.Code))
                {
                    primaryMatch = true;
                    break;
                }
            }
            if (!primaryMatch) return false;

            // Offhand gate only applies at the last step of multi-step variants.
            if (stepIndex != variant.Materials.Length - 1) return true;
            if (variant.Offhand == null) return true;

            if (variant.Offhand.Tool != null)
                return variant.Offhand.Tool == offhand?.Tool;

            // A material-gated last step needs an offhand whose code matches one of the variant's
            // offhand patterns.
            if (variant.Offhand.Material != null)
            {
                if (offhand == null) return false;
                foreach (var code in variant.Offhand.Material.Code)
                {
                    if (code == null) continue;
                    if (WildcardUtil.Match(code, offhand.Code)) return true;
                }
                return false;
            }

            return true;
        }

        public static bool MatchesHistoryUpTo(AutoRoofVariant variant, IReadOnlyList<AutoRoofMaterialCollection> currentMaterials, int count, bool relaxed = false)
        {
            // The variant needs at least count steps; count 0 matches any variant.
            if (variant?.Materials == null || currentMaterials == null) return false;
            if (variant.Materials.Length < count) return false;
            if (count == 0) return true;

            // Compares the first count steps pairwise: each current primary must match one of the
            // required codes at the same index.
            for (int i = 0; i < count; i++)
            {
                var reqCollection = variant.Materials[i];
                var currCollection = currentMaterials[i];
                if (reqCollection?.Primary?.Code == null || currCollection?.Primary?.Collectible?.Code == null) return false;

                bool primaryMatch = false;
                foreach (var code in reqCollection.Primary.Code)
                {
                    if (code == null) continue;
                    if (WildcardUtil.Match(code, currCollection.Primary.Collectible.Code))
                    {
                        primaryMatch = true;
                        break;
                    }
                }
                if (!primaryMatch) return false;
            }

            // Offhand requirements are enforced only in strict mode and only when the whole
            // variant has been matched.
            if (!relaxed && variant.Offhand != null && count == variant.Materials.Length)
            {
                var lastMat = currentMaterials[count - 1];
                if (variant.Offhand.Tool != null)
                {
                    // For tools, the recorded offhand tool on the final material must match
                    // exactly.
                    if (variant.Offhand.Tool != lastMat.OffhandTool) return false;
                }
                else if (variant.Offhand.Material != null)
                {
                    if (lastMat.OffhandCollectible == null) return false;
                    bool match = false;
                    foreach (var code in variant.Offhand.Material.Code)
                    {
                        if (code == null) continue;
                        // For materials, the final step's offhand collectible must match one of
                        // the variant's offhand patterns.
                        if (WildcardUtil.Match(code, lastMat.OffhandCollectible.Collectible.Code))
                        {
                            match = true;
                            break;
                        }
                    }
                    if (!match) return false;
                }
            }

            return true;
        }

        public static bool IsItemInteractable(CollectibleObject heldCollectible, IReadOnlyList<AutoRoofMaterialCollection> currentMaterials, IEnumerable<AutoRoofVariant> availableVariants)
        {
            if (heldCollectible == null) return false;

            // The held item would become the next step, at index equal to the current material
            // count; no materials means step 0.
            int nextStepIndex = currentMaterials?.Count ?? 0;

            foreach (var variant in availableVariants)
            {
                // Only variants with more steps than already added can take another material.
                if (variant?.Materials == null || variant.Materials.Length <= nextStepIndex) continue;
                // The existing history must match the variant's earlier steps; since this count is
                // always below the variant's length, the offhand check in MatchesHistoryUpTo never
                // applies here.
                if (nextStepIndex > 0 && !MatchesHistoryUpTo(variant, currentMaterials, nextStepIndex)) continue;
                // The held collectible is tested against the next step with no offhand given.
                if (MatchesPrimaryAt(variant, heldCollectible, nextStepIndex)) return true;
            }
            return false;
        }
    }
}
