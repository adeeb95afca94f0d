// Stand-in of the game's type Vintagestory.API.Client.GuiElementDropDown: a drop-down list of values with their display names.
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

namespace Vintagestory.API.Client
{
    public class GuiElementDropDown : GuiElement
    {
        public string[] Values;
        public string[] Names;
        public int SelectedIndex;
        readonly SelectionChangedDelegate onSelectionChanged;

        public GuiElementDropDown(ICoreClientAPI capi, string[] values, string[] names, int selectedIndex, SelectionChangedDelegate onSelectionChanged, ElementBounds bounds) : base(capi, bounds)
        {
            Values = values ?? Array.Empty<string>();
            Names = names ?? Values;
            SelectedIndex = selectedIndex;
            this.onSelectionChanged = onSelectionChanged;
        }

        public int[] SelectedIndices => new[] { SelectedIndex };

        /// <summary>Replaces the choices; the selection goes back to the first.</summary>
        public void SetList(string[] values, string[] names)
        {
            Values = values ?? Array.Empty<string>();
            Names = names ?? Values;
            SelectedIndex = 0;
        }
        /// <summary>The list of values the drop-down opens.</summary>
        public GuiElementListMenu listMenu => new GuiElementListMenu(api, Values, Names, Bounds);

        public string SelectedValue => SelectedIndex >= 0 && SelectedIndex < Values.Length ? Values[SelectedIndex] : null;

        /// <summary>Selects the first of the values found; calls no handler.</summary>
        public void SetSelectedValue(params string[] values)
        {
            if (values == null) return;
            foreach (var v in values)
            {
                int i = Array.IndexOf(Values, v);
                if (i >= 0) { SelectedIndex = i; return; }
            }
        }

        /// <summary>Selects the index as the player would and tells the handler.</summary>
        public void SetSelectedIndex(int index)
        {
            if (index < 0 || index >= Values.Length) return;
            SelectedIndex = index;
            onSelectionChanged?.Invoke(Values[index], true);
        }
    }
}
