/*
 * Holds one name-related flag, which is on by default.
 */
using VsQuest;

namespace VsQuest
{
    public class EntityPrefixAndCreatureNamePatchesCoreConfig
    {
        public bool Entity_GetPrefixAndCreatureName { get; set; } = true;
    }
}
