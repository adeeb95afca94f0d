// Stand-in of the maker's type ArcanumLib.Gui.Hud.HudThemeLayout: spacing and sizes of a HUD theme.
namespace ArcanumLib.Gui.Hud
{
    public class HudThemeLayout
    {
        public static readonly HudThemeLayout Default = new HudThemeLayout();

        public double? lineHeight, barHeight, barWidth, iconSize, iconGap, headerHeight, headerGap,
            playerListGap, dividerGap, playerRowHeight, timerGap, timerLineHeight, modifierGap, modifierHeight,
            titleGap, titleLineHeight, tierLabelGap, tierLabelHeight, challengeRowHeight;
        public int? playerBoardMaxColumns;

        public HudThemeLayout Merge(HudThemeLayout o)
        {
            if (o == null) return this;
            return new HudThemeLayout
            {
                lineHeight = o.lineHeight ?? lineHeight, barHeight = o.barHeight ?? barHeight, barWidth = o.barWidth ?? barWidth,
                iconSize = o.iconSize ?? iconSize, iconGap = o.iconGap ?? iconGap, headerHeight = o.headerHeight ?? headerHeight,
                headerGap = o.headerGap ?? headerGap, playerListGap = o.playerListGap ?? playerListGap,
                dividerGap = o.dividerGap ?? dividerGap, playerRowHeight = o.playerRowHeight ?? playerRowHeight,
                playerBoardMaxColumns = o.playerBoardMaxColumns ?? playerBoardMaxColumns,
                timerGap = o.timerGap ?? timerGap, timerLineHeight = o.timerLineHeight ?? timerLineHeight,
                modifierGap = o.modifierGap ?? modifierGap, modifierHeight = o.modifierHeight ?? modifierHeight,
                titleGap = o.titleGap ?? titleGap, titleLineHeight = o.titleLineHeight ?? titleLineHeight,
                tierLabelGap = o.tierLabelGap ?? tierLabelGap, tierLabelHeight = o.tierLabelHeight ?? tierLabelHeight,
                challengeRowHeight = o.challengeRowHeight ?? challengeRowHeight
            };
        }
    }
}
