/*
 * Holds one death-related flag, which is on by default.
 */
using VsQuest;

namespace VsQuest
{
    public class QuestItemNoDropOnDeathPatchesCoreConfig
    {
        public bool PlayerInventoryManager_OnDeath { get; set; } = true;
    }
}
