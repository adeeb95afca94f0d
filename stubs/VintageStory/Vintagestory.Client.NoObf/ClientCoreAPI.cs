// Stand-in of the game's type Vintagestory.Client.NoObf.ClientCoreAPI: the client side's mod API; GUI, input and settings are kept in memory, rendering does nothing.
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

namespace Vintagestory.Client.NoObf
{
    public class ClientCoreAPI : Vintagestory.Common.CoreAPIBase, ICoreClientAPI, IGuiAPI, IInputAPI, ISettings,
        IRenderAPI, ITesselatorManager, ITesselatorAPI, IBlockTextureAtlasAPI, IItemTextureAtlasAPI
    {
        public ClientMain Main;
        public ClientNetworkAPI NetworkNative;
        /// <summary>The game's own hotkeys that mods look up by code; the character dialog's key opens and closes it.</summary>
        public ClientCoreAPI()
        {
            RegisterHotKey("toolmodeselect", "Select tool mode", GlKeys.F);
            RegisterHotKey("characterdialog", "Character dialog", GlKeys.C, HotkeyType.GUIOrOtherControls);
            GuiDialogCharacter characterDialog = null;
            SetHotKeyHandler("characterdialog", _ => { (characterDialog ??= new GuiDialogCharacter(this)).Toggle(); return true; });
        }
        public static event Action<string> OnChatShown;
        public override EnumAppSide Side => EnumAppSide.Client;
        public override INetworkAPI Network => NetworkNative;
        IClientNetworkAPI ICoreClientAPI.Network => NetworkNative;
        IClientWorldAccessor ICoreClientAPI.World => Main;
        IClientEventAPI ICoreClientAPI.Event => (ClientEventManager)EventNative;
        public IGuiAPI Gui => this;
        public IInputAPI Input => this;
        public IRenderAPI Render => this;
        public IAmbientManager Ambient { get; } = new AmbientManager();
        public ISettings Settings => this;
        public ITesselatorManager TesselatorManager => this;
        public ITesselatorAPI Tesselator => this;
        public IBlockTextureAtlasAPI BlockTextureAtlas => this;
        public IItemTextureAtlasAPI ItemTextureAtlas => this;
        public long ElapsedMilliseconds => Main.ElapsedMilliseconds;
        public bool IsGamePaused => false;
        public bool IsSinglePlayer => true;
        public bool PlayerReadyFired => true;
        public void ShowChatMessage(string message) { OnChatShown?.Invoke(message); ((ClientEventManager)EventNative).TriggerChatMessage(0, message, EnumChatType.Notification, null); }
        public void TriggerIngameError(object sender, string errorCode, string text) => OnChatShown?.Invoke("[error " + errorCode + "] " + text);
        /// <summary>A chat line of the player: on the server a "/" line runs as the player's server command, anything else is logged as chat.</summary>
        public void SendChatMessage(string message, int groupId, string data = null) => Main.Connection.SendToServer(() =>
        {
            var server = Main.Connection.Server;
            if (message.StartsWith("/") && server.PlayerByUid(Main.Player.PlayerUID) is IServerPlayer player)
                RunCommandAs(server.ServerApi, player, message.Substring(1), reply => player.SendMessage(groupId, reply, EnumChatType.CommandSuccess));
            else server.ServerApi.Logger.Chat("{0}: {1}", Main.Player.PlayerName, message);
        });
        /// <summary>A line as if the player typed it: a "." line runs as a client command (its answer shown in chat), anything else is shown.</summary>
        public void TriggerChatMessage(string message)
        {
            if (message.StartsWith(".")) RunCommandAs(this, Main.Player, message.Substring(1), ShowChatMessage);
            else ShowChatMessage(message);
        }
        static void RunCommandAs(Vintagestory.Common.CoreAPIBase api, IPlayer player, string text, Action<string> reply)
        {
            var args = new TextCommandCallingArgs { Caller = new Caller { Type = EnumCallerType.Player, Player = player, Entity = player.Entity, Pos = player.Entity?.Pos.XYZ, CallerPrivileges = player.Privileges } };
            api.ChatCommandsNative.ExecuteUnparsed(text, args, r => { if (!string.IsNullOrEmpty(r.StatusMessage)) reply(r.StatusMessage); });
        }
        // IGuiAPI
        public List<GuiDialog> OpenedGuis { get; } = new List<GuiDialog>();
        public List<GuiDialog> LoadedGuis { get; } = new List<GuiDialog>();
        public void RegisterDialog(params GuiDialog[] dialogs) => LoadedGuis.AddRange(dialogs);
        /// <summary>No browser here: the links opened are kept and logged.</summary>
        public List<string> OpenedLinks { get; } = new List<string>();
        public void OpenLink(string href) { OpenedLinks.Add(href); Logger?.Notification("Opening link {0}", href); }
        public Dictionary<string, Action<LinkTextComponent>> LinkProtocols { get; } = new Dictionary<string, Action<LinkTextComponent>>();
        public void RegisterLinkProtocol(string protocolname, Action<LinkTextComponent> onLinkClicked) => LinkProtocols[protocolname] = onLinkClicked;
        // IInputAPI
        public System.Collections.Generic.OrderedDictionary<string, HotKey> HotKeys { get; } = new System.Collections.Generic.OrderedDictionary<string, HotKey>();
        public bool[] KeyboardKeyState { get; } = new bool[512];
        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false)
        {
            var map = new KeyCombination { KeyCode = (int)key, Alt = altPressed, Ctrl = ctrlPressed, Shift = shiftPressed };
            HotKeys[hotkeyCode] = new HotKey { Code = hotkeyCode, Name = name, DefaultMapping = map, CurrentMapping = map.Clone(), KeyCombinationType = type };
        }
        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler) { if (HotKeys.TryGetValue(hotkeyCode, out var hk)) hk.Handler = handler; }
        public HotKey GetHotKeyByCode(string toggleKeyCombinationCode) => toggleKeyCombinationCode != null && HotKeys.TryGetValue(toggleKeyCombinationCode, out var hk) ? hk : null;
        /// <summary>Where the mouse points on the screen (a test moves it before a click).</summary>
        public int MouseX { get; set; }
        public int MouseY { get; set; }
        /// <summary>The mouse buttons held down (the host holds the right one while a click is held).</summary>
        public MouseButtonState MouseButton { get; } = new MouseButtonState();
        // ISettings
        public ISettingsClass<bool> Bool { get; } = new ClientSettingsClass<bool>();
        public ISettingsClass<int> Int { get; } = new ClientSettingsClass<int>();
        public ISettingsClass<float> Float { get; } = new ClientSettingsClass<float>();
        public ISettingsClass<string> String { get; } = new ClientSettingsClass<string>();
    }
}
