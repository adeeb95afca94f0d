// Stand-in of the game's type Vintagestory.API.Client.IStandardShaderProgram: the standard shader (draws nothing).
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
    public interface IStandardShaderProgram : IShaderProgram
    {
        float[] ModelMatrix { get; set; }
        float[] ViewMatrix { get; set; }
        float[] ProjectionMatrix { get; set; }
        /// <summary>
        /// This and the properties below drop every value set and read back 0 or null, where the
        /// game passes them to the shader.
        /// </summary>
        int Tex2D { get => 0; set { } }
        int ExtraGlow { get => 0; set { } }
        float AlphaTest { get => 0; set { } }
        int NormalShaded { get => 0; set { } }
        Vec4f RgbaTint { get => null; set { } }
        float OverlayOpacity { get => 0; set { } }
        int TempGlowMode { get => 0; set { } }
        float FogMinIn { get => 0; set { } }
        float FogDensityIn { get => 0; set { } }
        Vec4f RgbaFogIn { get => null; set { } }
        Vec4f RgbaLightIn { get => null; set { } }
        Vec4f RgbaGlowIn { get => null; set { } }
        float ExtraGodray { get => 0; set { } }
        float SsaoAttn { get => 0; set { } }
        int AddRenderFlags { get => 0; set { } }
    }
}
