// Stand-in of the game's type Vintagestory.GameContent.WaterTightContainableProps: how a liquid sits in a container: items per litre and the nutrition of one litre.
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
    public class WaterTightContainableProps
    {
        public float ItemsPerLitre = 1f;
        public FoodNutritionProperties NutritionPropsPerLitre;
    }
}
