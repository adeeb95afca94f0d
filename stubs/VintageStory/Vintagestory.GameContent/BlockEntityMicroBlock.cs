// Stand-in of the game's type Vintagestory.GameContent.BlockEntityMicroBlock: the game's micro block entity: a 16x16x16 voxel shape of up to 255 materials.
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
    public class BlockEntityMicroBlock : BlockEntity, IRotatable
    {
        /// <summary>Each cuboid packs min x,y,z (0..15), max x,y,z minus one (0..15) and the material index.</summary>
        public List<uint> VoxelCuboids = new List<uint>();
        public int[] BlockIds = Array.Empty<int>();
        public string BlockName = "";
        public bool[] sideAlmostSolid = new bool[6];
        public MeshData Mesh;
        public float VolumeRel;
        protected Cuboidf[] selectionBoxes = Array.Empty<Cuboidf>();

        /// <summary>One material of the voxels: its block and whether it lets light through.</summary>
        public struct VoxelMaterial
        {
            public Block Block;
            public bool Transparent;
        }

        /// <summary>Two materials of neighbouring voxels merge into one face run when they are one material or two opaque materials of one block.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool isMergableMaterial(int selfMat, int otherMat, RefList<VoxelMaterial> materials)
        {
            if (selfMat == otherMat) return true;
            var a = materials[selfMat]; var b = materials[otherMat];
            return !a.Transparent && !b.Transparent && a.Block?.BlockId == b.Block?.BlockId;
        }

        /// <summary>The material block ids after a schematic turn: each old id is looked up in the schematic's mapping and resolved in this world.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public int[] GenRotatedMaterialIds(IWorldAccessor worldAccessor, Dictionary<int, AssetLocation> oldBlockIdMapping)
        {
            var ids = new int[BlockIds.Length];
            for (int i = 0; i < ids.Length; i++) ids[i] = worldAccessor.GetBlock(oldBlockIdMapping[BlockIds[i]]).BlockId;
            return ids;
        }

        public static uint ToUint(int minx, int miny, int minz, int maxx, int maxy, int maxz, int material)
        {
            return (uint)((minx & 15) | (miny & 15) << 4 | (minz & 15) << 8 | ((maxx - 1) & 15) << 12 | ((maxy - 1) & 15) << 16 | ((maxz - 1) & 15) << 20 | (material & 255) << 24);
        }
        public static void FromUint(uint val, out int minx, out int miny, out int minz, out int maxx, out int maxy, out int maxz, out int material)
        {
            minx = (int)(val & 15); miny = (int)((val >> 4) & 15); minz = (int)((val >> 8) & 15);
            maxx = (int)((val >> 12) & 15) + 1; maxy = (int)((val >> 16) & 15) + 1; maxz = (int)((val >> 20) & 15) + 1;
            material = (int)(val >> 24);
        }

        /// <summary>The voxels of the cuboids: a material index + 1 per voxel, 0 for empty.</summary>
        public byte[,,] ToVoxels()
        {
            var voxels = new byte[16, 16, 16];
            foreach (uint c in VoxelCuboids)
            {
                FromUint(c, out int x1, out int y1, out int z1, out int x2, out int y2, out int z2, out int mat);
                for (int x = x1; x < x2; x++) for (int y = y1; y < y2; y++) for (int z = z1; z < z2; z++) voxels[x, y, z] = (byte)(mat + 1);
            }
            return voxels;
        }

        /// <summary>Rebuilds the cuboids from voxels, joining runs along X, and updates volume and solid sides.</summary>
        public void RebuildCuboidList(byte[,,] voxels)
        {
            VoxelCuboids.Clear();
            int filled = 0;
            for (int y = 0; y < 16; y++) for (int z = 0; z < 16; z++)
            {
                int x = 0;
                while (x < 16)
                {
                    byte m = voxels[x, y, z];
                    if (m == 0) { x++; continue; }
                    int start = x;
                    while (x < 16 && voxels[x, y, z] == m) x++;
                    VoxelCuboids.Add(ToUint(start, y, z, x, y + 1, z + 1, m - 1));
                    filled += x - start;
                }
            }
            VolumeRel = filled / 4096f;
            for (int f = 0; f < 6; f++)
            {
                int count = 0;
                for (int a = 0; a < 16; a++) for (int b = 0; b < 16; b++)
                {
                    int x, y, z;
                    switch (f)
                    {
                        case 0: x = a; y = b; z = 0; break;      // north
                        case 1: x = 15; y = b; z = a; break;     // east
                        case 2: x = a; y = b; z = 15; break;     // south
                        case 3: x = 0; y = b; z = a; break;      // west
                        case 4: x = a; y = 15; z = b; break;     // up
                        default: x = a; y = 0; z = b; break;     // down
                    }
                    if (voxels[x, y, z] != 0) count++;
                }
                sideAlmostSolid[f] = count >= 256 * 0.8f;
            }
        }

        /// <summary>Normalises the cuboid list (overlaps and empty cuboids go).</summary>
        public void RebuildCuboidList() => RebuildCuboidList(ToVoxels());

        public int GetLightAbsorption()
        {
            if (BlockIds == null || BlockIds.Length == 0 || Api == null) return 0;
            int max = 0;
            foreach (int id in BlockIds) max = Math.Max(max, Api.World.GetBlock(id)?.LightAbsorption ?? 0);
            return (int)Math.Round(max * VolumeRel);
        }
        public byte[] GetLightHsv(IBlockAccessor ba)
        {
            var hsv = new byte[3];
            if (BlockIds == null) return hsv;
            foreach (int id in BlockIds)
            {
                var b = ba.GetBlock(id);
                if (b != null && b.LightHsv[2] > hsv[2]) hsv = (byte[])b.LightHsv.Clone();
            }
            return hsv;
        }
        public bool DisplacesLiquid() => sideAlmostSolid[BlockFacing.DOWN.Index] && VolumeRel >= 0.5f;
        public bool CanAttachBlockAt(BlockFacing blockFace, Cuboidi attachmentArea = null) => sideAlmostSolid[blockFace.Index];
        public bool DoEmitSideAo(int facing) => sideAlmostSolid[facing];
        public bool DoEmitSideAoByFlag(int flags)
        {
            for (int i = 0; i < 6; i++) if ((flags & (1 << i)) != 0 && !sideAlmostSolid[i]) return false;
            return true;
        }

        public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor world, BlockPos pos, IPlayer forPlayer = null)
        {
            var boxes = new List<Cuboidf>();
            foreach (uint c in VoxelCuboids)
            {
                FromUint(c, out int x1, out int y1, out int z1, out int x2, out int y2, out int z2, out _);
                boxes.Add(new Cuboidf(x1 / 16f, y1 / 16f, z1 / 16f, x2 / 16f, y2 / 16f, z2 / 16f));
            }
            return boxes.ToArray();
        }

        public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor world, BlockPos pos) => GetSelectionBoxes(world, pos);

        // Meshes are not drawn by the stand-in.
        public virtual MeshData GenMesh() => new MeshData(true);
        /// <summary>
        /// Gives an empty decal mesh; the game's builds one from the voxels.
        /// </summary>
        public MeshData CreateDecalMesh(ITexPositionSource decalTexSource) => new MeshData(true);
        public virtual void MarkMeshDirty() { Mesh = null; }
        /// <summary>
        /// Empty here; the game's version marks neighbouring micro blocks for a mesh rebuild.
        /// </summary>
        public static void UpdateNeighbors(BlockEntity be) { }
        /// <summary>
        /// Adds nothing to mesher yet returns true; the game's version adds the voxel mesh first.
        /// </summary>
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => true;

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree["cuboids"] = new IntArrayAttribute(VoxelCuboids.ToArray());
            tree["materials"] = new IntArrayAttribute((int[])(BlockIds ?? Array.Empty<int>()).Clone());
            tree.SetString("blockName", BlockName);
        }
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            var cuboids = (tree["cuboids"] as IntArrayAttribute)?.AsUint;
            VoxelCuboids = cuboids == null ? new List<uint>() : new List<uint>(cuboids);
            BlockIds = (int[])((tree["materials"] as IntArrayAttribute)?.value ?? Array.Empty<int>()).Clone();
            BlockName = tree.GetString("blockName", "");
            RebuildCuboidList();
        }

        public override void OnStoreCollectibleMappings(Dictionary<int, AssetLocation> blockIdMapping, Dictionary<int, AssetLocation> itemIdMapping)
        {
            foreach (int id in BlockIds ?? Array.Empty<int>())
                if (Api?.World.GetBlock(id) is Block b) blockIdMapping[id] = b.Code;
        }
        public override void OnLoadCollectibleMappings(IWorldAccessor worldForNewMappings, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, int schematicSeed, bool resolveImports)
        {
            if (BlockIds == null) return;
            for (int i = 0; i < BlockIds.Length; i++)
                if (oldBlockIdMapping != null && oldBlockIdMapping.TryGetValue(BlockIds[i], out var code) && worldForNewMappings.GetBlock(code) is Block b)
                    BlockIds[i] = b.BlockId;
        }

        /// <summary>Turns the saved cuboids about the block's vertical axis by whole quarter turns.</summary>
        public virtual void OnTransformed(IWorldAccessor worldAccessor, ITreeAttribute tree, int degreeRotation, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, EnumAxis? flipAxis)
        {
            // flipAxis is ignored here, so a mirrored schematic is only turned; the game's version
            // also mirrors the voxels.
            var cuboids = (tree["cuboids"] as IntArrayAttribute)?.AsUint;
            if (cuboids == null) return;
            int turns = GameMath.Mod(degreeRotation / 90, 4);
            for (int i = 0; i < cuboids.Length; i++)
            {
                FromUint(cuboids[i], out int x1, out int y1, out int z1, out int x2, out int y2, out int z2, out int mat);
                for (int t = 0; t < turns; t++)
                {
                    // x -> 16 - z, z -> x
                    int nx1 = 16 - z2, nx2 = 16 - z1, nz1 = x1, nz2 = x2;
                    x1 = nx1; x2 = nx2; z1 = nz1; z2 = nz2;
                }
                cuboids[i] = ToUint(x1, y1, z1, x2, y2, z2, mat);
            }
            tree["cuboids"] = new IntArrayAttribute(cuboids);
        }
    }
}
