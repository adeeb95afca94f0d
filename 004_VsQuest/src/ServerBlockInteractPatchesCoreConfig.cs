/*
 * Holds its own Block_OnBlockInteractStart flag, separate from the same-named one in the other
 * class.
 */
using VsQuest;

namespace VsQuest
{
    public class ServerBlockInteractPatchesCoreConfig
    {
        public bool Block_OnBlockInteractStart { get; set; } = true;
    }
}
