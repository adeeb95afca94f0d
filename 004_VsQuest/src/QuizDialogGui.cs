using System;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace VsQuest
{
    /// <summary>
    /// The quiz dialog: the quiz title, "question n of m", the question and one lettered option
    /// card a row (GuiElementQuizOption); a click answers. At the end it shows the score, with a
    /// retry and a close button.
    /// </summary>
    public class QuizDialogGui : GuiDialog
    {
        private const double DlgW = 520, OptionH = 48, Gap = 8;
        private readonly Action<string, int, bool> sendAnswer;

        /// <summary>The message shown now.</summary>
        public ShowQuizMessage Current { get; private set; }

        public QuizDialogGui(ICoreClientAPI capi, Action<string, int, bool> sendAnswer) : base(capi)
        {
            this.sendAnswer = sendAnswer;
        }

        public override string ToggleKeyCombinationCode => null;

        public void Show(ShowQuizMessage msg)
        {
            Current = msg;
            Compose();
            if (!IsOpened()) TryOpen();
        }

        /// <summary>Answers the shown question with the option (as a click on its card does).</summary>
        public bool Answer(int option)
        {
            if (Current == null || Current.Finished || Current.Options == null || option < 0 || option >= Current.Options.Length) return false;
            sendAnswer?.Invoke(Current.QuizId, option, false);
            return true;
        }

        public bool Retry()
        {
            if (Current == null) return false;
            sendAnswer?.Invoke(Current.QuizId, 0, true);
            return true;
        }

        private void Compose()
        {
            ClearComposers();
            var msg = Current;
            var dlgBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
            var bgBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
            bgBounds.BothSizing = ElementSizing.FitToChildren;
            double y = GuiStyle.TitleBarHeight + 4;

            var composer = capi.Gui.CreateCompo("vsquest-quiz", dlgBounds)
                .AddShadedDialogBG(bgBounds)
                .AddDialogTitleBar(LocalizationUtils.GetSafe(msg.Title), () => TryClose())
                .BeginChildElements(bgBounds);

            if (!msg.Finished)
            {
                composer.AddStaticText(Lang.Get("brinevan:quiz-progress", msg.QuestionIndex + 1, msg.QuestionCount), CairoFont.WhiteDetailText(), ElementBounds.Fixed(0, y, DlgW, 20), "progress");
                y += 24;
                composer.AddRichtext(LocalizationUtils.GetSafe(msg.Question), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, y, DlgW, 60), "question");
                y += 64;
                var options = msg.Options ?? Array.Empty<string>();
                for (int i = 0; i < options.Length; i++)
                {
                    int option = i;
                    composer.AddInteractiveElement(new GuiElementQuizOption(capi, ElementBounds.Fixed(0, y, DlgW, OptionH),
                        ((char)('A' + i)).ToString(), LocalizationUtils.GetSafe(options[i]), () => Answer(option)), "option-" + i);
                    y += OptionH + Gap;
                }
            }
            else
            {
                composer.AddStaticText(Lang.Get(msg.Passed ? "brinevan:quiz-passed" : "brinevan:quiz-failed", msg.Score, msg.QuestionCount),
                    CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, y, DlgW, 40), "result");
                y += 48;
                composer.AddSmallButton(Lang.Get("brinevan:quiz-retry"), Retry, ElementBounds.Fixed(0, y, 140, 30), EnumButtonStyle.Normal, "retry")
                    .AddSmallButton(Lang.Get("brinevan:quiz-close"), () => TryClose(), ElementBounds.Fixed(DlgW - 140, y, 140, 30), EnumButtonStyle.Normal, "close");
            }
            SingleComposer = composer.EndChildElements().Compose();
        }
    }
}
