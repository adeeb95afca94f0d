// Stand-in of the game's type Vintagestory.API.Client.ICoreClientAPI: the client side's API.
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
    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientWorldAccessor World { get; }
        new IClientEventAPI Event { get; }
        new IClientNetworkAPI Network { get; }
        IGuiAPI Gui { get; }
        Dictionary<string, Action<LinkTextComponent>> LinkProtocols { get; }
        void RegisterLinkProtocol(string protocolname, Action<LinkTextComponent> onLinkClicked);
        /// <summary>Clipboard and window services (default: an in-memory clipboard shared by the process).</summary>
        IXPlatformInterface Forms => MemoryClipboard.Instance;
        /// <summary>Registers a converter of a VTML tag (kept in VtmlUtil.TagConverters).</summary>
        void RegisterVtmlTagConverter(string tagName, Tag2RichTextDelegate converterHandler) => VtmlUtil.TagConverters[tagName?.ToLowerInvariant() ?? ""] = converterHandler;
        IInputAPI Input { get; }
        IRenderAPI Render { get; }
        IAmbientManager Ambient { get; }
        ISettings Settings { get; }
        ITesselatorManager TesselatorManager { get; }
        ITesselatorAPI Tesselator { get; }
        IBlockTextureAtlasAPI BlockTextureAtlas { get; }
        ITextureAtlasAPI EntityTextureAtlas => BlockTextureAtlas;
        long InWorldEllapsedMilliseconds => World.ElapsedMilliseconds;
        IColorPresets ColorPreset => new ColorPresets();
        /// <summary>
        /// Always false here; the game reports whether the player has hidden the GUI.
        /// </summary>
        bool HideGuis => false;
        IItemTextureAtlasAPI ItemTextureAtlas { get; }
        IClientWorldAccessor ClientWorld => World;
        long ElapsedMilliseconds { get; }
        bool IsGamePaused { get; }
        bool IsSinglePlayer { get; }
        bool PlayerReadyFired { get; }
        void ShowChatMessage(string message);
        void TriggerIngameError(object sender, string errorCode, string text);
        /// <summary>
        /// Shows the text as a chat message, where the game shows a discovery notice on screen.
        /// </summary>
        void TriggerIngameDiscovery(object sender, string errorCode, string text) => ShowChatMessage(text);
        void TriggerChatMessage(string message) => ShowChatMessage(message);
        void SendChatMessage(string message, int groupId, string data = null);
        void SendChatMessage(string message, string data = null) => SendChatMessage(message, 0, data);
        /// <summary>
        /// Registers nothing here, so no renderer gets built for this class name.
        /// </summary>
        void RegisterEntityRendererClass(string className, Type rendererType) { }
        /// <summary>Starts a music track; audio is a no-op, so the loaded callback gets no sound.</summary>
        MusicTrack StartTrack(AssetLocation soundLocation, float priority, EnumSoundType soundType, Action<ILoadedSound> onLoaded = null)
        {
            onLoaded?.Invoke(null);
            return new MusicTrack { Location = soundLocation };
        }
    }

}
