/*
 * Two slot flags, each on by default and set separately.
 */
using VsQuest;

namespace VsQuest
{
    public class QuestItemHotbarOnlyPatchesCoreConfig
    {
        public bool ItemSlot_CanTakeFrom { get; set; } = true;
        public bool ItemSlot_CanHold { get; set; } = true;
    }
}
