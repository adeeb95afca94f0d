// Stand-in of the game's type Vintagestory.GameContent.ApiAdditions: the game's API extension methods for smithing recipes.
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
    public static class ApiAdditions
    {
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, List<SmithingRecipe>> recipes = new System.Runtime.CompilerServices.ConditionalWeakTable<object, List<SmithingRecipe>>();
        /// <summary>The smithing recipes loaded in this API (the host loads recipes/smithing/*.json); held by the side's mod loader, as the game's recipe registry system is, so an API wrapping the same mod loader sees them too.</summary>
        public static List<SmithingRecipe> GetSmithingRecipes(this ICoreAPI api) => recipes.GetValue((object)api.ModLoader ?? api, _ => new List<SmithingRecipe>());
    }
}
