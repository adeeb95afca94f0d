using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib
{
    /// <summary>
    /// The block behavior "DisplaySurfaces" (old name "WindowSurfaces"): the surfaces a display block
    /// shows items on, the grid of aiming cells on each, its panes (frame box groups), and the rules
    /// that turn an item's displayable attributes into a size and transform.
    /// <code>
    /// "behaviors": [{ "name": "DisplaySurfaces", "properties": {
    ///   "surfaces": [{ "position": { "x": 0, "y": 8, "z": 0 }, "size": { "width": 16, "height": 8, "length": 16 },
    ///                  "category": "shelf", "facingDeg": 0, "element": "Shelf" }],
    ///   "frameBoxGroups": [{ "animOpen": "open", "animClose": "close", "sealsRoom": true, ... }],
    ///   "swapAimPoints": ["window"] } }]
    /// </code>
    /// </summary>
    public class BlockBehaviorDisplaySurfaces : BlockBehavior
    {
        /// <summary>Client: draw the footprint box of placed items (hotkey B).</summary>
        public static bool ForceFootprintBox;

        /// <summary>Sizes set in the item tuner, by <see cref="SizeKey"/>; they win over measured sizes.</summary>
        public static readonly ConcurrentDictionary<string, Size3f> SizeOverrides = new();

        /// <summary>Transforms set in the transform editor, by <see cref="SizeKey"/>.</summary>
        public static readonly ConcurrentDictionary<string, ModelTransform> TransformOverrides = new();

        private static int gridGeneration;
        /// <summary>Raised whenever grids or item sizes change, so cached boxes know they are stale.</summary>
        public static int GridGeneration => Volatile.Read(ref gridGeneration);
        public static void BumpGeneration() => Interlocked.Increment(ref gridGeneration);

        public DisplaySurface[] Surfaces = Array.Empty<DisplaySurface>();
        public FrameBoxGroup[] FrameBoxGroups = Array.Empty<FrameBoxGroup>();
        public string[] SwapAimPoints = { BEUniversalDisplay.WindowBoxId };
        private CuboidfWithId[] gridBoxes = Array.Empty<CuboidfWithId>();

        /// <summary>The panes' collision boxes (the same groups, seen as collision groups).</summary>
        public CollisionBoxGroup[] CollisionBoxGroups => FrameBoxGroups;

        /// <summary>The shape elements that draw the surfaces.</summary>
        public string[] SurfaceElementNames => Surfaces.Select(s => s.ElementName).Where(n => !string.IsNullOrEmpty(n)).ToArray();

        /// <summary>One thin aiming box per grid cell of every surface, its id the encoded slot id of the cell.</summary>
        public CuboidfWithId[] GridBoxes => gridBoxes;

        public BlockBehaviorDisplaySurfaces(Block block) : base(block) { }

        public override void Initialize(JsonObject properties)
        {
            base.Initialize(properties);
            var surfaces = new List<DisplaySurface>();
            foreach (var s in properties?["surfaces"].AsArray() ?? Array.Empty<JsonObject>())
            {
                surfaces.Add(new DisplaySurface
                {
                    Index = surfaces.Count,
                    VoxelPosition = new Vec3f(s["position"]["x"].AsFloat(0), s["position"]["y"].AsFloat(0), s["position"]["z"].AsFloat(0)),
                    Size = new Size3f(s["size"]["width"].AsFloat(16), s["size"]["height"].AsFloat(16), s["size"]["length"].AsFloat(16)),
                    DisplayCategory = s["category"].AsString("shelf"),
                    FacingRotationDeg = s["facingDeg"].AsFloat(0),
                    ElementName = s["element"].AsString(null)
                });
            }
            Surfaces = surfaces.ToArray();
            FrameBoxGroups = properties?["frameBoxGroups"].AsObject<FrameBoxGroup[]>(null) ?? Array.Empty<FrameBoxGroup>();
            SwapAimPoints = properties?["swapAimPoints"].AsArray<string>(null) ?? SwapAimPoints;
            RebuildGrid();
        }

        public DisplaySurface GetSurface(int index) => index >= 0 && index < Surfaces.Length ? Surfaces[index] : null;

        public string GetDisplayCategory(int index) => GetSurface(index)?.DisplayCategory ?? "shelf";

        /// <summary>The cell step: half a voxel with precise placement, else a whole voxel.</summary>
        public static float GridStep => ServerRules.PrecisePlacementOn ? 0.5f : 1f;

        /// <summary>Lays out the aiming cells of every surface at the current step.</summary>
        public void RebuildGrid()
        {
            float step = GridStep;
            var boxes = new List<CuboidfWithId>();
            foreach (var s in Surfaces)
            {
                for (float x = 0; x < s.Size.Width; x += step)
                    for (float z = 0; z < s.Size.Length; z += step)
                    {
                        float x1 = (s.VoxelPosition.X + x) / 16f, z1 = (s.VoxelPosition.Z + z) / 16f, y = s.VoxelPosition.Y / 16f;
                        boxes.Add(new CuboidfWithId(x1, y, z1, x1 + step / 16f, y + 1 / 16f, z1 + step / 16f,
                            DisplaySlotId.Encode(s.Index, x, z, 0)));
                    }
            }
            gridBoxes = boxes.ToArray();
        }

        /// <summary>Rebuilds the grids of every block with this behavior; returns how many there were.</summary>
        public static int RebuildAll(ICoreAPI api)
        {
            int count = 0;
            foreach (Block b in api?.World?.Blocks ?? (IList<Block>)Array.Empty<Block>())
            {
                var bh = b?.GetBehavior<BlockBehaviorDisplaySurfaces>();
                if (bh == null) continue;
                bh.RebuildGrid();
                count++;
            }
            BumpGeneration();
            return count;
        }

        /// <summary>True when the aimed box is one the block's swap (Ctrl + wrench) answers to.</summary>
        public static bool IsSwapAimPoint(BlockBehaviorDisplaySurfaces behavior, string boxId)
            => behavior != null && behavior.block.Attributes?["swapTargets"].Exists == true
               && behavior.SwapAimPoints.Contains(boxId ?? BEUniversalDisplay.WindowBoxId);

        /// <summary>Placed items' footprint boxes are drawn only while the outline is forced on.</summary>
        public static bool ShouldDrawPlacedItemBox() => ForceFootprintBox;

        /// <summary>The stack's "type" attribute (clutter, pottery...), which sizes are also keyed by; null if none.</summary>
        public static string TypedKeyOf(ItemSlot slot) => slot?.Itemstack?.Attributes?.GetString("type", null);

        /// <summary>The key of an item in the size and transform overrides: code, type and category.</summary>
        public static string SizeKey(ItemSlot slot, string category)
            => slot?.Itemstack?.Collectible?.Code == null ? null
               : slot.Itemstack.Collectible.Code + "|" + TypedKeyOf(slot) + "|" + (category ?? "shelf");

        private static JsonObject Section(ItemSlot slot, string category)
        {
            var displayable = slot?.Itemstack?.Collectible?.Attributes?["displayable"];
            if (displayable == null || !displayable.Exists) return null;
            var section = displayable[category ?? "shelf"];
            return section.Exists ? section : null;
        }

        /// <summary>True when the item's outline comes from a declared size (its JSON or the tuner), not from measuring.</summary>
        public static bool OutlineFromSize(ItemSlot slot, string category)
        {
            if (slot?.Itemstack?.Collectible == null) return false;
            string key = SizeKey(slot, category);
            return Section(slot, category)?["size"].Exists == true || (key != null && SizeOverrides.ContainsKey(key));
        }

        /// <summary>
        /// How the item in the slot shows on a surface of this category: its declared size, else the
        /// tuner's, else its measured one, else a default (a half-block cube for blocks, a flat 8x2x8
        /// for items); its transform, random turn, stacking behavior and own shape. Null for an empty slot.
        /// </summary>
        public static DisplayableAttributes GetDisplayableAttributes(ItemSlot slot, string category)
        {
            var stack = slot?.Itemstack;
            if (stack?.Collectible == null || slot.Empty) return null;
            var section = Section(slot, category);
            string key = SizeKey(slot, category);

            Size3f size = section?["size"].Exists == true ? section["size"].AsObject<Size3f>(null) : null;
            if (size == null && key != null && SizeOverrides.TryGetValue(key, out var over)) size = over.Clone();
            if (size == null && MeasuredItemSizes.TryGet(slot, category, out var measured)) size = measured.Clone();
            size ??= stack.Class == EnumItemClass.Block ? new Size3f(8, 8, 8) : new Size3f(8, 2, 8);

            ModelTransform tf = key != null && TransformOverrides.TryGetValue(key, out var tover) ? tover.Clone()
                : section?["transform"].AsObject<ModelTransform>(null);
            tf ??= new ModelTransform();
            tf.EnsureDefaultValues();

            EnumDisplayableBehavior behavior = EnumDisplayableBehavior.Normal;
            Enum.TryParse(section?["behavior"].AsString("Normal") ?? "Normal", true, out behavior);

            return new DisplayableAttributes
            {
                Size = size,
                Transform = tf,
                RandYRotAngle = section?["randYRotAngle"].AsInt(0) ?? 0,
                Behavior = behavior,
                Shape = section?["shape"].AsObject<CompositeShape>(null)
            };
        }

        public static Size3f GetItemSize(ItemSlot slot, string category) => GetDisplayableAttributes(slot, category)?.Size;

        /// <summary>The footprint of a size turned by deg about the vertical: e.g. 4x2 turned 90 is 2x4. Rounded to 1/1000 voxel.</summary>
        public static Size3f RotatedFootprint(Size3f size, float deg)
        {
            if (size == null) return null;
            double rad = deg * Math.PI / 180.0;
            double c = Math.Abs(Math.Cos(rad)), s = Math.Abs(Math.Sin(rad));
            return new Size3f(
                (float)Math.Round(size.Width * c + size.Length * s, 3),
                size.Height,
                (float)Math.Round(size.Width * s + size.Length * c, 3));
        }

        /// <summary>The offset from an item's cell to its footprint's corner, so the item is centred on the cell.</summary>
        public static Vec3f GetCentreOffset(Size3f size) => size == null ? new Vec3f() : new Vec3f(-size.Width / 2f, 0, -size.Length / 2f);

        /// <summary>Potted plants carry textures their pot shape lacks; this reads them from attributes/plantContainable/flowerpot.</summary>
        public static PottedProperties PottedProps(CollectibleObject collectible)
        {
            var pot = collectible?.Attributes?["plantContainable"]?["flowerpot"];
            if (pot == null || !pot.Exists) return null;
            return new PottedProperties { Textures = pot["textures"].AsObject<Dictionary<string, CompositeTexture>>(null) };
        }

        public class PottedProperties
        {
            public Dictionary<string, CompositeTexture> Textures;
        }

        /// <summary>The slot the transform editor works on: the item the player holds.</summary>
        public static ItemSlot ResolveEditorTarget(ICoreClientAPI api) => api?.World?.Player?.InventoryManager?.ActiveHotbarSlot;

        /// <summary>The category the editor works in: that of the display surface the player looks at, else shelf.</summary>
        public static string ResolveEditorCategory(ICoreClientAPI api)
        {
            var sel = api?.World?.Player?.CurrentBlockSelection;
            var sid = DisplaySlotId.Decode(sel?.SelectionBoxId);
            if (sel == null || sid == null) return "shelf";
            return api.World.BlockAccessor.GetBlock(sel.Position)?.GetBehavior<BlockBehaviorDisplaySurfaces>()?.GetDisplayCategory(sid.SurfaceIndex) ?? "shelf";
        }

        /// <summary>The editor asks for the held item's transform: it is written into data["transform"].</summary>
        public static void HandleGetTransform(ICoreClientAPI api, TreeAttribute data, ref EnumHandling handling)
        {
            var slot = ResolveEditorTarget(api);
            var tf = GetDisplayableAttributes(slot, ResolveEditorCategory(api))?.Transform;
            if (tf == null) return;
            data["transform"] = TransformToTree(tf);
            handling = EnumHandling.PreventSubsequent;
        }

        /// <summary>The editor sets the held item's transform from data["transform"].</summary>
        public static void HandleSetTransform(ICoreClientAPI api, TreeAttribute data)
        {
            var slot = ResolveEditorTarget(api);
            string key = SizeKey(slot, ResolveEditorCategory(api));
            var tree = data.GetTreeAttribute("transform");
            if (key == null || tree == null) return;
            TransformOverrides[key] = TransformFromTree(tree);
            BumpGeneration();
        }

        private static TreeAttribute TransformToTree(ModelTransform tf)
        {
            var t = new TreeAttribute();
            void V(string p, Vec3f v) { t.SetFloat(p + "x", v.X); t.SetFloat(p + "y", v.Y); t.SetFloat(p + "z", v.Z); }
            V("t", tf.Translation); V("r", tf.Rotation); V("o", tf.Origin); V("s", tf.ScaleXYZ);
            return t;
        }

        private static ModelTransform TransformFromTree(ITreeAttribute t)
        {
            Vec3f V(string p, float d) => new Vec3f(t.GetFloat(p + "x", d), t.GetFloat(p + "y", d), t.GetFloat(p + "z", d));
            return new ModelTransform { Translation = V("t", 0), Rotation = V("r", 0), Origin = V("o", 0.5f), ScaleXYZ = V("s", 1) };
        }
    }
}
