using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Server;

namespace GondolaCableCar
{
    // Uses the same native states and behaviour as the vanilla utility blocks.
    internal sealed class LargeUtilityRenderMesh : System.IDisposable
    {
        /// <summary>
        /// Uploaded GPU meshes owned by this object; Top is only set for querns, and both are
        /// disposed and nulled on every rebuild.
        /// </summary>
        internal MultiTextureMeshRef Base, Top;
        /// <summary>
        /// Parallel to ContentSlots: the mesh at index i belongs to the item, matrix or fill slot
        /// stored at ContentSlots[i].
        /// </summary>
        internal readonly List<MultiTextureMeshRef> Contents = new();
        internal readonly List<int> ContentSlots = new();
        internal ITreeAttribute Values;
        /// <summary>
        /// Serialized tree from the last rebuild with volatile attributes stripped; null forces the
        /// next Update to rebuild.
        /// </summary>
        private byte[] geometry;
        internal LargeHouseModulePlacement Module;
        internal float Angle;
        /// <summary>
        /// Zero means no earlier tick, so the first AdvanceAngle call only records the time.
        /// </summary>
        private long lastAt;
        private readonly ICoreClientAPI api;
        internal LargeUtilityRenderMesh(ICoreClientAPI api, LargeHouseModulePlacement module, ITreeAttribute values)
        {
            // If the first build throws, meshes already uploaded are released before the exception
            // is rethrown.
            this.api = api; Module = module; Values = values; try { Update(values); } catch { Dispose(); throw; }
        }
        internal void Update(ITreeAttribute values)
        {
            Values = values;
            // Works on a clone so the live tree keeps its timers and temperatures; stripping them
            // keeps ordinary ticking work from forcing a remesh.
            TreeAttribute retain = (TreeAttribute)values.Clone();
            foreach (string name in new[] { "revision", "grindTime", "maxGrindTime", "grinding", "canGrind", "burnTime", "temperature", "temperature0", "temperature1" }) retain.RemoveAttribute(name);
            // Held stacks item0 to item4 also carry a temperature that changes while heating, so
            // it is removed from each.
            for (int i = 0; i < 5; i++) retain.GetItemstack("item" + i, null)?.Attributes.RemoveAttribute("temperature");
            byte[] image = retain.ToBytes();
            // Same bytes as last time means the current meshes still match, so nothing is rebuilt.
            if (geometry != null && System.MemoryExtensions.SequenceEqual(System.MemoryExtensions.AsSpan(image), geometry)) return;
            // The image is stored before the block lookup, so an unknown block code is not retried
            // until the tree changes.
            ClearMeshes(); geometry = image;
            Block block = Module.BlockCode == null ? null : api.World.GetBlock(new AssetLocation(Module.BlockCode));
            if (block == null) return;
            MultiTextureMeshRef Upload(MeshData mesh) => api.Render.UploadMultiTextureMesh(mesh);
            MeshData ShapeMesh(Shape shape)
            { api.Tesselator.TesselateShape(block, shape, out MeshData output); return output; }
            if (Module.Kind == LargeHouseModuleKind.Quern)
            {
                Shape BaseShape = Shape.TryGet(api, "game:shapes/block/stone/quern/base.json")?.Clone(), TopShape = Shape.TryGet(api, "game:shapes/block/stone/quern/top.json")?.Clone();
                // The top stone is raised 0.6875 blocks so it sits on the base.
                if (BaseShape != null) Base = Upload(ShapeMesh(BaseShape)); if (TopShape != null) Top = Upload(ShapeMesh(TopShape).Translate(0, 0.6875f, 0));
            }
            else if (Module.Kind == LargeHouseModuleKind.MoldRack || Module.Kind == LargeHouseModuleKind.Oven)
            {
                // Each of the five slots is drawn independently; a slot is skipped when its stack
                // cannot be resolved or its matrix is unusable.
                for (int slot = 0; slot < 5; slot++)
                {
                    ItemStack stack = values.GetItemstack("item" + slot, null)?.Clone();
                    if (stack == null || !stack.ResolveBlockOrItem(api.World)) continue;
                    // The stored transform must be a full 4x4 matrix of finite floats, otherwise
                    // that slot draws nothing.
                    if (values["matrix" + slot] is not FloatArrayAttribute matrix || matrix.value.Length != 16 || matrix.value.Any(f => !float.IsFinite(f))) continue;
                    MeshData mesh;
                    if (Module.Kind == LargeHouseModuleKind.Oven && values.GetBool("fuel"))
                    {
                        // The stack's own ovenFuelShape wins over the block's; the path is
                        // prefixed with "shapes/" and given ".json" only if they are absent.
                        AssetLocation fuelShape = AssetLocation.Create(stack.Collectible.Attributes?["ovenFuelShape"].AsString(null) ?? block.Attributes["ovenFuelShape"].AsString(null), block.Code.Domain).WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
                        Shape fuel = Shape.TryGet(api, fuelShape)?.Clone();
                        if (fuel == null) continue;
                        api.Tesselator.TesselateShape("Large oven fuel", fuel, out mesh, new ShapeTextureSource(api, fuel, (string)fuelShape), null, 0, 0, 0, stack.StackSize);
                    }
                    else
                    {
                        // Collectibles that build their own contained mesh are used first; the
                        // transforms below are applied to the clone.
                        IContainedMeshSource source = stack.Collectible.GetCollectibleInterface<IContainedMeshSource>();
                        if (source != null)
                        {
                            MeshData contained = source.GenMesh(new DummySlot(stack), api.BlockTextureAtlas, new BlockPos(0));
                            if (contained == null) continue;
                            mesh = contained.Clone();
                        }
                        else if (stack.Item != null) api.Tesselator.TesselateItem(stack.Item, out mesh);
                        else api.Tesselator.TesselateBlock(stack.Block, out mesh);
                        if (Module.Kind == LargeHouseModuleKind.MoldRack)
                        {
                            // Rack placement falls back from onmoldrackTransform to
                            // onDisplayTransform to no transform.
                            ModelTransform transform = stack.Collectible.Attributes?["onmoldrackTransform"].AsObject<ModelTransform>(null) ?? stack.Collectible.Attributes?["onDisplayTransform"].AsObject<ModelTransform>(null) ?? ModelTransform.NoTransform;
                            mesh.ModelTransform(transform.EnsureDefaultValues());
                        }
                    }
                    // The slot's saved matrix is applied last, after any model transform.
                    Contents.Add(Upload(mesh.MatrixTransform(matrix.value))); ContentSlots.Add(slot);
                }
            }
            else if (Module.Kind == LargeHouseModuleKind.ToolMold || Module.Kind == LargeHouseModuleKind.IngotMold)
            {
                // Empty placed molds need their exact in-game shape and, for ingot molds, the chosen quantity.
                int count = Module.Kind == LargeHouseModuleKind.IngotMold ? System.Math.Clamp(values.GetInt("quantity", 1), 1, 2) : 1;
                MeshData moldModel = null;
                for (int item = 0; item < count; item++)
                {
                    // A shattered mold switches to its shattered shape and never shows metal.
                    bool far = values.GetBool("shattered" + item);
                    // With two ingot molds they sit at -0.25 and +0.1875 blocks along x; a single
                    // mold stays centred.
                    float lateral = count == 2 ? item == 0 ? -0.25f : 0.1875f : 0;
                    ItemStack gui = values.GetItemstack("mold" + item, null)?.Clone(); gui?.ResolveBlockOrItem(api.World);
                    // The mold's own stored stack decides the block when it resolves, otherwise
                    // the module block is used.
                    Block moldBlock = gui?.Block ?? block;
                    CompositeShape selected = far ? moldBlock.Attributes?["shatteredShape"].AsObject<CompositeShape>() : moldBlock.Shape;
                    AssetLocation location = selected?.Base;
                    if (location != null && Shape.TryGet(api, location.CopyWithPathPrefixAndAppendixOnce("shapes/", ".json"))?.Clone() is { } matched)
                    {
                        // Every mold is rotated like a placed mold, shifted sideways, then merged
                        // into one mesh so Base holds all of them.
                        api.Tesselator.TesselateShape(moldBlock, matched, out MeshData copy); ApplyMoldShape(copy, selected); copy.Translate(lateral, 0, 0); if (moldModel == null) moldModel = copy; else moldModel.AddMeshData(copy);
                    }
                    int fill = values.GetInt("fill" + item); ItemStack metal = values.GetItemstack("item" + item, null)?.Clone();
                    if (!far && fill > 0 && metal != null && metal.ResolveBlockOrItem(api.World))
                    {
                        int required = block.Attributes?["requiredUnits"].AsInt(100) ?? 100;
                        // Fill is taken as a share of requiredUnits (default 100) and clamped; 50
                        // of 100 gives 0.5, 150 gives 1.
                        float fraction = System.Math.Clamp(fill / (float)System.Math.Max(1, required), 0, 1);
                        Cuboidf[] cubes = block.Attributes?["fillQuadsByLevel"].AsObject<Cuboidf[]>();
                        // With the default fill height of 2, a fraction of 0.5 gives level 1.
                        float level = (block.Attributes?["fillHeight"].AsFloat(2) ?? 2) * fraction;
                        // The integer level picks a fill cuboid, clamped into the array; without
                        // configured cuboids a fixed ingot or tool footprint in pixels is used.
                        Cuboidf cube = cubes != null && cubes.Length > 0 ? cubes[System.Math.Clamp((int)level, 0, cubes.Length - 1)] : Module.Kind == LargeHouseModuleKind.IngotMold ? new Cuboidf(7, 0, 5, 10, 0, 12) : new Cuboidf(2, 0, 2, 14, 0, 14);
                        // Ingot height grows linearly, so fill 100 gives 1 + 1600/850 ≈ 2.88
                        // pixels; tool height is 1.01 plus the level beyond 1/3, so level 1 gives
                        // ≈ 1.68.
                        float y = Module.Kind == LargeHouseModuleKind.IngotMold ? 1 + 16 * fill / 850f : 1.01f + System.Math.Max(0, level - 1.0f/3), x1 = cube.X1, x2 = cube.X2, z1 = cube.Z1, z2 = cube.Z2;
                        // Tool molds mirror the cuboid across the 16-pixel block in x and z, while
                        // the UV below keeps the unmirrored cuboid.
                        if (Module.Kind == LargeHouseModuleKind.ToolMold) { x1 = 16 - cube.X2; x2 = 16 - cube.X1; z1 = 16 - cube.Z2; z2 = 16 - cube.Z1; }
                        // The lateral offset is in blocks and is multiplied by 16 to match the
                        // pixel coordinates of the element.
                        Shape fluid = MetalSurface(metal.Collectible.LastCodePart(), new double[] { x1 + lateral * 16, y, z1 }, new[] { x2 + lateral * 16, y + 0.025, z2 }, new[] { cube.X1, cube.Z1, cube.X2, cube.Z2 });
                        api.Tesselator.TesselateShape("Large native mold metal", fluid, out MeshData fluidMesh, new ShapeTextureSource(api, fluid, "gondolacablecar:large-mold-metal")); Contents.Add(Upload(fluidMesh)); ContentSlots.Add(item);
                    }
                }
                if (moldModel != null) Base = Upload(moldModel);
            }
        }
        /// <summary>
        /// Builds a one-element shape whose only enabled face is index 4, textured with the ingot
        /// texture named by the metal's last code part.
        /// </summary>
        internal static Shape MetalSurface(string metal, double[] from, double[] to, float[] uv)
        { var element = new ShapeElement { Name = "Native mold metal", From = from, To = to, FacesResolved = new ShapeElementFace[6] }; element.FacesResolved[4] = new ShapeElementFace { Enabled = true, Texture = "metal", Uv = uv }; return new Shape { TextureWidth = 16, TextureHeight = 16, Textures = new Dictionary<string, AssetLocation> { { "metal", new AssetLocation("game:block/metal/ingot/" + metal) } }, Elements = new[] { element } }; }
        // Same placed-shape rotation used by Vintagestory for molds.
        internal static void ApplyMoldShape(MeshData mesh, CompositeShape shape)
        { mesh.Rotate(new Vec3f(.5f, .5f, .5f), shape.rotateX*GameMath.DEG2RAD, shape.rotateY*GameMath.DEG2RAD, shape.rotateZ*GameMath.DEG2RAD); }
        // Timed native work saves the vanilla "grinding" flag.
        internal void AdvanceAngle(bool handGrinding = false)
        {
            long now = api.World.ElapsedMilliseconds;
            // The angle advances 3 radians per second while grinding and wraps at 2π; 500 ms adds
            // 1.5 radians.
            if (lastAt > 0 && (handGrinding || Values.GetBool("grinding"))) Angle = (Angle + (now - lastAt)/1000f*3) % GameMath.TWOPI;
            // The time is recorded even when idle, so a paused stretch is not added on the next
            // grinding tick.
            lastAt = now;
        }
        private void ClearMeshes() { Base?.Dispose(); Base = null; Top?.Dispose(); Top = null; foreach (var item in Contents) item.Dispose(); Contents.Clear(); ContentSlots.Clear(); }
        public void Dispose() { ClearMeshes(); geometry = null; }
    }
    internal static class LargeUtilityTransfer
    {
        private static readonly System.Func<BlockEntityMoldRack, IPlayer, BlockSelection, bool> RackInteract = AccessTools.Method(typeof(BlockEntityMoldRack), "OnInteract").CreateDelegate<System.Func<BlockEntityMoldRack, IPlayer, BlockSelection, bool>>();
        private static readonly System.Func<BlockEntityToolMold, IPlayer, bool> TakeTool = AccessTools.Method(typeof(BlockEntityToolMold), "TryTakeContents").CreateDelegate<System.Func<BlockEntityToolMold, IPlayer, bool>>();
        private static readonly System.Func<BlockEntityIngotMold, IPlayer, Vec3d, bool> TakeIngot = AccessTools.Method(typeof(BlockEntityIngotMold), "TryTakeIngot").CreateDelegate<System.Func<BlockEntityIngotMold, IPlayer, Vec3d, bool>>();
        private static readonly System.Func<BlockEntityIngotMold, IPlayer, bool> PutIngot = AccessTools.Method(typeof(BlockEntityIngotMold), "TryPutMold").CreateDelegate<System.Func<BlockEntityIngotMold, IPlayer, bool>>();
        private static readonly System.Func<BlockEntityIngotMold, IPlayer, Vec3d, bool> TakeIngotMold = AccessTools.Method(typeof(BlockEntityIngotMold), "TryTakeMold").CreateDelegate<System.Func<BlockEntityIngotMold, IPlayer, Vec3d, bool>>();


