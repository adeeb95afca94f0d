// Stand-in of the maker's library type ArcanumLib.Gui.RadialMenu.RadialMenuGui: a round menu of items opened while a key is held; clicking an item runs its action.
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

namespace ArcanumLib.Gui.RadialMenu
{
    public class RadialMenuGui : GuiDialog
    {
        public string Title;
        public List<RadialMenuItem> Items;
        public float Radius, InnerRadius;
        public object Style;
        public GlKeys? HoldKey;
        public string StyleName;

        public RadialMenuGui(ICoreClientAPI capi, string title, List<RadialMenuItem> items, float radius, float innerRadius) : base(capi)
        {
            Title = title;
            Items = items ?? new List<RadialMenuItem>();
            Radius = radius;
            InnerRadius = innerRadius;
        }

        public override string ToggleKeyCombinationCode => null;

        /// <summary>The menu closes when this key is released.</summary>
        public void SetHoldKey(GlKeys key) => HoldKey = key;

        /// <summary>Named look of the menu ("runic", "bone", "sand", "default").</summary>
        public void SetStyle(string styleName) => StyleName = styleName;

        /// <summary>A click outside the inner ring picks the item whose slice holds the mouse: the items share the circle
        /// around the screen centre, clockwise from the top.</summary>
        public override void OnMouseDown(MouseEvent args)
        {
            double dx = args.X - capi.Render.FrameWidth / 2.0, dy = args.Y - capi.Render.FrameHeight / 2.0;
            if (Items.Count == 0 || Math.Sqrt(dx * dx + dy * dy) < InnerRadius) return;
            double angle = (Math.Atan2(dx, -dy) + 2 * Math.PI) % (2 * Math.PI);
            Select((int)(angle / (2 * Math.PI / Items.Count)) % Items.Count);
            args.Handled = true;
        }

        /// <summary>Runs the item's action as a click would; a disabled item does nothing.</summary>
        public bool Select(int index)
        {
            if (index < 0 || index >= Items.Count) return false;
            var item = Items[index];
            if (item == null || item.Disabled || item.Action == null) return false;
            item.Action();
            if (item.CloseAfterClick) TryClose();
            return true;
        }
    }
}
