using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace VsQuest.Gui
{
    /// <summary>
    /// The server info dialog: a row of tabs (from the mods' config/infogui.json, loaded by
    /// InfoGuiConfigLoader) and the localized body text of the chosen tab. Opened by the
    /// "openserverinfo" quest action's ShowServerInfoMessage.
    /// </summary>
    public class ServerInfoGui : GuiDialog
    {
        /// <summary>The tabs shown, in order; set by InfoGuiConfigLoader.</summary>
        public static List<InfoGuiTabDefinition> Tabs = new List<InfoGuiTabDefinition>();
        /// <summary>Localization key of the dialog title.</summary>
        public static string TitleKey = "brinevan:serverinfo-title";

        private const double DlgW = 560, BodyH = 380, TabH = 28;
        public int CurrentTab { get; private set; }

        public ServerInfoGui(ICoreClientAPI capi) : base(capi) { }

        public override string ToggleKeyCombinationCode => null;

        public override void OnGuiOpened() => Compose();

        /// <summary>Shows the tab (clamped to the tabs there are).</summary>
        public void SelectTab(int index)
        {
            CurrentTab = Tabs.Count == 0 ? 0 : System.Math.Clamp(index, 0, Tabs.Count - 1);
            Compose();
        }

        /// <summary>The body text of the shown tab, localized.</summary>
        public string CurrentBodyText => Tabs.Count == 0 ? Lang.Get("brinevan:serverinfo-empty") : Lang.Get(Tabs[CurrentTab].BodyLangKey);

        private void Compose()
        {
            ClearComposers();
            var dlgBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
            var bgBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
            bgBounds.BothSizing = ElementSizing.FitToChildren;

            var composer = capi.Gui.CreateCompo("vsquest-serverinfo", dlgBounds)
                .AddShadedDialogBG(bgBounds)
                .AddDialogTitleBar(Lang.Get(TitleKey), () => TryClose())
                .BeginChildElements(bgBounds);

            double tabW = Tabs.Count == 0 ? DlgW : DlgW / Tabs.Count;
            for (int i = 0; i < Tabs.Count; i++)
            {
                int index = i;
                composer.AddSmallButton(Lang.Get(Tabs[i].TabLangKey), () => { SelectTab(index); return true; },
                    ElementBounds.Fixed(i * tabW, GuiStyle.TitleBarHeight, tabW - 4, TabH),
                    i == CurrentTab ? EnumButtonStyle.MainMenu : EnumButtonStyle.Normal, "tab-" + i);
            }
            composer.AddRichtext(CurrentBodyText, CairoFont.WhiteSmallText(),
                ElementBounds.Fixed(0, GuiStyle.TitleBarHeight + TabH + 10, DlgW, BodyH), "body");

            SingleComposer = composer.EndChildElements().Compose();
        }
    }
}
