// Stand-in of the game's type Vintagestory.GameContent.ChiselMode: a chisel mode: how a click adds or removes voxels.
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
    public class ChiselMode
    {
        public virtual int ChiselSize => 1;

        /// <summary>
        /// A break removes the cube of ChiselSize at the voxel; an add fills the cube next to the
        /// clicked face with the material. False when nothing changed.
        /// </summary>
        public virtual bool Apply(BlockEntityChisel chiselEntity, IPlayer byPlayer, Vec3i voxelPos, BlockFacing facing, bool isBreak, byte currentMaterialIndex)
        {
            int size = ChiselSize;
            Vec3i at = isBreak ? voxelPos : new Vec3i(voxelPos.X + facing.Normali.X * size, voxelPos.Y + facing.Normali.Y * size, voxelPos.Z + facing.Normali.Z * size);
            return chiselEntity.SetVoxel(at, !isBreak, byPlayer, currentMaterialIndex, size);
        }
    }
}
