// Stand-in of the game's type Vintagestory.GameContent.BlockEntitySoilNutrition: a farmland block entity holding moisture.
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
    public class BlockEntitySoilNutrition : BlockEntity
    {
        public float MoistureLevel;
        /// <summary>
        /// waterNeightbours is ignored; the game's version also waters adjacent farmland.
        /// </summary>
        public void WaterFarmland(float dt, bool waterNeightbours = true) => MoistureLevel = Math.Min(1f, MoistureLevel + dt / 2f);
    }
}
