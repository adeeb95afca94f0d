// Stand-in of the game's type Vintagestory.API.Client.GuiElementNumberInput: a text input holding a number.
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
    public class GuiElementNumberInput : GuiElementTextInput
    {
        public GuiElementNumberInput(ICoreClientAPI capi, ElementBounds bounds, Action<string> onTextChanged, CairoFont font) : base(capi, bounds, onTextChanged, font) { }

        /// <summary>The number typed, 0 when the text is not a number.</summary>
        public float GetValue()
        {
            float.TryParse(GetText(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value);
            return value;
        }

        public void SetValue(float value) => SetValue(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
