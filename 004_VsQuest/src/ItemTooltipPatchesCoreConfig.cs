/*
 * Holds one tooltip flag, which is on by default.
 */
using VsQuest;

namespace VsQuest
{
    public class ItemTooltipPatchesCoreConfig
    {
        public bool CollectibleObject_GetHeldItemInfo { get; set; } = true;
    }
}
