// Stand-in of the game's type Vintagestory.API.Client.GuiElementStatbar: a bar showing a value between a minimum and a maximum.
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
    /// <summary>
    /// Stores value, range and line interval but draws nothing, unlike the game's bar, which
    /// renders them.
    /// </summary>
    public class GuiElementStatbar : GuiElement
    {
        public double[] Color;
        public float Value, Min, Max = 100f, LineInterval = 10f;
        public GuiElementStatbar(ICoreClientAPI capi, ElementBounds bounds, double[] color) : base(capi, bounds) { Color = color; }
        public void SetValues(float value, float min, float max) { Value = value; Min = min; Max = max; }
        public void SetValue(float value) => Value = value;
        public float GetValue() => Value;
        public void SetLineInterval(float value) => LineInterval = value;
    }
}
