// Stand-in of the game's type Vintagestory.API.Client.IClientEventAPI: the client's events.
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
    public interface IClientEventAPI : IEventAPI
    {
        event Action LevelFinalize;
        event BlockChangedDelegate BlockChanged;
        event Action LeaveWorld;
        event Action BlockTexturesLoaded;
        event Action<string> PlayerJoin;
        event Action<string> PlayerLeave;
        event ChatLineDelegate ChatMessage;
        event OnGamePauseResume PauseResume;
        event Action<KeyEvent> KeyDown;
        event Action<KeyEvent> KeyUp;
        event Action<MouseEvent> MouseDown;
        event Action<MouseEvent> MouseUp;
        event Action<MouseWheelEventArgs> MouseWheelMove;
        event Action<ActiveSlotChangeEventArgs> AfterActiveSlotChanged;
        event Action<ActiveSlotChangeEventArgs> BeforeActiveSlotChanged;
        event IsPlayerReadyDelegate IsPlayerReady;
        event PlayerEventDelegate PlayerEntitySpawn;
        event PlayerEventDelegate PlayerEntityDespawn;
        /// <summary>
        /// Keeps no renderer, so it is never called per frame here, unlike the game.
        /// </summary>
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) { }
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) { }
    }
}
