// Stand-in of the game's type Vintagestory.API.Client.GuiElementSkillItemGrid: a grid of skill items (tool modes) to pick from.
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
    public class GuiElementSkillItemGrid : GuiElement
    {
        public List<SkillItem> skillItems;
        public int selectedIndex = -1;
        public Action<int> OnSlotClick;
        public Action<int> OnSlotOver;
        readonly int columns, rows;
        public GuiElementSkillItemGrid(ICoreClientAPI capi, List<SkillItem> skillItems, int columns, int rows, Action<int> onSlotClick, ElementBounds bounds) : base(capi, bounds) { this.skillItems = skillItems; this.columns = columns; this.rows = rows; OnSlotClick = onSlotClick; }
        /// <summary>A click on a slot of the grid (columns by rows over the element's bounds) selects its skill item.</summary>
        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            int col = (int)((args.X - Bounds.renderX) * columns / Bounds.InnerWidth), row = (int)((args.Y - Bounds.renderY) * rows / Bounds.InnerHeight);
            int index = row * columns + col;
            if (col < 0 || col >= columns || row < 0 || index >= skillItems.Count) return;
            selectedIndex = index;
            OnSlotClick?.Invoke(index);
            args.Handled = true;
        }
    }
}
