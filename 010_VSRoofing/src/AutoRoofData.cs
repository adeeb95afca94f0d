/*
 * Holds the state of an automatic roof block entity: its frame item, offhand tool or material,
 * layered roof materials, slope, corner and ridge descriptions, locks, snow and plant. Placement
 * reads tool-mode settings from the placing item stack's attributes, and loading reads the same
 * state back from a tree attribute, resolving stacks and falling back to a default frame or
 * clearing materials when they cannot be resolved. Schematic rotations rewrite the serialized tree
 * itself, turning every stored facing and beam, before that tree is loaded. Each material change
 * swaps in a new list and recomputes the roof variant, and each frame change recomputes the frame
 * variant. Initialize builds collision and selection boxes and may queue a full reconfigure for a
 * later callback.
 */
using System.Collections.Generic;

namespace VSRoofing;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using System;
using System.Linq;
using System.Text;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

public partial class AutoRoofData : IRotatable
{
    public BlockEntity Owner;
    /// <summary>
    /// Initialize compares the loaded BuildNumber with this value; any stored non-negative value
    /// other than 1 queues a reconfigure.
    /// </summary>
    private const int BUILD_NUMBER = 1;
    public AutoRoofType RoofType { get; protected set; }
    public AutoSlopeCornerType RoofCornerType;
    private const float BEAM_TARGET_MAX_DISTANCE = 0.35f;
    private const float HIGHLIGHT_SCALE = 1.03f;
    /// <summary>
    /// Four eave slots for ridge roofs, indexed by facing index; RotateRidgeInfo moves each slot to
    /// its rotated facing's index.
    /// </summary>
    public EaveVariant[] RidgeRoofInfo;
    public EaveVariant SideEaveVariant;
    public AutoSlopeCornerInfo? CornerInfo { get; protected set; }
    /// <summary>
    /// Set only for the InnerRidge corner type, from the "cw" and "ccw" dictionary keys; either
    /// side stays null when its key is absent.
    /// </summary>
    public (AutoSlopeCornerInfo? cw, AutoSlopeCornerInfo? ccw)? RidgeCornerInfo { get; protected set; }
    private ItemStack _frameStack;
    public Item Frame => FrameStack?.Item;
    /// <summary>
    /// Assigning through the property also recomputes the frame variant, so writing _frameStack
    /// directly would leave FrameVariant stale.
    /// </summary>
    public ItemStack FrameStack
    {
        get => _frameStack;
        set
        {
            _frameStack = value;
            UpdateFrameVariant();
        }
    }
    public FrameOffhand Offhand;
    protected internal MeshData RoofMesh;
    protected internal MeshData FenceConnectMesh;
    protected internal MeshData PlantMesh;
    public Cuboidf[] SelectionBoxes;
    protected Cuboidf[] CollisionBoxes;
    public ITexPositionSource BlockColorTextureSource;
    public bool Locked;
    public bool HardLocked;
    public int SnowCovered;
    /// <summary>
    /// Loaded only for ridge roofs; while false, Initialize queues a reconfigure.
    /// </summary>
    private bool RidgeShapeResolved;
    public ItemStack Plant;
    // Minimum normal Y component (squared) for a face to be considered flat enough to drape a plant onto.
    private const float FLAT_FACE_MIN_NORMAL_Y_SQUARED = 0.5f;
    // Maximum per-vertex Y between corners on a face before the plant mesh falls back to a plain vertical scale.
    private const float FLAT_FACE_DRAPE_MAX_HEIGHT = 0.25f;
    // Fraction of a plant's vertical "lean" dimension to shear away per unit of normalized height,
    // so the top of the plant leans the full way while the bottom stays planted.
    private const float VERTICAL_FACE_SHEAR_FRACTION = 0.5f;
    /// <summary>
    /// Returns a fresh copy on every call, so editing it does not change the roof; use AddMaterial,
    /// RemoveMaterial, ClearMaterials or SetMaterials instead.
    /// </summary>
    public List<AutoRoofMaterialCollection> Materials => _materials.ToList();
    /// <summary>
    /// Exposes the live list without copying; the methods below never edit it in place but swap in
    /// a new list, so a reference taken earlier keeps its old contents.
    /// </summary>
    internal IReadOnlyList<AutoRoofMaterialCollection> MaterialsReadOnly => _materials;
    public void AddMaterial(AutoRoofMaterialCollection material)
    {
        // Copy, append, then swap, keeping the swap-not-edit rule that MaterialsReadOnly depends
        // on.
        var newMaterials = new List<AutoRoofMaterialCollection>(_materials) { material };
        _materials = newMaterials;
        UpdateRoofVariant();
    }
    /// <summary>
    /// Removes the most recently added layer; on an empty list it returns early without recomputing
    /// the variant.
    /// </summary>
    public void RemoveMaterial()
    {
        var current = _materials;
        if (current.Count == 0) return;
        var newMaterials = new List<AutoRoofMaterialCollection>(current);
        newMaterials.RemoveAt(newMaterials.Count - 1);
        _materials = newMaterials;
        UpdateRoofVariant();
    }
    public void ClearMaterials()
    {
        _materials = new List<AutoRoofMaterialCollection>();
        UpdateRoofVariant();
    }
    public void SetMaterials(List<AutoRoofMaterialCollection> materials)
    {
        // Copies the caller's list so later edits to it cannot change the roof behind
        // UpdateRoofVariant's back.
        _materials = new List<AutoRoofMaterialCollection>(materials);
        UpdateRoofVariant();
    }
    public int LightAbsorption
    {
        get
        {
            // Chisel absorption counts only when the owner is a chisel entity with at least one
            // voxel cuboid; an unknown variant counts as 0. Example: variant 2 and chisel 5 give
            // 5.
            int chiselAbsorption = Owner is BlockEntityChisel { VoxelCuboids.Count: > 0 } chisel ? chisel.GetLightAbsorption() : 0;
            var variant = RoofBlock.AutoRoofVariants.TryGetValue(_roofVariant, out var v) ? v : null;
            return Math.Max(variant?.LightAbsorption ?? 0, chiselAbsorption);
        }
    }
    public bool BuildingMode
    {
        get
        {
            var holding = (Owner.Api.World as IClientWorldAccessor)?.Player?.InventoryManager?.ActiveHotbarSlot?.Itemstack;
            var offhand = (Owner.Api.World as IClientWorldAccessor)?.Player?.InventoryManager?.OffhandHotbarSlot?.Itemstack;
            // Server side, a held block instead of an item, or an empty offhand always yields
            // false.
            if (Owner.Api.Side != EnumAppSide.Client || holding?.Item == null || offhand == null)
                return false;
            // The first frame pattern matching the held item decides if its frame needs a tool:
            // the result is whether the offhand tool equals it. Otherwise, a matching offhand
            // material pattern gives true, and a mismatch or missing offhand material moves on to
            // the next pattern or frame.
            foreach (var (_, frame) in RoofBlock.Frames)
            {
                foreach (var frameItem in frame.Material.Code)
                {
                    if (!WildcardUtil.Match(frameItem, holding.Item.Code))
                        continue;
                    if (frame.Offhand.Tool != null)
                        return frame.Offhand.Tool == offhand.Collectible?.Tool;
                    if (frame.Offhand.Material == null)
                        continue;
                    foreach (var item in frame.Offhand.Material.Code)
                    {
                        if (offhand.Collectible != null && WildcardUtil.Match(item, offhand.Collectible.Code))
                            return true;
                    }
                }
            }
            return false;
        }
    }
    public string FrameVariant => _frameVariant;
    public string RoofVariant => _roofVariant;
    
