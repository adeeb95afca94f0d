// Stand-in of Wear and Tear's WearAndTear.Code.AutoRegistry.AutoPartRegistry: the blocks whose entities get wear parts.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace WearAndTear.Code.AutoRegistry
{
    public static class AutoPartRegistry
    {
        public static readonly HashSet<AssetLocation> Registered = new HashSet<AssetLocation>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Register(Block block)
        {
            if (block?.Code != null && block.EntityClass != null) Registered.Add(block.Code);
        }
    }
}
