// Stand-in of the maker's library type ArcanumLib.Gui.Controls.ArcanumScrollbar: a slim scrollbar: the visible and total heights give its range, moving it reports the new offset.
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

namespace ArcanumLib.Gui.Controls
{
    public class ArcanumScrollbar : GuiElement
    {
        private readonly Action<float> onNewValue;
        public float VisibleHeight = 1, TotalHeight = 1;
        public float CurrentValue;
        /// <summary>Whether the wheel over the dialog moves this bar (off when the list scrolls itself).</summary>
        public bool HandleMouseWheel = true;

        public ArcanumScrollbar(ICoreClientAPI capi, Action<float> onNewValue, ElementBounds bounds) : base(capi, bounds)
        {
            this.onNewValue = onNewValue;
        }

        /// <summary>The largest offset: total minus visible height, never below 0.</summary>
        public float MaxValue => Math.Max(0, TotalHeight - VisibleHeight);

        public void SetHeights(float visibleHeight, float totalHeight)
        {
            VisibleHeight = visibleHeight;
            TotalHeight = totalHeight;
            CurrentValue = Math.Clamp(CurrentValue, 0, MaxValue);
        }

        /// <summary>Moves the handle to the offset (clamped) without reporting it.</summary>
        public void SetScrollbarPosition(float value) => CurrentValue = Math.Clamp(value, 0, MaxValue);

        /// <summary>Moves to the offset (clamped) and reports it.</summary>
        public void SetScrollValue(float value)
        {
            CurrentValue = Math.Clamp(value, 0, MaxValue);
            onNewValue?.Invoke(CurrentValue);
        }
    }
}
