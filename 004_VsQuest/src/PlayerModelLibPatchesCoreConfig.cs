/*
 * Holds one flag for the bot wearables tesselator, which is on by default.
 */
using VsQuest;

namespace VsQuest
{
    public class PlayerModelLibPatchesCoreConfig
    {
        public bool WearablesTesselatorBot { get; set; } = true;
    }
}
