/*
 * Five independent feature flags, all on by default and settable through public properties.
 */
using VsQuest;

namespace VsQuest
{
    public class BlockMiscPatchesCoreConfig
    {
        public bool TranslocatorRepair { get; set; } = true;
        public bool MultiblockLight { get; set; } = true;
        public bool MultiblockPlacedPriority { get; set; } = true;
        public bool MultiblockExplosion { get; set; } = true;
        public bool BlockLiquidContainerDrink { get; set; } = true;
    }
}
