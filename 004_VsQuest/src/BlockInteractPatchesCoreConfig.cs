/*
 * Holds one flag, on by default, named Block_OnBlockInteractStart.
 */
using VsQuest;

namespace VsQuest
{
    public class BlockInteractPatchesCoreConfig
    {
        public bool Block_OnBlockInteractStart { get; set; } = true;
    }
}
