// Stand-in of the game's type Vintagestory.API.Common.AttachmentPoint: a named point of a shape element that things attach to.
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
    public class AttachmentPoint
    {
        public string Code;
        public double PosX, PosY, PosZ;
        public double RotationX, RotationY, RotationZ;
        public ShapeElement ParentElement;
    }
}
