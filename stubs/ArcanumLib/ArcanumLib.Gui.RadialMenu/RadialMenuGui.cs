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
