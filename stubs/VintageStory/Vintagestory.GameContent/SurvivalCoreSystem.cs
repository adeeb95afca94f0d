// Stand-in of the game's type Vintagestory.GameContent.SurvivalCoreSystem: the survival core system.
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
    public class SurvivalCoreSystem : ModSystem
    {
        public IShaderProgram smithingWorkItemShader;
        /// <summary>The survival mod registers its block and block entity classes under the names its block types use.</summary>
        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockClass("Quern", typeof(BlockQuern));
            api.RegisterBlockEntityClass("LabeledChest", typeof(BlockEntityLabeledChest));
        }
    }
}
