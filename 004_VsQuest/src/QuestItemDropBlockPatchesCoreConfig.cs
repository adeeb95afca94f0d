/*
 * Holds one drop-related flag, which is on by default.
 */
using VsQuest;

namespace VsQuest
{
    public class QuestItemDropBlockPatchesCoreConfig
    {
        public bool InventoryManager_DropItem { get; set; } = true;
    }
}
