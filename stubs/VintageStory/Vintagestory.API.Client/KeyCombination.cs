// Stand-in of the game's type Vintagestory.API.Client.KeyCombination: a key with its modifiers.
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

namespace Vintagestory.API.Client
{
    public class KeyCombination
    {
        public int KeyCode;
        public int? SecondKeyCode;
        public bool Ctrl, Alt, Shift;
        public KeyCombination Clone() => (KeyCombination)MemberwiseClone();
        /// <summary>
        /// SecondKeyCode is left out of the text, while the game's version also names the second
        /// key.
        /// </summary>
        public override string ToString() => (Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "") + (GlKeys)KeyCode;
    }
}
