// Stand-in of the game's type Vintagestory.API.Datastructures.TreeArrayAttribute: an array of attribute trees.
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

namespace Vintagestory.API.Datastructures
{
    public class TreeArrayAttribute : ScalarAttribute<TreeAttribute[]>
    {
        public TreeArrayAttribute() { }
        public TreeArrayAttribute(TreeAttribute[] value) : base(value) { }
    }
}
