// Stand-in of the game's type Vintagestory.API.Common.ShapeElementFace: one face of a shape element.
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
    public class ShapeElementFace
    {
        public float Rotation;
        public int Glow;
        public EnumReflectiveMode ReflectiveMode;
        public sbyte[] WindMode;
        public sbyte[] WindData;
        public string Texture;
        public float[] Uv;
        public bool Enabled = true;
    }
}
