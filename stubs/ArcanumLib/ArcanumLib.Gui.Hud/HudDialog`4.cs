// Stand-in of the maker's library type ArcanumLib.Gui.Hud.HudDialog: a HUD dialog that shows the latest snapshot on its panel.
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
    public abstract class HudDialog<T1, T2, T3, T4> : HudElement
        where T1 : class
        where T2 : class
        where T3 : class
        where T4 : HudPanel<T1, T2, T3>
    {
        protected readonly string _hudName;
        protected T1 _currentSnapshot;
        protected T2 _definition;
        protected T4 _panel;

        protected HudDialog(ICoreClientAPI capi, string hudName) : base(capi)
        {
            _hudName = hudName;
        }

        public void SetDefinition(T2 definition) => _definition = definition;

        protected abstract T3 ResolveTheme();
        protected virtual bool ShouldShow(T1 snapshot) => true;
        protected abstract (int width, int height) Measure(T1 snapshot, T2 definition, T3 theme);
        protected abstract T4 CreatePanel(ICoreClientAPI capi, ElementBounds bounds);

        /// <summary>Shows the snapshot: a hidden or null one closes the HUD.</summary>
        public virtual void OnSnapshotReceived(T1 snapshot)
        {
            if (snapshot == null || !ShouldShow(snapshot))
            {
                _currentSnapshot = null;
                TryClose();
                return;
            }
            _currentSnapshot = snapshot;
            var theme = ResolveTheme();
            var (width, height) = Measure(snapshot, _definition, theme);
            if (_panel == null)
            {
                var bounds = ElementBounds.Fixed(EnumDialogArea.RightTop, 0, 0, width, height);
                _panel = CreatePanel(capi, bounds);
            }
            _panel.Update(snapshot, _definition, theme);
            if (!IsOpened()) TryOpen();
        }

        public override void Dispose()
        {
            _panel?.Dispose();
            _panel = null;
            base.Dispose();
        }
    }
}
