using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VSRoofing
{
    public static class PosUtil
    {
        /// <summary>
        /// The block directly below the position.
        /// </summary>
        public static Block GetBlockBelow(IBlockAccessor blockAccessor, BlockPos pos)
        {
            return blockAccessor.GetBlock(pos.DownCopy());
        }
    }
}
