// Stand-in of the maker's library type ArcanumLib.Gui.Hud.HudClientSystem: a client ModSystem that receives HUD snapshots on its channel and shows them in its HUD dialog.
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

namespace ArcanumLib.Gui.Hud
{
    public abstract class HudClientSystem<T1, T2, T3, T4, T5> : ModSystem
        where T1 : class
        where T2 : class
        where T3 : class
        where T5 : GuiDialog
    {
        protected ICoreClientAPI _capi;
        protected IClientNetworkChannel _channel;
        protected T5 _hud;
        protected readonly Dictionary<string, T2> _definitions = new Dictionary<string, T2>(StringComparer.OrdinalIgnoreCase);
        protected readonly Dictionary<string, T3> _hudThemes = new Dictionary<string, T3>(StringComparer.OrdinalIgnoreCase);
        protected long _lastSnapshotMs;
        private long _timeoutListenerId;

        protected abstract string DefinitionAssetPath { get; }
        protected abstract string ThemeAssetPath { get; }
        protected abstract string NetworkChannelName { get; }
        protected virtual long HudTimeoutMs => 0;

        protected abstract string GetDefinitionId(T2 definition);
        protected abstract string GetSnapshotId(T1 snapshot);
        protected abstract T3 ResolveBuiltInTheme(string name);
        protected abstract T3 CreateDefaultTheme();
        protected abstract T5 CreateHud();
        protected virtual void RegisterExtraMessageTypes(IClientNetworkChannel channel) { }
        protected virtual void OnStarted() { }
        protected virtual void OnSnapshotReceived(T1 snapshot) { }
        protected virtual void OnDisposed() { }

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api)
        {
            _capi = api;
            LoadDefinitions();
            _hudThemes["default"] = CreateDefaultTheme();
            _channel = api.Network.GetChannel(NetworkChannelName) ?? api.Network.RegisterChannel(NetworkChannelName);
            _channel.RegisterMessageType<T1>().SetMessageHandler<T1>(snapshot =>
            {
                _lastSnapshotMs = api.World.ElapsedMilliseconds;
                OnSnapshotReceived(snapshot);
            });
            RegisterExtraMessageTypes(_channel);
            if (HudTimeoutMs > 0) _timeoutListenerId = api.Event.RegisterGameTickListener(OnHudTimeoutTick, 1000);
            OnStarted();
        }

        /// <summary>Loads the definitions from the part's assets under DefinitionAssetPath, keyed by their id.</summary>
        protected virtual void LoadDefinitions()
        {
            _definitions.Clear();
            foreach (var asset in _capi.Assets.GetMany(DefinitionAssetPath))
            {
                try
                {
                    var def = asset.ToObject<T2>();
                    string id = GetDefinitionId(def);
                    if (!string.IsNullOrEmpty(id)) _definitions[id] = def;
                }
                catch (Exception ex)
                {
                    _capi.Logger.Warning("[{0}] Could not read {1}: {2}", GetType().Name, asset.Location, ex.Message);
                }
            }
        }

        /// <summary>The loaded definition with the id, or null.</summary>
        public T2 GetDefinition(string id) => GetDefinition(id, out var definition) ? definition : null;

        /// <summary>The loaded definition with the id; false when there is none.</summary>
        public bool GetDefinition(string id, out T2 definition)
        {
            definition = null;
            return id != null && _definitions.TryGetValue(id, out definition);
        }

        /// <summary>Closes the HUD when no snapshot came within HudTimeoutMs.</summary>
        protected virtual void OnHudTimeoutTick(float dt)
        {
            if (_hud == null || _capi?.World == null) return;
            if (_capi.World.ElapsedMilliseconds - _lastSnapshotMs < HudTimeoutMs) return;
            _hud.TryClose();
        }

        public override void Dispose()
        {
            if (_timeoutListenerId != 0) _capi?.Event.UnregisterGameTickListener(_timeoutListenerId);
            _hud?.TryClose();
            _hud?.Dispose();
            _hud = null;
            OnDisposed();
            base.Dispose();
        }
    }
}
