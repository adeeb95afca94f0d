// Stand-in of the game's type Vintagestory.GameContent.GuiHandbookItemStackPage: the handbook page of one item stack.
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

namespace Vintagestory.GameContent
{
    public class GuiHandbookItemStackPage : GuiHandbookPage
    {
        public ItemStack Stack;
        public string TextCacheTitle;
        public string TextCacheAll;
        protected ItemSlot dummySlot;
        public GuiHandbookItemStackPage(ICoreClientAPI capi, ItemStack stack)
        {
            Stack = stack;
            dummySlot = new DummySlot(stack);
            TextCacheTitle = stack?.GetName();
            // Holds only the name in this stub; the game's page also adds the stack's description,
            // which the handbook search matches against.
            TextCacheAll = TextCacheTitle;
        }
        public static string PageCodeForStack(ItemStack stack) => (stack.Class == EnumItemClass.Block ? "block" : "item") + "-" + stack.Collectible.Code.ToShortString();
        public override string PageCode => PageCodeForStack(Stack);
        public override string CategoryCode => "stack";
        public override void RenderListEntryTo(ICoreClientAPI capi, float dt, double x, double y, double cellWidth, double cellHeight) { }
    }
}
