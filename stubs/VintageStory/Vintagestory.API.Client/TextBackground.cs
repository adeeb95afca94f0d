// Stand-in of the game's type Vintagestory.API.Client.TextBackground: the backdrop of a generated text texture.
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

namespace Vintagestory.API.Client
{
    public class TextBackground
    {
        public double[] FillColor = { 0, 0, 0, 0 };
        public double[] BorderColor = { 0, 0, 0, 0 };
        public int Padding;
        public int HorPadding, VerPadding;
        public double Radius;
        public double BorderWidth;
        public bool Shade;
    }
}
