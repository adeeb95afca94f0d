/*
 * Client dialog built once in the constructor from a ShowQuestDialogMessage: a title, a text and a
 * button for each non-blank option key, all read through lang keys. The title bar close and every
 * button only close the dialog. A null ToggleKeyCombinationCode gives it no hotkey.
 */
using Vintagestory.API.Client;

namespace VsQuest
{
    /// <summary>
    /// The dialog a "showquestfinaldialog" action opens (ShowQuestDialogMessage): a title, a text
    /// and up to two option buttons, each of which closes it.
    /// </summary>
    public class QuestFinalDialogGui : GuiDialog
    {
        private readonly ShowQuestDialogMessage message;

        public override string ToggleKeyCombinationCode => null;

        public QuestFinalDialogGui(ICoreClientAPI capi, ShowQuestDialogMessage message) : base(capi)
        {
            // A null message becomes an empty one, so missing lang keys reach GetSafe as empty
            // strings.
            this.message = message ?? new ShowQuestDialogMessage();
            Compose();
        }

        private void Compose()
        {
            const double width = 420;
            var bgBounds = ElementBounds.Fill.WithFixedPadding(10);
            var composer = capi.Gui.CreateCompo("vsquest-questfinal", ElementStdBounds.AutosizedMainDialog)
                .AddShadedDialogBG(bgBounds)
                .AddDialogTitleBar(LocalizationUtils.GetSafe(message.TitleLangKey ?? ""), () => TryClose())
                .BeginChildElements(bgBounds)
                .AddStaticText(LocalizationUtils.GetSafe(message.TextLangKey ?? ""), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, 30, width, 60), "text");
            double x = 0;
            // Buttons are laid out left to right, 210 apart: the first at x 0 and the second at x
            // 210. A blank first option lets the second start at x 0.
            foreach (var key in new[] { message.Option1LangKey, message.Option2LangKey })
            {
                if (string.IsNullOrWhiteSpace(key)) continue;
                // The element key includes the lang key, so two identical option keys would
                // produce the same element key.
                composer.AddSmallButton(LocalizationUtils.GetSafe(key), () => TryClose(), ElementBounds.Fixed(x, 100, 200, 24), EnumButtonStyle.Normal, "option-" + key);
                x += 210;
            }
            SingleComposer = composer.EndChildElements().Compose();
        }
    }
}