        /// <summary>
        /// Oven interactions have no meaningful hit point, so the block centre is used.
        /// </summary>
        internal static bool TryOven(LargeNativeWorkplace owner, IPlayer player) => TryInteract(owner, player, new Vec3d(.5,.5,.5));
        internal static bool TryInteract(LargeNativeWorkplace owner, IPlayer player, Vec3d hit)
        {
            if (owner.Native is not (BlockEntityOven or BlockEntityMoldRack or BlockEntityToolMold or BlockEntityIngotMold)) return false;
            // An interaction needs a real slot whose inventory is not take-locked.
            ItemSlot slot = player.InventoryManager.ActiveHotbarSlot; if (slot?.Inventory == null || slot.Inventory.TakeLocked) return false;
            // Snapshots the held stack, its bytes, a detached copy for the interaction to modify,
            // and the owner's full state for rollback.
            ItemStack before = slot.Itemstack; byte[] beforeBytes = before?.ToBytes(); DummySlot hand = new(before?.Clone()); TreeAttribute body = owner.Save();
            var originalBlock = owner.Boundary.Block; var originalBlockEntity = owner.Native.Block; bool committed = false;
            // Sound hooks are replaced with ones that only queue, so a rolled-back interaction
            // plays nothing.
            var originalNativeSound = owner.Boundary.NativeSound; var originalAttributedSound = owner.Boundary.NativeAttributedSound; var sounds = new List<System.Action>(); owner.Boundary.NativeSound = s => sounds.Add(() => originalNativeSound?.Invoke(s)); owner.Boundary.NativeAttributedSound = s => sounds.Add(() => originalAttributedSound?.Invoke(s));
            int originalMolds = (owner.Native as BlockEntityIngotMold)?.QuantityMolds ?? 0;
            // The proxy makes every inventory call the native code makes land on the copied hand.
            var manager = DispatchProxy.Create<IPlayerInventoryManager, InventoryProxy>(); ((InventoryProxy)(object)manager).Hand = hand; ((InventoryProxy)(object)manager).Owner = owner;
            PrivatePlayer privatePlayer = PrivatePlayer.Create(player, manager);
            try {
                // The hit's x picks one of five selection boxes; x = 0.5 gives index 2, and values
                // outside 0 to 1 clamp to 0 or 4.
                var selection = new BlockSelection { Position = new BlockPos(0, 0, 0), Face = BlockFacing.NORTH, HitPosition = hit, SelectionBoxIndex = System.Math.Clamp((int)(hit.X*5), 0, 4) };
                // Tool molds can only be emptied without sneaking, with no hand action running,
                // and when not shattered.
                bool changed = owner.Native switch { BlockEntityOven oven => oven.OnInteract(privatePlayer, selection), BlockEntityMoldRack rack => RackInteract(rack, privatePlayer, selection), BlockEntityToolMold tool => !privatePlayer.Entity.Controls.ShiftKey && privatePlayer.Entity.Controls.HandUse == EnumHandInteract.None && !tool.Shattered && TakeTool(tool, privatePlayer), BlockEntityIngotMold mold => TryIngot(mold, privatePlayer, hit), _ => false };
                // Aborts if nothing changed, or if the real slot was replaced, altered, or locked
                // meanwhile, so its newer contents are never overwritten.
                if (!changed || slot.Itemstack != before || !System.MemoryExtensions.SequenceEqual(System.MemoryExtensions.AsSpan(beforeBytes), System.MemoryExtensions.AsSpan(before?.ToBytes())) || slot.Inventory.TakeLocked) return false;
                // Commit point: from here the finally block no longer rolls back.
                slot.Itemstack = hand.Itemstack; committed = true; owner.Boundary.MarkChanged();
                // When the native code made no sound, placing on a rack or changing the ingot mold
                // count plays a placement sound from the held block, or the original block.
                if (sounds.Count == 0 && (owner.Native is BlockEntityMoldRack || owner.Native is BlockEntityIngotMold ingot && ingot.QuantityMolds != originalMolds))
                { var sound = LargeMoldFurniture.PlacementSound(before?.Block?.Sounds ?? originalBlock.Sounds); sounds.Add(() => originalAttributedSound?.Invoke(sound)); }
                foreach (var sound in sounds) sound(); slot.MarkDirty(); return true;
            } finally { owner.Boundary.NativeSound = originalNativeSound; owner.Boundary.NativeAttributedSound = originalAttributedSound; if (!committed) { owner.Boundary.Block = originalBlock; owner.Native.Block = originalBlockEntity; owner.Native.FromTreeAttributes(body.GetTreeAttribute("native"), owner.Boundary.World); owner.Boundary.RestoreReturns(body.GetTreeAttribute("returns")); } }
        }
        private static bool TryIngot(BlockEntityIngotMold ingot, IPlayer player, Vec3d hit)
        {
            // Nothing is possible once both halves are shattered; sneaking adds a held ingot mold,
            // otherwise an ingot is taken, or a mold when more than one is present.
            if (!ingot.ShatteredLeft || !ingot.ShatteredRight)
            {
                return player.Entity.Controls.ShiftKey
                    ? player.InventoryManager.ActiveHotbarSlot.Itemstack?.Block is BlockIngotMold && PutIngot(ingot, player)
                    : player.Entity.Controls.HandUse == EnumHandInteract.None && (TakeIngot(ingot, player, hit) || ingot.QuantityMolds > 1 && TakeIngotMold(ingot, player, hit));
            }
            return false;
        }
        public class InventoryProxy : DispatchProxy
        {
            internal ItemSlot Hand; internal LargeNativeWorkplace Owner;
            /// <summary>
            /// Only these three inventory members are supported; any other call throws so an
            /// unhandled path cannot act on the real inventory.
            /// </summary>
            protected override object Invoke(MethodInfo method, object[] args)
            {
                if (method.Name == "get_ActiveHotbarSlot") return Hand;
                if (method.Name == "BroadcastHotbarSlot") return null;
                // Given stacks are spawned into the world at the zero position and their size
                // zeroed so the caller treats them as fully handed over.
                if (method.Name == "TryGiveItemstack" && args[0] is ItemStack item) { Owner.Boundary.World.SpawnItemEntity(item, new Vec3d()); item.StackSize = 0; return true; }
                throw new System.InvalidOperationException("Unexpected mobile utility inventory call: " + method.Name);
            }
        }
        /// <summary>
        /// Redeclares IPlayer so interface calls reach these members, routing inventory to the
        /// proxy and the rest to the real player.
        /// </summary>
        private sealed class PrivatePlayer : ServerPlayer, IPlayer
        {
            private IPlayer original; private IPlayerInventoryManager manager;
            private PrivatePlayer() : base(null, null) { }
            internal static PrivatePlayer Create(IPlayer original, IPlayerInventoryManager manager)
            {
                // Built without running any constructor, so only the two fields set here are
                // meaningful.
                var player = (PrivatePlayer)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(PrivatePlayer));
                player.original = original; player.manager = manager; return player;
            }
            public new IPlayerInventoryManager InventoryManager => manager;
            public new EntityPlayer Entity => original.Entity;
            public IWorldPlayerData WorldData => original.WorldData;
            public string PlayerUID => original.PlayerUID;
            public string PlayerName => original.PlayerName;
        }
    }
}
