/*
 * Presents one active quest as a journal page. The constructor works out a display title and a
 * plain-text subtitle once. The list card texture is drawn on first render and then reused. The
 * detail text becomes rich-text components on the first compose and is kept until Dispose. Search
 * ranking compares the search text with the cached title.
 */
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using VsQuest;

namespace VsQuest.Gui.Journal
{

    public class ActiveQuestPage : JournalPage
    {
        private readonly ActiveQuest quest;
        private readonly string questTitle;
        private readonly string questSubtitle;
        private readonly IPlayer player;

        private RichTextComponentBase[] components;

        /// <summary>
        /// With a null quest the code is just "active-".
        /// </summary>
        public override string PageCode => "active-" + quest?.questId;
        public override string CategoryCode => "active";

        public ActiveQuestPage(ICoreClientAPI capi, ActiveQuest quest, IPlayer player) : base(capi)
        {
            this.quest = quest;
            this.player = player;
            // Falls back to the raw quest id, then to an empty string, when the localized lookup
            // yields null, so questTitle is never null.
            this.questTitle = LocalizationUtils.GetSafe($"{quest?.questId}-title") ?? quest?.questId ?? "";
            this.questSubtitle = ShortenSubtitle(quest?.ClientState?.ProgressText);
            this.titleCached = questTitle.ToLowerInvariant();
        }

        public override void RenderListEntryTo(ICoreClientAPI capi, float dt, double x, double y, double cellWidth, double cellHeight)
        {
            if (Texture == null)
            {
                // The card uses the bright accent once the quest or its current stage is complete
                // on the client. The texture is only built while it is null, so the colour stays
                // as first drawn until Texture is cleared.
                bool ready = quest?.ClientState?.IsCompletableOnClient == true
                             || quest?.ClientState?.IsCurrentStageCompleteOnClient == true;
                Texture = BuildListEntryTexture(
                    cellWidth, cellHeight + GuiElement.scaled(8),
                    questTitle ?? "", questSubtitle,
                    ready ? ArcanumGuiTheme.AccentBright : ArcanumGuiTheme.StatusActive
                );
            }
            RenderListCard(x, y, cellWidth, cellHeight);
        }

        public override float GetTextMatchWeight(string searchText)
        {
            // Ranks matches 4 for exact, 3 for prefix, 2 for substring and 0 for none, while empty
            // search text gives every page weight 1. For title "wolf hunt", "wolf" scores 3 and
            // "hunt" scores 2.
            if (string.IsNullOrEmpty(searchText)) return 1;
            if (titleCached.Equals(searchText, System.StringComparison.OrdinalIgnoreCase)) return 4;
            if (titleCached.StartsWith(searchText, System.StringComparison.OrdinalIgnoreCase)) return 3;
            if (titleCached.Contains(searchText, System.StringComparison.OrdinalIgnoreCase)) return 2;
            return 0;
        }

        public override void ComposePage(GuiComposer composer, ElementBounds textBounds, ActionConsumable<string> openDetailPageFor)
        {
            // Built only once; later compose calls reuse the same components until Dispose clears
            // them.
            if (components == null && quest != null)
            {
                string text = QuestProgressTextUtil.GetActiveQuestText(capi, player, quest);
                components = VtmlUtil.Richtextify(capi, text, CairoFont.WhiteSmallText().WithLineHeightMultiplier(1.2));
            }

            if (components != null)
            {
                // Shifts the text 4 units right and narrows it by 4 so its right edge stays put,
                // with the width clamped at zero.
                ElementBounds innerTextBounds = textBounds.FlatCopy().WithFixedOffset(4, 0);
                innerTextBounds.fixedWidth = System.Math.Max(0, innerTextBounds.fixedWidth - 4);
                composer.AddRichtext(components, innerTextBounds, "richtext");
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            components = null;
        }

        static string ShortenSubtitle(string s)
        {
            // Strips markup tags, turns line breaks into spaces and collapses runs of spaces:
            // "<b>Kill</b>\n  3 wolves" becomes "Kill 3 wolves".
            if (string.IsNullOrWhiteSpace(s)) return "";
            s = System.Text.RegularExpressions.Regex.Replace(s, @"<[^>]*>", "");
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            return s;
        }
    }
}
