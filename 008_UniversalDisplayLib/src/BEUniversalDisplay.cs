/*
 * Block entity for a display block that keeps items in an open-ended inventory keyed by encoded
 * slot ids, with each slot taking its display category from the surface its id decodes to.
 * Initialize hooks up the perish-speed handler and the light cache. On the server it also adopts
 * locks and reschedules auto-close; on the client it builds the animator and sound handler and
 * polls them on a 250 ms tick. Content changes invalidate boxes and meshes, recompute the
 * brightest item light and push it through a block exchange. Particle spawning and stacking
 * offsets read from a copied array of the slot dictionary, not the live one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using HarmonyLib;
using UniversalDisplayLib.Reach;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.ServerMods;

namespace UniversalDisplayLib
{
    public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner
    {
        /// <summary>
        /// Starts as AutoLayout.Empty and is handed to TellHosts when this display is removed or
        /// unloaded.
        /// </summary>
        private volatile AutoLayout autoLayout = AutoLayout.Empty;
        /// <summary>
        /// Handed to AutoBoxes.ReleaseAll on server-side removal, together with the world and this
        /// position.
        /// </summary>
        private List<(int surfaceIndex, int gen, int slotIndex)> autoHeld = new();
        public float MeshAngleRad;

        public Dictionary<string, float> customRotationDegBySlot;
        /// <summary>
        /// Keyed by encoded slot id, in model voxels; ChosenHeightVoxels reads a null dictionary or
        /// a missing key as 0.
        /// </summary>
        public Dictionary<string, float> customHeightBySlot;
        /// <summary>
        /// Surface index to the one slot id locked there; IsSlotLocked needs an exact ordinal match
        /// against the slot id.
        /// </summary>
        public Dictionary<int, string> lockedSlotBySurface;

        private volatile Dictionary<(int surfaceIndex, int gen, int slotIndex), Cuboidf[]> _itemCells = new();
        private HashSet<(int surfaceIndex, int gen, int slotIndex)> _itemCellsSynced = new();

        private (int type, float angle, HashSet<(int, int, int)> cells) ownCells;
        [ThreadStatic] private static int regenDepth;
        private bool _fillerCheckQueued;

        public override InventoryBase Inventory => inv;
        public override string InventoryClassName => "universaldisplay";
        /// <summary>
        /// Three bytes (hue, saturation, value) of the brightest stored item, or null when no
        /// stored item gives light.
        /// </summary>
        public byte[] CachedLightHsv => _cachedLightHsv;

        public BlockBehaviorDisplaySurfaces SurfaceBehavior =>
            Block?.GetBehavior<BlockBehaviorDisplaySurfaces>();

        public string AttributeTransformCode => "onUniversalDisplayTransform";

        /// <summary>
        /// Shared through ObjectCacheUtil under one key on the Api, so every display on this side
        /// uses the same dictionary and clearing it drops every display's cached item meshes.
        /// </summary>
        protected Dictionary<string, MeshData> MeshCache =>
            ObjectCacheUtil.GetOrCreate<Dictionary<string, MeshData>>(Api, "universaldisplaylib-itemmeshes",
                () => new Dictionary<string, MeshData>());

        /// <summary>
        /// Used as a set of mesh cache keys; only key membership is read here, through the same key
        /// function MeshCache uses.
        /// </summary>
        private ConcurrentDictionary<string, byte> StandInMeshes =>
            ObjectCacheUtil.GetOrCreate<ConcurrentDictionary<string, byte>>(Api, "universaldisplaylib-itemmeshes-standin",
                () => new ConcurrentDictionary<string, byte>());

        private bool IsStandInMesh(ItemSlot slot) => StandInMeshes.ContainsKey(GetItemMeshCacheKey(slot));

        /// <summary>
        /// A missing block, missing attributes or a missing canOpen entry all read as true.
        /// </summary>
        public bool CanOpen => Block?.Attributes?["canOpen"].AsBool(true) ?? true;

        public bool NoPlacementJitter => Block?.Attributes?["noPlacementJitter"].AsBool(false) ?? false;

        /// <summary>
        /// A null config makes the first test false (null == false is false), so only the block's
        /// noPlacementJitter can suppress jitter then.
        /// </summary>
        private bool JitterSuppressed =>
            UniversalDisplayLibConfig.Current?.PlacementJitter == false || NoPlacementJitter;

        public bool IsAnySealingPaneOpen
        {
            get
            {
                // Walks only indices present in both arrays, so a paneStates array of a different
                // length than the groups is read without going out of range.
                FrameBoxGroup[] groups = SurfaceBehavior?.FrameBoxGroups;
                if (groups == null || paneStates == null) return false;
                for (int g = 0; g < paneStates.Length && g < groups.Length; g++)
                {
                    if (groups[g].SealsRoom && paneStates[g]) return true;
                }
                return false;
            }
        }

        protected InventoryInfinite inv;
        protected ICoreClientAPI capi;
        protected MeshData blockMesh;
        protected bool meshesGenerated = false;

        // Pre-computed box arrays (built lazily, invalidated on content change)
        private Cuboidf[] _padOnlyBoxes;
        private Cuboidf[] _allBoxes;
        private volatile bool _itemBoxNeedsMesh;
        private Cuboidf[] _collisionBoxes;

        // Animation
        private BlockEntityAnimationUtil animUtil;
        private DisplaySoundHandler soundHandler;
        private byte[] _cachedLightHsv;

        /// <summary>
        /// Set on removal, unload and break, and cleared again in Initialize; while set, the client
        /// tick does nothing and ApplyLight returns early.
        /// </summary>
        private bool _removed;
        private string _animatorShapeKey;

        /// <summary>
        /// 0 means no listener is registered; Cleanup unregisters only when this is non-zero and
        /// then zeroes it.
        /// </summary>
        private long _clientTickListener;

        private CollectibleObject _nowTesselatingObj;
        private Shape _nowTesselatingShape;
        [ThreadStatic] private static bool inPlacingPreviewCheck;

        private Cuboidf[] _collisionWithGuests;

        private const int MaxVariantWaitTicks = 8;
        /// <summary>
        /// Counts client ticks spent while MaterialsReady is false.
        /// </summary>
        private int _variantWaitTicks;
        private bool _snapNextAnimationUpdate;

        public const string WindowBoxId = "window";
        public const string PartBoxPrefix = "part";
        public const string HiddenPartBoxPrefix = "solidpart";

        private int _boxesGeneration = -1;
        /// <summary>
        /// NaN compares unequal to every float, itself included; Cleanup puts it back to this
        /// starting value.
        /// </summary>
        private float _animatorAngleRad = float.NaN;
        private int _meshBlockId = -1;
        /// <summary>
        /// Starts at -1 so the first client tick with a block clamps pane states and remeasures;
        /// afterwards a change of block id triggers the same step.
        /// </summary>
        private int _paneStateBlockId = -1;

        /// <summary>
        /// One flag per frame-box group of the current block, true meaning the pane is open;
        /// resized by ClampPaneStatesToBlock.
        /// </summary>
        public bool[] paneStates = Array.Empty<bool>();
        private bool[] paneFallback = Array.Empty<bool>();

        public Dictionary<string, float[]> TfMatrices = new();
        private readonly ConcurrentDictionary<string, byte> _floatingSlots = new();

        public const string GuestBoxPrefix = "guest:";

        // Client-only current sets, swapped whole, never mutated.
        private volatile BEUniversalDisplay[] guests;

        private bool _haunted;
        private bool _slamFast;
        private const float SlamSpeedFactor = 5f;
        private const float HauntOpenSpeedFactor = 0.35f;

        private string _floatSlotServer;
        /// <summary>
        /// Also the interval of the client tick listener registered in Initialize.
        /// </summary>
        private const int FloatStaggerMs = 250;
        private int _floatSeq, _floatMsServer;
        private int _floatSeqSeen;

        private int _hauntOpenPane = -1;
        private int _hauntOpenSeen = -1;
        private int _creakPane = -1;
        private bool _rattle;
        private int[] _openSeq = Array.Empty<int>();

        public const string SlamSound = "game:sounds/block/barrelclose";
        public const float SlamBodyPitch = 1.1f;
        private ILoadedSound _creak;
        private const float SqueakLeadInSeconds = 0.2f;
        private const int SqueakGraceMs = 60;
        /// <summary>
        /// One sixty-fourth of a block, 0.015625.
        /// </summary>
        private const float RoomOverlap = 1f / 64f;

        public BEUniversalDisplay()
        {
            // Called for each new slot id; an id that does not decode falls back to surface 0, and
            // a missing surface behavior or category falls back to "shelf".
            inv = new InventoryInfinite((slotId, invBase) => {
                DisplaySlotId parsed = DisplaySlotId.Decode(slotId);
                string cat = SurfaceBehavior?.GetDisplayCategory(parsed?.SurfaceIndex ?? 0) ?? "shelf";
                return new ItemSlotDisplay(invBase, cat);
            });
        }

        public override void Initialize(ICoreAPI api)
        {
            // Runs first so that Api, Pos and Block are in place before SurfaceBehavior and the
            // inventory are read below.
            base.Initialize(api);
            capi = api as ICoreClientAPI;
            _removed = false;

            int groupCount = SurfaceBehavior?.FrameBoxGroups.Length ?? 0;
            // Pane states are resized only when their length differs from the block's group count,
            // so loaded flags that already fit are kept untouched.
            if (paneStates == null || paneStates.Length != groupCount) ClampPaneStatesToBlock();

            // Cleanup unsubscribes this handler, so every Initialize pairs with one Cleanup.
            inv.OnAcquireTransitionSpeed += OnAcquireTransitionSpeed;

            UpdateLightCache();
            if (api.Side == EnumAppSide.Server) AdoptPreExistingLocks();
            AutoBoxesMeasureTurned();
            if (api.Side == EnumAppSide.Server) LegacyTallWindows.Schedule(this);

            if (api.Side == EnumAppSide.Server) LiveServerInstances[this] = 0;

            // One second after load, every pane that came back open gets its auto-close scheduled
            // again.
            if (api.Side == EnumAppSide.Server) this.RegisterDelayedCallback(_ => {
                for (int g = 0; g < paneStates.Length; g++) if (paneStates[g]) ScheduleAutoClose(g);
            }, 1000);

            if (capi != null)
            {
                // Client only: animation, sound and the periodic tick are never built on the
                // server.
                animUtil = new BlockEntityAnimationUtil(capi, this);
                soundHandler = new DisplaySoundHandler(this, capi);
                EnsureAnimatorCurrent();
                UpdateAnimationState();
                _clientTickListener = RegisterGameTickListener(OnClientTick, FloatStaggerMs);
                LiveClientInstances.Add(this);
            }
        }

        /// <summary>
        /// The arrangement editor wrote a value into the asset caches.
        /// Every cache the render path leans on is behind our own
        /// entries, and they are rebuilt on demand.
        /// </summary>
        public void ApplyTransformEdit()
        {
            // The ghost renderer goes stale for every call; the shared mesh cache is cleared only
            // on a client whose player is within 20 blocks of this display.
            PlacementGhostRenderer.MarkStale();
            if (capi?.World.Player?.Entity == null || Pos == null) return;
            if (Pos.DistanceTo(capi.World.Player.Entity.Pos.XYZ) > 20) return;

            MeshCache.Clear();
            InvalidateBoxes();
            MarkMeshesDirty();
        }

        private void OnClientTick(float dt)
        {
            if (!_removed && capi != null && Block != null)
            {
                if (!MaterialsReady) _variantWaitTicks++;
                // A different block id means the block was swapped under this entity, so pane
                // flags are refitted to the new group count and turned boxes remeasured before the
                // animator catches up.
                if (_paneStateBlockId != Block.Id)
                {
                    _paneStateBlockId = Block.Id;
                    ClampPaneStatesToBlock();
                    AutoBoxesMeasureTurned();
                }
                EnsureAnimatorCurrent();
                UpdateAnimationState();
                soundHandler?.Tick();
            }
        }

        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
            base.OnBlockPlaced(byItemStack);
            ClampPaneStatesToBlock();
            // The server syncs filler blocks and sends a full update to clients; the client side
            // only refreshes its animator.
            if (Api?.Side == EnumAppSide.Server) SyncFillers();
            if (Api?.Side == EnumAppSide.Server) MarkDirty(true);
            else RefreshAnimator();
        }

        public override void OnBlockRemoved()
        {
            LiveServerInstances.TryRemove(this, out _);
            // Held auto boxes are released only on the server and only on removal, not on unload.
            if (Api?.Side == EnumAppSide.Server) AutoBoxes.ReleaseAll(Api.World, Pos, autoHeld);
            FreeGuests();
            // Set before TellHosts and the light removal, so any later ApplyLight on this instance
            // returns early.
            _removed = true;
            TellHosts(autoLayout);
            RemoveLight();
            Cleanup();
            base.OnBlockRemoved();
        }

        public override void OnBlockUnloaded()
        {
            // Unlike removal, unloading releases no auto boxes and removes no light.
            LiveServerInstances.TryRemove(this, out _);
            _removed = true;
            TellHosts(autoLayout);
            Cleanup();
            base.OnBlockUnloaded();
        }

        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            // Breaking removes the light and cleans up but leaves LiveServerInstances to the other
            // hooks.
            _removed = true;
            RemoveLight();
            Cleanup();
            base.OnBlockBroken(byPlayer);
        }

        private void Cleanup()
        {
            // Runs on both sides; each helper is nulled and the listener id zeroed, so a repeated
            // call finds nothing left to dispose.
            LiveClientInstances.Remove(this);
            inv.OnAcquireTransitionSpeed -= OnAcquireTransitionSpeed;
            if (_clientTickListener != 0)
            {
                UnregisterGameTickListener(_clientTickListener);
                _clientTickListener = 0;
            }
            animUtil?.Dispose();
            animUtil = null;
            soundHandler?.Dispose();
            soundHandler = null;
            blockMesh = null;
            meshesGenerated = false;
            // Clearing the shape key and angle makes the next animator check treat the animator as
            // out of date.
            _animatorShapeKey = null;
            _animatorAngleRad = float.NaN;
        }

        /// <summary>
        /// Keeps paneStates the size of the block's own frame-box
        /// groups.
        /// </summary>
        public void ClampPaneStatesToBlock()
        {
            int want = SurfaceBehavior?.FrameBoxGroups.Length ?? 0;

            // Copies the overlapping prefix: three stored flags with two groups keep the first
            // two; one flag with three groups gives that flag followed by false, false. A missing
            // behavior yields an empty array.
            bool[] resized = new bool[want];
            if (paneStates != null)
            {
                Array.Copy(paneStates, resized, Math.Min(paneStates.Length, want));
            }
            paneStates = resized;
            InvalidateBoxes();
        }

        public ItemSlot SlotById(string slotId)
        {
            if (string.IsNullOrEmpty(slotId) || inv == null) return null;
            // A missing key, a null slot or an empty slot returns null before any resolving work
            // is done.
            if (!inv.SlotsByslotId.TryGetValue(slotId, out var slot) || slot == null || slot.Empty)
            {
                return null;
            }

            inv.ResolveBlocksOrItems();

            // Emptiness is checked again after ResolveBlocksOrItems, and a slot empty at this
            // point also yields null.
            return slot.Empty ? null : slot;
        }

        public void RefreshAnimator()
        {
            if (capi == null) return;
            EnsureAnimatorCurrent();
            UpdateAnimationState();
        }

        public void RefreshAfterSwap()
        {
            InvalidateBoxes();
            MarkMeshesDirty();

            if (capi != null)
            {
                // Unlike RefreshAnimator, this rebuilds the animator through InitializeAnimator
                // instead of only checking it is current.
                InitializeAnimator();
                UpdateAnimationState();
            }

            UpdateLightCache();
        }

        private float OnAcquireTransitionSpeed(EnumTransitionType type, ItemStack stack, float baseMul)
        {
            // Only perishing is changed; every other transition type passes baseMul through.
            if (type != EnumTransitionType.Perish || Api == null) return baseMul;
            Room room = container.Room;
            // With RoomSafeOpening only room exits count as open; otherwise an open room-sealing
            // pane counts as well. Example: baseMul 0.8 gives 1.6 when open and 0.4 when closed.
            bool roomOpen = ServerRules.RoomSafeOpening
                ? room != null && room.ExitCount > 0
                : IsAnySealingPaneOpen || (room != null && room.ExitCount > 0);
            return baseMul * (roomOpen ? 2f : 0.5f);
        }

        public void OnContentsChanged()
        {
            InvalidateBoxes();
            MarkMeshesDirty();

            if (Api != null)
            {
                byte[] old = _cachedLightHsv;
                UpdateLightCache();
                // Only the first three bytes are compared; a change from null to a value, or back,
                // also counts as a change.
                bool changed = old == null != (_cachedLightHsv == null) ||
                    (old != null && _cachedLightHsv != null &&
                     (old[0] != _cachedLightHsv[0] || old[1] != _cachedLightHsv[1] || old[2] != _cachedLightHsv[2]));
                if (changed)
                {
                    // ApplyLight returns at once on a null cache, so light that went away has to
                    // be removed here with the old bytes.
                    if (old != null && _cachedLightHsv == null)
                    {
                        Api.World.BlockAccessor.RemoveBlockLight(old, Pos);
                    }
                    ApplyLight();
                }
            }

            // Runs whether or not the light changed, so clients always get the new contents.
            MarkDirty(true);
        }

        private void UpdateLightCache()
        {
            if (Api == null) return;

            // Resolved first so each slot's Collectible is set before its light is read.
            inv.ResolveBlocksOrItems();

            byte bestH = 0, bestS = 0, bestV = 0;
            foreach (var slot in inv)
            {
                var stack = slot?.Itemstack;
                if (stack?.Collectible == null) continue;
                var hsv = stack.Collectible.GetLightHsv(Api.World.BlockAccessor, null, stack);
                if (hsv == null || hsv.Length < 3) continue;
                // Strict greater-than keeps the first of equal values. Example: items with values
                // 7 and 12 give the second item's three bytes; all zero gives null.
                if (hsv[2] > bestV)
                {
                    bestH = hsv[0]; bestS = hsv[1]; bestV = hsv[2];
                }
            }

            _cachedLightHsv = bestV > 0 ? new byte[] { bestH, bestS, bestV } : null;
        }

        private void RemoveLight()
        {
            if (Api != null && _cachedLightHsv != null)
            {
                Api.World.BlockAccessor.RemoveBlockLight(_cachedLightHsv, Pos);
            }
        }

        private void ApplyLight()
        {
            if (Api == null || Pos == null || _cachedLightHsv == null) return;
            if (_removed) return;
            // Leaves the light alone when the block at Pos is no longer this display's block.
            if (Api.World.BlockAccessor.GetBlock(Pos).Id != Block.Id) return;
            // Puts the same block id back through ExchangeBlock, which keeps this block entity, so
            // the world goes through its block-change handling without replacing anything.
            Api.World.BlockAccessor.ExchangeBlock(Block.Id, Pos);
        }

        // ==================================================================
        // Particle renderers (candles, embers...)
        // ==================================================================

        public bool HasParticleEmittingItem()
        {
            foreach (var kv in SlotsSnapshot())
            {
                // Returns at the first slot whose item passes every gate in ParticlesFor.
                if (ParticlesFor(kv.Value, CategoryForSlot(kv.Key), out _) != null) return true;
            }
            return false;
        }

        /// <summary>
        /// Entries may be added or removed on the sim thread while a
        /// particle thread walks this: copy once, walk the copy.
        /// </summary>
        private KeyValuePair<string, ItemSlot>[] SlotsSnapshot()
        {
            try
            {
                var d = inv?.SlotsByslotId;
                if (d == null) return Array.Empty<KeyValuePair<string, ItemSlot>>();
                return d.ToArray();
            }
            catch (Exception)
            {
                // An exception while copying, such as the dictionary changing mid-copy, gives an
                // empty array, so that caller sees no slots this time.
                return Array.Empty<KeyValuePair<string, ItemSlot>>();
            }
        }

        private Vec3f ParticleOffsetFor(CollectibleObject collectible, string category)
        {
            var obj = collectible?.Attributes?["displayable"];
            if (obj == null) return null;

            // Lookup order: displayable.<category>.particleOffset, then
            // displayable.windowdisplay.particleOffset; a null category goes straight to
            // windowdisplay. Missing axes read as 0.
            var section = obj[category ?? "windowdisplay"]?["particleOffset"];
            if (section?.Exists != true && category != "windowdisplay")
            {
                section = obj["windowdisplay"]?["particleOffset"];
            }
            if (section?.Exists != true) return null;

            return new Vec3f(
                section["x"].AsFloat(0),
                section["y"].AsFloat(0),
                section["z"].AsFloat(0));
        }

        /// <summary>
        /// The surface's display category (shelf / display / windowdisplay),
        /// or null off an older surface: ParticleOffsetFor falls back to
        /// windowdisplay.
        /// </summary>
        private string CategoryForSlot(string slotId)
        {
            var loc = DisplaySlotId.Decode(slotId);
            return SurfaceBehavior?.GetSurface(loc?.SurfaceIndex ?? -1)?.DisplayCategory;
        }

        private AdvancedParticleProperties[] ParticlesFor(ItemSlot slot, string category, out Vec3f offsetVoxels)
        {
            offsetVoxels = null;

            CollectibleObject collectible = slot?.Itemstack?.Collectible;
            if (collectible == null) return null;

            offsetVoxels = ParticleOffsetFor(collectible, category);
            // No particleOffset in the item's attributes means no particles, even for a block that
            // has particle properties.
            if (offsetVoxels == null) return null;

            // Items that are not blocks borrow the particle properties of the block found for
            // them.
            Block block = collectible as Block ?? BlockBehindItem(collectible);

            if (block?.ParticleProperties == null || block.ParticleProperties.Length == 0) return null;

            var inter = collectible.GetCollectibleInterface<IGroundStoredParticleEmitter>();
            // Items with the ground-storage emitter interface can veto spawning per stack.
            if (inter != null && Api != null && !inter.ShouldSpawnGSParticles(Api.World, slot.Itemstack)) return null;

            return block.ParticleProperties;
        }

        private Block BlockBehindItem(CollectibleObject collectible)
        {
            if (Api?.World == null || collectible?.Code == null) return null;

            // Memoised by short code string, with a null result memoised too.
            return _blockBehindItem.GetOrAdd(collectible.Code.ToShortString(), _ => {
                Block block = Api.World.GetBlock(collectible.Code);
                if (block != null) return block;

                string firstCodePart = collectible.Attributes?["blockfirstcodepart"].AsString(null);
                if (firstCodePart == null) return null;

                var prefix = new AssetLocation(firstCodePart);
                block = Api.World.GetBlock(prefix);
                if (block != null) return block;

                // Last resort: the first block, in world block order, in the same domain whose
                // path starts with the prefix path.
                foreach (Block b in Api.World.Blocks)
                {
                    if (b?.Code != null && b.Code.Domain == prefix.Domain && b.Code.Path.StartsWith(prefix.Path, StringComparison.Ordinal))
                    {
                        return b;
                    }
                }

                return null;
            });
        }

        public void SpawnStoredItemParticles(IAsyncParticleManager manager, BlockPos pos, float windAffectednessAtPos)
        {
            if (inv == null || SurfaceBehavior == null) return;

            // One snapshot serves both the loop and every stack-height lookup, so all slots are
            // placed against the same contents.
            var slots = SlotsSnapshot();

            foreach (var kv in slots)
            {
                AdvancedParticleProperties[] prts = ParticlesFor(kv.Value, CategoryForSlot(kv.Key), out var offset);
                if (prts == null) continue;

                Vec3f emitPos = SlotEmitPosition(kv.Key, kv.Value, offset, slots);
                if (emitPos == null) continue;

                for (int i = 0; i < prts.Length; i++)
                {
                    // These are the block's own particle property objects, so wind and base
                    // position are overwritten before each spawn.
                    prts[i].WindAffectednesAtPos = windAffectednessAtPos;
                    prts[i].basePos.X = pos.X + emitPos.X;
                    // InternalY is used for Y, with X and Z taken as they are.
                    prts[i].basePos.Y = pos.InternalY + emitPos.Y;
                    prts[i].basePos.Z = pos.Z + emitPos.Z;
                    manager.Spawn(prts[i]);
                }
            }
        }

        private Vec3f SlotEmitPosition(string slotId, ItemSlot slot, Vec3f offsetVoxels, KeyValuePair<string, ItemSlot>[] slots = null)
        {
            var loc = DisplaySlotId.Decode(slotId);
            DisplaySurface surface = SurfaceBehavior.GetSurface(loc?.SurfaceIndex ?? -1);
            if (surface == null) return null;

            DisplayableAttributes attr = BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(slot, surface.DisplayCategory ?? "shelf");
            if (attr?.Size == null) return null;

            Vec3f surfPos = surface.VoxelPosition;
            float yOff = SlotRestY(loc, surface, attr, slots);
            float rotDeg = ItemRotationDeg(slotId, attr, surface);
            Vec3f xyz = TransformedOffset(offsetVoxels, attr);

            // Starts at the block centre, applies the shape's Y rotation and the mesh angle, then
            // moves to the slot in block units. Example: surface x 8 with slot X 0 gives 8/16 + 0
            // - 0.5 = 0, the centre. It then lifts by rest height plus item height, turns by the
            // item's rotation, and places the voxel offset last, all divided by 16.
            return new Matrixf()
                .Translate(0.5f, 0f, 0.5f)
                .RotateYDeg(Block.Shape?.rotateY ?? 0)
                .RotateY(MeshAngleRad)
                .Translate(surfPos.X / 16f + loc.X / 16f - 0.5f, surfPos.Y / 16f + yOff / 16f + attr.Size.Height / 16f, surfPos.Z / 16f + loc.Z / 16f - 0.5f)
                .RotateY(GameMath.DEG2RAD * rotDeg)
                .TransformVector(new Vec4f((xyz?.X ?? 0) / 16f, (xyz?.Y ?? 0) / 16f, (xyz?.Z ?? 0) / 16f, 1f))
                .XYZ;
        }

        /// <summary>
        /// Sum of the Size.Heights of every slot stacked below loc.
        /// </summary>
        public float StackBaseY(DisplaySlotId loc, DisplaySurface surface,
            DisplayableAttributes selfAttr,
            KeyValuePair<string, ItemSlot>[] slots = null)
        {
            // A null location or surface, or a bottom slot (Y 0 or below), rests at 0.
            if (loc == null || surface == null || loc.Y <= 0) return 0f;

            slots = slots ?? SlotsSnapshot();

            string category = surface.DisplayCategory ?? "shelf";
            float selfH = selfAttr?.Size?.Height ?? 0f;

            float y = 0f;
            for (int i = 0; i < (int)loc.Y; i++)
            {
                var below = FindSlotAttributes(slots, loc.WithY(i).Encoded, category);
                // A missing or empty slot below counts as this slot's own height. Example: Y 2,
                // slot 0 is 4 high, slot 1 empty, self 3, giving 4 + 3 = 7.
                y += below?.Size?.Height ?? selfH;
            }
            return y;
        }

        /// <summary>
        /// Where the slot rests above the block base, in voxels: the
        /// stack sum plus the slot's chosen height.
        /// </summary>
        /// <param name="selfAttr">Pre-resolved Displayable attrs; null
        /// resolves from slot and surface as one placed here.</param>
        /// <param name="nudgeOverrideVoxels">Preview overlay only: the
        /// hover stack height, which is not in the chosen-height dict.</param>
        public float SlotRestY(DisplaySlotId loc, DisplaySurface surface,
            DisplayableAttributes selfAttr,
            KeyValuePair<string, ItemSlot>[] slots = null,
            float? nudgeOverrideVoxels = null)
        {
            float y = StackBaseY(loc, surface, selfAttr, slots);
            // The override replaces the chosen height; it is not added to it.
            return y + (nudgeOverrideVoxels ?? ChosenHeightVoxels(loc?.Encoded));
        }

        /// <summary>
        /// The slot's own state in the chosen-height dictionary, in
        /// model voxels. 0 for a slot never nudged and for every caller
        /// that has no slot in hand (host poses, guest poses).
        /// </summary>
        public float ChosenHeightVoxels(string slotId)
        {
            return slotId != null && customHeightBySlot != null &&
                   customHeightBySlot.TryGetValue(slotId, out float h) ? h : 0f;
        }

        /// <summary>
        /// Attributes of the slot with this id in a snapshot. No hit, or
        /// an empty hit, reads as null.
        /// </summary>
        private static DisplayableAttributes FindSlotAttributes(
            KeyValuePair<string, ItemSlot>[] slots, string slotId, string category)
        {
            for (int i = 0; i < slots.Length; i++)
            {
                // Ordinal match; the first slot with the id decides, empty or not.
                if (!string.Equals(slots[i].Key, slotId, StringComparison.Ordinal)) continue;
                ItemSlot item = slots[i].Value;
                if (item == null || item.Empty) return null;
                return BlockBehaviorDisplaySurfaces.GetDisplayableAttributes(item, category);
            }
            return null;
        }

        /// <summary>
        /// True when the block directly below is a display, or part of one.
        /// </summary>
        public bool IsStacked
        {
            get
            {
                if (Pos == null || Api == null) return false;
                BlockEntity below = Api.World.BlockAccessor.GetBlockEntity(Pos.DownCopy());
                // A filler below counts only when its owner position holds a display block entity.
                return below is BEUniversalDisplay ||
                    below is BEAutoBoxesFiller f && f.Owner != null &&
                    Api.World.BlockAccessor.GetBlockEntity(f.Owner) is BEUniversalDisplay;
            }
        }

        /// <summary>
        /// True when this surface's displays are off because this display
        /// sits on another. Surfaces named in the JSON's
        /// showSurfacesWhenStacked stay shown.
        /// </summary>
        public bool IsSurfaceStacked(int surfaceIndex) =>
            IsStacked && IsSurfaceHiddenWhenStacked(surfaceIndex, ShownSurfacesWhenStacked());

        /// <summary>
        /// The block's showSurfacesWhenStacked; null reads as "hide all".
        /// </summary>
        private int[] ShownSurfacesWhenStacked()
        {
            var a = Block?.Attributes?["showSurfacesWhenStacked"];
            // A present but empty list also hides every surface, since no index is found in it.
            return a != null && a.Exists ? a.AsArray<int>() : null;
        }

        /// <summary>
        /// The rule above, without the JSON: the testable core.
        /// </summary>
        private static bool IsSurfaceHiddenWhenStacked(int surfaceIndex, int[] shown) =>
            shown == null || Array.IndexOf(shown, surfaceIndex) < 0;

        /// <summary>
        /// Render facing for items here: surfaceFacingDeg's value for
        /// this surface, else the surface's own.
        /// </summary>
        public float SurfaceFacingDeg(DisplaySurface surface)
        {
            var map = Block?.Attributes?["surfaceFacingDeg"];
            if (map != null && map.Exists)
            {
                // Keys are the surface index as a decimal string, such as "2"; a present value
                // that is not a float falls back to the surface's own facing.
                var own = map[surface.Index.ToString()];
                if (own != null && own.Exists) return own.AsFloat(surface.FacingRotationDeg);
            }
            return surface.FacingRotationDeg;
        }

        private bool IsSlotSurfaceStacked(string slotId)
        {
            var loc = DisplaySlotId.Decode(slotId);
            // An id that does not decode is never treated as stacked.
            return loc != null && IsSurfaceStacked(loc.SurfaceIndex);
        }

        // ==================================================================
        // Chisel lock
        // ==================================================================

        /// <summary>
        /// True when the block's lockChiselledSurfaces list names this
        /// surface; a missing list means no surface locks.
        /// </summary>
        private bool IsLockableSurface(int surfaceIndex)
        {
            var a = Block?.Attributes?["lockChiselledSurfaces"];
            int[] names = a != null && a.Exists ? a.AsArray<int>() : null;
            // An empty list locks no surface, the same as a missing one.
            return names != null && Array.IndexOf(names, surfaceIndex) >= 0;
        }

        /// <summary>
        /// True when this slot's item is a microblock AND its surface's
        /// lockChiselledSurfaces names the surface AND state says the
        /// slot is the chosen one.
        /// </summary>
        public bool IsSlotLocked(string slotId)
        {
            var loc = DisplaySlotId.Decode(slotId);
            // The cheap checks come first; SlotById, which resolves the inventory, runs only for a
            // slot named as the lock on a lockable surface.
            if (loc == null || !IsLockableSurface(loc.SurfaceIndex)) return false;
            if (lockedSlotBySurface == null ||
                !lockedSlotBySurface.TryGetValue(loc.SurfaceIndex, out string locked) ||
                locked != slotId) return false;
            return SlotById(slotId)?.Itemstack?.Block is BlockMicroBlock;
        }
    }
}
