/*
 * Holds one ground-storage flag, which is on by default.
 */
using VsQuest;

namespace VsQuest
{
    public class QuestItemGroundStorageBlockPatchesCoreConfig
    {
        public bool CollectibleBehaviorGroundStorable_Interact { get; set; } = true;
    }
}
