// Stand-in of the game's type Vintagestory.GameContent.GuiDialogWorldMap: the world map dialog with a tab per map layer; it composes its tabs and draws no map.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;

namespace Vintagestory.GameContent
{
    public class GuiDialogWorldMap : GuiDialogGeneric
    {
        public List<string> tabnames;
        /// <summary>The tab shown when the dialog was last composed.</summary>
        public int selectedTab;

        public GuiDialogWorldMap(ICoreClientAPI capi, List<string> tabnames) : base("World Map", capi) { this.tabnames = tabnames; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ComposeDialog(EnumDialogType dlgType)
        {
            string active = tabnames[selectedTab];
            ClearComposers();
            SingleComposer = capi.Gui.CreateCompo("worldmap" + dlgType, ElementBounds.Fill).AddStaticText(active, CairoFont.WhiteSmallText(), ElementBounds.Fill).Compose();
        }
    }
}
