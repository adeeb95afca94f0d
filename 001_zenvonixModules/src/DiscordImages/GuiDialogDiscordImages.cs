using ArcanumLib.Gui.Controls;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace zenvonix.Modules.DiscordImages
{
    /// <summary>
    /// Settings dialog of <c>/discordimages</c> without an argument: one switch that shows or hides
    /// the images of chat links; the choice is stored in the shared config file, as the command does.
    /// </summary>
    public class GuiDialogDiscordImages : GuiDialog
    {
        private const string LangPrefix = "zenvonix:";

        public GuiDialogDiscordImages(ICoreClientAPI capi) : base(capi) { }

        public override string ToggleKeyCombinationCode => null;

        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            Compose();
        }

        private void Compose()
        {
            bool enabled = ZenvoNix.Config?.EnableDiscordImages ?? true;
            var composer = capi.Gui.CreateCompo("zenvonix-discordimages", ElementStdBounds.AutosizedMainDialog)
                .AddShadedDialogBG(ElementBounds.Fill)
                .AddDialogTitleBar(Lang.Get(LangPrefix + "discordimages-dialog-title"), () => TryClose())
                .AddArcanumCheckbox(Lang.Get(LangPrefix + "discordimages-dialog-show"), enabled, OnToggle, ElementBounds.Fixed(0, 40, 320, 30), "enabled");
            SingleComposer?.Dispose();
            SingleComposer = composer.Compose();
        }

        private void OnToggle(bool on)
        {
            if (ZenvoNix.Config == null) return;
            ZenvoNix.Config.EnableDiscordImages = on;
            capi.StoreModConfig(ZenvoNix.Config, PatchesConfig.ConfigFile);
        }
    }
}