    public void OnBlockPlaced(ItemStack byItemStack = null)
    {
        if (byItemStack?.Item != null)
        {
            // GetAsInt yields 0 for a missing key, so a stack without these attributes casts to
            // the enum value 0.
            var page = (ToolModePage)byItemStack.Attributes.GetAsInt("vsroofing.page");
            RoofType = (AutoRoofType)byItemStack.Attributes.GetAsInt("vsroofing.roofType");
            RoofInfo = new AutoRoofInfo();
            SideEaveVariant = EaveVariant.None;
            // Standard gives a ridge four empty eave slots and any other type the stored eave
            // variant. The advanced pages lock the roof so it keeps the chosen slope.
            switch (page)
            {
                case ToolModePage.Standard:
                    if (RoofType == AutoRoofType.Ridge)
                        RidgeRoofInfo = new EaveVariant[4];
                    else
                        SideEaveVariant = (EaveVariant)byItemStack.Attributes.GetAsInt("vsroofing.eaveVariant");
                    break;
                case ToolModePage.AdvancedFull:
                    Locked = true;
                    Info = new AutoSlopeInfo()
                    {
                        Slope = byItemStack.Attributes.GetInt("vsroofing.slope", 3),
                        Placement = (AutoSlopePlacement)byItemStack.Attributes.GetInt("vsroofing.placement", 1)
                    };
                    SideEaveVariant = (EaveVariant)byItemStack.Attributes.GetAsInt("vsroofing.eaveVariant");
                    break;
                case ToolModePage.AdvancedSlopes:
                    Locked = true;
                    if (RoofType == AutoRoofType.Eave)
                    {
                        Info = new AutoSlopeInfo()
                        {
                            Slope = byItemStack.Attributes.GetInt("vsroofing.slope", 3),
                            Placement = (AutoSlopePlacement)(byItemStack.Attributes.GetInt("vsroofing.slope", 3) == 3 ? 1 : 2)
                        };
                        SideEaveVariant = (EaveVariant)byItemStack.Attributes.GetAsInt("vsroofing.eaveVariant");
                    }
                    else if (RoofType == AutoRoofType.Ridge)
                    {
                        Info = new AutoSlopeInfo()
                        {
                            Slope = byItemStack.Attributes.GetInt("vsroofing.slope", 3),
                            Placement = (AutoSlopePlacement)(byItemStack.Attributes.GetInt("vsroofing.slope", 3) == 3 ? 1 : 0)
                        };
                        RidgeRoofInfo = new EaveVariant[4];
                    }
                    // Roof types other than eave and ridge on this page are only locked and get no
                    // slope info.
                    break;
            }
            // Offhand and tool come from TempAttributes; a tool index of -1 or a missing key means
            // no tool.
            ItemStack offhand = byItemStack.TempAttributes.GetItemstack("offhand");
            int toolIdx = byItemStack.TempAttributes.GetAsInt("tool", -1);
            EnumTool? tool = toolIdx >= 0 ? (EnumTool)toolIdx : null;
            Offhand = new FrameOffhand() { Collectible = offhand, Tool = tool };
            // A new stack of the same item and size becomes the frame; the setter updates the
            // frame variant before ReconfigureEntity runs.
            FrameStack = new ItemStack(byItemStack.Item, byItemStack.StackSize);
            ReconfigureEntity(true, true);
        }
    }
    public void OnPlacementBySchematic()
    {
        // Schematic placement only recomputes the roof variant from the already loaded materials.
        UpdateRoofVariant();
    }
    public void OnTransformed(IWorldAccessor worldAccessor, ITreeAttribute tree, int degreeRotation, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, EnumAxis? flipAxis)
    {
        // Mirroring leaves the tree untouched; only rotations are applied, and they edit the tree
        // before FromTreeAttributes reads it.
        if (flipAxis != null) return;
        RotateCornerInfo(tree, degreeRotation);
        // Ridge data is rotated only when the stored type is a ridge, matching FromTreeAttributes,
        // which reads it only then.
        if (tree.GetAsInt("Type") == (int)AutoRoofType.Ridge)
            RotateRidgeInfo(tree, degreeRotation);
        RotateHiddenBeams(tree, degreeRotation);
    }
    // Rotate the corner info stored under "CornerInfo". This accounts for the case where a corner slope was reoriented.
    private static void RotateCornerInfo(ITreeAttribute tree, int angle)
    {
        // Without CornerInfo bytes nothing changes, and corner types other than the three below
        // are left as stored.
        var rawCornerInfo = tree.GetBytes("CornerInfo");
        if (rawCornerInfo == null) return;
        switch ((AutoSlopeCornerType)tree.GetInt("CornerType"))
        {
            case AutoSlopeCornerType.Inner:
            case AutoSlopeCornerType.Outer:
                var cornerInfo = SerializerUtil.Deserialize<AutoSlopeCornerInfo>(rawCornerInfo);
                cornerInfo.Direction = RotateDirection(cornerInfo.Direction, angle);
                tree.SetBytes("CornerInfo", SerializerUtil.Serialize(cornerInfo));
                break;
            case AutoSlopeCornerType.InnerRidge:
                var cornerInfos = SerializerUtil.Deserialize<Dictionary<string, AutoSlopeCornerInfo>>(rawCornerInfo);
                // Keys are copied into a list first because assigning dictionary entries while
                // enumerating Keys would invalidate the enumerator. Only Direction turns; the "cw"
                // and "ccw" keys stay as they are.
                foreach (var key in new List<string>(cornerInfos.Keys))
                {
                    var info = cornerInfos[key];
                    info.Direction = RotateDirection(info.Direction, angle);
                    cornerInfos[key] = info;
                }
                tree.SetBytes("CornerInfo", SerializerUtil.Serialize(cornerInfos));
                break;
        }
    }
    // Re-key ridge slope facings and per-corner-facing data (ridge connects, ridge roof info)
    // to match the new orientation.
    private static void RotateRidgeInfo(ITreeAttribute tree, int angle)
    {
        var rawRidgeInfo = tree.GetBytes("RidgeInfo");
        if (rawRidgeInfo != null)
        {
            var ridgeInfo = SerializerUtil.Deserialize<Dictionary<string, AutoSlopeInfo>>(rawRidgeInfo);
            var rotated = new Dictionary<string, AutoSlopeInfo>();
            // Each entry is re-keyed under its rotated facing code and its slope info is kept
            // unchanged.
            foreach (var (key, value) in ridgeInfo)
                rotated[RotateDirection(key, angle)] = value;
            tree.SetBytes("RidgeInfo", SerializerUtil.Serialize(rotated));
        }
        var rawRidgeConnectInfo = tree.GetBytes("RidgeConnectInfo");
        if (rawRidgeConnectInfo != null)
        {
            var ridgeConnectInfo = SerializerUtil.Deserialize<(AutoSlopeCornerInfo? cwCorner, AutoSlopeCornerInfo? ccwCorner)[]>(rawRidgeConnectInfo);
            var rotated = new (AutoSlopeCornerInfo? cwCorner, AutoSlopeCornerInfo? ccwCorner)[ridgeConnectInfo.Length];
            // Array positions are facing indices, so entry i moves to the rotated facing's index
            // and the directions inside both corners are rotated too.
            for (int i = 0; i < ridgeConnectInfo.Length; i++)
            {
                int newIdx = RoofBlock.RotateHorizontalFacing(BlockFacing.ALLFACES[i], angle).Index;
                rotated[newIdx] = (RotateCorner(ridgeConnectInfo[i].cwCorner, angle), RotateCorner(ridgeConnectInfo[i].ccwCorner, angle));
            }
            tree.SetBytes("RidgeConnectInfo", SerializerUtil.Serialize(rotated));
        }
        var rawRidgeRoofInfo = tree.GetBytes("RidgeRoofInfo");
        if (rawRidgeRoofInfo != null)
        {
            var ridgeRoofInfo = SerializerUtil.Deserialize<EaveVariant[]>(rawRidgeRoofInfo);
            var rotated = new EaveVariant[ridgeRoofInfo.Length];
            for (int i = 0; i < ridgeRoofInfo.Length; i++)
            {
                int newIdx = RoofBlock.RotateHorizontalFacing(BlockFacing.ALLFACES[i], angle).Index;
                rotated[newIdx] = ridgeRoofInfo[i];
            }
            tree.SetBytes("RidgeRoofInfo", SerializerUtil.Serialize(rotated));
        }
    }
    // Beam keys are relative to a 1x1x1 footprint, so each beam's endpoints are turned about the
    // block's center one quarter turn at a time and the key is rebuilt from the rotated beam.
    private static void RotateHiddenBeams(ITreeAttribute tree, int angle)
    {
        string raw = tree.GetString("HiddenBeams");
        if (string.IsNullOrEmpty(raw)) return;
        // GameMath.Mod keeps the count in 0..3 for any sign: -90 gives -1, then 3; 450 gives 5,
        // then 1. Integer division drops partial turns, so 45 gives 0.
        int quarterTurns = GameMath.Mod(angle / 90, 4);
        // Keys are ';'-separated, the same format FromTreeAttributes splits.
        var keys = raw.Split(';');
        for (int i = 0; i < keys.Length; i++)
        {
            var beam = Beam.FromKey(keys[i]);
            for (int q = 0; q < quarterTurns; q++)
            {
                beam.Start = QuarterTurnAboutCenter(beam.Start);
                beam.End = QuarterTurnAboutCenter(beam.End);
            }
            keys[i] = beam.Key();
        }
        tree.SetString("HiddenBeams", string.Join(";", keys));
    }
    // One 90-degree turn of a point about the block's (0.5, _, 0.5) center column: x→1-z, z→x.
    private static Vec3f QuarterTurnAboutCenter(Vec3f point)
        => new Vec3f(1f - point.Z, point.Y, point.X);
    private static AutoSlopeCornerInfo? RotateCorner(AutoSlopeCornerInfo? cornerInfo, int angle)
    {
        // A null corner stays null; Value is a copy of the struct, so the rotated copy is returned
        // rather than written back.
        if (cornerInfo == null) return null;
        var rotated = cornerInfo.Value;
        rotated.Direction = RotateDirection(rotated.Direction, angle);
        return rotated;
    }
    private static string RotateDirection(string direction, int angle)
        => direction == null ? null : RoofBlock.RotateHorizontalFacing(BlockFacing.FromCode(direction), angle).Code;
    private void ReconfigureAfterLoad()
    {
        // Skips when there is no Api or when the block entity now at Owner.Pos is no longer this
        // owner, such as after the block was replaced before the callback ran.
        if (Owner?.Api == null || Owner.Api.World.BlockAccessor.GetBlockEntity(Owner.Pos) != Owner) return;
        ReconfigureEntity(true, true);
    }
    public void Initialize()
    {
        // Example: a save missing BuildNumber loads it as 0, which differs from 1 and queues a
        // reconfigure; -1 only queues it for an unresolved ridge. The callback delay is 0.
        if (((BuildNumber is >= 0 and not BUILD_NUMBER) || RoofType == AutoRoofType.Ridge && !RidgeShapeResolved) && Owner.Api != null)
            Owner.Api.Event.RegisterCallback((dt) => ReconfigureAfterLoad(), 0);
        GenerateCollisionBoxes();
        GenerateSelectionBoxes();
        // Textures are loaded into the atlas only on the client and only once a frame is set.
        if (Frame != null && Owner.Api?.Side == EnumAppSide.Client)
            LoadTexturesIntoAtlas();
    }

