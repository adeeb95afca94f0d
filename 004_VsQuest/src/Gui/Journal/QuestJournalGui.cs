/*
 * Builds the journal dialog from the client's cached active quest list. Every tab switch, page
 * open or back step rebuilds the whole composer, while typing in the search box only refreshes the
 * list in place. Opening loads the pages and closing disposes them, so each opening reflects the
 * quest state of that moment. The history list holds the opened pages, each with the search text
 * in force when it was opened. Its last entry is the page shown, and switching tabs or reloading
 * clears it.
 */
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Gui.Controls;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace VsQuest.Gui.Journal
{
    /// <summary>
    /// The quest journal: its tabs ("active" lists a page per active quest the client last heard
    /// of, "achievements" shows the achievement view) and, in the active tab, a JournalFlatList
    /// whose click opens the page beside it; the back button returns to the page before.
    /// </summary>
    public class QuestJournalGui : GuiDialog
    {
        /// <summary>
        /// Static and shared by every dialog. Compose draws one button per entry, in list order,
        /// and a tab shows pages only when their CategoryCode equals its own.
        /// </summary>
        public static readonly List<JournalTab> Tabs = new List<JournalTab>
        {
            new JournalTab { CategoryCode = "active" },
            new JournalTab { CategoryCode = "achievements" },
        };

        private readonly List<IJournalPage> pages = new List<IJournalPage>();
        private readonly List<BrowseHistoryElement> history = new List<BrowseHistoryElement>();
        private string category = "active";
        private string filter = "";

        public override string ToggleKeyCombinationCode => null;

        /// <summary>The page open beside the list, or null.</summary>
        public JournalPage CurrentPage => history.Count > 0 ? history[^1].Page : null;
        public string Category => category;
        public JournalFlatList List => SingleComposer?.GetElement("pagelist") as JournalFlatList;

        public QuestJournalGui(ICoreClientAPI capi) : base(capi) { }

        public override void OnGuiOpened()
        {
            LoadPages();
            Compose();
        }

        private void LoadPages()
        {
            // Old pages are disposed before the list is rebuilt. History is cleared because it
            // refers to those pages.
            foreach (var page in pages) page.Dispose();
            pages.Clear();
            history.Clear();
            var player = capi.World.Player;
            // A missing cache yields no quest pages; the achievement page is added either way.
            foreach (var dto in QuestSystemCache.Get(capi)?.ClientState.ActiveQuests ?? new List<ActiveQuestDto>())
            {
                // Each DTO becomes a client-only ActiveQuest whose completion flags and progress
                // are copied straight from the DTO.
                var quest = new ActiveQuest { questId = dto.questId, questGiverId = dto.questGiverId, currentStageIndex = dto.currentStageIndex };
                quest.ClientState.IsCompletableOnClient = dto.isCompletable;
                quest.ClientState.IsCurrentStageCompleteOnClient = dto.isCurrentStageComplete;
                quest.ClientState.ProgressText = dto.progressText;
                quest.ClientState.ProgressValues = dto.progress;
                pages.Add(new ActiveQuestPage(capi, quest, player));
            }
            pages.Add(new AchievementJournalPage(capi));
        }

        /// <summary>The pages of the current tab that match the search text, best match first.</summary>
        private List<IJournalPage> Shown() => pages
            .Where(p => p.CategoryCode == category && p.GetTextMatchWeight(filter) > 0)
            .OrderByDescending(p => p.GetTextMatchWeight(filter)).ToList();

        private void Compose()
        {
            var dialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
            var bg = ElementBounds.Fixed(0, 0, 860, 560);
            // The new composer is built in full and the old one is disposed only just before it is
            // replaced.
            var composer = capi.Gui.CreateCompo("questjournal", dialogBounds)
                .AddArcanumDialogBackground(bg)
                .AddDialogTitleBar(Lang.Get("brinevan:journal-title"), () => TryClose())
                .BeginChildElements(bg);

            // Tab buttons are 130 wide and placed 136 apart, so the second tab starts at x = 146.
            double x = 10;
            foreach (var tab in Tabs)
            {
                var code = tab.CategoryCode;
                composer.AddSmallButton(Lang.Get("brinevan:journal-tab-" + code), () => SelectTab(code), ElementBounds.Fixed(x, 35, 130, 26), EnumButtonStyle.Normal, "tab-" + code);
                x += 136;
            }

            var textBounds = ElementBounds.Fixed(330, 70, 520, 480);
            if (category == "achievements")
            {
                // The achievements tab hands its whole area to the first achievement page and
                // shows no list, search box or back button.
                pages.OfType<AchievementJournalPage>().FirstOrDefault()?.ComposeAchievementsView(composer, ElementBounds.Fixed(10, 70, 840, 480), null);
            }
            else
            {
                composer.AddTextInput(ElementBounds.Fixed(10, 70, 300, 26), OnFilter, CairoFont.WhiteSmallText(), "search");
                var clip = ElementBounds.Fixed(10, 104, 300, 446);
                composer.BeginClip(clip)
                    .AddInteractiveElement(new JournalFlatList(capi, ElementBounds.Fixed(0, 0, 300, 446), OnPageClicked, Shown()), "pagelist")
                    .EndClip();
                // The detail pane and the back button appear only once a page has been opened.
                if (CurrentPage != null)
                {
                    CurrentPage.ComposePage(composer, textBounds, OpenDetailPageFor);
                    composer.AddSmallButton(Lang.Get("brinevan:journal-back"), OnBack, ElementBounds.Fixed(750, 35, 100, 26), EnumButtonStyle.Normal, "back");
                }
            }

            SingleComposer?.Dispose();
            SingleComposer = composer.EndChildElements().Compose();
            // The rebuilt search box starts empty, so the kept filter is written back into it; the
            // achievements tab has no such input.
            if (category != "achievements") SingleComposer.GetTextInput("search")?.SetValue(filter, false);
        }

        public bool SelectTab(string code)
        {
            // Changing tab drops the browsing history but keeps the search text.
            category = code;
            history.Clear();
            Compose();
            return true;
        }

        private void OnFilter(string text)
        {
            // The same text returns early. Otherwise only the list's elements and height change,
            // without recomposing.
            if (text == filter) return;
            filter = text ?? "";
            var list = List;
            if (list == null) return;
            list.Elements = Shown();
            list.CalcTotalHeight();
        }

        /// <summary>The list's index counts every page it holds, hidden ones included.</summary>
        private void OnPageClicked(int index)
        {
            var elements = List?.Elements;
            if (elements == null || index < 0 || index >= elements.Count) return;
            if (elements[index] is JournalPage page) OpenPage(page);
        }

        private void OpenPage(JournalPage page)
        {
            // The current search text is stored with the page, so going back can restore it.
            history.Add(new BrowseHistoryElement { Page = page, FilterContext = filter });
            Compose();
        }

        private bool OpenDetailPageFor(string pageCode)
        {
            // Only JournalPage instances with a matching PageCode qualify; false tells the caller
            // that no page was opened.
            var page = pages.OfType<JournalPage>().FirstOrDefault(p => p.PageCode == pageCode);
            if (page == null) return false;
            OpenPage(page);
            return true;
        }

        private bool OnBack()
        {
            // With nothing open there is nothing to pop; returning true still marks the click as
            // handled.
            if (history.Count == 0) return true;
            var left = history[^1];
            history.RemoveAt(history.Count - 1);
            // The filter restored is the one saved when the page being left was opened. The page
            // shown becomes the entry before it, or none.
            filter = left.FilterContext ?? "";
            Compose();
            return true;
        }

        public override void OnGuiClosed()
        {
            // Pages are disposed here and rebuilt by LoadPages on the next opening.
            foreach (var page in pages) page.Dispose();
            pages.Clear();
            history.Clear();
        }
    }
}
