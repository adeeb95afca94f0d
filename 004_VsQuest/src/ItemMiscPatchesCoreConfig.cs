/*
 * Four independent item flags, all true by default.
 */
using VsQuest;

namespace VsQuest
{
    public class ItemMiscPatchesCoreConfig
    {
        public bool ShieldBlock { get; set; } = true;
        public bool DrinkItem { get; set; } = true;
        public bool ShieldDurability { get; set; } = true;
        public bool ItemBowTooltip { get; set; } = true;
    }
}
