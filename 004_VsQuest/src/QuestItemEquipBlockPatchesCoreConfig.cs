/*
 * Two equip-slot flags, CanHold and CanTakeFrom, both on by default.
 */
using VsQuest;

namespace VsQuest
{
    public class QuestItemEquipBlockPatchesCoreConfig
    {
        public bool ItemSlotCharacter_CanHold { get; set; } = true;
        public bool ItemSlotCharacter_CanTakeFrom { get; set; } = true;
    }
}
