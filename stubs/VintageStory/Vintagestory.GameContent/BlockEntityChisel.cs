// Stand-in of the game's type Vintagestory.GameContent.BlockEntityChisel: the game's chiselled block entity: voxel edits from the chisel, sent from client to server as packet 1010.
using System;
using System.Collections.Generic;
using System.IO;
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

namespace Vintagestory.GameContent
{
    public class BlockEntityChisel : BlockEntityMicroBlock
    {
        public const int MaxMaterials = 16;
        public static bool ForceDetailingMode;

        public ushort[] AvailMaterialQuantities = Array.Empty<ushort>();
        public byte nowmaterialIndex;
        protected Cuboidf[] selectionBoxesVoxels;
        protected int prevSize = -1;

        /// <summary>True on the client while the player holds a chisel, or when detailing is forced.</summary>
        public bool DetailingMode
        {
            get
            {
                if (Api?.Side != EnumAppSide.Client) return false;
                var player = (Api.World as IClientWorldAccessor)?.Player;
                return ForceDetailingMode || player?.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible is ItemChisel;
            }
        }

        /// <summary>Adds the block to the materials; isFull when there is no room for another one.</summary>
        public int AddMaterial(Block block, out bool isFull, bool compose = true)
        {
            isFull = false;
            int index = Array.IndexOf(BlockIds, block.BlockId);
            if (index >= 0) return index;
            if (BlockIds.Length >= MaxMaterials) { isFull = true; return -1; }
            BlockIds = BlockIds.Append(block.BlockId).ToArray();
            AvailMaterialQuantities = AvailMaterialQuantities.Append((ushort)0).ToArray();
            return BlockIds.Length - 1;
        }

        public void SetNowMaterialId(int materialId)
        {
            int index = Array.IndexOf(BlockIds, materialId);
            if (index >= 0) nowmaterialIndex = (byte)index;
        }

        public virtual int GetChiselSize(IPlayer player) => GetChiselModeData(player).ChiselSize;
        public virtual ChiselMode GetChiselModeData(IPlayer player) => new ChiselMode();

        /// <summary>Fills or empties a cube of voxels; false when nothing changed or it lies outside the block.</summary>
        public bool SetVoxel(Vec3i voxelPos, bool add, IPlayer byPlayer, byte materialIndex, int size = 1)
        {
            if (voxelPos.X < 0 || voxelPos.Y < 0 || voxelPos.Z < 0 || voxelPos.X + size > 16 || voxelPos.Y + size > 16 || voxelPos.Z + size > 16) return false;
            var voxels = ToVoxels();
            bool changed = false;
            for (int x = voxelPos.X; x < voxelPos.X + size; x++) for (int y = voxelPos.Y; y < voxelPos.Y + size; y++) for (int z = voxelPos.Z; z < voxelPos.Z + size; z++)
            {
                byte v = add ? (byte)(materialIndex + 1) : (byte)0;
                if (voxels[x, y, z] != v) { voxels[x, y, z] = v; changed = true; }
            }
            if (changed) RebuildCuboidList(voxels);
            return changed;
        }

        /// <summary>A voxel edit sent by a client: the material index must name one of the block's materials.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetVoxel(Vec3i voxelPos, bool add, byte materialIndex, int size)
        {
            if (add && (BlockIds[materialIndex] == 0 || Api.World.GetBlock(BlockIds[materialIndex]) == null)) throw new ArgumentException("Unknown material " + materialIndex);
            SetVoxel(voxelPos, add, null, materialIndex, size);
        }

        public void GenerateSelectionVoxelBoxes(IPlayer byPlayer)
        {
            int size = Math.Max(1, GetChiselSize(byPlayer));
            var voxels = ToVoxels();
            var boxes = new List<Cuboidf>();
            for (int x = 0; x < 16; x += size) for (int y = 0; y < 16; y += size) for (int z = 0; z < 16; z += size)
                if (voxels[x, y, z] != 0) boxes.Add(new Cuboidf(x / 16f, y / 16f, z / 16f, (x + size) / 16f, (y + size) / 16f, (z + size) / 16f));
            selectionBoxesVoxels = boxes.ToArray();
        }

        public void RegenSelectionBoxes(IWorldAccessor worldForResolve, IPlayer byPlayer)
        {
            selectionBoxes = GetSelectionBoxes(worldForResolve.BlockAccessor, Pos, byPlayer);
            selectionBoxesVoxels = null;
        }

        /// <summary>Sends the voxel edit to the server: x, y, z, isBreak, face index, material index.</summary>
        public void SendUseOverPacket(Vec3i voxelPos, BlockFacing facing, bool isBreak)
        {
            using var ms = new MemoryStream();
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(voxelPos.X); writer.Write(voxelPos.Y); writer.Write(voxelPos.Z);
                writer.Write(isBreak);
                writer.Write((short)facing.Index);
                writer.Write(nowmaterialIndex);
            }
            (Api as ICoreClientAPI)?.Network.SendBlockEntityPacket(Pos, 1010, ms.ToArray());
        }

        public virtual void HistoryStateRestore() { }
    }
}
