// Stand-in of the game's type Vintagestory.Client.NoObf.ClientEventManager: the client's events; the host triggers them.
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
    public class ClientEventManager : Vintagestory.Common.EventManagerBase, IClientEventAPI
    {
        public ClientEventManager(Func<long> clock) : base(clock) { }
        public event Action LevelFinalize;
        public event BlockChangedDelegate BlockChanged;
        public event Action LeaveWorld;
        public event Action BlockTexturesLoaded;
        public event Action<string> PlayerJoin;
        public event Action<string> PlayerLeave;
        public event ChatLineDelegate ChatMessage;
        public event OnGamePauseResume PauseResume;
        public event Action<KeyEvent> KeyDown;
        public event Action<KeyEvent> KeyUp;
        public event Action<MouseEvent> MouseDown;
        public event Action<MouseEvent> MouseUp;
        public event Action<MouseWheelEventArgs> MouseWheelMove;
        public event Action<ActiveSlotChangeEventArgs> AfterActiveSlotChanged;
        public event Action<ActiveSlotChangeEventArgs> BeforeActiveSlotChanged;
        public event IsPlayerReadyDelegate IsPlayerReady;
        public event PlayerEventDelegate PlayerEntitySpawn;
        public event PlayerEventDelegate PlayerEntityDespawn;
        public readonly List<(IRenderer renderer, EnumRenderStage stage)> Renderers = new List<(IRenderer, EnumRenderStage)>();
        /// <summary>
        /// The profiling name is ignored here; the game uses it to label the renderer in its frame
        /// profiler.
        /// </summary>
        public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => Renderers.Add((renderer, renderStage));
        public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => Renderers.Remove((renderer, renderStage));
        /// <summary>One frame: each registered renderer's OnRenderFrame, stage by stage (nothing is drawn).</summary>
        public void TriggerRenderFrame(float dt) { foreach (var (r, stage) in Renderers.OrderBy(r => r.stage).ThenBy(r => r.renderer.RenderOrder).ToList()) { try { r.OnRenderFrame(dt, stage); } catch (Exception e) { Logger?.Error("Exception in a renderer: {0}", e); } } }
        public void TriggerLevelFinalize() { BlockTexturesLoaded?.Invoke(); LevelFinalize?.Invoke(); }
        public void TriggerLeaveWorld() => LeaveWorld?.Invoke();
        /// <summary>A block the client was sent changed (the old block given): the game's BlockChanged event.</summary>
        public void TriggerBlockChanged(BlockPos pos, Block oldBlock) => BlockChanged?.Invoke(pos, oldBlock);
        public void TriggerPlayerJoin(string uid) => PlayerJoin?.Invoke(uid);
        public void TriggerChatMessage(int groupId, string message, EnumChatType type, string data) => ChatMessage?.Invoke(groupId, message, type, data);
        public void TriggerKeyDown(KeyEvent e) => KeyDown?.Invoke(e);
        public void TriggerMouseWheel(MouseWheelEventArgs e) => MouseWheelMove?.Invoke(e);
        public void TriggerActiveSlotChanged(int from, int to) { BeforeActiveSlotChanged?.Invoke(new ActiveSlotChangeEventArgs(from, to)); AfterActiveSlotChanged?.Invoke(new ActiveSlotChangeEventArgs(from, to)); }
        public void TriggerPlayerEntitySpawn(IClientPlayer p) => PlayerEntitySpawn?.Invoke(p);
    }
}
