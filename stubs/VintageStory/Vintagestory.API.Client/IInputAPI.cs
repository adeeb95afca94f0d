// Stand-in of the game's type Vintagestory.API.Client.IInputAPI: the client's input: hotkeys.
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
    public interface IInputAPI
    {
        System.Collections.Generic.OrderedDictionary<string, HotKey> HotKeys { get; }
        void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
        /// <summary>
        /// Registers as RegisterHotKey does, without putting the key at the front as the game does.
        /// </summary>
        void RegisterHotKeyFirst(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false)
            => RegisterHotKey(hotkeyCode, name, key, type, altPressed, ctrlPressed, shiftPressed);
        void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
        HotKey GetHotKeyByCode(string toggleKeyCombinationCode);
        bool[] KeyboardKeyState { get; }
        MouseButtonState MouseButton => new MouseButtonState();
        bool MouseGrabbed => false;
        float MouseYaw { get => 0; set { } }
        bool[] KeyboardKeyStateRaw => KeyboardKeyState;
        /// <summary>
        /// Always false here, whatever the key state.
        /// </summary>
        bool IsHotKeyPressed(string hotkeyCode) => false;
        int MouseX => 0;
        int MouseY => 0;
        void TriggerOnMouseLeaveSlot(ItemSlot slot) { }
        void TriggerOnMouseEnterSlot(ItemSlot slot) { }
    }
}
