// Stand-in of the mod Wear and Tear's start: once the blocks are loaded, each one goes through the part registry.
using Vintagestory.API.Common;
using WearAndTear.Code.AutoRegistry;

namespace WearAndTear
{
    public class WearAndTearModSystem : ModSystem
    {
        public override void AssetsFinalize(ICoreAPI api)
        {
            foreach (var block in api.World.Blocks) AutoPartRegistry.Register(block);
        }
    }
}
