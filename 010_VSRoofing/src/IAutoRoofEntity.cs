/*
 * Defines the data shared by auto roof blocks and the contract for their block entities.
 * AutoRoofInfo is a protobuf-serialized set of beam and edge flags. Beam is a segment with a
 * direction-independent string key snapped to a 1/32 grid, and FromKey turns such a key back into
 * a beam. AutoRoofMaterialCollection stores item stacks as byte arrays: they are written before
 * protobuf serialization and rebuilt after deserialization. IAutoRoofEntity makes implementers
 * supply RoofData, four interaction methods and GetSelectionBoxes; its other members forward to
 * RoofData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ProtoBuf;
using System.Runtime.Serialization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VSRoofing;

/// <summary>
/// A struct containing info for any beams to not generate for given faces. For use with auto slope blocks. 
/// Has no effect on corner beams, as all are included by default
/// </summary>
[ProtoContract]
public struct AutoRoofInfo
{
    /// <summary>
    /// Protobuf field numbers set the saved format; renumbering them makes existing saved data read
    /// into the wrong fields.
    /// </summary>
    [ProtoMember(1)]
    public bool LeftBeam;
    [ProtoMember(2)]
    public bool RightBeam;
    [ProtoMember(3)]
    public bool TopBeam;
    [ProtoMember(4)]
    public bool CornerRightBeam;

    // Edge info
    [ProtoMember(5)]
    public bool LeftEdge;
    [ProtoMember(6)]
    public bool RightEdge;

    [ProtoMember(7)]
    public bool BottomBeam;
    public override readonly string ToString()
    {
        return $"{LeftBeam}-{RightBeam}-{TopBeam}-{BottomBeam}";
    }
}

public class Beam
{
    public Vec3f Start;
    public Vec3f End;

    /// <summary>
    /// Orders the two point keys by ordinal comparison, so a beam and its reverse share one key.
    /// Example: Start (0.5,0,0), End (0,1,0) gives "16,0,0" and "0,32,0"; '0' sorts before '1', so
    /// the key is "0,32,0|16,0,0".
    /// </summary>
    public string Key()
    {
        string startKey = PointKey(Start);
        string endKey = PointKey(End);

        if (string.CompareOrdinal(startKey, endKey) <= 0)
        {
            return startKey + "|" + endKey;
        }

        return endKey + "|" + startKey;
    }

    private static string PointKey(Vec3f point)
    {
        // Scales to 1/32 steps and rounds, so nearby points merge into one key; for example 0.51 ×
        // 32 = 16.32 rounds to 16.
        int x = (int)Math.Round(point.X * 32f);
        int y = (int)Math.Round(point.Y * 32f);
        int z = (int)Math.Round(point.Z * 32f);
        return $"{x},{y},{z}";
    }

    /// <summary>
    /// Expects two comma-separated integer triples joined by '|'; other input throws while indexing
    /// or parsing. The result is snapped to the 1/32 grid, and its Start and End follow key order,
    /// not the order of the original beam.
    /// </summary>
    public static Beam FromKey(string key)
    {
        string[] parts = key.Split('|');
        return new Beam
        {
            Start = PointFromKey(parts[0]),
            End = PointFromKey(parts[1])
        };
    }

    private static Vec3f PointFromKey(string pointKey)
    {
        string[] parts = pointKey.Split(',');
        return new Vec3f
        {
            X = int.Parse(parts[0]) / 32f,
            Y = int.Parse(parts[1]) / 32f,
            Z = int.Parse(parts[2]) / 32f
        };
    }

    public override string ToString()
    {
        return $"{Start} : {End}";
    }
}


/// <summary>
/// ItemStack is not a protobuf contract, so stacks are kept as ItemStack.ToBytes arrays in members
/// 1–3 and rebuilt in the hooks below. OffhandTool is serialized directly.
/// </summary>
[ProtoContract]
public class AutoRoofMaterialCollection
{
    // Save back-up
    [ProtoMember(1)]
    public byte[]? PrimaryStackSerialized;
    [ProtoMember(2)]
    public List<byte[]>? AdditionalStacksSerialized;
    [ProtoMember(3)]
    public byte[]? OffhandCollectibleSerialized;
    [ProtoMember(4)]
    public EnumTool? OffhandTool;

    /// <summary>
    /// Runtime stacks that protobuf does not write; the hooks below copy them to and from the byte
    /// fields.
    /// </summary>
    public ItemStack? Primary;
    public List<ItemStack>? Additional;
    public ItemStack? OffhandCollectible;

    /// <summary>
    /// Runs after protobuf has filled the byte fields. Primary is always rebuilt, so a saved
    /// primary stack is required, because a MemoryStream cannot wrap a null array.
    /// </summary>
    [OnDeserialized]
    protected void OnDeserializedMethod(StreamingContext context)
    {
        // Deserialize Provider ItemStack
        using (MemoryStream ms = new(PrimaryStackSerialized))
        {
            using BinaryReader reader = new(ms);
            Primary = new ItemStack(reader);
        }

        // Deserialize Used ItemStacks
        if (AdditionalStacksSerialized != null)
        {
            // A new list replaces any earlier one; when no list was saved, Additional keeps its
            // previous value.
            Additional = [];
            foreach (byte[] entry in AdditionalStacksSerialized)
            {
                using MemoryStream ms = new(entry);
                using BinaryReader reader = new(ms);
                ItemStack stack = new(reader);
                Additional.Add(stack);
            }
        }

        // Deserialise Offhand Item
        if (OffhandCollectibleSerialized != null)
        {
            using MemoryStream ms = new(OffhandCollectibleSerialized);
            using BinaryReader reader = new(ms);
            OffhandCollectible = new ItemStack(reader);
        }
    }

    /// <summary>
    /// Runs before protobuf writes; Primary must be set, or the null-forgiving access throws.
    /// </summary>
    [ProtoBeforeSerialization]
    protected void BeforeSerialization()
    {
        // Serialize Provider ItemStack 
        using (MemoryStream ms = new())
        {
            // The writer is disposed first so all its output reaches the stream;
            // MemoryStream.ToArray still works on a closed stream.
            using (BinaryWriter writer = new(ms))
            {
                Primary!.ToBytes(writer);
            }
            PrimaryStackSerialized = ms.ToArray();
        }

        // Serialize Used ItemStacks
        if (Additional != null)
        {
            // When Additional is null, this block is skipped and AdditionalStacksSerialized keeps
            // its previous contents.
            AdditionalStacksSerialized = [];
            foreach (ItemStack usedStack in Additional)
            {
                byte[] output;
                using (MemoryStream ms = new())
                {
                    using (BinaryWriter writer = new(ms))
                    {
                        usedStack.ToBytes(writer);
                    }
                    output = ms.ToArray();
                    AdditionalStacksSerialized.Add(output);
                }
            }
        }

        // Serialize Offhand Item
        if (OffhandCollectible != null)
        {
            using (MemoryStream ms = new())
            {
                using (BinaryWriter writer = new(ms))
                {
                    OffhandCollectible?.ToBytes(writer);
                }
                OffhandCollectibleSerialized = ms.ToArray();
            }
        }
        else
        {
            // Cleared so that an offhand stack removed since the last save is not written again
            // from the old bytes.
            OffhandCollectibleSerialized = null;
        }
    }
}


/// <summary>
/// Default members here are reachable only through the interface type, not through an implementing
/// class reference.
/// </summary>
public interface IAutoRoofEntity
{
    AutoRoofData RoofData { get; }

    bool OnAddFillInteraction(IPlayer byPlayer, Block block);
    bool OnBlockWattleFenceInteraction(IWorldAccessor world, IPlayer byPlayer);
    bool OnDaubInteraction(IWorldAccessor world, IPlayer byPlayer, Item daubraw);
    bool OnWrenchInteraction(IPlayer byPlayer);

    /// <summary>
    /// Taken from the block of RoofData's owner, not from a separate field.
    /// </summary>
    public Block Block => RoofData.Owner.Block;
    public AutoRoofType RoofType => RoofData.RoofType;

    public AutoSlopeInfo Info => RoofData.Info;
    public AutoSlopeCornerType RoofCornerType => RoofData.RoofCornerType;
    public AutoSlopeCornerInfo? CornerInfo => RoofData.CornerInfo;
    public (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?)? RidgeCornerInfo => RoofData.RidgeCornerInfo;
    public AutoSlopeInfo?[]? RidgeInfo => RoofData.RidgeInfo;
    public EaveVariant[]? RidgeRoofInfo => RoofData.RidgeRoofInfo;

    public EaveVariant SideEaveVariant => RoofData.SideEaveVariant;
    public string FrameVariant => RoofData.FrameVariant;
    public string RoofVariant => RoofData.RoofVariant;


    public bool HardLocked => RoofData.HardLocked;

    /// <summary>
    /// The light absorbtion under the block
    /// </summary>
    public int LightAbsorption => RoofData.LightAbsorption;

    public List<AutoRoofMaterialCollection> Materials => RoofData.Materials;
    public IReadOnlyList<AutoRoofMaterialCollection> MaterialsReadOnly => RoofData.MaterialsReadOnly;
    /// <summary>
    /// Setting Plant or SnowCovered writes straight into the shared RoofData.
    /// </summary>
    public ItemStack? Plant { get => RoofData.Plant; set => RoofData.Plant = value; }
    public int SnowCovered { get => RoofData.SnowCovered; set => RoofData.SnowCovered = value; }

    /// <summary>
    /// The item used to create the frame
    /// </summary>
    public Item Frame => RoofData.Frame;

    /// <summary>
    /// Optional item held in the off hand
    /// </summary>
    public FrameOffhand Offhand => RoofData.Offhand;
    public MeshData FenceConnectMesh { get => RoofData.FenceConnectMesh; set => RoofData.FenceConnectMesh = value; }

    public bool BuildingMode => RoofData.BuildingMode;

    public bool CanAddMaterial(CollectibleObject collectible, CollectibleObject offhand) => RoofData.CanAddMaterial(collectible, offhand);

    public AutoSlopeInfo?[]? CalculateRidgeInfo() { return RoofData.CalculateRidgeInfo(); }
    public AutoSlopeInfo?[]? RoofDerivedRidgeInfo() { return RoofData.RoofDerivedRidgeInfo(); }
    public int GetRetention(BlockFacing facing, EnumRetentionType type) => RoofData.GetRetention(facing, type);
    public void ClearMeshData() => RoofData.ClearMeshData();
    public ITexPositionSource GenerateBlockTextureSource() => RoofData.GenerateBlockTextureSource();
    public EnumBlockMaterial GetBlockMaterial() => RoofData.GetBlockMaterial();
    public BlockSounds GetRoofSounds() => RoofData.GetRoofSounds();
    public void RemoveMaterial() => RoofData.RemoveMaterial();
    public void SyncTypeVariant() => RoofData.SyncTypeVariant();
    public void GenerateCollisionBoxes() => RoofData.GenerateCollisionBoxes();
    public void GenerateSelectionBoxes() => RoofData.GenerateSelectionBoxes();

    public bool OnCollectibleInteraction(IPlayer byPlayer, CollectibleObject collectible) => RoofData.OnCollectibleInteraction(byPlayer, collectible);

    public bool OnPlantInteraction(IPlayer byPlayer, BlockPlant plant) => RoofData.OnPlantInteraction(byPlayer, plant);
    public bool OnHammerInteraction(IPlayer byPlayer) => RoofData.OnHammerInteraction(byPlayer);
    public bool OnSawInteraction(IPlayer byPlayer, BlockSelection blockSel) => RoofData.OnSawInteraction(byPlayer, blockSel);
    public IReadOnlyList<string> HiddenBeams => RoofData.HiddenBeams;

    public bool ReconfigureEntity(bool initialise = false, bool reconfigureChisel = true) => RoofData.ReconfigureEntity(initialise, reconfigureChisel);
    public void ToPickBlockAttributes(ITreeAttribute tree) => RoofData.ToPickBlockAttributes(tree);
    public bool SideIsSolid(int faceIndex) => RoofData.SideIsSolid(faceIndex);
    public Cuboidf[] GetCollisionBoxesAutoRoof(IBlockAccessor blockAccessor, BlockPos pos) => RoofData.GetCollisionBoxesAutoRoof(blockAccessor, pos);
    public bool DoEmitSideAoAutoRoof(int facing) => RoofData.DoEmitSideAoAutoRoof(facing);

    /// <summary>
    /// Has no default body, so each implementer must build its own selection boxes.
    /// </summary>
    public Cuboidf[] GetSelectionBoxes(IBlockAccessor world, BlockPos pos, IPlayer? forPlayer = null);

    /// <summary>
    /// Besides the mesh, returns through beamKey the key of the highlighted beam, produced by
    /// RoofData.
    /// </summary>
    public MeshData GetBeamHighlightMesh(Vec3f hitPosition, out string beamKey) => RoofData.GetBeamHighlightMesh(hitPosition, out beamKey);
    public MeshData GetHiddenBeamsHighlightMesh(out string beamKey) => RoofData.GetHiddenBeamsHighlightMesh(out beamKey);
}
