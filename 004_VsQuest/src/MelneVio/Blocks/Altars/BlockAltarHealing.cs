/*
 * Altar block that emits its configured light only while its altar block entity is active.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using VsQuest;
using VsQuest.Blocks.Altars;
using VsQuest.BlockEntities.Altars;

namespace MelneVio.Blocks.Altars
{
    public class BlockAltarHealing : BlockBaseAltar
    {
        public override byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null)
        {
            // Without a position or an altar entity there, LightHsv is returned; an inactive altar
            // gives zero light.
            if (pos != null &&
                blockAccessor.GetBlockEntity(pos) is BlockEntityBaseAltar be &&
                !be.IsActive)
                return new byte[] { 0, 0, 0 };

            return LightHsv;
        }
    }
}
