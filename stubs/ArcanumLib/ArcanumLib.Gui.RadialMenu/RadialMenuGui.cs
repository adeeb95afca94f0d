// Stand-in of the maker's library type ArcanumLib.Gui.RadialMenu.RadialMenuGui: a round menu of items opened while a key is held; clicking an item runs its action.
// Each item is a button in a ring around the menu's centre, the first at the top, clockwise.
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

        /// <summary>Composes one button an item (key "item-&lt;index&gt;", its label as text) in the ring between the inner and the outer radius.</summary>
        public override void OnGuiOpened()
        {
            var composer = capi.Gui.CreateCompo("radialmenu", ElementBounds.Fixed(0, 0, 2 * Radius, 2 * Radius));
            double ring = (Radius + InnerRadius) / 2;
            for (int i = 0; i < Items.Count; i++)
            {
                int index = i;
                double angle = 2 * Math.PI * i / Items.Count;
                ArcanumLib.Gui.Controls.ArcanumComposerExtensions.AddArcanumButton(composer, Items[i]?.Label ?? "", () => Select(index), ElementBounds.Fixed(Radius + Math.Sin(angle) * ring - 40, Radius - Math.Cos(angle) * ring - 12, 80, 24), ArcanumLib.Gui.Controls.ArcanumButtonStyle.Default, "item-" + i);
            }
            SingleComposer = composer.Compose();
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
