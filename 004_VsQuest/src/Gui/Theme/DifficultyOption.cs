/*
 * Holds one selectable difficulty: its id, the name shown to the player, a description key and the
 * symbol type drawn beside it.
 */
using ArcanumLib.Gui;
using ArcanumLib.Gui.Theme;
using Cairo;
using VsQuest.Gui.Theme;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using VsQuest.Config;

namespace VsQuest.Gui.Theme
{
    public class DifficultyOption
    {
        public string id;
        public string displayName;
        public string descKey;
        public DifficultySymbolType symbol;
    }
}
