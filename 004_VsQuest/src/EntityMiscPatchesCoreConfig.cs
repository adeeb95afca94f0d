/*
 * Four separate entity flags that start enabled, all publicly settable.
 */
using VsQuest;

namespace VsQuest
{
    public class EntityMiscPatchesCoreConfig
    {
        public bool NpcNameTagLocalize { get; set; } = true;
        public bool NpcControl { get; set; } = true;
        public bool EntityGetName { get; set; } = true;
        public bool EntityPlayerInteractProfile { get; set; } = true;
    }
}
