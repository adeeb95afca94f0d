// Stand-in of the game's type Vintagestory.API.Client.IStandardShaderProgram: the standard shader (draws nothing).
// Stand-in of the game's type Vintagestory.API.Client.IStandardShaderProgram: the standard shader (no-op in the stand-in).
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
    public interface IStandardShaderProgram
    {
        float[] ModelMatrix { get; set; }
        float[] ViewMatrix { get; set; }
        float[] ProjectionMatrix { get; set; }
        int Tex2D { get => 0; set { } }
        int ExtraGlow { get => 0; set { } }
        void Stop() { }
    }
}
