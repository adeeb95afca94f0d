// Stand-in of the game's type Vintagestory.GameContent.IAnvilWorkable: something that can be worked on an anvil.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory.GameContent
{
    /// <summary>
    /// Unlike the game's interface, this stub omits the base material and helve working mode
    /// members.
    /// </summary>
    public interface IAnvilWorkable
    {
        int GetRequiredAnvilTier(ItemStack stack);
        List<SmithingRecipe> GetMatchingRecipes(ItemStack stack);
        ItemStack TryPlaceOn(ItemStack stack, BlockEntityAnvil beAnvil);
        int VoxelCountForHandbook(ItemStack stack);
    }
}