    public void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        Locked = tree.GetAsBool("Locked");
        HardLocked = tree.GetAsBool("HardLocked");
        Info = SerializerUtil.Deserialize<AutoSlopeInfo>(tree.GetBytes("Info"));
        RoofType = (AutoRoofType)tree.GetAsInt("Type");
        // Ridge arrays first fall back to the shared empty defaults and are replaced by four-slot
        // arrays only for ridge roofs.
        RidgeInfo = EmptyRidgeInfo;
        RidgeConnectInfo = EmptyRidgeConnectInfo;
        if (RoofType == AutoRoofType.Ridge)
        {
            RidgeInfo = new AutoSlopeInfo?[4];
            RidgeConnectInfo = new (AutoSlopeCornerInfo? cwCorner, AutoSlopeCornerInfo? ccwCorner)[4] { (null, null), (null, null), (null, null), (null, null) };
            RidgeRoofInfo = new EaveVariant[4];
            RidgeShapeResolved = tree.GetBool("RidgeShapeResolved");
            var rawRidgeInfo = tree.GetBytes("RidgeInfo");
            if (rawRidgeInfo != null)
            {
                var ridgeInfo = SerializerUtil.Deserialize<Dictionary<string, AutoSlopeInfo>>(rawRidgeInfo);
                foreach (var key in ridgeInfo.Keys)
                {
                    var direction = BlockFacing.FromCode(key);
                    var info = ridgeInfo[key];
                    // Each stored facing code is placed at that facing's index in the four-slot
                    // array.
                    RidgeInfo[direction.Index] = info;
                }
            }
            var rawRidgeConnectInfo = tree.GetBytes("RidgeConnectInfo");
            if (rawRidgeConnectInfo != null)
                RidgeConnectInfo = SerializerUtil.Deserialize<(AutoSlopeCornerInfo? cwCorner, AutoSlopeCornerInfo? ccwCorner)[]>(rawRidgeConnectInfo);
            var rawRidgeRoofInfo = tree.GetBytes("RidgeRoofInfo");
            if (rawRidgeRoofInfo != null)
                RidgeRoofInfo = SerializerUtil.Deserialize<EaveVariant[]>(rawRidgeRoofInfo);
        }
        // A missing CornerType reads as 0; types other than the three handled leave both corner
        // properties null.
        RoofCornerType = (AutoSlopeCornerType)tree.GetInt("CornerType");
        CornerInfo = null;
        RidgeCornerInfo = null;
        switch (RoofCornerType)
        {
            case AutoSlopeCornerType.Inner:
            case AutoSlopeCornerType.Outer:
                CornerInfo = SerializerUtil.Deserialize<AutoSlopeCornerInfo>(tree.GetBytes("CornerInfo"));
                break;
            case AutoSlopeCornerType.InnerRidge:
                AutoSlopeCornerInfo? cwCorner = null;
                AutoSlopeCornerInfo? ccwCorner = null;
                var cornerInfos = SerializerUtil.Deserialize<Dictionary<string, AutoSlopeCornerInfo>>(tree.GetBytes("CornerInfo"));
                if (cornerInfos.ContainsKey("cw"))
                    cwCorner = cornerInfos["cw"];
                if (cornerInfos.ContainsKey("ccw"))
                    ccwCorner = cornerInfos["ccw"];
                RidgeCornerInfo = (cwCorner, ccwCorner);
                break;
        }
        ItemStack offhand = tree.GetItemstack("Offhand");
        offhand?.ResolveBlockOrItem(worldAccessForResolve);
        int toolIdx = tree.GetAsInt("Tool", -1);
        EnumTool? tool = toolIdx >= 0 ? (EnumTool)toolIdx : null;
        // An offhand stack whose collectible has a tool type overrides the stored Tool index and
        // is dropped, so that case keeps only the tool.
        if (offhand?.Collectible?.Tool != null)
        {
            tool = offhand.Collectible.Tool;
            offhand = null;
        }
        Offhand = new FrameOffhand() { Collectible = offhand, Tool = tool };
        // A missing Frame key reads as -1 and only logs an error, leaving FrameStack as it was.
        int frameItemId = tree.GetAsInt("Frame", -1);
        if (frameItemId >= 0)
        {
            FrameStack = new ItemStack(frameItemId, EnumItemClass.Item, 1, new TreeAttribute(), worldAccessForResolve);
            // A frame that fails to resolve or is marked missing is replaced by a fallback plank
            // stack instead of leaving the roof without a frame.
            if (!FrameStack.ResolveBlockOrItem(worldAccessForResolve) || FrameStack.Collectible.IsMissing)
            {
                Owner.Api?.ModLoader.GetModSystem<VSRoofingModSystem>(true).Mod.Logger.Error("Failed to resolve roof frame. Using fallback frame so you don't lose your roof.");
                FrameStack = new ItemStack(worldAccessForResolve.GetItem(new AssetLocation("game:plank-veryaged")));
                FrameStack.ResolveBlockOrItem(worldAccessForResolve);
            }
        }
        else Owner.Api?.ModLoader.GetModSystem<VSRoofingModSystem>(true).Mod.Logger.Error("Fatal error - No Frame");
        byte[] rawRoofInfo = tree.GetBytes("RoofInfo");
        if (rawRoofInfo != null) RoofInfo = SerializerUtil.Deserialize<AutoRoofInfo>(rawRoofInfo);
        var hiddenBeamString = tree.GetString("HiddenBeams");
        // A missing or empty string gives an empty list; otherwise each ';'-separated beam key
        // becomes one entry.
        HiddenBeams = string.IsNullOrEmpty(hiddenBeamString) ? new List<string>() : new List<string>(hiddenBeamString.Split(';'));
        SideEaveVariant = (EaveVariant)tree.GetAsInt("SideEaveVariant");
        byte[] rawMaterials = tree.GetBytes("Materials");
        if (rawMaterials != null && rawMaterials.Length > 0)
        {
            // One unresolvable primary or additional stack clears every layer. The inner break
            // only leaves the additional loop, but the flag still forces the clear.
            var materialBad = false;
            List<AutoRoofMaterialCollection> materials = SerializerUtil.Deserialize<List<AutoRoofMaterialCollection>>(rawMaterials);
            foreach (var material in materials)
            {
                if (!material.Primary.ResolveBlockOrItem(worldAccessForResolve) || material.Primary.Collectible.IsMissing)
                {
                    materialBad = true;
                    break;
                }
                // Resolved stacks are replaced by RoofBlock.ResolveMaterials results in place, so
                // SetMaterials receives the replaced stacks.
                material.Primary = RoofBlock.ResolveMaterials(worldAccessForResolve, material.Primary);
                if (material.Additional != null)
                {
                    for (var index = 0; index < material.Additional.Count; index++)
                    {
                        var i = material.Additional[index];
                        if (!i.ResolveBlockOrItem(worldAccessForResolve) || i.Collectible.IsMissing)
                        {
                            materialBad = true;
                            break;
                        }
                        material.Additional[index] = RoofBlock.ResolveMaterials(worldAccessForResolve, i);
                    }
                }
                // An offhand collectible that fails to resolve is only dropped and does not count
                // as a bad material.
                if (material.OffhandCollectible?.ResolveBlockOrItem(worldAccessForResolve) == false)
                    material.OffhandCollectible = null;
            }
            if (materialBad)
            {
                Owner.Api?.ModLoader.GetModSystem<VSRoofingModSystem>(true).Mod.Logger.Error("Failed to resolve roof material(s). Clearing roof materials.");
                ClearMaterials();
            }
            else
            {
                // Offhand tools are resolved only when the materials yield a variant solely when
                // the offhand is taken into account.
                if (RoofBlock.RoofVariant(materials, false) == "None" && RoofBlock.RoofVariant(materials, true) != "None")
                    RoofBlock.ResolveOffhandTools(materials);
                SetMaterials(materials);
            }
        }
        else
        {
            ClearMaterials();
        }
        SnowCovered = tree.GetAsInt("SnowCovered");
        // A missing key reads as 0, which Initialize treats as outdated.
        BuildNumber = tree.GetAsInt("BuildNumber");
        Plant = tree.GetItemstack("Plant");
        Plant?.ResolveBlockOrItem(worldAccessForResolve);
        // Boxes and meshes are rebuilt only for a RoofBlock whose variant has a "side" entry;
        // otherwise only an error is logged.
        if (Owner.Block is RoofBlock roofBlock && roofBlock.Variant.ContainsKey("side"))
        {
            GenerateCollisionBoxes();
            GenerateSelectionBoxes();
            if (Owner.Api?.Side == EnumAppSide.Client)
            {
                // On the client, cached mesh data is cleared before textures are reloaded into the
                // atlas.
                ClearMeshData();
                LoadTexturesIntoAtlas();
            }
        }
        else Owner.Api?.ModLoader.GetModSystem<VSRoofingModSystem>(true).Mod.Logger.Error($"From tree attributes of Roof BE with invalid block: {Owner.Block.Code}... WTF VS");
    }
}
