// Stand-in of the game's type Vintagestory.GameContent.GuiDialogHandbook: the handbook dialog: its pages and browse history.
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
    public class GuiDialogHandbook : GuiDialog
    {
        protected List<GuiHandbookPage> allHandbookPages = new List<GuiHandbookPage>();
        protected Dictionary<string, int> pageNumberByPageCode = new Dictionary<string, int>();
        protected Stack<BrowseHistoryElement> browseHistory = new Stack<BrowseHistoryElement>();
        public GuiDialogHandbook(ICoreClientAPI capi, List<GuiHandbookPage> pages = null) : base(capi) { if (pages != null) SetPages(pages); }
        public override string ToggleKeyCombinationCode => "handbook";
        public GuiHandbookPage CurrentPage => browseHistory.Count > 0 ? browseHistory.Peek().Page : null;
        public void SetPages(List<GuiHandbookPage> pages)
        {
            allHandbookPages = pages;
            pageNumberByPageCode.Clear();
            for (int i = 0; i < pages.Count; i++) { pages[i].PageNumber = i; pageNumberByPageCode[pages[i].PageCode] = i; }
        }

        /// <summary>Opens the page with this code; false when there is none.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool OpenDetailPageFor(string pageCode)
        {
            if (pageCode == null || !pageNumberByPageCode.TryGetValue(pageCode, out int num)) return false;
            var page = allHandbookPages[num];
            if (browseHistory.Count > 0 && browseHistory.Peek().Page == page) return true;
            browseHistory.Push(new BrowseHistoryElement { Page = page });
            return true;
        }
        /// <summary>
        /// Does nothing in this stub; the game's dialog rebuilds the view of the open page.
        /// </summary>
        public void ReloadPage() { }
    }
}
