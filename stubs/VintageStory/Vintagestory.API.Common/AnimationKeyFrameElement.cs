// Stand-in of the game's type Vintagestory.API.Common.AnimationKeyFrameElement: one element's pose in a key frame.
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
    public class AnimationKeyFrameElement
    {
        public double? OffsetX, OffsetY, OffsetZ;
        public double? RotationX, RotationY, RotationZ;
        public double? StretchX, StretchY, StretchZ;
        public ShapeElement ForElement;
    }
}
