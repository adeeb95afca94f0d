// Stand-in of the maker's library type ArcanumLib.Gui.Hud.HudPanel: a panel that draws one HUD snapshot with its definition and theme.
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
    public abstract class HudPanel<T1, T2, T3> : IDisposable
    {
        protected readonly ICoreClientAPI api;
        protected readonly ElementBounds bounds;
        protected T1 _snapshot;
        protected T2 _definition;
        protected T3 _theme;
        protected long _snapshotReceivedMs;
        private string _lastCacheKey;

        protected HudPanel(ICoreClientAPI capi, ElementBounds bounds)
        {
            api = capi;
            this.bounds = bounds;
        }

        /// <summary>True when the last Update changed what the panel shows (its cache key).</summary>
        public bool Dirty { get; protected set; }

        public virtual void Update(T1 snapshot, T2 definition, T3 theme)
        {
            _snapshot = snapshot;
            _definition = definition;
            _theme = theme;
            _snapshotReceivedMs = api?.World?.ElapsedMilliseconds ?? 0;
            string key = BuildCacheKey();
            Dirty = key == null || key != _lastCacheKey;
            _lastCacheKey = key;
        }

        /// <summary>Draws the panel on the given surface context.</summary>
        public void Draw(Cairo.Context ctx, int width, int height)
        {
            if (_snapshot == null) return;
            DrawPanelContent(ctx, width, height);
        }

        protected abstract string BuildCacheKey();
        protected abstract void DrawPanelContent(Cairo.Context ctx, int width, int height);

        public virtual void Dispose() { }
    }
}
