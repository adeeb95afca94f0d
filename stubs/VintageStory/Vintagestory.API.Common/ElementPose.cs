// Stand-in of the game's type Vintagestory.API.Common.ElementPose: the animated pose of a shape element.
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

namespace Vintagestory.API.Common
{
    public class ElementPose
    {
        public ShapeElement ForElement;
        public float translateX, translateY, translateZ;
        public float degX, degY, degZ;
        /// <summary>Extra rotation added on top of the animation (head controllers).</summary>
        public float degOffX, degOffY, degOffZ;
        public float scaleX = 1, scaleY = 1, scaleZ = 1;
    }
}
