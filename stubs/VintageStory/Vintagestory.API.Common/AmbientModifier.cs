// Stand-in of the game's type Vintagestory.API.Common.AmbientModifier: one named set of fog/ambient values that the client blends by weight.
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
    public class AmbientModifier
    {
        public WeightedFloat FogDensity;
        public WeightedFloat FogMin;
        public WeightedFloatArray FogColor;
        public WeightedFloatArray AmbientColor;
        public WeightedFloat CloudBrightness;

        /// <summary>Fills every unset value with a zero-weight one, so callers can set fields directly.</summary>
        public AmbientModifier EnsurePopulated()
        {
            FogDensity ??= new WeightedFloat(0, 0);
            FogMin ??= new WeightedFloat(0, 0);
            FogColor ??= new WeightedFloatArray(new float[3], 0);
            AmbientColor ??= new WeightedFloatArray(new float[3], 0);
            CloudBrightness ??= new WeightedFloat(0, 0);
            return this;
        }
    }
}
