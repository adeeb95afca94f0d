// Stand-in of the maker's library type ArcanumLib.Gui.Hud.PacketIconHud: a HUD row of icons redrawn from the last packet the server sent.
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
    public abstract class PacketIconHud<T1, T2> : HudElement
    {
        protected T1 _lastPacket;
        protected bool _composed;
        protected bool _userHidden;

        protected PacketIconHud(ICoreClientAPI capi) : base(capi) { }

        protected abstract string HudName { get; }

        /// <summary>Keeps the packet, rebuilds the HUD for it and opens it unless the user hid it.</summary>
        public virtual void UpdateFromPacket(T1 packet)
        {
            _lastPacket = packet;
            if (packet is IHudPacket<T2> hp && hp.Entries != null)
            {
                foreach (var entry in hp.Entries) PreloadIcon(entry);
            }
            Recompose();
        }

        /// <summary>Shows or hides the HUD by the user's choice; a hidden HUD stays closed on updates.</summary>
        public virtual void SetVisible(bool visible)
        {
            _userHidden = !visible;
            if (_userHidden) TryClose(); else Recompose();
        }

        protected void EnsureComposed()
        {
            if (!_composed) ComposeHud();
        }

        public virtual void Recompose()
        {
            _composed = false;
            EnsureComposed();
            if (!_userHidden && _lastPacket != null) TryOpen();
        }

        protected abstract (float width, float height) MeasureHudBounds();
        protected abstract void ComposeHud();
        protected virtual void PreloadIcon(T2 entry) { }
        protected abstract void OnDrawHud(Cairo.Context ctx, Cairo.ImageSurface surface, ElementBounds currentBounds);
    }
}
