/*
 * Two slot-activation flags, both on by default and set separately.
 */
using VsQuest;

namespace VsQuest
{
    public class ItemMoveActingPlayerContextPatchesCoreConfig
    {
        public bool InventoryBase_ActivateSlot { get; set; } = true;
        public bool ItemSlot_ActivateSlot { get; set; } = true;
    }
}
