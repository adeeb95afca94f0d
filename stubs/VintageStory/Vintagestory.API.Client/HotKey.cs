// Stand-in of the game's type Vintagestory.API.Client.HotKey: a registered hotkey.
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
    public class HotKey
    {
        public string Code;
        public string Name;
        public KeyCombination DefaultMapping;
        public KeyCombination CurrentMapping;
        public HotkeyType KeyCombinationType;
        public ActionConsumable<KeyCombination> Handler;
        /// <summary>Whether this key event is the hotkey's current key with its modifiers.</summary>
        public bool DidPress(KeyEvent keyEventArgs, IWorldAccessor world, IPlayer player, bool allowCharacterControls)
        {
            var m = CurrentMapping;
            // Only the first key is compared; the game also checks SecondKeyCode against the
            // event's KeyCode2.
            if (m == null || keyEventArgs == null || keyEventArgs.KeyCode != m.KeyCode) return false;
            if (m.Ctrl != keyEventArgs.CtrlPressed || m.Alt != keyEventArgs.AltPressed || m.Shift != keyEventArgs.ShiftPressed) return false;
            return allowCharacterControls || KeyCombinationType != HotkeyType.CharacterControls;
        }
    }
}
